/*
 * Runs offline licence activation for one PC. A device-bound phone activation ID is created once
 * and kept in a pending file under the data directory; the export step writes it, with its nonce
 * and fingerprint, into a JSON request. There are two import routes: a signed .pavlic file and a
 * phone/email response code. Both are checked against the current hardware ID, the current UTC
 * time and a local revocation set, and both turn reason codes into user messages. On success they
 * build an active LicenseEntitlement, save it through SecureLicenseStore and record metadata.
 * ImportPhoneResponse compares the code's nonce with that pending ID, so the ID must exist before
 * support issues the code. The file also holds quarantine vault data types and the data-directory
 * path rules.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

namespace CyleTix.Legacy
{
    /// <summary>
    /// Data holder for one quarantined file. String properties start empty rather than null, and
    /// RestoreStatus starts as "quarantined".
    /// </summary>
    public sealed class VaultRecord
    {
        public string Id { get; set; } = "";
        public string OriginalPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public string DetectionName { get; set; } = "";
        public string Verdict { get; set; } = "";
        public DateTime QuarantinedUtc { get; set; }
        public string SourceScanId { get; set; } = "";
        public string RestoreStatus { get; set; } = "quarantined";
    }

    /// <summary>
    /// Immutable result: the outcome, record and reason are set only through the constructor.
    /// </summary>
    public sealed class VaultActionResult
    {
        public VaultActionResult(VaultOutcome outcome, VaultRecord record, string reason)
        {
            Outcome = outcome;
            Record = record;
            Reason = reason;
        }

        public VaultOutcome Outcome { get; }
        public VaultRecord Record { get; }
        public string Reason { get; }
    }

    public static class LegacyPaths
    {
        // $env:CYLETIX_DATA_DIR or %LOCALAPPDATA%\CyleTix.
        public static string DataDir
        {
            // An unset or empty variable falls back to the local app data folder. A set value is
            // made absolute, so a relative value resolves against the current working directory.
            get
            {
                string env = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");
                if (string.IsNullOrEmpty(env)) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleTix");
                return Path.GetFullPath(env);
            }
        }

        /// <summary>
        /// Recomputed on every access, so the vault follows DataDir if the environment variable
        /// changes while the program runs.
        /// </summary>
        public static string VaultDir => Path.Combine(DataDir, "vault");

        /// <summary>
        /// Builds the same vault layout under a given root and ignores the CYLETIX_DATA_DIR
        /// override.
        /// </summary>
        public static string VaultDirUnder(string localAppData) => Path.Combine(localAppData, "CyleTix", "vault");
    }

    // ------------------------------
    // OfflineActivation
    // Generate a Phone Offline Activation ID (pai1:...), export an activation
    // request, import a .pavlic licence token, import a Phone/Email response code.
    // ------------------------------
    public static class OfflineActivation
    {
        // Test key overrides.
        internal static string TestRsaPem;
        /// <summary>
        /// These override fields are passed unchanged to the OfflinePublicKeys resolvers on every
        /// import.
        /// </summary>
        internal static string TestRsaKid;
        internal static string TestPhonePem;

        /// <summary>
        /// All three files live under DataDir and are resolved again on each access.
        /// </summary>
        static string PendingOaiPath => Path.Combine(LegacyPaths.DataDir, "offline-phone-oai.txt");
        static string RevocationPath => Path.Combine(LegacyPaths.DataDir, "offline-revoked.txt");
        static string MetaPath => Path.Combine(LegacyPaths.DataDir, "offline-activation-meta.txt");

        /// <summary>
        /// Returns the display form of the ID. The pending file is reused only if it parses and its
        /// fingerprint matches HardwareId.Get(), ignoring case. In any other case a new ID is
        /// created and overwrites the file: the file is missing, does not parse, or came from
        /// another machine, for example because the data directory was copied.
        /// </summary>
        public static string GetOrCreatePhoneId()
        {
            // Reuse the pending ID for this device; only mint once.
            if (File.Exists(PendingOaiPath))
            {
                PhoneActivationId existing;
                if (PhoneCodec.TryParseId(File.ReadAllText(PendingOaiPath).Trim(), out existing)
                    && existing != null
                    && string.Equals(existing.DeviceFingerprintHex, HardwareId.Get(), StringComparison.OrdinalIgnoreCase))
                    return existing.Display;
            }
            var fp = HardwareId.Get();
            var id = PhoneCodec.CreateId(fp);
            // DataDir may not exist yet on a first run, so it is created before the write.
            Directory.CreateDirectory(LegacyPaths.DataDir);
            File.WriteAllText(PendingOaiPath, id.Display + Environment.NewLine);
            return id.Display;
        }

        /// <summary>
        /// When Ok is false, Path, RequestId and PhoneActivationId are empty strings and Message
        /// names the exception type.
        /// </summary>
        public sealed record ExportResult(bool Ok, string Path, string RequestId, string PhoneActivationId, string Message);

        public static ExportResult ExportRequest(string licenceKey, string destPath)
        {
            try
            {
                // Exporting a request also creates or refreshes the pending ID that phone
                // responses are later checked against.
                var displayId = GetOrCreatePhoneId();
                PhoneActivationId parsed;
                PhoneCodec.TryParseId(displayId, out parsed);
                // The request ID reuses the nonce, so the request and the phone ID stay linked; a
                // nonce hex of "ab12cd" gives "REQ-ab12cd".
                var requestId = "REQ-" + parsed.NonceHex;

                var js = new JavaScriptSerializer();
                // A null licence key becomes an empty string; otherwise the key is trimmed and
                // upper-cased before it is written.
                var obj = new Dictionary<string, object>
                {
                    ["format_version"] = 1,
                    ["kind"] = "pavreq",
                    ["product_code"] = parsed.ProductCode,
                    ["licence_key"] = (licenceKey ?? "").Trim().ToUpperInvariant(),
                    ["device_fingerprint"] = parsed.DeviceFingerprintHex,
                    ["os"] = Environment.OSVersion.VersionString,
                    ["app_version"] = "1.0.3.4",
                    ["nonce"] = parsed.NonceHex,
                    ["request_id"] = requestId,
                    ["requested_at"] = DateTime.UtcNow.ToString("o"),
                    ["seat_hint"] = "1",
                    ["phone_activation_id"] = parsed.Display,
                };
                var json = js.Serialize(obj);
                // GetFullPath runs first so a bare file name still yields its parent directory,
                // which is then created if missing.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath)));
                // Written as UTF-8 without a byte order mark, with a single trailing newline.
                File.WriteAllText(destPath, json + "\n", new UTF8Encoding(false));
                return new ExportResult(true, destPath, requestId, parsed.Display,
                    "Activation request saved.");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is FormatException)
            {
                return new ExportResult(false, "", "", "", "Could not save the request (" + ex.GetType().Name + ").");
            }
        }

        public sealed record ImportResult(bool Ok, string Reason, LicenseEntitlement Entitlement, string Message);

        /// <summary>
        /// Reads the token and passes it to PavlicVerifier with a key resolver, this PC's
        /// fingerprint, the current time and the revocation set. On success it builds and saves the
        /// entitlement. Failures come back as an ImportResult, not an exception, for the exception
        /// types listed in the filter.
        /// </summary>
        public static ImportResult ImportLicence(string pavlicPath, string fullKeyHint = null)
        {
            try
            {
                if (!File.Exists(pavlicPath))
                    return new ImportResult(false, "missing_file", null, "Licence file not found.");
                var text = File.ReadAllText(pavlicPath);
                // The verifier supplies the token's key ID, and the resolver looks up the matching
                // RSA key, taking the test overrides into account.
                var res = PavlicVerifier.Verify(text,
                    kid => OfflinePublicKeys.ResolveRsa(kid, TestRsaPem, TestRsaKid),
                    HardwareId.Get(), DateTime.UtcNow, LoadRevoked());
                if (!res.Ok || res.Payload == null)
                {
                    // Known reason codes get specific messages; any other code is shown raw inside
                    // the generic message.
                    var reason = res.Reason == "bad_signature" ? "Licence signature invalid (tampered or wrong key)."
                               : res.Reason == "wrong_device" ? "Licence is bound to a different PC."
                               : res.Reason == "expired" ? "Licence has expired."
                               : res.Reason == "revoked" ? "Licence activation was revoked."
                               : res.Reason == "unknown_kid" ? "Unknown issuer key id. Update CyleTix or use a matching licence."
                               : "Licence could not be verified (" + res.Reason + ").";
                    return new ImportResult(false, res.Reason, null, reason);
                }

                var p = res.Payload;
                DateTime? expiresUtc = null;
                // RoundtripKind keeps a "Z" or offset from the payload before the value is
                // converted to UTC. A missing or unparsable expiry stays null and is shown as
                // "term end"; an unparsable issue date falls back to now.
                if (!string.IsNullOrWhiteSpace(p.ExpiresAt) && DateTime.TryParse(p.ExpiresAt, null, DateTimeStyles.RoundtripKind, out var ex0))
                    expiresUtc = ex0.ToUniversalTime();
                var issued = !string.IsNullOrWhiteSpace(p.IssuedAt) && DateTime.TryParse(p.IssuedAt, null, DateTimeStyles.RoundtripKind, out var is0)
                    ? is0.ToUniversalTime() : DateTime.UtcNow;

                // Seat counts are raised to at least 1, so a payload SeatsTotal of 0 is stored as
                // 1. An empty masked key is stored as "OFFLINE".
                var entitlement = new LicenseEntitlement(
                    LicenseStatus.Active,
                    p.LicenceKeyMasked.Length == 0 ? "OFFLINE" : p.LicenceKeyMasked,
                    expiresUtc,
                    0,
                    Math.Max(1, p.SeatsTotal),
                    Math.Max(1, p.Seat),
                    DateTime.UtcNow,
                    p.UpdateAllowed,
                    p.ScanAllowed,
                    "https://vendor.example/renew",
                    "https://vendor.example",
                    DateTime.UtcNow);

                // The entitlement is saved before Remember runs; a failed metadata write does not
                // undo the save, because Remember swallows its IO errors.
                SecureLicenseStore.SaveSecure(entitlement, string.IsNullOrWhiteSpace(fullKeyHint) ? "" : fullKeyHint.Trim().ToUpperInvariant(), issued);
                Remember(p.OfflineActivationId, res.Kid, pavlicPath);

                return new ImportResult(true, "ok", entitlement,
                    "Offline licence imported. Valid until " + (expiresUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "term end") + ".");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException || ex is ArgumentException || ex is NotSupportedException)
            {
                return new ImportResult(false, "error", null, "Licence could not be read (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Verifies a typed response code with the phone issuer key, then checks its nonce against
        /// the pending ID before saving an entitlement. Only IO and access errors are caught, which
        /// is a narrower filter than ImportLicence uses.
        /// </summary>
        public static ImportResult ImportPhoneResponse(string responseCode, string fullKeyHint = null)
        {
            try
            {
                // The phone resolver takes no key ID; only the test PEM override is passed in.
                var res = PhoneCodec.VerifyResponse(responseCode,
                    () => OfflinePublicKeys.ResolvePhone(TestPhonePem),
                    HardwareId.Get(), DateTime.UtcNow, LoadRevoked());
                if (!res.Ok || res.Payload == null)
                {
                    var reason = res.Reason == "bad_signature" ? "Response code signature invalid (typo or tampered)."
                               : res.Reason == "wrong_device" ? "Response code is for a different PC."
                               : res.Reason == "expired" ? "Licence in response code has expired."
                               : res.Reason == "revoked" ? "This activation was revoked."
                               : res.Reason == "unknown_kid" ? "Unknown phone issuer key. Update CyleTix."
                               : res.Reason == "bad_format" || res.Reason == "bad_prefix" ? "Response code format not recognised."
                               : "Response code could not be verified (" + res.Reason + ").";
                    return new ImportResult(false, res.Reason, null, reason);
                }

                var r = res.Payload;

                // Nonce must match the pending request (nonce binding).
                if (File.Exists(PendingOaiPath))
                {
                    PhoneActivationId pending;
                    if (PhoneCodec.TryParseId(File.ReadAllText(PendingOaiPath).Trim(), out pending)
                        && pending != null
                        && !pending.Nonce.SequenceEqual(r.Nonce))
                        return new ImportResult(false, "nonce_mismatch", null, "Response code does not match this PC's Offline Activation ID. Ask support to re-issue for the ID shown here.");
                }

                // The label takes the first four hex characters of the activation ID, so
                // "3f9a0c..." becomes "PHONE-3f9a". Seat is fixed at 1, and SeatsTotal is cast to
                // int and raised to at least 1.
                var entitlement = new LicenseEntitlement(
                    LicenseStatus.Active,
                    "PHONE-" + r.ActivationIdHex.Substring(0, 4),
                    r.ExpiresUtc,
                    0,
                    Math.Max(1, (int)r.SeatsTotal),
                    1,
                    DateTime.UtcNow,
                    r.UpdateAllowed,
                    r.ScanAllowed,
                    "https://vendor.example/renew",
                    "https://vendor.example",
                    DateTime.UtcNow);

                SecureLicenseStore.SaveSecure(entitlement, string.IsNullOrWhiteSpace(fullKeyHint) ? "" : fullKeyHint.Trim().ToUpperInvariant(), DateTime.UtcNow);
                // Phone imports record a fixed key ID and the literal source "phone-response" in
                // place of a file path.
                Remember(r.ActivationIdHex, "offline-phone-qa-1", "phone-response");

                return new ImportResult(true, "ok", entitlement,
                    "Phone/email activation successful. Valid until " + (r.ExpiresUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "term end") + ".");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new ImportResult(false, "error", null, "Response code could not be processed (" + ex.GetType().Name + ").");
            }
        }

        // Revocation ledger (device-side, hex activation_id per line)
        public static void MarkRevokedLocally(string activationId)
        {
            // Blank IDs are ignored. Entries are only ever appended, and repeats do no harm
            // because LoadRevoked reads them into a set.
            if (string.IsNullOrWhiteSpace(activationId)) return;
            Directory.CreateDirectory(LegacyPaths.DataDir);
            File.AppendAllText(RevocationPath, activationId.Trim() + Environment.NewLine);
        }

        /// <summary>
        /// Each line is trimmed, and blank lines and lines starting with '#' are skipped. Matching
        /// ignores case, so "AB12" and "ab12" are treated as the same ID.
        /// </summary>
        static HashSet<string> LoadRevoked()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(RevocationPath))
                    foreach (var line in File.ReadAllLines(RevocationPath))
                    {
                        var t = line.Trim();
                        if (t.Length > 0 && t[0] != '#') set.Add(t);
                    }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Fail-soft on revocation: treat as not revoked rather than blocking.
            }
            return set;
        }

        /// <summary>
        /// Overwrites the metadata file each time, so only the most recent import is kept, as
        /// newline-separated key=value lines with a UTC timestamp.
        /// </summary>
        static void Remember(string activationId, string kid, string source)
        {
            try
            {
                Directory.CreateDirectory(LegacyPaths.DataDir);
                File.WriteAllText(MetaPath,
                    "activation_id=" + activationId + "\nkid=" + kid + "\nsource=" + source
                    + "\nimported_utc=" + DateTime.UtcNow.ToString("o") + "\n");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* best-effort */ }
        }
    }
}
