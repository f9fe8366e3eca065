using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///     Writes bytes as space-separated hex bytes, for data whose content has to be seen rather than
    ///     interpreted.
    /// </summary>
    public static class SOLNOTECDump
    {
        private const int LINE = 20;
        private const string WRAP = "\r\n";
        private const char SPACE = ' ';

        /// <summary>Hex of the string's characters, each taken as its low byte.</summary>
        public static string Hex(string lead, string data) { return Hex(lead, SOLNOTECCopy.StringToBytes(data)); }

        /// <summary>Hex of the bytes. A null <paramref name="lead"/> is empty, and null or empty data is just the lead.</summary>
        public static string Hex(string lead, byte[] data)
        {
            if (lead == null) lead = string.Empty;
            if (data == null || data.Length == 0) return lead;
            // One separator per byte, one line break per twenty bytes after the first line.
            int lines = (data.Length + LINE - 1) / LINE;
            // Capacity is an upper bound. For 45 bytes it reserves lead + 135 + 6, while the text
            // needs lead + 136: 90 digits, 42 spaces and two breaks of two characters.
            StringBuilder builder = new StringBuilder(lead.Length + data.Length * 3 + lines * 2);
            builder.Append(lead);
            for (int i = 0; i < data.Length; i++)
            {
                // A break takes the place of the space before bytes 20, 40 and so on, so no line
                // starts or ends with a space.
                if (i > 0) { if (i % LINE == 0) builder.Append(WRAP); else builder.Append(SPACE); }
                builder.Append(data[i].ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
