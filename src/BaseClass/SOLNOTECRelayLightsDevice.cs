namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a relay device with a light, an up light and a down light
    /// </summary>
    public class SOLNOTECRelayLightsDevice : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Gets or sets the light
        /// </summary>
        public SOLNOTECRelayLight light { get; set; } = new SOLNOTECRelayLight();

        /// <summary>
        /// Gets or sets the up light
        /// </summary>
        public SOLNOTECRelayLight upLight { get; set; } = new SOLNOTECRelayLight();

        /// <summary>
        /// Gets or sets the down light
        /// </summary>
        public SOLNOTECRelayLight downLight { get; set; } = new SOLNOTECRelayLight();

        /// <summary>
        /// All three lights start with isPresent false, so a device marks the ones it has. The set
        /// methods take one of these three instances to pick the light; they do nothing in this
        /// base.
        /// </summary>
        public SOLNOTECRelayLightsDevice()
        {

        }

        /// <summary>
        /// Turn a light on
        /// </summary>
        /// <param name="light">The light, upLight or downLight</param>
        public virtual void setLightOn(SOLNOTECRelayLight light)
        {
        }

        /// <summary>
        /// Turn a light off
        /// </summary>
        /// <param name="light">The light, upLight or downLight</param>
        public virtual void setLightOff(SOLNOTECRelayLight light)
        {
        }

        /// <summary>
        /// Set the level of a light
        /// </summary>
        /// <param name="light">The light, upLight or downLight</param>
        /// <param name="level">The level (0 .. 1)</param>
        public virtual void setLightLevel(SOLNOTECRelayLight light, double level)
        {
        }
    }

    /// <summary>
    /// A light of a relay lights device
    /// </summary>
    public class SOLNOTECRelayLight
    {
        /// <summary>
        /// Determines if the light is present
        /// </summary>
        public bool isPresent { get; set; } = false;

        /// <summary>
        /// Determines if the light has a level
        /// </summary>
        public bool hasLevel { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the light is on
        /// </summary>
        public bool isOn { get; set; } = false;

        /// <summary>
        /// Gets or sets the level (0 .. 1)
        /// </summary>
        public double level { get; set; } = 0;
    }
}
