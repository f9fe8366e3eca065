namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The thermostat's saved keys, property, action and event names: formats of its Id (formatArgs).
    /// </summary>
    public partial class CPLLCSDKExtensionUIThermostat<T>
    {
        // saved setpoints (device scale) and mode
        private const string heatSPFormat = "{0}SavedHeat";
        private const string coolSPFormat = "{0}SavedCool";
        private const string autoSPFormat = "{0}SavedAuto";
        /// <summary>
        /// The mode is saved under its own key. It is separate from the "ActiveMode" property and
        /// from the _modeId field.
        /// </summary>
        private const string modeIDFormat = "{0}SavedMode";

        // properties
        private const string prHeatRangeFormat = "{0}HeatRange";
        /// <summary>
        /// Each name is its format with {0} replaced by Id, so Id 3 gives "3HeatRange". Thermostats
        /// sharing an owner keep their names apart only through a different Id.
        /// </summary>
        private const string prCoolRangeFormat = "{0}CoolRange";
        private const string prHeatSPFormat = "{0}HeatSP";
        private const string prCoolSPFormat = "{0}CoolSP";
        private const string prAutoSPFormat = "{0}AutoSP";
        private const string prCurrentTempFormat = "{0}CurrentTemp";
        private const string prcDeviceLabelFormat = "{0}Label";
        private const string prHeatModeSupportedFormat = "{0}HeatSupported";
        private const string prCoolModeSupportedFormat = "{0}CoolSupported";
        private const string prAutoModeSupportedFormat = "{0}AutoSupported";
        private const string prcDeviceIconFormat = "{0}DeviceIcon";
        private const string prIconFormat = "{0}Icon";
        private const string prStateFormat = "{0}State";
        private const string prActModeFormat = "{0}ActiveMode";

        // sequence actions
        private const string asHeatSPFormat = "{0}HeatSetpoint";
        private const string asCoolSPFormat = "{0}CoolSetpoint";
        private const string asAutoSPFormat = "{0}AutoSetpoint";

        // events: on, off, temperature above and below the setpoint
        private const string eTriggerOnId = "{0}On";
        private const string eTriggerOffId = "{0}Off";
        private const string eTriggerUpId = "{0}AboveSetpoint";
        private const string eTriggerDownId = "{0}BelowSetpoint";
        /// <summary>
        /// The labels are plain text, not formats, so every Id shows the same label for its events.
        /// </summary>
        private const string eTriggerOnLabel = "Thermostat On";
        private const string eTriggerOffLabel = "Thermostat Off";
        private const string eTriggerUpLabel = "Temperature Above Setpoint";
        private const string eTriggerDownLabel = "Temperature Below Setpoint";

        /// <summary>The format arguments of the names above.</summary>
        private object[] formatArgs() => new object[] { Id };

        /// <summary>Shares its UI with other ids: then it leaves the owner's icon/label alone.</summary>
        private bool multipleIDs() => totalIDs > 1;
    }
}
