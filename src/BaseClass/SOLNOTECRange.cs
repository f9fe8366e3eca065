using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A value with its range and step; a value set once the range is known (max above min) is kept within it
    /// </summary>
    public class SOLNOTECRange
    {
        private double _value;

        public SOLNOTECRange() { }

        public double min { get; set; }

        public double max { get; set; }

        public double step { get; set; }

        public double value
        {
            get { return _value; }
            // With min 0 and max 100, 150 is stored as 100 and -5 as 0; while max is not above min
            // (both 0 by default) any value is kept. Changing min or max later does not re-clamp a
            // stored value.
            set { _value = max > min ? Math.Max(min, Math.Min(max, value)) : value; }
        }
    }
}
