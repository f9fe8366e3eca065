using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///     Helpers for viewing opaque string buffers. Crestron moves data around as .NET strings whose
    ///     characters are really bytes.
    /// </summary>
    public static class SOLNOTECCopy
    {
        /// <summary>Bytes to a string, one byte to one character (0-255), lossless. Null gives string.Empty.</summary>
        public static string BytesToString(byte[] data)
        {
            if (data == null) return string.Empty;
            char[] chars = new char[data.Length];
            // Each byte maps to the character with the same code (0-255), so StringToBytes gets
            // the same bytes back; for example 0xE9 becomes U+00E9 and then 0xE9 again.
            for (int i = 0; i < data.Length; i++) chars[i] = (char)data[i];
            return new string(chars);
        }

        /// <summary>A string to bytes, the opposite of <see cref="BytesToString"/>. Keeps only the low byte of each character.</summary>
        public static byte[] StringToBytes(string data)
        {
            if (data == null) return new byte[0];
            byte[] bytes = new byte[data.Length];
            // The cast keeps only the low byte, so a character above U+00FF loses data: U+0141
            // comes back as 0x41.
            for (int i = 0; i < data.Length; i++) bytes[i] = (byte)data[i];
            return bytes;
        }

        /// <summary>
        ///     Resolves \xHH escapes to the byte they name: a backslash, a lowercase x and two hex digits.
        ///     Other text is copied through unchanged.
        /// </summary>
        public static string ToBinaryString(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            StringBuilder output = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                // i + 3 < Length makes sure both hex digits exist, so a "\x4" cut short at the end
                // of the input is copied as literal text.
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                {
                    int hi = hexValue(input[i + 2]), lo = hexValue(input[i + 3]);
                    if (hi >= 0 && lo >= 0)
                    {
                        // For example "\x4F" gives hi 4 and lo 15, so (4 << 4) | 15 = 0x4F.
                        output.Append((char)((hi << 4) | lo));
                        // This skips the 'x' and both digits; the loop's own increment steps past
                        // the last one.
                        i += 3;
                        continue;
                    }
                }
                output.Append(input[i]);
            }
            return output.ToString();
        }

        private static int hexValue(char code)
        {
            if (code >= '0' && code <= '9') return code - '0';
            if (code >= 'a' && code <= 'f') return code - 'a' + 10;
            if (code >= 'A' && code <= 'F') return code - 'A' + 10;
            // -1 marks a character that is not hex, so an escape like "\xZ1" is copied through
            // unchanged.
            return -1;
        }
    }
}
