/*
 * Holds state shared by every device type: identity and hardware strings that default to empty,
 * on, availability and initialization flags, and polling settings. pollingUpdate is a virtual
 * no-op hook that subclasses override to refresh their state.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        /// <summary>
        /// The appliance base command methods call onConsole only when it is non-null, so leaving
        /// it unset makes them silent.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SOLNOTECBaseDevice() { }

        public string ID { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Address { get; set; } = string.Empty;

        public string URL { get; set; } = string.Empty;

        public string Manufacturer { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;

        public string SerialNumber { get; set; } = string.Empty;

        public string MAC { get; set; } = string.Empty;

        public string FirmwareVersion { get; set; } = string.Empty;

        public int Number { get; set; } = 0;

        public int Index { get; set; } = 0;

        public bool isOn { get; set; } = false;

        /// <summary>
        /// Starts true, unlike the other flags, and is printed in the appliance ToString as
        /// "Avail".
        /// </summary>
        public bool isAvailable { get; set; } = true;

        public bool isInitialized { get; set; } = false;

        public bool hasPolling { get; set; } = false;

        /// <summary>
        /// Starts at 0, below pollingMin (30). Nothing here clamps it to pollingMin through
        /// pollingMax (300).
        /// </summary>
        public int pollingSeconds { get; set; } = 0;

        public int pollingMin { get; set; } = 30;

        public int pollingMax { get; set; } = 300;

        public virtual void pollingUpdate() { }
    }
}
