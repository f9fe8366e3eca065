namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Represents an on/off switch on a labelled row, the state shown as its secondary text.
    /// </summary>
    /// <remarks>The value is set by the UI through the set action of its value property, by sequences when
    /// hasSequence, and saved when hasSave. A row with a navigation target opens that page.</remarks>
    public class CPLLCSDKExtensionUIToggleSwitch : CPLLCSDKExtensionUIValue<bool>
    {
        /// <summary>
        /// Initializes a new instance of the ToggleSwitch class.
        /// </summary>
        /// <param name="owner">The owner of this SDK variable, used for registration and saving.</param>
        /// <param name="type">The name of the switch.</param>
        /// <param name="id">The ID in the registry.</param>
        /// <param name="onText">The state text when on.</param>
        /// <param name="offText">The state text when off.</param>
        public CPLLCSDKExtensionUIToggleSwitch(ICPLLCOwner owner, string type, int id, string onText, string offText)
            : base(owner, type, id, "UI.TOGGLE")
        {
            // The prefix "UI.TOGGLE" given to the base also forms the saved-value key, so changing
            // it loses saved states.
            OnText = onText;
            OffText = offText;
        }

        /// <summary>
        /// The state text when on.
        /// </summary>
        public string OnText { get; set; }

        /// <summary>
        /// The state text when off.
        /// </summary>
        public string OffText { get; set; }

        /// <summary>
        /// The page opened from the row, none when empty.
        /// </summary>
        public string Navigation { get; set; }

        /// <summary>
        /// The secondary text property name.
        /// </summary>
        public string prSecondary
            => pr(sfSecondary);

        /// <summary>
        /// Establish custom connected properties.
        /// </summary>
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish properties ...");

            base.establishProperties();

            // Added after the base properties so the secondary text property exists before
            // storeValue or initializeUI sets it.
            addProperty<string>(prSecondary);
        }

        /// <summary>
        /// Store, save and show the state, with its state text.
        /// </summary>
        protected override void storeValue(bool value)
        {
            base.storeValue(value);

            // Runs after the base so the text matches the value just stored, whether it came from
            // the UI, a sequence or the device.
            setSecondary(Value ? OnText : OffText);
        }

        /// <summary>
        /// Show a label.
        /// </summary>
        public void setLabel(string label)
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Set label " + label);

            // Kept in Label as well, so a later initializeUI shows this label again and not the
            // one from the initializer.
            Label = label;
            setProperty(prLabel, label);
        }

        /// <summary>
        /// Show a secondary text.
        /// </summary>
        public void setSecondary(string text)
        {
            // A null text shows as empty, so a switch with no on or off text still sets the
            // property.
            setProperty(prSecondary, text ?? string.Empty);
        }

        /// <summary>
        /// Create the touch panel UI.
        /// </summary>
        /// <param name="indent">The indent to use, default to 15.</param>
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Create UI, indent: {2} ...", Id, getName(), indent));
            return
CPLLCSDKUIX.uiBeginOfLine("toggle", indent) + CPLLCSDKUIX.uiId(Id) +
CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiSecondaryLabel(prSecondary) + CPLLCSDKUIX.uiToggleValue(prValue) +
CPLLCSDKUIX.uiNavigation(Navigation) +
uiCommon() +
CPLLCSDKUIX.uiEndofLine();
        }

        /// <summary>
        /// Initialize the UI.
        /// </summary>
        public override void initializeUI()
        {
            base.initializeUI();

            // The state text is shown from the value at start, including a value restored from
            // saving.
            setSecondary(Value ? OnText : OffText);
        }
    }
}
