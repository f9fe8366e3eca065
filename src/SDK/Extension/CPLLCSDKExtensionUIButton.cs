namespace SOLNOTEC.SDK.Extension
{
    using System;

    // This class defines a button: a UI press action, an optional sequence action and an optional event
    public class CPLLCSDKExtensionUIButton : CPLLCSDKExtensionUIBase
    {
        public const int totalIDs = 1;                  // the table of controller command ids
        public const string pfPressAction = "Press";    // the friendly name of a press action

        public Action onButtonPressed;                  // the button pressed callback

        protected CPLLCSDKUIXButton cuButton;           // the button resource

        protected bool bUsePress = true;                // sequence action is named as a press
        protected bool bUsePressed = true;              // event is named as a press, otherwise as the state the button brings
        protected bool bTriggerOnPress = true;          // a press raises the event
        protected bool bUseText = false;                // the label is the text, otherwise the UI text

        // the initializer
        public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string type, int id, CPLLCSDKUIXButton button)
        {
            // store configuration
            establishConfiguration(owner);
            establishConfiguration(type);
            establishConfiguration(id);

            Prefix = "UI/BUTTON";

            // A null button is replaced by a default one, so Value is never null in this class and
            // later reads of Value.text need no null checks.
            cuButton = button ?? new CPLLCSDKUIXButton();

            // These go through setHasSequence and setHasEvent rather than the fields, so they take
            // effect as if set from outside.
            hasSequence = true;
            hasEvent = true;
        }

        // accessors

        public CPLLCSDKUIXButton Value { get { return cuButton; } }
        public bool hasSequence { get { return getHasSequence(); } set { setHasSequence(value); } }
        public bool hasEvent { get { return getHasEvent(); } set { setHasEvent(value); } }
        public bool usePress { get { return bUsePress; } set { bUsePress = value; } }
        public bool usePressed { get { return bUsePressed; } set { bUsePressed = value; } }
        public bool triggerOnPress { get { return bTriggerOnPress; } set { bTriggerOnPress = value; } }
        public bool useText { get { return bUseText; } set { bUseText = value; } }

        // property accessors

        // the button label
        public string prButton { get { return property(sfButtonLabel); } }

        // the button icon
        public string prIcon { get { return property(sfIcon); } }

        // command accessors

        // command for button pressed, also the event
        public string caPress { get { return Id; } }

        // sequence command for button pressed
        public string caSequence { get { return setCommand(Id); } }

        // establish command properties
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIButton.establishProperties(" + Owner + "): called");

            base.establishProperties();

            addProperty<string>(prButton);
            addProperty<string>(prIcon);
        }
        // establish command actions
        public override void establishActions()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIButton.establishActions({0})({1}): called with sequence:{2}", Id, Owner, hasSequence));

            // remove old sequence action
            removeAction(caSequence);

            // The old sequence action is removed first, so rerunning this with hasSequence false
            // leaves no stale sequence action behind.
            addUIAction(caPress, handlePress);
            // With usePress and text "Start", the sequence action is named from "Start Press";
            // otherwise from "Start" alone.
            if (hasSequence) addSequenceAction(caSequence, friendlyName(Owner, usePress ? Value.text + " " + pfPressAction : Value.text), handlePress);
        }
        // handle button pressed
        protected virtual void handlePress()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIButton.handlePress({0})({1}): called with active:{2}", Id, Owner, isActive));

            // Presses on an inactive button are dropped entirely: no callback and no event.
            if (!isActive) return;

            // The callback runs before the event is raised.
            onButtonPressed?.Invoke();

            if (triggerOnPress) triggerEvent();
        }
        // establish command events
        public override void establishEvents()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIButton.establishEvents({0})({1}): called with events:{2}", Id, Owner, hasEvent));

            // remove old event
            removeEvent(caPress);

            // Falls back to the button text when uiFeedback is null or empty.
            string state = string.IsNullOrEmpty(Value.uiFeedback) ? Value.text : Value.uiFeedback;
            // The event shares the press action's id (caPress), so both are keyed by Id.
            if (hasEvent) addEvent(caPress, friendlyName(Owner, usePressed ? Value.text + " Pressed" : state));
        }
        // raise the button event
        public void triggerEvent()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIButton.triggerEvent({0})({1}): called with events:{2}", Id, Owner, hasEvent));

            // Does nothing when hasEvent is false, even if triggerOnPress is set.
            if (hasEvent) raiseEvent(caPress);
        }
        // create UI fragment
        public override string createUI(int indent = 18)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIButton.createUI({0})({1}): called with indent:{2}", Id, Owner, indent));

            // Action parameters are emitted only with an action, and navigation parameters only
            // with navigation.
            return
                CPLLCSDKUIX.uiBeginOfLine("button", indent) + CPLLCSDKUIX.uiId(Id) +
                CPLLCSDKUIX.uiButtonLabel(prButton) + CPLLCSDKUIX.uiIcon(prIcon) +
                (Value.hasAction ? CPLLCSDKUIX.uiButtonAction(caPress) + CPLLCSDKUIX.uiActionParameters(Value.actionParameters) : string.Empty) +
                (Value.hasNavigation ? CPLLCSDKUIX.uiNavigation(Value.navigation) + CPLLCSDKUIX.uiNavigationParameters(Value.navigationParameters) : string.Empty) +
                uiCommon() +
                CPLLCSDKUIX.uiEndofLine();
        }
        // initialize properties
        public override void initializeUI()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIButton.initializeUI(" + Owner + "): " + Value);

            // By default (useText false) the label comes from uiText, not text.
            setButton(useText ? Value.text : Value.uiText, Value.icon);
        }
        // set label and icon
        public void setButton(string text, string icon)
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIButton.setButton(" + Owner + "): " + text + ", " + icon);

            setProperty<string>(prButton, text);
            setProperty<string>(prIcon, icon);
        }
        // update label, icon, visible and enabled
        public void updateUI(string text, string icon, bool visible, bool enabled)
        {
            // Label and icon are set before visibility and enabled state.
            setButton(text, icon);
            updateUI(visible, enabled);
        }
    }
}
