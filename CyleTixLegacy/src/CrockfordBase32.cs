/*
 * Converts bytes to and from Crockford Base32 text at five bits per character, most significant
 * bits first, and PhoneCodec uses it for both its activation IDs and its response codes. Encode
 * can put a dash after every groupSize characters, and Decode skips dashes and whitespace, so
 * grouped text decodes back to the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CyleTix.Legacy
{
    /// <summary>Human-readable Crockford Base32 codec.</summary>
    public static class CrockfordBase32
    {
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        public static string Encode(byte[] data, int groupSize = 0)
        {
            if (data.Length == 0) return "";
            var sb = new StringBuilder();
            int buffer = 0, bits = 0, counter = 0;
            void Add(int index)
            {
                sb.Append(Alphabet[index]);
                if (groupSize > 0 && ++counter % groupSize == 0)
                    sb.Append('-');
            }
            foreach (byte b in data)
            {
                // Only the low `bits` bits of buffer are still pending. Older bits move upward and
                // are masked off by & 0x1F, so it does not matter when they shift out of the int.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    Add((buffer >> bits) & 0x1F);
                }
            }
            // Leftover bits are padded with zeros on the right. For example, one byte gives one
            // character from its top 5 bits and a second character from the remaining 3 bits
            // shifted left by 2.
            if (bits > 0)
                Add((buffer << (5 - bits)) & 0x1F);
            // This removes the dash added when the character count is an exact multiple of
            // groupSize. For example, 10 characters in groups of 5 end as "XXXXX-XXXXX".
            if (sb.Length > 0 && sb[sb.Length - 1] == '-')
                sb.Length--;
            return sb.ToString();
        }

        public static byte[] Decode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new FormatException("Empty code.");
            int buffer = 0, bits = 0;
            var outBytes = new List<byte>();
            foreach (char raw in code.ToUpperInvariant())
            {
                if (raw is '-' or ' ' or '\t' or '\n' or '\r')
                    continue;
                // Look-alike letters are read as the characters they resemble, since I, L, O and U
                // are not in the alphabet.
                char c = raw switch { 'O' => '0', 'I' or 'L' => '1', 'U' => 'V', _ => raw };
                int index = Alphabet.IndexOf(c);
                if (index < 0) throw new FormatException("Invalid character in code");
                buffer = (buffer << 5) | index;
                bits += 5;
                // Fewer than 8 trailing bits are dropped, which discards the zero padding that
                // Encode added.
                if (bits >= 8)
                {
                    bits -= 8;
                    outBytes.Add((byte)((buffer >> bits) & 0xFF));
                }
            }
            if (outBytes.Count == 0) throw new FormatException("Empty code after normalize.");
            return outBytes.ToArray();
        }
    }
}
