namespace SOLNOTEC.SDK.Extension
{
    using System;

    // This class defines a slider with an on/off toggle: off is the range minimum, on brings back the last level
    public class CPLLCSDKExtensionUIToggleSlider<T> : CPLLCSDKExtensionUISlider<T>
    {
        /// <summary>
        /// Only levels above the range minimum are kept, so turning on never restores an off level.
        /// </summary>
        protected T tLevel;                 // the last level while on

        // the initializer
        public CPLLCSDKExtensionUIToggleSlider(ICPLLCOwner owner, string type, int id, string units = null) : base(owner, type, id, units)
        {
            // This replaces the prefix the base initializer set. The saved-value key is built from
            // it, so changing it loses saved values.
            Prefix = "UI.TOGGLESLIDER";
        }

        // accessors

        public bool isOn { get { return Convert.ToDouble(Value) > minimum; } }

        /// <summary>
        /// With no range the value is treated as 0 to 100. T must convert to double, since isOn
        /// converts Value.
        /// </summary>
        double minimum { get { return _range?.Minimum ?? 0; } }
        double maximum { get { return _range?.Maximum ?? 100; } }

        // the toggle property
        public string prToggle { get { return property(sfToggle); } }

        // establish command properties
        public override void establishProperties()
        {
            base.establishProperties();

            // The toggle starts from the value as it is, for example on for a saved level of 40 in
            // 0 to 100.
            addProperty<bool>(prToggle).Value = isOn;
        }
        // establish command actions
        public override void establishActions()
        {
            base.establishActions();

            addSetAction<bool>(prToggle, handleToggle);
        }
        // handle the toggle
        protected virtual void handleToggle(bool on)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIToggleSlider.handleToggle({0})({1}): called with on:{2} level:{3}", Id, Owner, on, tLevel));

            // Keeps the level in use before switching off, so the next on restores it.
            if (!on && isOn) tLevel = Value;
            double level = Convert.ToDouble(tLevel);
            // Off goes to the minimum. On restores the kept level, or the maximum when none above
            // the minimum is kept: range 0 to 100 with level 0 turns on at 100. Going through
            // handleValue keeps the active check and the change callback.
            handleValue(fromDouble(!on ? minimum : level > minimum ? level : maximum));
        }
        // store, save and show the value
        protected override void storeValue(T value)
        {
            base.storeValue(value);

            // An off value at the minimum leaves the kept level as it was.
            if (isOn) tLevel = value;

            // Follows every stored value, including device reports, so the toggle and the slider
            // never disagree.
            setProperty<bool>(prToggle, isOn);
        }
        // create UI fragment
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIToggleSlider.createUI({0})({1}): called with indent:{2}", Id, Owner, indent));

            return
                CPLLCSDKUIX.uiBeginOfLine("toggleslider", indent) + CPLLCSDKUIX.uiId(Id) +
                CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiToggleValue(prToggle) + CPLLCSDKUIX.uiSliderValue(prValue) + CPLLCSDKUIX.uiFormat(prFormat) +
                uiCommon() +
                CPLLCSDKUIX.uiEndofLine();
        }
        // initialize properties
        public override void initializeUI()
        {
            base.initializeUI();

            setProperty<bool>(prToggle, isOn);
        }
    }
}
