namespace SOLNOTEC.SDK.Extension
{
    using System;
    using Crestron.SimplSharp;
    using SOLNOTEC.BaseClass;

    // This class defines a d-pad navigation command structure
    public class CPLLCSDKExtensionUIDNAV : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// This reserves the base id plus one offset for each of the five keys 1 to 5. With id() at
        /// 40, Up is "UI/DNAV41" and OK is "UI/DNAV45".
        /// </summary>
        public const int totalIDs = 6;      // the table of controller command ids
        public const long keyUp = 1;        // The up key code
        public const long keyDown = 2;      // The down key code
        public const long keyLeft = 3;      // The left key code
        public const long keyRight = 4;     // The right key code
        public const long keyOK = 5;        // The OK/Range key code

        public Action<long> onKeyPressed;   // the key pressed callback

        /// <summary>
        /// These flags are read when establishActions and establishEvents run, so set them before
        /// those calls.
        /// </summary>
        protected bool bHasSequence = true; // keys have sequence actions
        protected bool bHasEvent = false;   // keys raise events

        // the initializer
        public CPLLCSDKExtensionUIDNAV(ICPLLCOwner owner, string type, int id)
        {
            // store configuration
            establishConfiguration(owner);
            establishConfiguration(type);
            establishConfiguration(id);

            Prefix = "UI/DNAV";
        }

        // accessors

        public bool hasSequence { get { return bHasSequence; } set { bHasSequence = value; } }
        /// <summary>
        /// Turning this off and re-running establishEvents removes the existing key events, because
        /// keyEvent always removes and re-adds only when enabled.
        /// </summary>
        public bool hasEvent { get { return bHasEvent; } set { bHasEvent = value; } }

        // base

        // command accessors

        // command for up key pressed
        public string caUpCommand { get { return keyCommand((int)keyUp); } }
        
        // command for down key pressed
        public string caDownCommand { get { return keyCommand((int)keyDown); } }
        
        // command for left key pressed
        public string caLeftCommand { get { return keyCommand((int)keyLeft); } }

        // command for right key pressed
        public string caRightCommand { get { return keyCommand((int)keyRight); } }

        // command for OK key pressed
        public string caOKCommand { get { return keyCommand((int)keyOK); } }
        
        // the command accessor
        string keyCommand(int key) { return string.Format("{0}{1:0#}", Prefix, id() + key); }

        // destructor
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIDNAV.Dispose(" + Owner + "): called");
        }
        // establish command actions
        public override void establishActions()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDNAV.establishActions({0})({1}): called with sequence:{2}", Id, Owner, hasSequence));

            // add actions for the four keys and OK
            keyAction(caUpCommand, "Up", keyUp);
            keyAction(caDownCommand, "Down", keyDown);
            keyAction(caLeftCommand, "Left", keyLeft);
            keyAction(caRightCommand, "Right", keyRight);
            keyAction(caOKCommand, "OK", keyOK);
        }
        // establish the key action
        void keyAction(string command, string name, long key)
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIDNAV.establishActions(" + Owner + "): " + command + ":" + name);

            // remove all old actions and events
            removeAction(setCommand(command));

            // A sequence action is added only when hasSequence is set. The UI action below is
            // added in every case.
            if (hasSequence) addSequenceAction(setCommand(command), Owner + ".Navigation." + name + " Key", () => { handleKey(key); });
            // Each lambda captures its own key argument, so all five handlers fire with distinct
            // codes.
            addUIAction(command, () => { handleKey(key); });
        }
        // handle the key
        protected virtual void handleKey(long key)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDNAV.handleKey({0})({1}): called with key:{2} with active:{3}", Id, Owner, key, isActive));

            // ignore change if inactive
            if (!isActive) return;

            // fire the event callback
            onKeyPressed?.Invoke(key);

            // fire the event
            if (hasEvent) raiseEvent(keyCommand((int)key));
        }
        // establish command events
        public override void establishEvents()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDNAV.establishEvents({0})({1}): called with events:{2}", Id, Owner, hasEvent));

            keyEvent(caUpCommand, "Up");
            keyEvent(caDownCommand, "Down");
            keyEvent(caLeftCommand, "Left");
            keyEvent(caRightCommand, "Right");
            keyEvent(caOKCommand, "OK");
        }
        // establish the key event
        void keyEvent(string command, string name)
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIDNAV.establishEvents(" + Owner + "): " + command + ":" + name);

            // remove all old actions and events
            removeEvent(command);

            // The event name is built from the plain key name, such as "Up". It does not use the
            // Order, Back, Previous, Next or Done labels from createUI.
            if (hasEvent) addEvent(command, friendlyName(Owner, name) + " Button");
        }
        // create UI fragment
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIDNAV.createUI({0})({1}): called with indent:{2}", Id, Owner, indent));

            // The UI slots map Up to "Order", Down to "Back", Left to "Previous", Right to "Next"
            // and OK to "Done". Reordering them changes which command each UI control sends.
            return
                CPLLCSDKUIX.uiBeginOfLine("dnav", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiCommand("Order", caUpCommand) +
                CPLLCSDKUIX.uiCommand("Back", caDownCommand) +
                CPLLCSDKUIX.uiCommand("Previous", caLeftCommand) + CPLLCSDKUIX.uiCommand("Next", caRightCommand) +
                CPLLCSDKUIX.uiCommand("Done", caOKCommand) +
                uiCommon() +
                CPLLCSDKUIX.uiEndofLine();
        }
    }
}
