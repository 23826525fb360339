/*
 * Loads signed CyleTix definition generations from disk and matches files against them by EICAR
 * text, SHA-256 and MD5. LoadNewest tries three folders and keeps the newest generation that
 * passes Load. Load reads core.evvinex and malware.evvinex through ReadEvvinex, which checks the
 * payload hash and an ECDSA P-256 signature via VerifySignature. LoadCore fills the hex-string
 * sets, and LoadMalware records offsets into one binary table buffer. Scan then reads those sets
 * and binary-searches the buffer with Contains, so Load must finish before Scan is called.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace CyleTix.Legacy
{
    /// <summary>
    /// Signed .evvinex definitions: core.evvinex carries the revoked and legacy hex-string hash lists,
    /// malware.evvinex carries the binary-searched SHA-256, MD5 and allowlist tables.
    /// </summary>
    public sealed class LegacyDefinitions
    {
        /// <summary>
        /// SHA-256 hex of the embedded public key's DER bytes; VerifySignature throws for any key
        /// that hashes differently.
        /// </summary>
        private const string ProductionFingerprint = "940ad6a16ad7ee614e1e61100f2251a5616eb1803be344164c40b56e9ee740b6";
        private const string EicarPrefix = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$";
        private const string EicarSuffix = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        /// <summary>
        /// 256 MiB (268,435,456 bytes); larger files make Scan throw instead of returning a
        /// verdict.
        /// </summary>
        private const long MaximumScanBytes = 256L * 1024 * 1024;
        /// <summary>
        /// Offsets index into _malware; in the bin32 format they stay zero and only _shaCount is
        /// set.
        /// </summary>
        private int _shaOffset, _shaCount, _md5Offset, _md5Count, _allowOffset, _allowCount;
        private byte[] _malware = new byte[0];
        private readonly HashSet<string> _hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _revoked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string Version { get; private set; } = "";
        public DateTimeOffset Created { get; private set; }
        public DateTimeOffset ValidUntilForDisplay { get; private set; } = DateTimeOffset.MaxValue;

        /// <summary>Approximate signature record count across both families (hex + binary).</summary>
        public int RecordCount => _shaCount + _md5Count + _hashes.Count;

        /// <summary>Age in whole days of the loaded definitions generation (0 when fresh or from the future).</summary>
        public int AgeDays(DateTimeOffset now) => DefinitionAge.Days(Created, now);

        /// <summary>Definitions directory that receives updates.</summary>
        public static string UpdateFolder
            => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "CyleTix", "Definitions");

        public static string LastGoodFolder => Path.Combine(UpdateFolder, "last-good");

        /// <summary>Packaged fallback generation.</summary>
        public static string BundledFolder
            => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "CyleTix", "engine");

        /// <summary>Loads the newest valid, verified generation from ProgramData update,
        /// ProgramData last-good, and the packaged fallback.</summary>
        public static LegacyDefinitions LoadNewest()
        {
            // Ties on Created keep the earlier folder, because the comparison below is strict.
            LegacyDefinitions best = null;
            Exception last = null;
            foreach (string folder in new[] { UpdateFolder, LastGoodFolder, BundledFolder })
            {
                try
                {
                    // A folder with no core.evvinex is skipped without being recorded as an error.
                    if (!File.Exists(Path.Combine(folder, "core.evvinex"))) continue;
                    LegacyDefinitions candidate = Load(folder);
                    if (best == null || candidate.Created > best.Created) best = candidate;
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException
                    || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException
                    || ex is FormatException || ex is ArgumentException) { last = ex; }
            }
            // The last caught exception is attached only when no folder produced a valid
            // generation.
            return best ?? throw new InvalidDataException("No valid CyleTix definitions were found", last);
        }

        public static LegacyDefinitions Load(string folder)
        {
            var result = new LegacyDefinitions();
            var core = ReadEvvinex(Path.Combine(folder, "core.evvinex"));
            var malware = ReadEvvinex(Path.Combine(folder, "malware.evvinex"));
            if (core.Version != malware.Version) throw new InvalidDataException("Mixed EVVINEX generations");
            result.Version = core.Version;
            result.Created = core.Created;
            // Created comes from core alone, but the displayed expiry is the earlier of the two
            // files' expiries.
            result.ValidUntilForDisplay = core.ValidUntilForDisplay < malware.ValidUntilForDisplay ? core.ValidUntilForDisplay : malware.ValidUntilForDisplay;
            result.LoadCore(core.Payload);
            result.LoadMalware(malware);
            return result;
        }

        public static EvvinexContent ReadEvvinex(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            // Layout: "PAV1", a 4-byte metadata length in BitConverter byte order, JSON metadata,
            // then the payload; 9 bytes is the smallest file with a one-byte header.
            if (file.Length < 9 || file[0] != 'P' || file[1] != 'A' || file[2] != 'V' || file[3] != '1')
                throw new InvalidDataException("Invalid EVVINEX magic");
            uint metaLength = BitConverter.ToUInt32(file, 4);
            // The length is checked as a long against file.Length - 8, so the int casts below
            // cannot go negative.
            if (metaLength == 0 || metaLength > 65536 || metaLength > file.Length - 8L)
                throw new InvalidDataException("Invalid EVVINEX header length");
            var meta = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(file, 8, (int)metaLength));
            string Text(string name) => meta.TryGetValue(name, out var v) && v is string s ? s : throw new InvalidDataException("Invalid EVVINEX metadata");
            // recordCount must deserialize as a non-negative int; a string or fractional value is
            // rejected.
            int count = meta.TryGetValue("recordCount", out var c) && c is int n && n >= 0 ? n : throw new InvalidDataException("Invalid EVVINEX metadata");
            string created = Text("createdUtc"), expires = Text("expiresUtc");
            if (Text("magic") != "EVVINEX1" || !DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var createdAt)
                || !DateTimeOffset.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiresAt))
                throw new InvalidDataException("Unreadable EVVINEX metadata");
            // Example: a 1000-byte file with metaLength 200 gives a 792-byte payload starting at
            // offset 208.
            byte[] payload = new byte[file.Length - 8 - (int)metaLength];
            Buffer.BlockCopy(file, 8 + (int)metaLength, payload, 0, payload.Length);
            // The payload digest is compared case-insensitively with the metadata's sha256 before
            // any signature work.
            using (var sha = SHA256.Create()) if (!string.Equals(Hex(sha.ComputeHash(payload)), Text("sha256"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("EVVINEX payload hash mismatch");
            // The signed text is eight metadata fields, each followed by a newline, so it must
            // contain exactly 8 newlines.
            string signedText = string.Join("\n", Text("magic"), Text("format"), Text("version"), created, expires, Text("category"), count.ToString(CultureInfo.InvariantCulture), Text("sha256")) + "\n";
            // A field with an embedded newline raises the count above 8 and is rejected here,
            // which stops text moving between fields.
            if (signedText.Count(c => c == '\n') != 8 || !VerifySignature(Encoding.UTF8.GetBytes(signedText), Convert.FromBase64String(Text("signature"))))
                throw new InvalidDataException("EVVINEX signature rejected");
            return new EvvinexContent(Text("version"), Text("category"), Text("format"), count, createdAt, expiresAt, payload);
        }

        public static bool VerifySignature(byte[] data, byte[] signature)
        {
            // A raw P-256 signature is r and s at 32 bytes each; any other length fails without
            // loading the key.
            if (signature.Length != 64) return false;
            using (var stream = typeof(LegacyDefinitions).Assembly.GetManifestResourceStream("trusted-public.pem") ?? throw new InvalidDataException("Definition public key missing"))
            using (var reader = new StreamReader(stream))
            {
                // Strips PEM armor lines (those starting with '-') and joins the base64 body into
                // DER bytes.
                byte[] spki = Convert.FromBase64String(string.Concat(reader.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-"))));
                // A P-256 SubjectPublicKeyInfo is 91 bytes, and it must also hash to
                // ProductionFingerprint.
                using (var digest = SHA256.Create())
                    if (spki.Length != 91 || !string.Equals(Hex(digest.ComputeHash(spki)), ProductionFingerprint, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Definition public key rejected");
                // After the 26-byte DER header and the 0x04 uncompressed-point byte, X occupies
                // bytes 27–58 and Y bytes 59–90.
                using (var key = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = spki.Skip(27).Take(32).ToArray(), Y = spki.Skip(59).Take(32).ToArray() }
                })) return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
            }
        }

        /// <summary>
        /// core.evvinex's payload is itself a JSON envelope whose inner base64 "payload" carries a
        /// second signature under the same key.
        /// </summary>
        private void LoadCore(byte[] envelopeBytes)
        {
            var envelope = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(envelopeBytes));
            // The signature covers the base64-decoded inner payload bytes, not the envelope text.
            byte[] payload = Convert.FromBase64String((string)envelope["payload"]);
            if (!VerifySignature(payload, Convert.FromBase64String((string)envelope["signature"])))
                throw new InvalidDataException("Invalid definitions signature");
            var root = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            if (root.TryGetValue("revokedHashes", out var revoked))
                foreach (object item in AsSequence(revoked)) _revoked.Add((string)item);
            if (root.TryGetValue("hashes", out var legacyHashes))
                foreach (object item in AsSequence(legacyHashes)) _hashes.Add((string)((IDictionary<string, object>)item)["sha256"]);
        }

        private void LoadMalware(EvvinexContent content)
        {
            var payload = content.Payload;
            _malware = payload;
            // bin32 is a bare run of 32-byte SHA-256 digests whose length must equal RecordCount ×
            // 32.
            if (content.Format == "cyletix-evvinex-bin32")
            {
                if (payload.Length != content.RecordCount * 32L) throw new InvalidDataException("Invalid binary EVVINEX length");
                _shaCount = content.RecordCount;
                return;
            }
            // A PMS1 header is four magic bytes plus four uint32 counts (SHA, MD5, custom, allow),
            // 20 bytes in all.
            if (content.Format != "cyletix-evvinex-multi1" || payload.Length < 20 || payload[0] != 'P' || payload[1] != 'M' || payload[2] != 'S' || payload[3] != '1')
                throw new InvalidDataException("Invalid PMS1 header");
            _shaCount = checked((int)BitConverter.ToUInt32(payload, 4));
            _md5Count = checked((int)BitConverter.ToUInt32(payload, 8));
            int customCount = checked((int)BitConverter.ToUInt32(payload, 12));
            _allowCount = checked((int)BitConverter.ToUInt32(payload, 16));
            // Example: counts 2, 3, 1, 1 give MD5 at 20+64=84, allow at 84+48+10=142, and a
            // required length of 174.
            _shaOffset = 20; _md5Offset = checked(_shaOffset + _shaCount * 32); _allowOffset = checked(_md5Offset + _md5Count * 16 + customCount * 10);
            // Allowlist entries are excluded from RecordCount; in the example RecordCount must be
            // 2+3+1=6.
            if (checked(_allowOffset + _allowCount * 32L) != payload.Length || _shaCount + _md5Count + customCount != content.RecordCount)
                throw new InvalidDataException("PMS1 length/count mismatch");
        }

        /// <summary>
        /// Returns null for clean, or a detection name; order matters, because revocation and
        /// allowlist override both hash families.
        /// </summary>
        public string Scan(string path)
        {
            // FileShare.ReadWrite | FileShare.Delete lets files held open by other processes still
            // be scanned.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length == 0) return null;
                if (stream.Length > MaximumScanBytes) throw new IOException("File is larger than the Windows 7 scan limit");
                // IsEicar may read the whole stream, so the position is rewound before hashing.
                if (IsEicar(stream)) return "EICAR-Test-File";
                stream.Position = 0;
                byte[] shaBytes; using (var hasher = SHA256.Create()) shaBytes = hasher.ComputeHash(stream);
                string sha = Hex(shaBytes);
                // Hex is upper case; the sets compare case-insensitively, so lower-case definition
                // strings still match.
                if (_revoked.Contains(sha) || Contains(_allowOffset, _allowCount, 32, shaBytes))
                    return null;
                // A hit in either the binary SHA table or core's legacy list gives the same
                // detection name.
                if (Contains(_shaOffset, _shaCount, 32, shaBytes) || _hashes.Contains(sha)) return "CyleTix.EVVINEX.SHA256";
                // MD5 is only checked for MZ-prefixed images and the recognized file extensions.
                if (_md5Count == 0 || !IsMd5Eligible(stream, path)) return null;
                // IsMd5Eligible moved the position, so the stream is rewound again before the MD5
                // pass.
                stream.Position = 0;
                using (var md5 = MD5.Create()) if (!Contains(_md5Offset, _md5Count, 16, md5.ComputeHash(stream))) return null;
                // An MD5 hit is reported only when WindowsPublisherTrust.IsMicrosoftWindows
                // returns false for the open handle.
                return WindowsPublisherTrust.IsMicrosoftWindows(path, stream.SafeFileHandle) ? null : "CyleTix.EVVINEX.MD5";
            }
        }

        private static bool IsMd5Eligible(Stream stream, string path)
        {
            // Files under 64 bytes are never MD5-checked, whatever their extension.
            if (stream.Length < 64) return false;
            stream.Position = 0;
            // Both conditions are checked; the extension test applies when the first two bytes are
            // not "MZ".
            return (stream.ReadByte() == 'M' && stream.ReadByte() == 'Z') || Md5Extensions.Contains(Path.GetExtension(path));
        }

        private static readonly HashSet<string> Md5Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".scr", ".sys", ".msi", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".hta", ".jar", ".apk", ".doc", ".docx", ".xls", ".xlsx", ".pdf", ".zip", ".rar", ".7z" };

        private static bool IsEicar(Stream stream)
        {
            // The prefix and suffix together are 68 characters, so only files of 68–128 bytes can
            // match.
            if (stream.Length < 68 || stream.Length > 128) return false;
            stream.Position = 0;
            var data = new byte[(int)stream.Length];
            if (stream.Read(data, 0, data.Length) != data.Length) return false;
            string value = Encoding.ASCII.GetString(data);
            // After the 68-character string, only whitespace or Ctrl-Z (0x1A) may follow.
            return value.StartsWith(EicarPrefix + EicarSuffix, StringComparison.Ordinal) && value.Substring(68).All(c => c == '\r' || c == '\n' || c == ' ' || c == '\t' || c == '\x1A');
        }

        private bool Contains(int start, int count, int width, byte[] digest)
        {
            // Requires each table to be sorted ascending by unsigned bytes; unsorted data gives
            // false misses.
            int low = 0, high = count - 1;
            while (low <= high)
            {
                // Example: count 5 starts with low 0, high 4, middle 2, so entry 2 at start + 2 ×
                // width is compared first.
                int middle = low + ((high - low) >> 1), compare = 0, offset = start + middle * width;
                // Bytes are compared until the first difference, which decides which half to keep.
                for (int i = 0; i < width && compare == 0; i++) compare = _malware[offset + i].CompareTo(digest[i]);
                if (compare == 0) return true;
                if (compare < 0) low = middle + 1; else high = middle - 1;
            }
            return false;
        }

        public static IEnumerable<object> AsSequence(object value)
        {
            if (value == null) return Enumerable.Empty<object>();
            // Strings and JSON objects are enumerable too, so they are rejected explicitly before
            // the cast.
            if (value is string || value is IDictionary<string, object> || !(value is IEnumerable enumerable)) throw new InvalidDataException("Expected a JSON array");
            return enumerable.Cast<object>();
        }

        public static Dictionary<string, object> ParseJsonObject(string json) => Json().Deserialize<Dictionary<string, object>>(json);
        public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        /// <summary>
        /// A new serializer per call; RecursionLimit 16 caps JSON nesting depth and MaxJsonLength
        /// lifts the size cap.
        /// </summary>
        private static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 16 };

        /// <summary>
        /// Immutable view of one verified file: metadata fields plus the payload bytes that follow
        /// the JSON header.
        /// </summary>
        public sealed record EvvinexContent(string Version, string Category, string Format, int RecordCount, DateTimeOffset Created, DateTimeOffset ValidUntilForDisplay, byte[] Payload);
    }
}
