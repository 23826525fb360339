/*
 * Turns a licence server's JSON reply into a LicenseEntitlement for the masked key. The status
 * text picks a LicenseStatus, and the other fields are read through three lenient helpers. A reply
 * that can't be deserialized, has a missing or unknown status, or throws one of the caught
 * exception types while being read becomes ServerError.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CyleTix.Legacy
{
    public sealed partial class LicenseActivationClient
    {
        /// <summary>
        /// Reads the server's JSON answer: status, expires_at, lifetime_days, seats_total,
        /// seats_used, server_time, update_allowed, scan_allowed, renew_url, support_url. An answer
        /// that can't be read, or a status not listed, is ServerError, NEVER Invalid.
        /// </summary>
        public static LicenseEntitlement ParseResponse(string body, string keyMasked)
        {
            try
            {
                // A null body is read as empty text.
                var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body ?? "");
                if (m == null) return LicenseEntitlement.ServerError(keyMasked);
                LicenseStatus status;
                // Status is trimmed and lowercased first, so " ACTIVE " matches "active".
                switch (Str(m, "status").Trim().ToLowerInvariant())
                {
                    case "active": case "valid": status = LicenseStatus.Active; break;
                    case "trial": status = LicenseStatus.Trial; break;
                    case "expired": status = LicenseStatus.Expired; break;
                    case "blocked": status = LicenseStatus.Blocked; break;
                    case "invalid": status = LicenseStatus.Invalid; break;
                    // Both server spellings map to one value, because SeatLimit is an alias of
                    // DeviceLimit.
                    case "device_limit": case "seat_limit": status = LicenseStatus.DeviceLimit; break;
                    case "product_not_allowed": status = LicenseStatus.ProductNotAllowed; break;
                    default: return LicenseEntitlement.ServerError(keyMasked);
                }
                // An empty or missing expires_at gives a null expiry without calling ParseDate;
                // server_time is handed to ParseDate even when empty.
                string expires = Str(m, "expires_at");
                // The last argument records when the answer was read, in UTC.
                return new LicenseEntitlement(status, keyMasked,
                    expires.Length > 0 ? SecureLicenseStore.ParseDate(expires) : (DateTime?)null,
                    Int(m, "lifetime_days"), Int(m, "seats_total"), Int(m, "seats_used"),
                    SecureLicenseStore.ParseDate(Str(m, "server_time")),
                    Bool(m, "update_allowed"), Bool(m, "scan_allowed"),
                    Str(m, "renew_url"), Str(m, "support_url"), DateTime.UtcNow);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is InvalidCastException)
            {
                return LicenseEntitlement.ServerError(keyMasked);
            }
        }

        /// <summary>
        /// A missing key or a value of another JSON type gives "", 0 or false instead of throwing.
        /// For example, "seats_total": "5" gives 0.
        /// </summary>
        private static string Str(Dictionary<string, object> m, string name) => m.TryGetValue(name, out var x) && x is string s ? s : "";
        private static int Int(Dictionary<string, object> m, string name) => m.TryGetValue(name, out var x) && x is int i ? i : 0;
        private static bool Bool(Dictionary<string, object> m, string name) => m.TryGetValue(name, out var x) && x is bool b && b;
    }
}
