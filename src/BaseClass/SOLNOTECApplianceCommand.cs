namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A custom command of an appliance (SOLNOTECApplianceDevice.setCommand(id))
    /// </summary>
    public class SOLNOTECApplianceCommand
    {
        public SOLNOTECApplianceCommand() { }

        /// <summary>
        /// Key passed to SOLNOTECApplianceDevice.setCommand.
        /// </summary>
        public string id { get; set; } = string.Empty;

        public string name { get; set; } = string.Empty;

        public string icon { get; set; } = string.Empty;

        /// <summary>
        /// Starts enabled until a driver clears it.
        /// </summary>
        public bool enabled { get; set; } = true;

        /// <summary>
        /// Determines if the command is shown as a button
        /// </summary>
        public bool uiPreference { get; set; } = true;
    }
}
