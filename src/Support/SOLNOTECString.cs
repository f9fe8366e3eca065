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
            // Null, empty and whitespace-only input all give null, with no exception.
            if (string.IsNullOrWhiteSpace(input)) { return null; }

            TimeSpan                span;

            // With the invariant culture, "01:30" gives 1 h 30 min in any locale, and a bare
            // integer such as "3" is read as 3 days.
            if (!TimeSpan.TryParse(input.Trim(), CultureInfo.InvariantCulture, out span)) { return null; }

            return span;
        }

        ///

        /// Transform string having \xhh character escape scheme to plain characters.
        /// 
        /// Encoded input string
        /// Decoded output string, null given null input or error
        public static string toString(string input)
        {
            if (input == null) { return null; }

            StringBuilder           output                              = new StringBuilder(input.Length);

            for (int cursor = 0; cursor < input.Length; cursor++)
            {
                // A backslash not followed by 'x' is copied as it stands, including a trailing
                // backslash.
                if (input[cursor] == '\\' && cursor + 1 < input.Length && input[cursor + 1] == 'x')
                {
                    //
                    // Absorb \xhh; an unterminated or malformed escape is an error.
                    //
                    if (cursor + 3 >= input.Length) { return null; }

                    int             high = HexDigit(input[cursor + 2]);
                    int             low = HexDigit(input[cursor + 3]);

                    if (high < 0 || low < 0) { return null; }

                    // For "\x41", high = 4 and low = 1, so the appended char is 4 << 4 | 1 = 0x41
                    // = 65.
                    output.Append((char) (high << 4 | low));
                    // Together with the loop increment, this consumes all four characters of the
                    // escape.
                    cursor += 3;
                }
                else
                {
                    output.Append(input[cursor]);
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Returns 0..15 for a hex digit in either case, and -1 for anything else.
        /// </summary>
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

            List<int>               events              = new List<int>();

            // A leading '?' is stripped, so "?1,3,13-15" gives 1, 3, 13, 14, 15. Empty tokens from
            // ",," are skipped.
            foreach (string token in input.TrimStart('?').Split(','))
            {
                if (string.IsNullOrWhiteSpace(token)) { continue; }

                //
                // A token is a single number or a range such as '13-15'.
                //
                string[]            bounds = token.Split('-');

                // Values are parsed as short, so a bound outside -32768..32767 drops the whole
                // token. "-3" splits into "" and "3", so negative numbers are dropped. "1-2-3" is
                // dropped as well.
                if (bounds.Length > 2 || !short.TryParse(bounds[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out short first)) { continue; }

                short               last;

                if (bounds.Length == 1)
                {
                    last = first;                   // Singleness
                }
                else if (!short.TryParse(bounds[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out last))
                {
                    continue;
                }

                // The counter is an int, so a range ending at 32767 stops rather than wrapping. A
                // reversed range such as "15-13" adds nothing, and duplicates are kept.
                for (int number = first; number <= last; number++) events.Add(number);  // Enumeration sequence
            }

            return events;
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

            List<int>               events              = new List<int>();
            // Only the first occurrence of each number is kept, so the listed order survives.
            HashSet<int>            seen                = new HashSet<int>();                       // Collision control

            foreach (string token in input.TrimStart('?').Split(','))
            {
                if (string.IsNullOrWhiteSpace(token)) { continue; }

                //
                // A token is a single number or a range such as '13-15'.
                //
                string[]            bounds = token.Split('-');

                if (bounds.Length > 2 || !int.TryParse(bounds[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int first)) { continue; }

                int                 last;

                if (bounds.Length == 1)                     // Singleness
                {
                    last = first;
                }
                else if (!int.TryParse(bounds[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out last))
                {
                    continue;
                }

                //
                // Presence clipped to the domain and to the maximum count.
                //
                for (long number = Math.Max(first, min); number <= Math.Min(last, max) && events.Count < most; number++)
                {
                    // number is a long, so a range ending at int.MaxValue terminates. With min 1,
                    // max 10 and "0-3,8-20,2", the result is 1, 2, 3, 8, 9, 10. most limits the
                    // entries returned, repeats don't count towards it, and tokens after the limit
                    // still parse but add nothing.
                    if (seen.Add((int) number))
                    {
                        events.Add((int) number);
                    }
                }
            }

            return events;
        }
    }
}
