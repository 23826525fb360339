/*
 * Builds and reads offline phone activation codes. CreateId packs the device fingerprint, a random
 * nonce and a day count into 30 bytes with a CRC-16, and shows them as "PA1-" followed by grouped
 * Base32; TryParseId reverses this and checks the CRC. VerifyResponse decodes a "PR1" code into a
 * 40-byte payload followed by a 64-byte ECDSA P-256 signature. It verifies the signature with the
 * resolved key, then checks the device fingerprint, expiry and revocation list, and returns a
 * reason code instead of throwing for the exception types it catches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyleTix.Legacy
{
    // Offline phone-challenge v1. SHA-256 + ECDSA P-256.
    public sealed record PhoneVerifyResult(bool Ok, string Reason, PhoneResponse? Payload);

    /// <summary>
    /// The layout as read by VerifyResponse: byte 0 is the version, bytes 2-17 the fingerprint,
    /// 18-25 the nonce, 26-33 the activation id, 34 the seat count, 35-38 the big-endian expiry in
    /// Unix seconds, and 39 the flags. Byte 1 is not read.
    /// </summary>
    public sealed class PhoneResponse  // 40B payload
    {
        public byte[] Nonce { get; set; } = Array.Empty<byte>();
        public byte[] ActivationId { get; set; } = Array.Empty<byte>();
        public byte SeatsTotal { get; set; }
        public uint ExpiresUnix { get; set; }
        public byte Flags { get; set; }
        public string ActivationIdHex => LegacyHex.Upper(ActivationId);
        /// <summary>
        /// Bit 0 allows scanning and bit 1 allows updates; other flag bits are ignored.
        /// </summary>
        public bool ScanAllowed => (Flags & 0b01) != 0;
        public bool UpdateAllowed => (Flags & 0b10) != 0;
        /// <summary>
        /// An expiry of zero means none, so VerifyResponse skips the expiry check.
        /// </summary>
        public DateTime? ExpiresUtc => ExpiresUnix == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(ExpiresUnix).UtcDateTime;
    }

    /// <summary>
    /// The 30-byte layout: byte 0 is the version, 1 the product id, 2-17 the fingerprint, 18-25 the
    /// nonce, 26-27 a big-endian day count, and 28-29 a CRC-16 over the first 28 bytes.
    /// </summary>
    public sealed class PhoneActivationId  // 30B payload
    {
        public byte ProductCodeId { get; set; }
        public byte[] DeviceFingerprint { get; set; } = Array.Empty<byte>();
        public byte[] Nonce { get; set; } = Array.Empty<byte>();
        public string Display { get; set; } = "";
        public string DeviceFingerprintHex => LegacyHex.Upper(DeviceFingerprint);
        public string NonceHex => LegacyHex.Upper(Nonce);
        public string ProductCode => ProductCodeId == 1 ? "total-security" : $"product-{ProductCodeId}";
    }

    public static class PhoneCodec
    {
        public const string OaiPrefix = "PA1";
        public const string ResponsePrefix = "PR1";
        public const byte ProductTotalSecurity = 1;
        private const byte Version = 1;

        public static PhoneActivationId CreateId(string deviceFingerprintHex)
        {
            var fp = ParseFingerprint(deviceFingerprintHex);
            var nonce = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            // The day count runs from a fixed epoch, and only its low 16 bits are stored in bytes
            // 26-27.
            int day = (int)(DateTime.UtcNow.Date - new DateTime(2020, 1, 1)).TotalDays;
            var payload = new byte[30];
            payload[0] = Version;
            payload[1] = ProductTotalSecurity;
            Buffer.BlockCopy(fp, 0, payload, 2, 16);
            Buffer.BlockCopy(nonce, 0, payload, 18, 8);
            payload[26] = (byte)(day >> 8); payload[27] = (byte)day;
            // The CRC covers bytes 0-27 only, so the two bytes it is written into are left out.
            ushort crc = Crc16(payload, 28);
            payload[28] = (byte)(crc >> 8); payload[29] = (byte)crc;
            return new PhoneActivationId
            {
                ProductCodeId = ProductTotalSecurity,
                DeviceFingerprint = fp,
                Nonce = nonce,
                Display = OaiPrefix + "-" + CrockfordBase32.Encode(payload, 5),
            };
        }

        public static bool TryParseId(string? display, out PhoneActivationId? id)
        {
            id = null;
            try
            {
                // Spaces are removed here; dashes are left for Decode to skip.
                var trimmed = (display ?? "").Trim().ToUpperInvariant().Replace(" ", "");
                if (!trimmed.StartsWith(OaiPrefix, StringComparison.Ordinal)) return false;
                var payload = CrockfordBase32.Decode(trimmed.Substring(OaiPrefix.Length).TrimStart('-'));
                // 48 characters decode to exactly 30 bytes. Longer input is accepted, and Resize
                // cuts it to 30 bytes before the CRC check.
                if (payload.Length < 30 || payload[0] != Version) return false;
                Array.Resize(ref payload, 30);
                int crc = (payload[28] << 8) | payload[29];
                if (crc != Crc16(payload, 28)) return false;
                id = new PhoneActivationId
                {
                    ProductCodeId = payload[1],
                    DeviceFingerprint = payload.Skip(2).Take(16).ToArray(),
                    Nonce = payload.Skip(18).Take(8).ToArray(),
                    Display = OaiPrefix + "-" + CrockfordBase32.Encode(payload, 5),
                };
                return true;
            }
            catch (FormatException) { return false; }
        }

        public static PhoneVerifyResult VerifyResponse(string responseCode, Func<ECDsa?> resolveKey,
            string expectedDeviceHex, DateTime utcNow, ISet<string>? revoked)
        {
            try
            {
                var normalized = (responseCode ?? "").Trim().ToUpperInvariant().Replace(" ", "");
                if (!normalized.StartsWith(ResponsePrefix, StringComparison.Ordinal))
                    return Fail("bad_prefix");
                var blob = CrockfordBase32.Decode(normalized.Substring(ResponsePrefix.Length).TrimStart('-'));
                // Only 104-byte or 105-byte blobs pass. Any 105th byte is ignored, since only the
                // first 104 bytes are used.
                if (blob.Length < 40 + 64) return Fail("too_short");
                if (blob.Length > 40 + 65) return Fail("too_long");
                var payload = blob.Take(40).ToArray();
                // The 64 signature bytes are raw r followed by s, the fixed-size format that this
                // ECDsa.VerifyData overload expects by default.
                var sig = blob.Skip(40).Take(64).ToArray();
                if (payload[0] != Version) return Fail("bad_format");
                // resolveKey is called once per verification, and the key it returns is disposed
                // afterwards.
                using (var key = resolveKey())
                {
                    if (key == null) return Fail("unknown_kid");
                    if (!key.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return Fail("bad_signature");
                }
                // The fingerprint bytes are compared only after the signature passes. A
                // fingerprint that is not 32 characters throws ArgumentException, which is
                // reported as "error".
                if (!ParseFingerprint(expectedDeviceHex).SequenceEqual(payload.Skip(2).Take(16))) return Fail("wrong_device");
                var resp = new PhoneResponse
                {
                    Nonce = payload.Skip(18).Take(8).ToArray(),
                    ActivationId = payload.Skip(26).Take(8).ToArray(),
                    SeatsTotal = payload[34],
                    ExpiresUnix = (uint)(payload[35] << 24 | payload[36] << 16 | payload[37] << 8 | payload[38]),
                    Flags = payload[39],
                };
                var exp = resp.ExpiresUtc;
                if (exp != null && exp.Value < utcNow.ToUniversalTime()) return Fail("expired");
                // The revocation set is matched against ActivationIdHex, so its entries must use
                // that same string form of the 8 activation bytes.
                if (revoked != null && revoked.Contains(resp.ActivationIdHex)) return Fail("revoked");
                return new PhoneVerifyResult(true, "ok", resp);
            }
            catch (FormatException) { return Fail("bad_format"); }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException) { return Fail("error"); }

            PhoneVerifyResult Fail(string reason) => new(false, reason, null);
        }

        private static byte[] ParseFingerprint(string? hex)
        {
            var h = (hex ?? "").Trim();
            // Exactly 32 characters after trimming, which is 16 bytes once parsed.
            if (h.Length != 32) throw new ArgumentException("device fingerprint must be 32 hex chars.");
            return LegacyHex.Parse(h);
        }

        /// <summary>
        /// A bitwise CRC-16 with polynomial 0x1021, initial value 0xFFFF, most significant bit
        /// first and no final XOR. It covers only the first `length` bytes of data.
        /// </summary>
        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
