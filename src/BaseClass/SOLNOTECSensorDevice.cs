using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a sensor: its active state (isOn) and its readings
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Each has* flag tells whether its reading exists; without it the value keeps its default
        /// of 0.
        /// </summary>
        public bool hasTemperature { get; set; } = false;
        public double temperature { get; set; } = 0;
        /// <summary>
        /// temperature is in celsius when isCelsius is true, otherwise in the other scale.
        /// </summary>
        public bool isCelsius { get; set; } = false;
        public bool hasHumidity { get; set; } = false;

        /// <summary>
        /// Gets or sets the relative humidity in percent
        /// </summary>
        public long humidity { get; set; } = 0;
        /// <summary>
        /// A separate reading from the relative humidity above, in its own unit.
        /// </summary>
        public bool hasAbsoluteHumidity { get; set; } = false;

        /// <summary>
        /// Gets or sets the absolute humidity in g/m3
        /// </summary>
        public double absoluteHumidity { get; set; } = 0;
        public bool hasLightLevel { get; set; } = false;

        /// <summary>
        /// Gets or sets the light level in lux
        /// </summary>
        public long lightLevel { get; set; } = 0;
        /// <summary>
        /// The range of lightLevel; lightLevel itself is a plain long and is not clamped by it.
        /// </summary>
        public SOLNOTECRange lightLevelRange { get; set; } = new SOLNOTECRange();
        public bool hasRelativeLight { get; set; } = false;

        /// <summary>
        /// Gets or sets the relative light level (0 .. 1)
        /// </summary>
        public double relativeLight { get; set; } = 0;
        /// <summary>
        /// Kelvin reading, with its own range below; the reading is likewise not clamped by it.
        /// </summary>
        public bool hasLightColorTemperature { get; set; } = false;

        /// <summary>
        /// Gets or sets the light color temperature in kelvin
        /// </summary>
        public long lightColorTemperature { get; set; } = 0;
        public SOLNOTECRange colorTemperatureRange { get; set; } = new SOLNOTECRange();
        public bool hasPressure { get; set; } = false;
        public double pressure { get; set; } = 0;
        /// <summary>
        /// pressure has no fixed unit; pressureUnits names it and stays empty until set.
        /// </summary>
        public string pressureUnits { get; set; } = string.Empty;
        /// <summary>
        /// The internal and external photosensors each have their own flag and reading.
        /// </summary>
        public bool hasInternalPhotosensor { get; set; } = false;
        public long internalPhotosensor { get; set; } = 0;
        public bool hasExternalPhotosensor { get; set; } = false;
        public long externalPhotosensor { get; set; } = 0;

        /// <summary>
        /// Determines if an occupancy sensor reports its active timeout
        /// </summary>
        public bool hasActiveTimeout { get; set; } = false;

        /// <summary>
        /// Gets or sets the active timeout in seconds
        /// </summary>
        public long activeTimeout { get; set; } = 0;
        /// <summary>
        /// airQuality and powerMeter are never null by default; test their isPresent rather than
        /// null.
        /// </summary>
        public SOLNOTECAirQuality airQuality { get; set; } = new SOLNOTECAirQuality();
        public SOLNOTECPowerMeter powerMeter { get; set; } = new SOLNOTECPowerMeter();
    }

    /// <summary>
    /// The air quality readings of a sensor
    /// </summary>
    public class SOLNOTECAirQuality
    {
        /// <summary>
        /// Each air quality reading comes as a has* flag plus its value; isPresent is true if any
        /// flag is set or any warning is supported.
        /// </summary>
        public bool hasIndex { get; set; } = false;
        public long index { get; set; } = 0;
        public bool hasVoc { get; set; } = false;
        public long voc { get; set; } = 0;
        public bool hasCarbonDioxide { get; set; } = false;
        public long carbonDioxide { get; set; } = 0;
        public bool hasCarbonMonoxide { get; set; } = false;
        public long carbonMonoxide { get; set; } = 0;
        public bool hasRadon { get; set; } = false;
        public long radon { get; set; } = 0;
        public bool hasPm10 { get; set; } = false;
        public long pm10 { get; set; } = 0;
        public bool hasPm2p5 { get; set; } = false;
        public long pm2p5 { get; set; } = 0;

        /// <summary>
        /// Gets or sets the warnings the sensor can raise
        /// </summary>
        public List<string> supportedWarnings { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the warnings now raised
        /// </summary>
        public List<string> activeWarnings { get; set; } = new List<string>();

        /// <summary>
        /// Determines if the sensor has any air quality reading
        /// </summary>
        public bool isPresent => hasIndex || hasVoc || hasCarbonDioxide || hasCarbonMonoxide || hasRadon || hasPm10 || hasPm2p5 || supportedWarnings.Count > 0;
    }

    /// <summary>
    /// The power meter readings of a sensor
    /// </summary>
    public class SOLNOTECPowerMeter
    {
        /// <summary>
        /// Each power meter reading comes as a has* flag plus its value; isPresent is true if any
        /// one flag is set.
        /// </summary>
        public bool hasVoltage { get; set; } = false;
        public double voltage { get; set; } = 0;
        public bool hasAmperage { get; set; } = false;
        public double amperage { get; set; } = 0;
        public bool hasPower { get; set; } = false;

        /// <summary>
        /// Gets or sets the power in watts
        /// </summary>
        public double power { get; set; } = 0;
        public bool hasEnergy { get; set; } = false;
        public double energy { get; set; } = 0;
        public bool hasFrequency { get; set; } = false;
        public double frequency { get; set; } = 0;

        /// <summary>
        /// Determines if the energy total can be reset (RunAction of the sensor)
        /// </summary>
        public bool canResetEnergy { get; set; } = false;

        /// <summary>
        /// Determines if the sensor has any power meter reading
        /// </summary>
        public bool isPresent => hasVoltage || hasAmperage || hasPower || hasEnergy || hasFrequency;
    }
}
