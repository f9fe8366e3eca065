using Crestron.DeviceDrivers.Common;
using Crestron.DeviceDrivers.Common.Tcp;
using Crestron.DeviceDrivers.SDK.DeviceProperty;
using Crestron.DeviceDrivers.Services.Command;
using Crestron.Logos.SplusObjects;
using Crestron.Logos.SplusLibrary;
using System.Collections.Generic;


namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a firplace class for device quality and entry agreement
    /// </summary>
    public class SOLNOTECFirePlaceDevice : SOLNOTECRelayLightsDevice
    {
        /// <summary>
        /// Determines if the firepace device has set flame level capability
        /// </summary>
        public bool hasSetFlame { get; set; } = false;

        /// <summary>
        /// Gets or sets the flame range for the firepace
        /// </summary>
        public SOLNOTECRange flame { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Determines if the firepace device has fan
        /// </summary>
        public bool hasFan { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the firepace fan is on
        /// </summary>
        public bool fanIsOn { get; set; } = false;

        /// <summary>
        /// Determines if the firepace device has set fan/speed level capability
        /// </summary>
        public bool hasSetFan { get; set; } = false;

        /// <summary>
        /// Gets or sets the fan speed range for the firepace
        /// </summary>
        public SOLNOTECRange fanSpeed { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Determines if the firepace device has pilot
        /// </summary>
        public bool hasPilot { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the firepace pilot is on
        /// </summary>
        public bool pilot { get; set; } = false;

        /// <summary>
        /// Determines if the firepace device has thermostat
        /// </summary>
        public bool hasThermostat { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the firepace thermostat is on
        /// </summary>
        public bool thermostatOn { get; set; } = false;

        /// <summary>
        /// Gets or sets the thermostat temp setpoint range  for the firepace
        /// </summary>
        public SOLNOTECRange setpoint { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Gets or sets whether the thermostat is in celsius
        /// </summary>
        public bool isCelsius { get; set; } = false;

        /// <summary>
        /// Determines if the firepace device has room temp
        /// </summary>
        public bool hasRoomTemp { get; set; } = false;

        /// <summary>
        /// Gets or sets the room temperature for the firepace
        /// </summary>
        public double roomTemp { get; set; } = 0;

        /// <summary>
        /// Determines if the firepace device has sleep timer
        /// </summary>
        public bool hasSleepTimer { get; set; } = false;

        /// <summary>
        /// Gets or sets the sleep timer value for the firepace
        /// </summary>
        public long sleepTimer { get; set; } = 0;

        /// <summary>
        /// Gets or sets the sleep timer max value for the firepace
        /// </summary>
        public long sleepTimerMax { get; set; } = 0;

        /// <summary>
        /// Gets or sets the error names list for the firepace
        /// </summary>
        public List<string> errorNames { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the errors list for the firepace
        /// </summary>
        public List<string> errors { get; set; } = new List<string>();

        /// <summary>
        /// Capability flags start false. The flame, fanSpeed and setpoint ranges are new
        /// SOLNOTECRange objects, so they are never null. roomTemp starts at 0, which cannot be
        /// told apart from a real reading of 0. Only hasRoomTemp says whether the value means
        /// anything. isCelsius defaults to false, and setSetpoint takes a double without converting
        /// between scales. sleepTimer and sleepTimerMax both start at 0, and nothing here keeps
        /// sleepTimer at or below sleepTimerMax. errorNames and errors are separate lists with no
        /// link between their lengths or order. All set* methods below are empty, so on this class
        /// they change neither the device nor fanIsOn, pilot, thermostatOn or sleepTimer.
        /// </summary>
        public SOLNOTECFirePlaceDevice()
        {

        }

        /// <summary>
        /// Set the flame speed
        /// </summary>
        /// <param name="value">The flame speed to set</param>
        public virtual void setFlame(long value)
        {
        }

        /// <summary>
        /// Turn on firplace fan
        /// </summary>
        public virtual void setFanOn()
        {
        }

        /// <summary>
        /// Turn off firplace fan
        /// </summary>
        public virtual void setFanOff()
        {
        }

        /// <summary>
        /// Set the fan speed
        /// </summary>
        /// <param name="value">The fan speed to set</param>
        public virtual void setFanSpeed(long value)
        {
        }

        /// <summary>
        /// Set the firepace pilot
        /// </summary>
        /// <param name="on">Flag indicating whether firepace pilot is on</param>
        public virtual void setPilot(bool on)
        {
        }

        /// <summary>
        /// Set the firepace thermostat
        /// </summary>
        /// <param name="on">Flag indicating whether firepace thermostat is on</param>
        public virtual void setThermostat(bool on)
        {
        }

        /// <summary>
        /// Set the setpoint value
        /// </summary>
        /// <param name="temp">The setpoint value</param>
        public virtual void setSetpoint(double temp)
        {
        }

        /// <summary>
        /// Set the sleep timer value
        /// </summary>
        /// <param name="seconds">The sleep timer value</param>
        public virtual void setSleepTimer(long seconds)
        {
        }
    }
}
