namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a snow melt system: on/off (setOn/setOff) and its mode
    /// </summary>
    public class SOLNOTECSnowMeltDevice : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Gets or sets the snow melt mode
        /// </summary>
        public SOLNOTECSnowMeltMode mode { get; set; } = SOLNOTECSnowMeltMode.unknown;

        /// <summary>
        /// mode stays unknown until the device reports one; setOn and setOff come from the relay
        /// base.
        /// </summary>
        public SOLNOTECSnowMeltDevice()
        {

        }
    }
}
