/*
 * Holds a string choice for a device and shows it as a drop-down line in the generated UI. The
 * settings come from the constructor argument or else from the owner. A value can be loaded
 * through retrieveAttributes or set through select, and both go on to the base value handling.
 * When choice events are on, each entry in _available gets an event named by its index, and
 * storeValue raises that event when the value moves from one listed entry to another.
 */
namespace SOLNOTEC.SDK.Extension
{
    using Crestron.SimplSharp;
    using SOLNOTEC.BaseClass;

    // This class defines a drop down that determines the input enum by device
    public class CPLLCSDKExtensionUIDropDown : CPLLCSDKExtensionUIValue<string>
    {
        /// <summary>
        /// Read by establishEvents and storeValue; when false, no per-choice events are registered
        /// or raised.
        /// </summary>
        bool bHasChoiceEvents = false;  // choices raise events

        // the initializer
        public CPLLCSDKExtensionUIDropDown(ICPLLCOwner owner, string type, int id, CPLLCSDKDeviceSettings settings = null) : base(owner, type, id, "UI.DROPDOWN")
        {
            // store configuration
            establishConfiguration(settings ?? owner?.Settings);

            // default value
            Value = string.Empty;
        }

        /// <summary>
        /// Setting this replaces the configuration that settings() returns, which
        /// retrieveAttributes reads for useSaveState.
        /// </summary>
        public CPLLCSDKDeviceSettings Settings { get { return settings(); } set { establishConfiguration(value); } }

        public bool hasChoiceEvents { get { return bHasChoiceEvents; } set { bHasChoiceEvents = value; } }

        // base

        // the command accessor
        string eventName(int index) { return string.Format("{0}.EVENT.{1}", Id, index); }

        // establish command properties
        public override void establishAttributes()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIDropDown.establishAttributes(" + Owner + "): called"); ;

            // Calls the base overload with UI.NONE in place of the default state used by other
            // extensions.
            establishAttributes(UI.NONE);  // register with attributes, no saved state overload
        }

        // retrieve command properties
        public void retrieveAttributes(string value)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDropDown.retrieveAttributes({0})({1}): called with value:{2} from useSaveState:{3}", Id, Owner, value, Settings?.useSaveState));

            // The saved value is used only if the extension has a save slot and the settings allow
            // saved state; otherwise the passed value is used as it stands.
            Value = hasSave && Settings != null && Settings.useSaveState ? getSaved<string>(ioSave, value) : value;

            // Pushes the value to the UI and shows the control, unless updateUI hides it for lack
            // of choices.
            updateUI(true, true);
        }
        // handle select drop down
        public void select(string value)
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIDropDown.select(" + Owner + "): " + value + ":select");

            handleValue(value);
        }

        // establish command events
        public override void establishEvents()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDropDown.establishEvents({0})({1}): called with hasChoiceEvents:{2}:{3}", Id, Owner, hasChoiceEvents, _available.Count));

            base.establishEvents();

            // Base events are always registered; the per-choice events follow only when enabled.
            if (!hasChoiceEvents) return;

            // add the events for all devices
            for (int i = 0; i < _available.Count; i++)
            {
                // The name matches the one raised in storeValue, so choice i fires event
                // Id.EVENT.i.
                addEvent(eventName(i), Owner + " on " + _available[i]);
            }
        }
        // store new value
        protected override void storeValue(string value)
        {
            // store old
            string old = Value;

            // store value
            base.storeValue(value);

            // If old is the default empty string and not in _available, no event fires; with
            // _available ["A","B"], a change from "A" to "B" raises Id.EVENT.1.
            if (!hasChoiceEvents || old == value || !_available.Contains(old)) return;

            // find the value
            int index = _available.IndexOf(value);

            // fire new event
            if (index >= 0) raiseEvent($"{Id}.EVENT.{index}");
        }
        // create UI fragment
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDropDown.createUI({0})({1}): called with UI:{2}", Id, Owner, indent));

            return
                CPLLCSDKUIX.uiBeginOfLine("dropdown", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiValue(prValue) +
                uiCommon() +
                CPLLCSDKUIX.uiEndofLine();
        }
        // update the UI
        public override void updateUI(bool visible = true, bool enabled = true)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDropDown.updateUI({0})({1}): for visible:{2}, enabled:{3}, avail:{4}, value:{5}", Id, Owner, visible, enabled, _hasAvailable, Value));

            setProperty<string>(prValue, Value);

            // The control is visible only when choices are available, whatever the caller asked
            // for.
            base.updateUI(visible && _hasAvailable, enabled);
        }
    }
}
