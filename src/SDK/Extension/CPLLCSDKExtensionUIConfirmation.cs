namespace SOLNOTEC.SDK.Extension
{
    using System;
    using Crestron.SimplSharp;
    using SOLNOTEC.BaseClass;
    using System.Collections.Generic;

    // This class defines a button with confirmation operations
    public class CPLLCSDKExtensionUIConfirmation : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// One id is enough because the only command registered is caCommand, which is the Id
        /// itself.
        /// </summary>
        public const int totalIDs = 1;      // the table of controller command ids

        public Action onButtonPressed;                          // the button pressed callback
        public Action<List<string>> onButtonArgs;                      // the button press with args callback

        protected string csMessage;     // the message content
        protected string csActionParams;// the action parameters

        /// <summary>
        /// These defaults reach the UI only when initializeUI copies them into the SHOW.PROCEED and
        /// SHOW.CANCEL properties.
        /// </summary>
        protected string csLabelProceed = "Yes";                // the proceed button label
        protected string csLabelCancel = "No";                  // the cancel button label

        protected string csNavigation;

        protected string csNavigationParams;
        protected string csInputParams;

        // the initializer
        public CPLLCSDKExtensionUIConfirmation(ICPLLCOwner owner, string type, int id, string message)
        {
            // store configuration
            establishConfiguration(owner);
            establishConfiguration(type);
            establishConfiguration(id);

            // Property names and commands built from this instance depend on this prefix.
            Prefix = "UI/QUESTION";

            Message = message;

            hasVisible = false; // confirmation does not have visible property
            hasEnable = false; // confirmation does not have enable property
        }

        // accessors

        public string Message { get { return csMessage; } set { csMessage = value; } }
        /// <summary>
        /// Changing a label after initializeUI has no effect on the UI until initializeUI runs
        /// again.
        /// </summary>
        public string ProceedLabel { get { return csLabelProceed; } set { csLabelProceed = value; } }
        public string CancelLabel { get { return csLabelCancel; } set { csLabelCancel = value; } }
        public string ActionParameters { get { return csActionParams; } set { csActionParams = value; } }

        /// <summary>
        /// Navigation and its parameters appear in the dialog only when this is non-empty.
        /// </summary>
        public string Navigation { get { return csNavigation; } set { csNavigation = value; } }

        public string NavigationParameters { get { return csNavigationParams; } set { csNavigationParams = value; } }
        public string InputParameters { get { return csInputParams; } set { csInputParams = value; } }

        // base

        // property accessors

        // the message
        public string prMessage { get { return property("SHOW.MESSAGE"); } }

        // the proceed button label
        public string prProceed { get { return property("SHOW.PROCEED"); } }

        // the cancel button label
        public string prCancel { get { return property("SHOW.CANCEL"); } }

        // command accessors

        // command for button pressed
        public string caCommand { get { return Id; } }

        // the show command
        public string Show { get { return "UI.SHOW." + Id; } }

        // destructor
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIConfirmation.Dispose(" + Owner + "): called");
        }
        // establish command actions
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIConfirmation.establishProperties(" + Owner + "): called");

            addProperty<string>(prMessage);                // the text message
            addProperty<string>(prProceed);                // the proceed button label
            addProperty<string>(prCancel);                 // the cancel button label
        }
        // establish command actions
        public override void establishActions()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIConfirmation.establishActions(" + Owner + "): called");

            // add actions for button, feedback and show
            addUIArgsAction(caCommand, handleProceed);
        }
        // handle button pressed
        protected virtual void handleProceed(List<string> args)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIConfirmation.handleProceed({0})({1}): called with active:{2}", Id, Owner, isActive));

            // When inactive, neither callback fires and the press is dropped.
            if (!isActive) return;

            // The plain callback always runs before the argument callback, and either may be null.
            onButtonPressed?.Invoke();
            onButtonArgs?.Invoke(args);
        }
        // create UI fragment
        public override string createUI(int indent = 6)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtensionUIConfirmation.createUI({0})({1}): called with indent:{2}", Id, Owner, indent));

            // NavigationParameters is emitted only alongside a navigation target. ActionParameters
            // and InputParameters are always emitted, even when null.
            bool hasNavigation = !string.IsNullOrEmpty(Navigation);

            return CPLLCSDKUIX.uiBeginOfLine("dialog", indent) + CPLLCSDKUIX.uiId(Id) +
                CPLLCSDKUIX.uiMessageLabel(prMessage) + CPLLCSDKUIX.uiProceedButtonLabel(prProceed) + CPLLCSDKUIX.uiCancelButtonLabel(prCancel) +
                CPLLCSDKUIX.uiProceedAction(caCommand) + CPLLCSDKUIX.uiActionParameters(ActionParameters) +
                (hasNavigation ? CPLLCSDKUIX.uiNavigation(Navigation) : string.Empty) +
                (hasNavigation ? CPLLCSDKUIX.uiNavigationParameters(NavigationParameters) : string.Empty) +
                CPLLCSDKUIX.uiInputParameters(InputParameters) +
                CPLLCSDKUIX.uiEndofLine();
        }
        // initialize properties
        public override void initializeUI()
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIConfirmation.initializeUI(" + Owner + "): " + Message + ", " + ProceedLabel + ", " + CancelLabel);

            // something changed, update label properties
            setProperty<string>(prMessage, Message);
            // The labels are pushed here only. setMessage updates the message alone.
            setProperty<string>(prProceed, ProceedLabel);
            setProperty<string>(prCancel, CancelLabel);
        }
        // set new message
        public void setMessage(string message)
        {
            onConsole?.Invoke(Id + ".CPLLCSDKExtensionUIConfirmation.setMessage(" + Owner + "): " + message);

            // store
            Message = message;

            // something changed, update label properties
            setProperty<string>(prMessage, Message);
        }
    }
}
