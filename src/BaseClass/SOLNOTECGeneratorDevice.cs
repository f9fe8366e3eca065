using System;
using Crestron.DeviceDrivers.Common;
using Crestron.DeviceDrivers.SDK.DeviceProperty;
using Crestron.Logos.SplusLibrary;
using Crestron.Logos.SplusObjects;
namespace SOLNOTEC.BaseClass
{
#if SOLNOTEC_GENERATOR_STATUS_DETAILED
    /// <summary>
    /// Generator operational status states
    /// </summary>
    public enum SOLNOTECGeneratorStatus
    {
        unknown,
        stopped,
        warmingUp,
        running,
        exercising,
        cooling,
        faulted
    }
#endif

    /// <summary>
    /// Base class for generator devices.
    ///
    /// Declares the common generator surface (status, utility failure, faults,
    /// maintenance, battery, run hours, fuel, exercise) for concrete drivers.
    /// The has* flags gate optional fields, so a generator without a battery or
    /// fuel gauge still presents a consistent model.
    /// </summary>
    public class SOLNOTECGeneratorDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Gets or sets the operational status
        /// </summary>
        public SOLNOTECGeneratorStatus status { get; set; } = SOLNOTECGeneratorStatus.unknown;

        /// <summary>
        /// Gets or sets the detailed status text from the device
        /// </summary>
        public string statusText { get; set; } = string.Empty;

        /// <summary>
        /// Determines if the generator is running
        /// </summary>
        public bool isRunning => this.status == SOLNOTECGeneratorStatus.running || this.status == SOLNOTECGeneratorStatus.exercising;

        /// <summary>
        /// Determines if the device reports a utility (mains) sensor
        /// </summary>
        public bool hasUtility { get; set; } = false;

        /// <summary>
        /// Gets or sets whether utility (mains) has been lost
        /// </summary>
        public bool isUtilityLost { get; set; } = false;

        /// <summary>
        /// Determines if the device reports a fault sensor
        /// </summary>
        public bool hasFault { get; set; } = false;

        /// <summary>
        /// Gets or sets the fault code, when present
        /// </summary>
        public string faultCode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the fault description, when present
        /// </summary>
        public string faultText { get; set; } = string.Empty;

        /// <summary>
        /// Determines if the device reports a maintenance sensor
        /// </summary>
        public bool hasMaintenance { get; set; } = false;

        /// <summary>
        /// Gets or sets whether maintenance is due
        /// </summary>
        public bool maintenanceDue { get; set; } = false;

        /// <summary>
        /// Gets or sets the maintenance description, when present
        /// </summary>
        public string maintenanceText { get; set; } = string.Empty;

        /// <summary>
        /// Determines if the device reports a battery sensor
        /// </summary>
        public bool hasBattery { get; set; } = false;

        /// <summary>
        /// Gets or sets the battery voltage
        /// </summary>
        public double batteryVolts { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports a run hours sensor
        /// </summary>
        public bool hasRunHours { get; set; } = false;

        /// <summary>
        /// Gets or sets the runtime in hours
        /// </summary>
        public double runHours { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports an hours-protected sensor
        /// </summary>
        public bool hasHoursProtected { get; set; } = false;

        /// <summary>
        /// Gets or sets the hours protected
        /// </summary>
        public double hoursProtected { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports an exercise time sensor
        /// </summary>
        public bool hasExerciseTime { get; set; } = false;

        /// <summary>
        /// Gets or sets the exercise run time in minutes
        /// </summary>
        public long exerciseMinutes { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports a fuel level sensor
        /// </summary>
        public bool hasFuel { get; set; } = false;

        /// <summary>
        /// Gets or sets the fuel level percent (0-100)
        /// </summary>
        public double fuelLevel { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports a utility voltage sensor
        /// </summary>
        public bool hasUtilityVolts { get; set; } = false;

        /// <summary>
        /// Gets or sets the utility (AC source A phase) in volts
        /// </summary>
        public double utilityVolts { get; set; } = 0;

        /// <summary>
        /// Determines if the device reports a signal strength sensor
        /// </summary>
        public bool hasSignal { get; set; } = false;

        /// <summary>
        /// Gets or sets the signal strength percent (0-100)
        /// </summary>
        public long signalStrength { get; set; } = 0;

        /// <summary>
        /// Gets or sets the time of the most recent online status seen
        /// </summary>
        public DateTime lastSeen { get; set; } = DateTime.MinValue;

        public SOLNOTECGeneratorDevice()
        {

        }

        public override string ToString()
        {
            return String.Format("Generator ID: {0} name: {1} status: {2} statusText: {3} utility: {4}",
                this.ID,
                this.Name,
                this.status,
                this.statusText,
                hasUtility ? String.Format("{0}", this.isUtilityLost) : "--")
                + " fault: " + (this.hasFault ? this.faultCode : "--")
                + " maintenance: " + (this.hasMaintenance ? String.Format("{0}", this.maintenanceDue) : "--")
                + " "
                + String.Format("battery: {0} runHours: {1} available: {2}",
                    this.hasBattery ? String.Format("{0}", this.batteryVolts) : "--",
                    this.hasRunHours ? String.Format("{0}", this.runHours) : "--",
                    this.isAvailable);
        }
    }
}
