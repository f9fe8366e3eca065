namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides an on/off (relay) device
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Gets or sets whether the relay is connected to a load
        /// </summary>
        public bool connected { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the relay is supported for control
        /// </summary>
        public bool supported { get; set; } = true;

        /// <summary>
        /// The base setOn, setOff and RunAction do nothing; each device type overrides the ones it
        /// supports, so a plain relay ignores them.
        /// </summary>
        public SOLNOTECRelayDevice()
        {

        }

        /// <summary>
        /// Turn the relay on
        /// </summary>
        public virtual void setOn()
        {
        }

        /// <summary>
        /// Turn the relay off
        /// </summary>
        public virtual void setOff()
        {
        }

        /// <summary>
        /// Run a named device action
        /// </summary>
        /// <param name="action">The action name</param>
        public virtual void RunAction(string action)
        {
        }
    }
}
