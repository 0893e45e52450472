/*
 * Converts between byte arrays, hex text and characters. ByteArrayToHex uses a table built once
 * when the type loads, while the other two methods parse hex text pair by pair.
 */
using System;

namespace BraroRio.Utility
{
    public class Convertor
    {
        private static readonly uint[] _lookup32 = CreateLookup32();

        public static string ByteArrayToHex(byte[] bytes)
        {
            var lookup32 = _lookup32;
            var result = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var val = lookup32[bytes[i]];
                result[2 * i] = (char) val;
                result[2 * i + 1] = (char) (val >> 16);
            }
            return new string(result);
        }

        private static uint[] CreateLookup32()
        {
            var result = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2");
                // Packs both uppercase digits into one uint, the first in the low 16 bits: 171
                // gives "AB", stored as 'A' + ('B' << 16).
                result[i] = s[0] + ((uint)s[1] << 16);
            }
            return result;
        }

        /// <summary>
        /// Any failure (null, odd length, a non-hex pair) returns an empty string and drops the
        /// characters already built; "4142" gives "AB".
        /// </summary>
        public static string HexToASCII(string hexString)
        {
            try
            {
                string ascii = string.Empty;

                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string hs = string.Empty;

                    hs = hexString.Substring(i, 2);
                    uint decval = System.Convert.ToUInt32(hs, 16);
                    char character = System.Convert.ToChar(decval);
                    ascii += character;

                }
                return ascii;
            }
            catch (Exception ) { }
            return string.Empty;
        }

        public static byte[] HexStringToByte(string s)
        {
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                int c = s[i * 2] - 'A';
                // For 'A'-'F', c is 0..5 and becomes 10..15. For '0'-'9', c is negative, so c >>
                // 31 is all ones and 7 is added: '3' gives -14 + 10 + 7 = 3.
                c = c + 10 + ((c >> 31) & 0x7);

                int d = s[i * 2 + 1] - 'A';
                d = d + 10 + ((d >> 31) & 0x7) & 0xF;

                b[i] = (byte)(d | (c << 4));
            }
            return b;
        }
    }
}
