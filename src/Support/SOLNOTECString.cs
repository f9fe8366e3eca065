using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLNOTEC.Support
{
    ///

    /// Assortment of string transforms sometimes useful in device modelling.
    ///
    public static class SOLNOTECString
    {
        ///

        /// Transform a time string to a time span, using the invariant culture.
        /// 
        /// Time string
        /// Time span, null given empty input or error
        public static TimeSpan? toDateTime(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) { return null; }

            TimeSpan                tsp;

            if (!TimeSpan.TryParse(input.Trim(), CultureInfo.InvariantCulture, out tsp)) { return null; }

            return tsp;
        }

        ///

        /// Transform string having \xhh character escape scheme to plain characters.
        /// 
        /// Encoded input string
        /// Decoded output string, null given null input or error
        public static string toString(string input)
        {
            if (input == null) { return null; }

            StringBuilder           toct                                = new StringBuilder(input.Length);

            for (int cursor = 0; cursor < input.Length; cursor++)
            {
                if (input[cursor] == '\\' && cursor + 1 < input.Length && input[cursor + 1] == 'x')
                {
                    //
                    // Absorb \xhh; an unterminated or malformed escape is an error.
                    //
                    if (cursor + 3 >= input.Length) { return null; }

                    int             oct = HexDigit(input[cursor + 2]);
                    int             lgo = HexDigit(input[cursor + 3]);

                    if (oct < 0 || lgo < 0) { return null; }

                    toct.Append((char) (oct << 4 | lgo));
                    cursor += 3;
                }
                else
                {
                    toct.Append(input[cursor]);
                }
            }

            return toct.ToString();
        }

        private static int HexDigit(char input)
        {
            if (input >= '0' && input <= '9')  return input - '0';
            if (input >= 'a' && input <= 'f')  return input - 'a' + 10;
            if (input >= 'A' && input <= 'F')  return input - 'A' + 10;

            return -1;
        }

        ///

        /// From content entity transform csv list of tokenized ranged integers usually of event numbers,
        /// e.g. '1,3,13-15'.
        /// 
        /// Content entity
        /// 
        /// Transformed presences in listed order
        /// 
        public static List<int> toEvents(string input)
        {
            if (input == null) { return null; }

            List<int>               rlit                = new List<int>();

            foreach (string ptk in input.TrimStart('?').Split(','))
            {
                if (string.IsNullOrWhiteSpace(ptk)) { continue; }

                //
                // A token is a single number or a range such as '13-15'.
                //
                string[]            sit = ptk.Split('-');

                if (sit.Length > 2 || !short.TryParse(sit[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out short rsh)) { continue; }

                short               stc;

                if (sit.Length == 1)
                {
                    stc = rsh;                      // Singleness
                }
                else if (!short.TryParse(sit[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stc))
                {
                    continue;
                }

                for (int ctr = rsh; ctr <= stc; ctr++) rlit.Add(ctr);                   // Enumeration sequence
            }

            return rlit;
        }

        ///

        /// From content entity transform csv list of tokenized ranged integers usually of event numbers,
        /// e.g. '1,3,13-15'.
        /// Provided as overload to give a unique selection over a finite parameter domain.
        /// 
        /// Content entity
        /// Parameter domain inclusive minimum
        /// Parameter domain inclusive maximum
        /// Maximum number of event numbers returned
        /// 
        /// Transformed presences in listed order, without duplicates
        /// 
        public static List<int> toEvents(string input, int min, int max, int most = int.MaxValue)
        {
            if (input == null) { return null; }

            List<int>               rlit                = new List<int>();
            HashSet<int>            rhit                = new HashSet<int>();                       // Collision control

            foreach (string ptk in input.TrimStart('?').Split(','))
            {
                if (string.IsNullOrWhiteSpace(ptk)) { continue; }

                //
                // A token is a single number or a range such as '13-15'.
                //
                string[]            sit = ptk.Split('-');

                if (sit.Length > 2 || !int.TryParse(sit[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rsh)) { continue; }

                int                 stc;

                if (sit.Length == 1)                        // Singleness
                {
                    stc = rsh;
                }
                else if (!int.TryParse(sit[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stc))
                {
                    continue;
                }

                //
                // Presence clipped to the domain and to the maximum count.
                //
                for (long ctr = Math.Max(rsh, min); ctr <= Math.Min(stc, max) && rlit.Count < most; ctr++)
                {
                    if (rhit.Add((int) ctr))
                    {
                        rlit.Add((int) ctr);
                    }
                }
            }

            return rlit;
        }
    }
}
