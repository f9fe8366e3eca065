namespace SOLNOTEC.SDK.Extension
{
    using System;
    using Crestron.SimplSharp;
    using SOLNOTEC.BaseClass;

    // This class defines a sequence that translates feedback to another feedback
    public class CPLLCSDKExtensionUIFeedback : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 0;      // the table of controller command ids

        public Action<bool> onValueChanged;  // the value changed callback

        CPLLCSDKUIXButton cuButtonOn;       // the on button
        CPLLCSDKUIXButton cuButtonOff;      // the off button

        // the initializer
        public CPLLCSDKExtensionUIFeedback(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id,
            CPLLCSDKUIXButton on, CPLLCSDKUIXButton off)
        {
            // store configuration
            establishConfiguration(owner);
            establishConfiguration(device);
            establishConfiguration(settings);
            // settings is dereferenced here, so it must not be null.
            establishConfiguration(settings.coverType);
            establishConfiguration(id);
            buttonOn = on;
            buttonOff = off;

            Prefix = UI.FEEDBACK;
        }

        // property store
        CPLLCSDKUIXButton buttonOn { get { return cuButtonOn; } set { cuButtonOn = value; } }

        // property store
        CPLLCSDKUIXButton buttonOff { get { return cuButtonOff; } set { cuButtonOff = value; } }

        // base
        
        // command accessors

        // command for actions to on
        public string caOn { get { return string.Format("{0}.ON", id()); } }

        // command for actions to off
        public string caOff { get { return string.Format("{0}.OFF", id()); } }

        // destructor
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIFeedback.Dispose(" + Owner + "): called");
        }
        // establish command properties
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIFeedback.establishProperties(" + Owner + "): called");

            // no properties
        }
        // establish command actions
        public override void establishActions()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIFeedback.establishActions({0})({1}): called with enabled:{2}", Id, Owner, settings().hasFeedbackActions));

            // add actions for on and off events
            if (!settings().hasFeedbackActions)
            {
                // remove all old actions and events
                removeAction(caOn);
                removeAction(caOff);

                return;
            }

            // The action labels take the button texts, so both buttons must be set whenever
            // feedback actions are on.
            addSequenceAction(caOn, friendlyName(settings().coverType, $"off to {buttonOn.text}"), () => { handleFeedback(true); });
            addSequenceAction(caOff, friendlyName(settings().coverType, $"off to {buttonOff.text}"), () => { handleFeedback(false); });
        }
        // handle feedback
        protected virtual void handleFeedback(bool state)
        {
            // Only the callback runs; no event or state is set here.
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIFeedback.handleFeedback({0})({1}): called with state:{2}", Id, Owner, state));

            // call-back
            onValueChanged?.Invoke(state);
        }
    }
}
