namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The pin code's keypad texts, property and event names.
    /// </summary>
    public partial class CPLLCSDKExtensionUIPinCode
    {
        /// <summary>Keypad label.</summary>
        private const string pfPinCode = "Pin Code";

        /// <summary>Keypad value before anything is entered.</summary>
        private const string pfPinCodeDef = "";

        /// <summary>The entered code, as the keypad shows it.</summary>
        public string prPCCL
            => pinCodeKeypad().prValue;

        /// <summary>Visible while the pin code is not shown (the controls it protects).</summary>
        public string prPCHVisible
            => string.Format("{0}PCHVisible", getVar());

        /// <summary>Friendly prefix of the pin code events.</summary>
        public string prPCF
            => string.IsNullOrEmpty(getName()) ? string.Empty : getName() + " ";

        /// <summary>Event raised when the pin code is shown.</summary>
        public string evShowPC
            => string.Format("{0}ShowPC", getVar());

        /// <summary>Event raised when the pin code is hidden.</summary>
        public string evHidePC
            => string.Format("{0}HidePC", getVar());
    }
}
