namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The names, prefixes and texts the UI controls share.
    /// </summary>
    public static partial class CPLLCSDKUIX
    {
        /// <summary>Parameter name of a set action (<see cref="SOLNOTECAction.set{T}"/>).</summary>
        public const string pValue = "value";

        // control prefixes
        public const string tpControlPrefix = "Control";
        /// <summary>
        /// Prefix of the polling controls; the name says control, the value says polling.
        /// </summary>
        public const string tpPrefix = "Polling";
        public const string tpPCPrefix = "PinCode";
        public const string tpPromptsPrefix = "Prompts";

        // button icons of the selected and the other choice
        public const string scTransActive = "icRadioButtonSelected";
        public const string scTransInactive = "icRadioButtonUnselected";

        /// <summary>State name of an on/off output.</summary>
        public const string edOut = "Output";

        // prompts: titles (tx) and descriptions (td), worded as CPLLCIO's standard prompts
        public const string txEnableClick = "Device has Clickable Stuff";
        public const string tdEnableClick = "This visual has something to do when clicked";
        public const string txHasTileOnly = "Only show tile, no other controls";
        public const string tdHasTileOnly = "";
        public const string txEnableFeedback = "Has no visual feedback";
        public const string tdEnableFeedback = "Show EXTERNAL state of device in user interface";
        public const string txEnableTClick = "Automatically Off";
        public const string tdEnableTClick = "Automatically turn off after the auto time";
        public const string txEnableHasAutoSeconds = "Auto Time in Seconds";
        public const string tdEnableHasAutoSeconds = "Count the auto time in seconds instead of minutes";
        public const string txEnableAutoSeconds = "Auto Time";
        public const string tdEnableAutoSeconds = "Seconds before turning off automatically";
        /// <summary>
        /// Description of the auto time when it is counted in minutes; tdEnableAutoSeconds is the
        /// one for seconds.
        /// </summary>
        public const string tdEnableAutoAll = "Minutes before turning off automatically";

        // polling prompts, worded as CPLLCIO.addPolling
        public const string plDisabled = "Support Polling State";
        public const string plEnabled = "Enable polling device for state";
        public const string plRate = "Update State";
        public const string plFreq = "Seconds between update";

        // pin code: control names (ks), button texts (pk, ax), prompts and state
        public const string ksBase = "Pin Code Options";
        public const string ksRBase = "Pin Code Enter";
        public const string ksLock = "Pin Code Lock";
        public const string ksUnlock = "Pin Code Unlock";
        public const string pkLockOpts = "Options";
        public const string pkLockOptsR = "Enter";
        public const string axLock = "Lock";
        public const string axUnLock = "Unlock";
        /// <summary>
        /// The leading space is needed because this is appended to a name: "Door" + pkPC gives
        /// "Door Pin Code".
        /// </summary>
        public const string pkPC = " Pin Code";
        public const string pkPinCodeC = "Pin Code";
        public const string pkPinCodeD = "Pin code that unlocks the controls, leave empty for none";
        public const string pkSRehide = "Pin Code Relock";
        public const string pkUSRD = "Seconds before the controls lock again";
        public const string yePC = "Pin Code Locked";

        /// <summary>The UI command that disables a button: page, group, button and row of the button.</summary>
        public static string uiButtonDisabled(int page, int group, int button, int row)
        {
            // Example: uiButtonDisabled(1, 2, 3, 0) gives "uiButtonDisabled(1,2,3,0);", with the
            // trailing semicolon included.
            return string.Format("uiButtonDisabled({0},{1},{2},{3});", page, group, button, row);
        }
    }

    /// <summary>Saved string values of a two-state control.</summary>
    public static class CPLLCSDKUI
    {
        /// <summary>
        /// Compared as text, so a saved value that is neither "0" nor "1" matches neither constant.
        /// </summary>
        public const string prFalse = "0";
        public const string prOneS = "1";
    }

    /// <summary>Saved values and action names of the enable/disable control.</summary>
    public static class CPLLCSDKCommon
    {
        /// <summary>
        /// The same text serves as the saved value and as the action name, so renaming it changes
        /// both.
        /// </summary>
        public const string enabled = "Enabled";
        public const string disabled = "Disabled";
    }

    /// <summary>Prefixes and saved keys of the UI controls.</summary>
    public static class UI
    {
        public const string NONE = "None";
        public const string ENABLE = "UI.ENABLE";
        public const string ENABLEDISABLE = "UI.ENABLEDISABLE";
        public const string FEEDBACK = "UI.FEEDBACK";
    }

    /// <summary>Event names of the enable/disable control.</summary>
    public static class STATE
    {
        public const string ENABLED = "STATE.ENABLED";
        public const string DISABLED = "STATE.DISABLED";
    }

    /// <summary>Names of the pin code keypad.</summary>
    public static class CPLLCSDKUIXKeypadPinCode
    {
        public const string ksPinCodeOpts = "Pin Code";
    }

    /// <summary>Page names the UI navigates to as they are.</summary>
    public static class SOLNOTECHaiPageConstants
    {
        /// <summary>
        /// navigate returns this exact value unchanged instead of prefixing it with "nx", so the
        /// leading '#' must stay.
        /// </summary>
        public const string kHome = "#Home";
    }

    /// <summary>The state of an open/close/stop control.</summary>
    public enum eTriStateType
    {
        /// <summary>
        /// The members are numbered in declaration order, Opened = 0 to Stopped = 4, so inserting a
        /// member renumbers every member after it.
        /// </summary>
        Opened,
        Closed,
        Opening,
        Closing,
        Stopped,
    }
}

// CPLLCSDKUIX.cs names the device models' namespace; declared here too, so the UI builds without the models.
namespace SOLNOTEC.SDK.Device
{
}
