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
    /// Provides a fan class for device quality and entry agreement
    /// </summary>
    public class SOLNOTECFanDevice : SOLNOTECRelayLightsDevice
    {
        /// <summary>
        /// Determines if the fan device has set speed capability
        /// </summary>
        public bool hasSetSpeed { get; set; } = false;

        /// <summary>
        /// Gets or sets the fan speed range
        /// </summary>
        public SOLNOTECRange speed { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Determines if the fan device speed option should be shown
        /// </summary>
        public bool showSpeed { get; set; } = true;

        /// <summary>
        /// Determines if the fan device has direction capability
        /// </summary>
        public bool hasDirection { get; set; } = false;

        /// <summary>
        /// Gets or sets if the fan is set to reverse
        /// </summary>
        public bool isReverse { get; set; } = false;

        /// <summary>
        /// Determines if the fan device direction option should be shown
        /// </summary>
        public bool showDirection { get; set; } = true;

        /// <summary>
        /// Determines if the fan device has breeze capability
        /// </summary>
        public bool hasBreeze { get; set; } = false;

        /// <summary>
        /// Gets or sets if the fan breeze is on
        /// </summary>
        public bool breeze { get; set; } = false;

        /// <summary>
        /// Determines if the fan device breeze option should be shown
        /// </summary>
        public bool showBreeze { get; set; } = true;

        /// <summary>
        /// Determines if the fan device has breeze speed capability
        /// </summary>
        public bool hasBreezeSpeed { get; set; } = false;

        /// <summary>
        /// Gets or sets the breeze speed range for the fan
        /// </summary>
        public SOLNOTECRange breezeSpeed { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Determines if the fan device breeze speed option should be shown
        /// </summary>
        public bool showBreezeSpeed { get; set; } = true;

        /// <summary>
        /// Determines if the fan device has oscillate capability
        /// </summary>
        public bool hasOscillate { get; set; } = false;

        /// <summary>
        /// Gets or sets if the fan is set to oscillate
        /// </summary>
        public bool oscillate { get; set; } = false;

        /// <summary>
        /// Determines if the fan device oscillate option should be shown
        /// </summary>
        public bool showOscillate { get; set; } = true;

        /// <summary>
        /// Determines if the fan device has sleep timer capability
        /// </summary>
        public bool hasSleepTimer { get; set; } = false;

        /// <summary>
        /// Gets or sets the fan sleep timer value
        /// </summary>
        public long sleepTimer { get; set; } = 0;

        /// <summary>
        /// Determines if the fan device sleep timer option should be shown
        /// </summary>
        public bool showSleepTimer { get; set; } = true;

        /// <summary>
        /// Determines if the fan device has presets capability
        /// </summary>
        public bool hasPresets { get; set; } = false;

        /// <summary>
        /// Gets or sets the fan device presets
        /// </summary>
        public List<string> presets { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the fan preset
        /// </summary>
        public string preset { get; set; } = string.Empty;

        /// <summary>
        /// Determines if the fan device presets option should be shown
        /// </summary>
        public bool showPresets { get; set; } = true;

        /// <summary>
        /// Determines if the fan device has eco capability
        /// </summary>
        public bool hasEco { get; set; } = false;

        /// <summary>
        /// Gets or sets if the fan eco mode is on
        /// </summary>
        public bool eco { get; set; } = false;

        /// <summary>
        /// Every has* capability starts false while every show* flag starts true. A feature
        /// therefore counts as present only after its has* flag is set, and its show* flag only
        /// matters from then on. hasEco has no show* partner, so eco visibility can only follow
        /// hasEco. The speed and breezeSpeed ranges start as fresh SOLNOTECRange objects, so they
        /// are never null, though their bounds are whatever that type defaults to. presets starts
        /// empty and preset starts as an empty string. Nothing here ties preset to an entry in
        /// presets, so an empty preset with an empty list is the normal starting state. sleepTimer
        /// starts at 0. setFanSleepTimer takes seconds, but the property itself declares no unit.
        /// All the set* methods below are empty here. Calling them neither talks to a device nor
        /// updates speed, isReverse, breeze, oscillate, sleepTimer, preset or eco. An override must
        /// write those properties itself if the new value should be visible.
        /// </summary>
        public SOLNOTECFanDevice()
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
        /// Set the fan direction
        /// </summary>
        /// <param name="reverse">The fan direction to set</param>
        public virtual void setFanDirection(bool reverse)
        {
        }

        /// <summary>
        /// Set whether breeze is enabled
        /// </summary>
        /// <param name="on">Flag indicating whether to enable breeze</param>
        public virtual void setFanBreeze(bool on)
        {
        }

        /// <summary>
        /// Set the fan breeze speed
        /// </summary>
        /// <param name="value">The breeze speed to set</param>
        public virtual void setFanBreezeSpeed(long value)
        {
        }

        /// <summary>
        /// Set whether oscillation is enabled
        /// </summary>
        /// <param name="on">Flag indicating whether to enable oscillation</param>
        public virtual void setFanOscillate(bool on)
        {
        }

        /// <summary>
        /// Set the sleep timer value
        /// </summary>
        /// <param name="seconds">The sleep timer value</param>
        public virtual void setFanSleepTimer(long seconds)
        {
        }

        /// <summary>
        /// Set the fan preset
        /// </summary>
        /// <param name="name">The fan preset</param>
        public virtual void setFanPreset(string name)
        {
        }

        /// <summary>
        /// Set whether eco mode is enabled
        /// </summary>
        /// <param name="on">Flag indicating whether to enable eco mode</param>
        public virtual void setFanEco(bool on)
        {
        }

    }
}
