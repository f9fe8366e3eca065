namespace SOLNOTEC.SDK.Extension
{
    // This class defines a keypad: digit keys, back and clear build up the entered value
    public class CPLLCSDKExtensionUIKeypad : CPLLCSDKExtensionUIValue<string>
    {
        /// <summary>
        /// keys[n] is the character of digit n, so the key numbers 0 to 9 are the digits
        /// themselves.
        /// </summary>
        public const string keys = "0123456789";    // the digit keys, by key number
        public const int keyBack = 10;              // the back key, removes the last digit
        public const int keyClear = 11;             // the clear key

        // the initializer
        public CPLLCSDKExtensionUIKeypad(ICPLLCOwner owner, string type, int id, string label, string value) : base(owner, type, id, "UI.KEYPAD")
        {
            Label = label;
            Value = value ?? string.Empty;

            hasSave = false;        // entries are not kept
            hasSequence = false;    // nor entered by sequences
        }

        // base

        // the command accessor
        public string keyCommand(int key) { return string.Format("{0}.KEY{1}", Id, key); }

        // establish command actions
        public override void establishActions()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIKeypad.establishActions(" + Owner + "): called");

            base.establishActions();

            // add actions for the digits, back and clear
            for (int i = 0; i <= keyClear; i++)
            {
                int key = i;
                addUIAction(keyCommand(key), () => { handleKey(key); });
            }
        }
        // handle the key
        protected virtual void handleKey(int key)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIKeypad.handleKey({0})({1}): called with key:{2}", Id, Owner, key));

            string value = Value ?? string.Empty;

            // Any key number from keyClear up clears the value.
            if (key < keyBack) handleValue(value + keys[key]);
            else if (key == keyBack) handleValue(value.Length > 0 ? value.Substring(0, value.Length - 1) : value);
            else handleValue(string.Empty);
        }
        // create UI fragment
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIKeypad.createUI({0})({1}): called with indent:{2}", Id, Owner, indent));

            string keyList = string.Empty;
            // Only the digit keys are added in this loop; back and clear are added after it.
            for (int i = 0; i < keyBack; i++) keyList += CPLLCSDKUIX.uiCommand("Key" + keys[i], keyCommand(i));

            return
                CPLLCSDKUIX.uiBeginOfLine("keypad", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiValue(prValue) +
                keyList + CPLLCSDKUIX.uiCommand("Back", keyCommand(keyBack)) + CPLLCSDKUIX.uiCommand("Clear", keyCommand(keyClear)) +
                uiCommon() +
                CPLLCSDKUIX.uiEndofLine();
        }
    }
}
