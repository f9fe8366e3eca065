namespace SOLNOTEC.SDK.Extension
{
    using System;
    using Crestron.SimplSharp;
    using SOLNOTEC.BaseClass;

    // This class defines a sequence that toggles enable or disable
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 0;      // no ID retrieved

        public Action<bool> onValueChanged;  // the enable disable state changed callback

        // the initializer
        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string type = "Extension", int id = 0)
        {
            // store configuration
            establishConfiguration(owner);
            establishConfiguration(type);
            establishConfiguration(id);

            Prefix = UI.ENABLEDISABLE;
        }

        // accessors

        public bool State { get { return extension().isEnabled; } }

        // base
        
        // destructor
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIEnableDisable.Dispose(" + Owner + "): called");
        }
        // establish command properties
        public override void establishAttributes()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIMonostableEdge.establishAttributes(" + Owner + "): called"); ;

            // The default state is enabled.
            establishAttributes(CPLLCSDKCommon.enabled);  // register with attributes, default state
        }
        // establish command attribute
        public void establishAttributes(string value)
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIEnableDisable.establishAttributes(" + Owner + "): with default:" + value);

            // store value
            addSaved<string>(UI.ENABLE, value);
        }
        // retrieve command attribute
        public override void retrieveAttributes()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIEnableDisable.retrieveAttributes(" + Owner + "): called");

            // retrieve value
            extension().isEnabled = getSaved<string>(UI.ENABLE, CPLLCSDKCommon.enabled) == CPLLCSDKCommon.enabled;

            // fire event by new state
            raiseEvent(extension().isEnabled ? STATE.ENABLED : STATE.DISABLED);

            // update state after retrieve without communication
            setState<bool>("STATE.ISENABLED", extension().isEnabled);
        }
        // establish command properties
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIMonostableEdge.establishProperties(" + Owner + "): called");

            // add state property with default
            addState<bool>("STATE.ISENABLED", Owner + " is enabled", extension().isEnabled);
        }
        // establish command actions
        public override void establishActions()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIEnableDisable.establishActions(" + Owner + "): called");

            // add sequence action only
            addSequenceAction(CPLLCSDKCommon.enabled, Owner + " receives enable", () => { handleState(true); });
            // These are sequence actions only; there is no UI action for them.
            addSequenceAction(CPLLCSDKCommon.disabled, Owner + " receives disable", () => { handleState(false); });
        }
        // handle enable disable
        protected virtual void handleState(bool enabled)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIEnableDisable.handleState({0}({1}): called with enabled:{2} from licensed:{3} with enabled:{4}", Id, Owner, enabled, extension().isLicensed, extension().isEnabled));

            // Ignored when not licensed or already in the requested state, so no event, state
            // update or callback is repeated.
            if (!extension().isLicensed || extension().isEnabled == enabled) return;

            // set new state
            extension().isEnabled = enabled;

            // store changed on/off state without saving
            storeSaved<string>(UI.ENABLE, enabled ? CPLLCSDKCommon.enabled : CPLLCSDKCommon.disabled);

            // fire state change event
            raiseEvent(enabled ? STATE.ENABLED : STATE.DISABLED);

            // update state after change did happen and with property support
            setState<bool>("STATE.ISENABLED", enabled);

            // callback
            onValueChanged?.Invoke(enabled);
        }
        // establish command events
        public override void establishEvents()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIEnableDisable.establishEvents(" + Owner + "): called");

            // add event
            addEvent(STATE.ENABLED, Owner + " toggles to enabled");
            addEvent(STATE.DISABLED, Owner + " toggles to disabled");
        }
    }
}
