using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a thermostat (HVAC) device; temperatures are in the device's own scale (isCentigrade)
    /// </summary>
    public class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Gets or sets whether the device temperatures are in celsius
        /// </summary>
        public bool isCentigrade { get; set; } = false;

        /// <summary>
        /// Determines if the device has a thermostat
        /// </summary>
        public bool hasThermostat { get; set; } = false;

        /// <summary>
        /// Determines if the device can sync all its values
        /// </summary>
        public bool hasSync { get; set; } = false;

        /// <summary>
        /// Determines if the device reports the current temperature
        /// </summary>
        public bool hasCurrentTemp { get; set; } = false;

        /// <summary>
        /// Gets or sets the current temperature
        /// </summary>
        public double currentTemp { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports the humidity
        /// </summary>
        public bool hasHumidity { get; set; } = false;

        /// <summary>
        /// Gets or sets the humidity in percent
        /// </summary>
        public long humidity { get; set; } = 0;

        /// <summary>
        /// Determines if the device uses one setpoint (auto) for all modes
        /// </summary>
        public bool useSingleSetPoint { get; set; } = false;

        /// <summary>
        /// Gets or sets the heat setpoint and its range
        /// </summary>
        public SOLNOTECRange heat { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Gets or sets the cool setpoint and its range
        /// </summary>
        public SOLNOTECRange cool { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Gets or sets the auto (single) setpoint and its range
        /// </summary>
        public SOLNOTECRange auto { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Determines if the device has a floor (slab) setpoint
        /// </summary>
        public bool hasSlab { get; set; } = false;

        /// <summary>
        /// Determines if the device can switch the floor (slab) heating
        /// </summary>
        public bool hasSlabSwitch { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the floor (slab) heating is on
        /// </summary>
        public bool slabOn { get; set; } = false;

        /// <summary>
        /// Gets or sets the floor (slab) setpoint and its range
        /// </summary>
        public SOLNOTECRange slab { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Determines if the device reports the floor temperature
        /// </summary>
        public bool hasFloorTemp { get; set; } = false;

        /// <summary>
        /// Gets or sets the floor temperature
        /// </summary>
        public double floorTemp { get; set; } = 0;

        /// <summary>
        /// Gets or sets the fan speed
        /// </summary>
        public int fanSpeed { get; set; } = 0;

        /// <summary>
        /// Gets or sets the modes: key to name (keys such as off, heat, cool, auto)
        /// </summary>
        public Dictionary<string, string> modes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the current mode key
        /// </summary>
        public string currentMode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the fan modes: key to name
        /// </summary>
        public Dictionary<string, string> fanModes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the current fan mode key
        /// </summary>
        public string currentFanMode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the swing modes: key to name
        /// </summary>
        public Dictionary<string, string> swingModes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the current swing mode key
        /// </summary>
        public string currentSwing { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the smart modes: key to name
        /// </summary>
        public Dictionary<string, string> smartModes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the current smart mode key
        /// </summary>
        public string currentSmart { get; set; } = string.Empty;

        /// <summary>
        /// A new instance advertises no features: every has* flag is false and the mode, fan, swing
        /// and smart dictionaries are empty. heat, cool, auto and slab each get their own
        /// SOLNOTECRange, so changing one never changes another. Setting a property here only
        /// changes the stored value; nothing is sent to the device. The send*, set* and sync
        /// methods are empty virtuals, so on this class they change neither the device nor these
        /// properties. A driver overrides them to talk to the unit. Temperatures passed to the
        /// setpoint methods use the same scale as currentTemp, chosen by isCentigrade. A driver is
        /// expected to set currentMode, currentFanMode, currentSwing and currentSmart to keys of
        /// their matching dictionaries; nothing here checks this.
        /// </summary>
        public CPLLCHVACDevice()
        {

        }

        /// <summary>
        /// Set the mode
        /// </summary>
        /// <param name="mode">The mode key</param>
        public virtual void sendModeCommand(string mode)
        {
        }

        /// <summary>
        /// Set the fan mode
        /// </summary>
        /// <param name="command">The fan mode key</param>
        public virtual void sendFanCommand(string command)
        {
        }

        /// <summary>
        /// Set the swing mode
        /// </summary>
        /// <param name="command">The swing mode key</param>
        public virtual void sendSwingCommand(string command)
        {
        }

        /// <summary>
        /// Set the smart mode
        /// </summary>
        /// <param name="command">The smart mode key</param>
        public virtual void sendSmartCommand(string command)
        {
        }

        /// <summary>
        /// Set the heat setpoint
        /// </summary>
        /// <param name="temp">The setpoint</param>
        public virtual void setHeatTemp(double temp)
        {
        }

        /// <summary>
        /// Set the cool setpoint
        /// </summary>
        /// <param name="temp">The setpoint</param>
        public virtual void setCoolTemp(double temp)
        {
        }

        /// <summary>
        /// Set the auto (single) setpoint
        /// </summary>
        /// <param name="temp">The setpoint</param>
        public virtual void setAutoTemp(double temp)
        {
        }

        /// <summary>
        /// Set the floor (slab) setpoint
        /// </summary>
        /// <param name="temp">The setpoint</param>
        public virtual void setSlabTemp(double temp)
        {
        }

        /// <summary>
        /// Switch the floor (slab) heating
        /// </summary>
        /// <param name="on">Flag indicating whether the slab heating is on</param>
        public virtual void setSlabOn(bool on)
        {
        }

        /// <summary>
        /// Set the fan speed
        /// </summary>
        /// <param name="speed">The fan speed</param>
        public virtual void setFanSpeed(int speed)
        {
        }

        /// <summary>
        /// Send all values to the device
        /// </summary>
        public virtual void sync()
        {
        }
    }
}
