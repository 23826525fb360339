#define TRACE
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
namespace CyleTix.Legacy
{
    /// <summary>
    /// This device's fingerprint: the first 32 hex digits of a SHA-256 over the machine name, the OS
    /// platform and the processor identifier. Callers that MATCH keys/bindings always use this.
    /// </summary>
    public static class HardwareId
    {
        public static string Get()
        {
            string raw = Environment.MachineName + "|" + Environment.OSVersion.Platform;
            raw += "|" + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            using SHA256 sha = SHA256.Create();
            return LegacyHex.Upper(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Substring(0, 32);
        }
    }
    public static class LegacyHex
    {
        public static string Upper(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        public static byte[] Parse(string hex)
        {
            if((hex.Length % 2) != 0)
                throw new FormatException("Odd hex length");
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }
    /// <summary>
    /// The license API endpoints. Resolution order:
    ///   1. endpoints.json in the application directory, then in the data directory.
    ///   2. Environment variables (CYLETIX_ACTIVATION_URL etc.) — process, machine, then user scope.
    ///   3. Built-in default → the production activation endpoint.
    /// </summary>
    public static class LegacyEndpoints
    {
        // Production activation endpoint.
        public const string DefaultActivationUrl = "https://licensing.example/api/activate.php";
        public static string ActivationUrl() => Resolve("CYLETIX_ACTIVATION_URL", "activation_url", DefaultActivationUrl);
        public static string LicenseStatusUrl()
        {
            var u = Resolve("CYLETIX_LICENSE_STATUS_URL", "license_status_url", "");
            return string.IsNullOrWhiteSpace(u) ? Derive("license-status.php") : u;
        }
        public static string TrialUrl()
        {
            var u = Resolve("CYLETIX_TRIAL_URL", "trial_url", "");
            return string.IsNullOrWhiteSpace(u) ? Derive("trial.php") : u;
        }
        private static string Derive(string file)
        {
            var act = ActivationUrl();
            return act.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase)
                ? act.Substring(0, act.Length - "activate.php".Length) + file
                : "https://licensing.example/api/" + file;
        }
        private static string Resolve(string variable, string jsonKey, string fallback)
        {
            foreach (var dir in new[] { AppContext.BaseDirectory, LegacyPaths.DataDir })
            {
                try
                {
                    var path = Path.Combine(dir, "endpoints.json");
                    if (!File.Exists(path)) continue;
                    var obj = new JavaScriptSerializer().Deserialize<Dictionary<string, object?>>(File.ReadAllText(path));
                    if (obj != null && obj.TryGetValue(jsonKey, out var v) && v is string s && !string.IsNullOrWhiteSpace(s))
                        return s;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { }
            }
            foreach (var scope in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User })
                try
                {
                    var v = Environment.GetEnvironmentVariable(variable, scope);
                    if (!string.IsNullOrWhiteSpace(v))
                        return v;
                }
                catch (System.Security.SecurityException) { }
            return fallback;
        }
    }
    /// <summary>HTTP POST helper for the license API (JSON body, TLS 1.2).</summary>
    public static class LegacyHttp
    {
        public static void ForceTls12() => ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        public static string PostJson(string url, string json, int timeoutMs = 15000)
        {
            ForceTls12();
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.UserAgent = "CyleTix/1.0.3.4 (Windows 7)";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            byte[] body = Encoding.UTF8.GetBytes(json);
            req.ContentLength = body.Length;
            try
            {
                using (var s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);
                using var resp = (HttpWebResponse)req.GetResponse();
                return Read(resp);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse err) // 4xx/5xx still carry our JSON
            {
                using (err) return Read(err);
            }
        }
        private static string Read(HttpWebResponse response)
        {
            using var r = new StreamReader(response.GetResponseStream()!, Encoding.UTF8);
            return r.ReadToEnd();
        }
        /// <summary>Anything the HTTP client can throw while the server is unreachable — including System.Security.SecurityException, which is not a WebException/IOException.</summary>
        public static bool IsNetworkFailure(Exception ex) => ex is WebException or IOException or UriFormatException or NotSupportedException or System.Security.SecurityException or InvalidOperationException;
    }
    // =====================================================================================
    // LICENSE ACTIVATION — client → vendor license API.
    // Request: { key, product_id, app_version, hwid, device_name, os_version, locale,
    // customer_email, country_code, phone }.
    // =====================================================================================
}
namespace CyleTix.Legacy
{
    public sealed partial class LicenseActivationClient
    {
        private readonly string? _endpoint;
        public LicenseActivationClient(string? endpoint = null, bool useResolver = true)
        {
            _endpoint = endpoint ?? (useResolver ? LegacyEndpoints.ActivationUrl() : null);
        }
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_endpoint);
        public static string MaskKey(string? key)
        {
            key = (key ?? "").Trim();
            if (key.Length <= 5) return "•••••";
            return key.Substring(0, 5) + "-•••••-•••••-•••••-" + key.Substring(key.Length - 5);
        }
        /// <summary>Call the server's activation endpoint. Network failure → ServerError, NEVER Invalid.</summary>
        public LicenseEntitlement Activate(ActivationRequest req)
        {
            string masked = MaskKey(req.LicenseKey);
            if (!IsConfigured)
                return LicenseEntitlement.NotActivated(); // no endpoint configured — cannot activate yet
            try
            {
                string json = new JavaScriptSerializer().Serialize(new
                {
                    key = req.LicenseKey,
                    product_id = req.ProductId,
                    app_version = req.AppVersion,
                    hwid = req.HwId,
                    device_name = req.DeviceName,
                    os_version = req.OsVersion,
                    locale = req.Locale,
                    customer_email = req.CustomerEmail,
                    country_code = req.CountryCode,
                    phone = req.Phone,
                });
                string body = LegacyHttp.PostJson(_endpoint!, json);
                return ParseResponse(body, masked);
            }
            catch (Exception ex) when (LegacyHttp.IsNetworkFailure(ex))
            {
                return LicenseEntitlement.ServerError(masked); // retryable, distinct from Invalid
            }
        }
    }
    // =====================================================================================
    // SECURE LICENSE CACHE — the cached entitlement (status/expiry) and the license key, made
    // tamper-evident in two layers: (1) DPAPI — the key is bound to this Windows USER profile,
    // so another Windows account on the same PC cannot read it; (2) an HMAC with a per-device
    // key — any edit to status/expiry/HwId is detected on load and the store is discarded.
    // =====================================================================================
    public static class SecureLicenseStore
    {
        // Format 2: an older store without the HMAC envelope is read as Legacy.
        private const int FormatVersion = 2;
        private const string Pepper = "CyleTix.License.v2|2026|tamper-evident";
        private static string StorePath => Path.Combine(LegacyPaths.DataDir, "license.json");
        // The HMAC uses a client-derived per-PC secret.
        private static byte[] HmacKey()
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(Encoding.UTF8.GetBytes(Pepper + "|" + HardwareId.Get()));
        }
        // ---- monotonic clock guard ----
        /// <summary>The clock you should use: the system clock, unless it has gone BACKWARDS past the
        /// highest time this store has ever recorded, in which case that highest recorded time is
        /// returned.</summary>
        public static DateTime EffectiveNow(DateTime highestSeenUtc)
        {
            DateTime now = DateTime.UtcNow;
            return now > highestSeenUtc ? now : highestSeenUtc;
        }
        // ---- save ----
        public static void SaveSecure(LicenseEntitlement e, string? fullKey, DateTime lastServerCheckUtc)
        {
            try
            {
                Directory.CreateDirectory(LegacyPaths.DataDir);
                // Monotonic high-water mark (never backwards).
                DateTime highest = EffectiveNow(LoadInner()?.Highest ?? DateTime.MinValue);
                string keyProtected = "";
                bool isDpapi = false;
                if (!string.IsNullOrEmpty(fullKey))
                {
                    try
                    {
                        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(fullKey), null, DataProtectionScope.CurrentUser);
                        keyProtected = Convert.ToBase64String(cipher);
                        isDpapi = true;
                    }
                    catch (CryptographicException) { keyProtected = ""; } // no user profile yet: never store plaintext
                }
                var map = new Dictionary<string, object?>
                {
                    ["Entitlement"] = EntitlementMap(e),
                    ["HwIdHash"] = HardwareId.Get(), // ← BOUND to this device
                    ["KeyProtectedB64"] = keyProtected,
                    ["KeyIsDpapi"] = isDpapi,
                    ["HighestSeenUtc"] = IsoDate(highest),
                    ["LastServerCheckUtc"] = IsoDate(lastServerCheckUtc),
                };
                var js = new JavaScriptSerializer();
                string dataB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(js.Serialize(map)));
                using var hmac = new HMACSHA256(HmacKey());
                string tag = LegacyHex.Upper(hmac.ComputeHash(Encoding.UTF8.GetBytes(dataB64)));
                File.WriteAllText(StorePath, js.Serialize(new Dictionary<string, object?> { ["v"] = FormatVersion, ["data"] = dataB64, ["tag"] = tag }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("Licence cache not saved: " + ex.GetType().Name); // best-effort — never fails activation
            }
        }
        // ---- load ----
        public static SecureLoad LoadSecure()
        {
            SecureLoad Bad(CacheLoadState state) => new SecureLoad(state, null, DateTime.MinValue, DateTime.MinValue, null);
            try
            {
                if (!File.Exists(StorePath)) return Bad(CacheLoadState.Absent);
                Dictionary<string, object?>? outer;
                try { outer = new JavaScriptSerializer().Deserialize<Dictionary<string, object?>>(File.ReadAllText(StorePath)); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { outer = null; }
                // A store WITHOUT the HMAC envelope cannot be HMAC-verified at all; it is reported
                // as Legacy, not Tampered.
                if (outer == null || !outer.TryGetValue("v", out var ver) || !(ver is int v) || v != FormatVersion ||
                    !outer.TryGetValue("data", out var d) || !(d is string dataB64) || dataB64.Length == 0 ||
                    !outer.TryGetValue("tag", out var t) || !(t is string tag) || tag.Length == 0)
                    return Bad(CacheLoadState.Legacy);
                // ---- HMAC verify (constant-time): catches edits of the cache and the bound HwId. ----
                using (var hmac = new HMACSHA256(HmacKey()))
                {
                    string expected = LegacyHex.Upper(hmac.ComputeHash(Encoding.UTF8.GetBytes(dataB64)));
                    if (!FixedTimeEquals(expected, tag.ToUpperInvariant()))
                        return Bad(CacheLoadState.Tampered);
                }
                InnerRecord? outer2 = ParseInner(dataB64);
                LicenseEntitlement? entitlement = outer2?.Entitlement;
                if (entitlement == null)
                    return Bad(CacheLoadState.Tampered);
                // ---- HwId binding: a copied store only loads on a machine with the same device
                //      fingerprint. ----
                if (!string.Equals(outer2!.HwId, HardwareId.Get(), StringComparison.Ordinal))
                    return Bad(CacheLoadState.WrongDevice);
                string? fullKey = null;
                if (outer2.KeyB64.Length > 0 && outer2.KeyIsDpapi)
                {
                    try
                    {
                        fullKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(outer2.KeyB64), null, DataProtectionScope.CurrentUser));
                    }
                    catch (Exception ex) when (ex is CryptographicException or FormatException)
                    {
                        fullKey = null; // not this Windows profile
                    }
                }
                return new SecureLoad(CacheLoadState.Ok, entitlement, outer2.Highest, outer2.LastCheck, fullKey);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidOperationException or InvalidCastException or KeyNotFoundException)
            {
                return Bad(CacheLoadState.Tampered);
            }
        }
        public static void Clear()
        {
            try
            {
                if (File.Exists(StorePath)) File.Delete(StorePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // ---- inner record (no HMAC gate — used for the HighestSeenUtc clock guard) ----
        private static InnerRecord? LoadInner()
        {
            try
            {
                if (!File.Exists(StorePath)) return null;
                var outer = new JavaScriptSerializer().Deserialize<Dictionary<string, object?>>(File.ReadAllText(StorePath));
                return outer != null && outer.TryGetValue("data", out var d) && d is string dataB64 ? ParseInner(dataB64) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidOperationException or InvalidCastException or KeyNotFoundException) { return null; }
        }
        private static InnerRecord? ParseInner(string dataB64)
        {
            var map = new JavaScriptSerializer().Deserialize<Dictionary<string, object?>>(Encoding.UTF8.GetString(Convert.FromBase64String(dataB64)));
            if (map == null) return null;
            LicenseEntitlement? entitlement;
            if (map.TryGetValue("Entitlement", out var em) && em is Dictionary<string, object?> dm)
                entitlement = ParseEntitlement(dm);
            else
                entitlement = null;
            string hwid = Str("HwIdHash"), keyB64 = Str("KeyProtectedB64");
            bool isDpapi = map.TryGetValue("KeyIsDpapi", out var kd) && kd is bool bv && bv;
            return new InnerRecord(entitlement, hwid, keyB64, isDpapi, ParseDate(Str("HighestSeenUtc")), ParseDate(Str("LastServerCheckUtc")));
            string Str(string name) => map.TryGetValue(name, out var x) && x is string xs ? xs : "";
        }
        private static Dictionary<string, object?> EntitlementMap(LicenseEntitlement e) => new Dictionary<string, object?>
        {
            ["Status"] = (int)e.Status,
            ["KeyMasked"] = e.KeyMasked,
            ["ExpiryUtc"] = e.ExpiryUtc == null ? null : IsoDate(e.ExpiryUtc.Value),
            ["LifetimeDays"] = e.LifetimeDays,
            ["SeatsTotal"] = e.SeatsTotal,
            ["SeatsUsed"] = e.SeatsUsed,
            ["ServerTimeUtc"] = IsoDate(e.ServerTimeUtc),
            ["UpdateAllowed"] = e.UpdateAllowed,
            ["ScanAllowed"] = e.ScanAllowed,
            ["RenewUrl"] = e.RenewUrl,
            ["SupportUrl"] = e.SupportUrl,
            ["CachedAtUtc"] = IsoDate(e.CachedAtUtc),
        };
        private static LicenseEntitlement ParseEntitlement(Dictionary<string, object?> m)
        {
            string Str(string name) => m.TryGetValue(name, out var x) && x is string xs ? xs : "";
            int Int(string name) => m.TryGetValue(name, out var x) && x is int xi ? xi : 0;
            bool Bool(string name) => m.TryGetValue(name, out var x) && x is bool xb && xb;
            return new LicenseEntitlement((LicenseStatus)Int("Status"), Str("KeyMasked"), Str("ExpiryUtc").Length > 0 ? ParseDate(Str("ExpiryUtc")) : (DateTime?)null,
                Int("LifetimeDays"), Int("SeatsTotal"), Int("SeatsUsed"), ParseDate(Str("ServerTimeUtc")), Bool("UpdateAllowed"), Bool("ScanAllowed"),
                Str("RenewUrl"), Str("SupportUrl"), ParseDate(Str("CachedAtUtc")));
        }
        internal static string IsoDate(DateTime value) => value <= DateTime.MinValue ? "0001-01-01T00:00:00" : value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        internal static DateTime ParseDate(string value) => string.IsNullOrEmpty(value) ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        private static bool FixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
        private sealed record InnerRecord(LicenseEntitlement? Entitlement, string HwId, string KeyB64, bool KeyIsDpapi, DateTime Highest, DateTime LastCheck);
    }
    // =====================================================================================
    // LICENSE MANAGER — background re-validation against the server. The cached tamper-evident
    // file is an offline lifeline, never a substitute for the server check.
    // =====================================================================================
    public static class LicenseManager
    {
        /// <summary>Re-check the installed key against the server. A tampered or copied cache is
        /// discarded (Invalid); a kept status with a stored key is re-checked: a good answer rewrites
        /// the store, ServerError or a network failure keeps the cache (transient), any other
        /// explicit refusal clears it (UNACTIVATED).</summary>
        public static RecheckResult Recheck()
        {
            var load = SecureLicenseStore.LoadSecure();
            // A tampered cache or one copied from another PC is discarded.
            if (load.State is CacheLoadState.Tampered or CacheLoadState.WrongDevice)
            {
                SecureLicenseStore.Clear();
                return new RecheckResult(true, false, LicenseStatus.Invalid, true);
            }
            if (load.State != CacheLoadState.Ok || load.Entitlement == null)
                return new RecheckResult(false, false, LicenseStatus.NotActivated, false);
            if (load.Entitlement.Status is not (LicenseStatus.Valid or LicenseStatus.SeatLimit))
                return new RecheckResult(false, false, load.Entitlement.Status, false);
            if (string.IsNullOrEmpty(load.FullKey))
                return new RecheckResult(false, false, load.Entitlement.Status, false);
            try
            {
                var com = new JavaScriptSerializer().Serialize(new { key = load.FullKey, license_key = load.FullKey, product_id = "total-security", product = "total-security", hwid = HardwareId.Get(), app_version = "1.0.3.4", locale = "en" });
                LicenseEntitlement ent = LicenseActivationClient.ParseResponse(LegacyHttp.PostJson(LegacyEndpoints.LicenseStatusUrl(), com, 15000), load.Entitlement.KeyMasked);
                if (ent.Status is LicenseStatus.Valid or LicenseStatus.SeatLimit or LicenseStatus.DeviceLimit)
                {
                    SecureLicenseStore.SaveSecure(ent, load.FullKey, DateTime.UtcNow);
                    return new RecheckResult(true, true, ent.Status, false);
                }
                if (ent.Status == LicenseStatus.ServerError)
                    return new RecheckResult(true, false, LicenseStatus.ServerError, false); // transient — keep
                SecureLicenseStore.Clear(); // explicit server refusal → UNACTIVATED
                return new RecheckResult(true, true, ent.Status, true);
            }
            catch (Exception ex) when (LegacyHttp.IsNetworkFailure(ex))
            {
                return new RecheckResult(true, false, LicenseStatus.ServerError, false); // offline lifeline
            }
        }
    }
}
