namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a shower: on/off (setOn/setOff), its mode, water temperature and setpoint
    /// </summary>
    public class SOLNOTECShowerDevice : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Gets or sets the shower mode
        /// </summary>
        public SOLNOTECShowerMode mode { get; set; } = SOLNOTECShowerMode.unknown;

        /// <summary>
        /// Gets or sets whether the temperatures are in celsius
        /// </summary>
        public bool isCelsius { get; set; } = false;

        /// <summary>
        /// Gets or sets the water temperature
        /// </summary>
        public double temperature { get; set; } = 0;

        /// <summary>
        /// Gets or sets the water temperature setpoint and its range
        /// </summary>
        public SOLNOTECRange setpoint { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// setSetpoint does nothing here; a shower type overrides it. setpoint.value is clamped to
        /// its range once max is above min.
        /// </summary>
        public SOLNOTECShowerDevice()
        {

        }

        /// <summary>
        /// Set the water temperature setpoint
        /// </summary>
        /// <param name="temp">The setpoint</param>
        public virtual void setSetpoint(double temp)
        {
        }
    }
}
