/*
 * Supplies the public keys for checking offline licence envelopes (RSA) and phone response codes
 * (ECDSA P-256). A PEM passed in by the caller takes precedence. Otherwise the key comes from the
 * embedded SubjectPublicKeyInfo constants, and for RSA the key id picks which one. The keys are
 * built by parsing DER by hand: the RSA path walks the SPKI structure to the modulus and exponent,
 * and the EC path reads fixed offsets. Both resolvers return a new key object on each call and
 * return null when no key applies.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace CyleTix.Legacy
{
    /// <summary>Pinned offline verification keys + resolution (RSA for Pavlic, ECDSA phone).</summary>
    public static class OfflinePublicKeys
    {
        public const string DefaultQaKid = "offline-lic-qa-1";
        public const string DefaultPhoneKid = "offline-phone-qa-1";
        public const string ProductionRsaKid = "offline-lic-prod-1";

        private const string RsaProductionSpki =
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA43C32mfjyHDUSlVZpHi4Qgw+o1UqKr+xorfCxN4b3c05k44rjo0Ix570H7XJ5DbgPLuhOK/Ru6AlS3xYhZipGp3Vtzf34fDhXiCQOll/Ft1qjBMcKRQxuT65nSdgAQpV2/EKIWdwmIxIqzCI54ZRI9LuRg8TZSeXs5MrehSlG9vTVlOJNVb8NsFtB5z5CZCUL1kmUWFfQPz7L4kzfuoTkxmGnvsHGxA4F+sf1hkMaMUNao0520RgDBKa5YVhmpoHOI7OA3Xz2KvJsEnBO60tyJGiBdujCpvhUnXU3Qhjr17/nllA73Ri5xM+OfSQZKxsUO6otbyP+qjklKJkvQPvIZ2afhn7+DL1SKXtNkkbGlFb0lm3XQW0YPYZTuK12dUl7M6owdaxT+nm/ohv5NYQnp4fkDBm1CbSDWFgnFTldRHUOsamTfP/lP1UiHXU/1Q/+PKX6VU2jb4f7OHsHBZ5D0K+sl7cRW8stQLSYmmS1OjxuqwTMbIO98UAefef3Nj9AgMBAAE=";

        private const string EcPhoneProductionSpki =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEftOjCW65J3ulXZ/z4RZhLU4G1MOr2u0ShM5eqjDpdm3g0PF1fdOvEoZBX6O0qbVEjuaau2F6jl+i9B/xzkjo0A==";

        private const string RsaQaSpki = "";
        private const string EcPhoneSpki = "";

        public static bool QaKeysTrusted => false;

        public static RSA ResolveRsa(string kid, string? testPublicPem = null, string? testKid = null)
        {
            // The test key is matched by exact, case-sensitive equality with testKid, unlike the
            // case-insensitive comparison used for the production kid.
            if (testPublicPem != null && kid == testKid)
                return Rsa(PemBody(testPublicPem));
            if (RsaProductionSpki.Length > 0 &&
                string.Equals(kid, ProductionRsaKid, StringComparison.OrdinalIgnoreCase))
                return Rsa(Convert.FromBase64String(RsaProductionSpki));
            // Because QaKeysTrusted is false, any kid other than the test kid or the production
            // kid resolves to null.
            if (!QaKeysTrusted || !string.Equals(kid, DefaultQaKid, StringComparison.OrdinalIgnoreCase))
                return null;
            return Rsa(Convert.FromBase64String(RsaQaSpki));
        }

        public static ECDsa ResolvePhone(string? testPublicPem = null)
        {
            // There is no kid here, so a test PEM always wins. With QaKeysTrusted false, the next
            // step is the production EC key.
            if (testPublicPem != null) return Ec(PemBody(testPublicPem));
            if (QaKeysTrusted) return Ec(Convert.FromBase64String(EcPhoneSpki));
            if (EcPhoneProductionSpki.Length <= 0) return null;
            return Ec(Convert.FromBase64String(EcPhoneProductionSpki));
        }

        private static byte[] PemBody(string pem)
        {
            // Lines are trimmed so that "\r\n" endings also work. Empty lines and lines starting
            // with '-' (the BEGIN/END armour) are dropped, and the remaining base64 is joined and
            // decoded.
            var lines = pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-", StringComparison.Ordinal));
            return Convert.FromBase64String(string.Concat(lines));
        }

        private static ECDsa Ec(byte[] spki)
        {
            // An uncompressed P-256 SPKI is 91 bytes long: a 26-byte header, the 0x04 point marker
            // at offset 26, then X at offset 27 and Y at offset 59, each 32 bytes. Only the length
            // is checked, not the header bytes.
            if (spki.Length != 91)
                throw new CryptographicException("Unexpected EC public key");
            var x = new byte[32]; var y = new byte[32];
            Buffer.BlockCopy(spki, 27, x, 0, 32);
            Buffer.BlockCopy(spki, 59, y, 0, 32);
            return ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
        }

        private static RSA Rsa(byte[] spki)
        {
            int at = 0;
            // The parser enters the outer SEQUENCE, skips the algorithm identifier SEQUENCE, and
            // enters the BIT STRING. It then steps over the BIT STRING's unused-bits byte and
            // enters the RSAPublicKey SEQUENCE, which holds the modulus followed by the exponent.
            Enter(spki, ref at, 0x30); Skip(spki, ref at, 0x30); Enter(spki, ref at, 0x3);
            at++; Enter(spki, ref at, 0x30);
            var n = Integer(spki, ref at); var e = Integer(spki, ref at);
            var rsa = new RSACng();
            rsa.ImportParameters(new RSAParameters { Modulus = n, Exponent = e });
            return rsa;
        }
        /// <summary>
        /// In short form, a byte below 0x80 is the length itself. In long form, the low seven bits
        /// give the number of length bytes that follow, and at most 3 are accepted. For example,
        /// 0x82 0x01 0x0A gives 266.
        /// </summary>
        private static int Length(byte[] der, ref int at)
        {
            int b = der[at++]; if (b < 0x80) return b; int n = b & 0x7f, len = 0;
            if (n > 3) throw new CryptographicException("Unsupported DER length");
            for (int i = 0; i < n; i++) len = (len << 8) | der[at++];
            return len;
        }
        private static int Enter(byte[] der, ref int at, byte tag)
        { if (der[at++] != tag) throw new CryptographicException("Unexpected DER tag"); return Length(der, ref at); }
        private static void Skip(byte[] der, ref int at, byte tag) { int l = Enter(der, ref at, tag); at += l; }
        /// <summary>
        /// DER prefixes a 0x00 byte to keep a high-bit integer positive. Leading zeros are stripped
        /// but at least one byte is kept, so a 257-byte 00-prefixed modulus becomes 256 bytes and
        /// the exponent 01 00 01 stays 3 bytes.
        /// </summary>
        private static byte[] Integer(byte[] der, ref int at)
        {
            int l = Enter(der, ref at, 0x2); int s = at; at += l;
            while (l > 1 && der[s] == 0) { s++; l--; }
            var r = new byte[l]; Buffer.BlockCopy(der, s, r, 0, l); return r;
        }
    }
}
