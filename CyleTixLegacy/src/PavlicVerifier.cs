/*
 * Checks an offline licence envelope. It parses the JSON, base64-decodes the payload and
 * signature, obtains an RSA key for the envelope's kid through the caller's resolver, and verifies
 * an SHA-256 PKCS#1 signature over the raw payload bytes. Only after that does it parse the
 * payload and check the device, expiry and revocation, in that order. The caught failures are
 * returned as a non-ok result with a short reason code, and a success also carries the kid that
 * verified it.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace CyleTix.Legacy
{
    /// <summary>
    /// Offline Pavlic verifier v1: envelope.sig over raw payload bytes
    /// (RSA-PKCS1v1.5-SHA256).
    /// Envelope: {kid,kind,payload_b64,sig_b64}.
    /// </summary>
    public static class PavlicVerifier
    {
        private const string KindPavlic = "pavlic";
        public static PavlicVerifyResult Verify(string envelopeJson, Func<string, RSA> resolveKey,
            string expectedDevice, DateTime utcNow, ISet<string> revoked)
        {
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> e;
            try { e = serializer.Deserialize<Dictionary<string, object>>(envelopeJson.Trim()); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            { return Fail("bad_payload"); }

            // A missing field or a non-string value reads as "", so a numeric kid is treated as
            // missing.
            string Str(string name)
            { return e.TryGetValue(name, out var v) && v is string s ? s : ""; }
            // The signature is read from "sig_b64", falling back to "sig" only when "sig_b64" is
            // missing or empty.
            string kid = Str("kid"), pb64 = Str("payload_b64"), sig = Str("sig_b64").Length > 0 ? Str("sig_b64") : Str("sig"), kind = Str("kind");
            // An envelope without a kind is accepted; only a present kind other than "pavlic"
            // fails.
            if (kind.Length > 0 && kind != KindPavlic) return Fail("bad_kind");
            if (string.IsNullOrWhiteSpace(kid)) return Fail("missing_kid");
            if (string.IsNullOrWhiteSpace(pb64) || string.IsNullOrWhiteSpace(sig)) return Fail("missing_sig_or_payload");
            byte[] payloadBytes, sigBytes;
            try
            {
                payloadBytes = Convert.FromBase64String(pb64);
                sigBytes = Convert.FromBase64String(sig);
            }
            catch (FormatException) { return Fail("bad_b64"); }
            RSA key;
            try { key = resolveKey(kid); }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException) { return Fail("unknown_kid"); }
            if (key == null) return Fail("unknown_kid");
            // The resolved key is disposed here, so the resolver must return a fresh instance on
            // each call, as ResolveRsa does.
            using (key)
            {
                // The signature is checked before the payload is parsed, so unsigned bytes never
                // reach ParsePayload or the device check.
                if (!key.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return Fail("bad_signature");
            }
            PavlicPayload p;
            try { p = ParsePayload(payloadBytes); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is InvalidCastException)
            { return Fail("bad_payload"); }
            if (!string.Equals(p.DeviceFingerprint, expectedDevice, StringComparison.OrdinalIgnoreCase)) return Fail("wrong_device");
            // A missing or unparseable expires_at means the licence does not expire. RoundtripKind
            // keeps a trailing Z or offset, so ToUniversalTime converts the parsed value
            // correctly.
            if (!string.IsNullOrWhiteSpace(p.ExpiresAt)
                && DateTime.TryParse(p.ExpiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAt)
                && expiresAt.ToUniversalTime() < utcNow.ToUniversalTime()) return Fail("expired");
            // Revocation is checked only when the payload has an activation id, and matching uses
            // the set's own comparer.
            if (revoked != null && p.OfflineActivationId.Length > 0 && revoked.Contains(p.OfflineActivationId))
                return Fail("revoked");
            return new PavlicVerifyResult(true, "ok", p, kid);

            PavlicVerifyResult Fail(string reason) => new PavlicVerifyResult(false, reason, null, "");
        }

        /// <summary>
        /// Missing fields take defaults. A missing product_code becomes "total-security", but one
        /// that is present and not a string becomes "". Seat and seats_total default to 1, and both
        /// flags default to true. A seat value that is not a boxed int, or a flag that is not a
        /// bool, throws InvalidCastException, which Verify reports as bad_payload.
        /// </summary>
        private static PavlicPayload ParsePayload(byte[] bytes)
        {
            var serializer = new JavaScriptSerializer();
            var o = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            string Str(string name) { return o.TryGetValue(name, out var v) && v is string s ? s : ""; }
            return new PavlicPayload
            {
                ProductCode = o.ContainsKey("product_code") ? Str("product_code") : "total-security",
                LicenceKeyMasked = Str("licence_key_masked"),
                DeviceFingerprint = Str("device_fingerprint"),
                OfflineActivationId = Str("offline_activation_id"),
                Seat = o.TryGetValue("seat", out var s) ? (int)s : 1,
                SeatsTotal = o.TryGetValue("seats_total", out var t) ? (int)t : 1,
                IssuedAt = Str("issued_at"),
                ExpiresAt = Str("expires_at"),
                ScanAllowed = !o.TryGetValue("scan_allowed", out var scan) || (bool)scan,
                UpdateAllowed = !o.TryGetValue("update_allowed", out var upd) || (bool)upd,
            };
        }
    }
}
