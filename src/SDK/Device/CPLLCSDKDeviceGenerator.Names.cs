namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The generator's log prefix, control and setting names, property keys and event names.
    /// </summary>
    public partial class CPLLCSDKDeviceGenerator
    {
        /// <summary>Prefix of the generator's log lines.</summary>
        private const string logPrefix = nameof(CPLLCSDKDeviceGenerator) + ":";

        /// <summary>Name of the enable/disable control (its events read "Generator toggles to enabled").</summary>
        private const string mpcControlName = "Generator";

        /// <summary>Low battery setting: key, name and help.</summary>
        private const string mpcPropLowBattery = ioLowBattery;
        /// <summary>
        /// A blank or unparseable value leaves the threshold null, which turns the battery-low
        /// event off.
        /// </summary>
        private const string mpcLowBatteryName = "Low Battery Voltage (leave blank for none)";
        private const string mpcLowBatteryHelp = "Enter the battery voltage below which the battery is reported low";

        /// <summary>Available, then the UI properties of the extension base: page, page command, tile icon, title, state and action texts.</summary>
        private const string mpcPropAvailable = SOLNOTECProperty.property_available;
        /// <summary>
        /// Each key is cast straight to SOLNOTECProperty&lt;string&gt; when used, so it must exist
        /// in the owner's Properties before any UI update runs.
        /// </summary>
        private const string mpcPropUI = "iosUI";
        private const string mpcPropUICmd = "iosUICmd";
        private const string mpcPropUIState = "iosUIState";
        private const string mpcPropCoverType = "coverType";
        private const string mpcPropUIAState = "iosUIAState";
        private const string mpcPropUIAAction = "iosUIAAction";

        /// <summary>Names of the event pairs: the label names the event raised when the condition starts, the desc the one when it ends.</summary>
        private static class CE
        {
            /// <summary>
            /// The Offline pair is the reverse of the others: the tracked condition is "offline",
            /// so "Generator Online" is the event raised when it ends.
            /// </summary>
            public const string Running_Label = "Generator Running", Running_Desc = "Generator Stopped";
            public const string ExerciseStarted_Label = "Exercise Started", ExerciseStarted_Desc = "Exercise Ended";
            public const string Ready_Label = "Generator Ready", Ready_Desc = "Generator Not Ready";
            public const string Alarm_Label = "Generator Alarm", Alarm_Desc = "Generator Alarm Cleared";
            public const string Offline_Label = "Generator Offline", Offline_Desc = "Generator Online";
            public const string UtilityLost_Label = "Utility Power Lost", UtilityLost_Desc = "Utility Power Restored";
            public const string MaintenanceDue_Label = "Maintenance Due", MaintenanceDue_Desc = "Maintenance Done";
            public const string BatteryLow_Label = "Battery Low", BatteryLow_Desc = "Battery Ok";
        }
    }
}
