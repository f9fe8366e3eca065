/*
 * Holds one weather alert's id, event name, severity and end time, each starting empty or at
 * DateTime.MinValue.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECWeatherAlert
    {
        public string id { get; set; } = string.Empty;
        public string eventName { get; set; } = string.Empty;
        public string severity { get; set; } = string.Empty;
        public DateTime end { get; set; } = DateTime.MinValue;
    }
}
