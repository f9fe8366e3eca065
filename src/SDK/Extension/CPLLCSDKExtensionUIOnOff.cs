using Crestron.DeviceDrivers.SDK;
using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Represents a two-state on/off UI control used in automation systems.
    /// </summary>
    /// <remarks>This class provides methods and properties for handling an on/off control, including state
    /// management, UI initialization, and event handling. It is designed to interact with CPLLCSDKUIXButton and
    /// CPLLCSDKExtensionUIButton components, allowing for customizable user interactions. The control supports
    /// saving and retrieving its state, as well as running actions based on its state changes.</remarks>
    public class CPLLCSDKExtensionUIOnOff : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Total number of unique IDs needed (onText and offText)
        /// </summary>
        public const int totalIDs = 2;


        /// <summary>
        /// This callback function is invoked when the corresponding value changes.
        /// </summary>
        public Action<bool> onValueChanged;


        /// <summary>
        /// This only changes through storeValue, which also pushes the published state, so the
        /// field and the state stay in step.
        /// </summary>
        private bool bValue;
        /// <summary>
        /// These supply the button text in initializeUI and updateUI. They are set once in the
        /// constructor and must not be null by then.
        /// </summary>
        private CPLLCSDKUIXButton resOn;
        private CPLLCSDKUIXButton resOff;
        private CPLLCSDKExtensionUIButton uiOn;
        private CPLLCSDKExtensionUIButton uiOff;


        /// <summary>
        /// Initializes a new instance of the OnOff class, representing a toggle control with customizable on and off text.
        /// </summary>
        /// <remarks>This constructor sets up the OnOff control, ensuring that the text for the on and off states is applied correctly.</remarks>
        /// <param name="owner">The owner of this SDK variable, used for registration and saving.</param>
        /// <param name="device">The device that owns the parameter, which is unique to the device.</param>
        /// <param name="settings">The parsed device settings.</param>
        /// <param name="id">The ID in the registry.</param>
        /// <param name="on">The resource for the on text.</param>
        /// <param name="off">The resource for the off text.</param>
        public CPLLCSDKExtensionUIOnOff(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off)
        {
            // control
            establishConfiguration(owner);
            establishConfiguration(device);
            establishConfiguration(settings);
            // This reads coverType from getSettings(), so it has to come after the settings are
            // established on the line above.
            establishConfiguration(getSettings().coverType);

            // ui
            establishConfiguration(id);
            Prefix = CPLLCSDKUIX.tpControlPrefix;
            setResOnButton(on);
            setResOffButton(off);

            // controls
            setOnButton(new CPLLCSDKExtensionUIButton(getOwner(), getName(), id + 0, resOnButton()) { useText = true, triggerOnPress = false });
            // The on button takes id and the off button takes id + 1, which is why totalIDs is 2.
            // The caller must reserve both consecutive ids, or this control collides with the next
            // one in the registry.
            setOffButton(new CPLLCSDKExtensionUIButton(getOwner(), getName(), id + 1, resOffButton()) { useText = true, triggerOnPress = false });
        }


        /// <summary>
        /// Get the value of the control.
        /// </summary>
        /// <remarks>This property retrieves the value of the control.</remarks>
        public bool Value
            => bValue;

        /// <summary>
        /// This method sets the value of the property and updates the state accordingly.
        /// </summary>
        /// <param name="state">The boolean value to be assigned to the property.</param>
        private void storeValue(bool state)
        {
            bValue = state;
            // This is the two-argument base overload. The id must match the one registered by
            // addState in establishProperties, or the published state is never updated.
            setState(stateId(), state);
        }

        /// <summary>
        /// Get the compact UI on resource.
        /// </summary>
        /// <remarks>This property retrieves the compact UI on resource which is used on compact resource enabled UI.</remarks>
        private CPLLCSDKUIXButton resOnButton()
            => resOn;

        /// <summary>
        /// Set the compact UI on resource.
        /// </summary>
        /// <remarks>This property sets the compact UI on resource which is used on compact resource enabled UI.</remarks>
        private void setResOnButton(CPLLCSDKUIXButton b)
            => resOn = b;

        /// <summary>
        /// Get the compact UI off resource.
        /// </summary>
        /// <remarks>This property retrieves the compact UI off resource which is used on compact resource enabled UI.</remarks>
        private CPLLCSDKUIXButton resOffButton()
            => resOff;

        /// <summary>
        /// Set the compact UI off resource.
        /// </summary>
        /// <remarks>This property sets the compact UI off resource which is used on compact resource enabled UI.</remarks>
        private void setResOffButton(CPLLCSDKUIXButton b)
            => resOff = b;

        /// <summary>
        /// Get the device in the registry representing the on text.
        /// </summary>
        private CPLLCSDKExtensionUIButton onButton()
            => uiOn;

        /// <summary>
        /// Set the device in the registry representing the on text.
        /// </summary>
        private void setOnButton(CPLLCSDKExtensionUIButton b)
            => uiOn = b;

        /// <summary>
        /// Get the device in the registry representing the off text.
        /// </summary>
        private CPLLCSDKExtensionUIButton offButton()
            => uiOff;

        /// <summary>
        /// Set the device in the registry representing the off text.
        /// </summary>
        private void setOffButton(CPLLCSDKExtensionUIButton b)
            => uiOff = b;

        /// <summary>
        /// This property generates a save name by concatenating a predefined prefix with the trimmed friendly name.
        /// </summary>
        public string ioSave
            => CPLLCSDKUIX.tpControlPrefix + CPLLCSDKUIX.uiRemoveSpaces(getName()) + "_Save";

        /// <summary>
        /// Computes the action id.
        /// </summary>
        /// <remarks>This property generates a action-id by concatenating a predefined prefix with the trimmed friendly name.</remarks>
        private string actionId()
            => CPLLCSDKUIX.tpControlPrefix + CPLLCSDKUIX.uiRemoveSpaces(getName()) + "_On_Off";

        /// <summary>
        /// Computes the state id.
        /// </summary>
        /// <remarks>This property generates a state-id by concatenating a predefined prefix with the trimmed friendly name.</remarks>
        private string stateId()
            => CPLLCSDKUIX.tpControlPrefix + CPLLCSDKUIX.uiRemoveSpaces(getName()) + "_On_Off_State";

        /// <summary>
        /// Dispose of any allocations
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Disposing ...");

            // These are null-checked so a partially built control can still be disposed. Both
            // child buttons are released here.
            onButton()?.Dispose();
            offButton()?.Dispose();
        }

        /// <summary>
        /// Link the SDK control.
        /// </summary>
        public override void Link(bool isTesting = false)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Link ... {2}", Id, getName(), isTesting));

            // get the base
            base.Link(isTesting);

            // link buttons
            onButton().onConsole = _onConsole;
            // onButton() is never null here because the constructor always creates it. Link still
            // has to run after construction so presses reach onPressed and offPressed.
            onButton().onException = onException;
            onButton().onButtonPressed = onPressed;

            // link buttons
            offButton().onConsole = _onConsole;
            offButton().onException = onException;
            offButton().onButtonPressed = offPressed;
        }

        /// <summary>
        /// Establish saved attributes.
        /// </summary>
        /// <remarks>This virtual method is intended to be overridden in derived classes to provide specific behavior or properties. It acts as a starting point for custom attribute logic.
        /// If you have a string, create extKeys() first to setup
        /// If you have a bool, boolKeys() first to setup
        /// If you have an int/long, longKeys() first to setup</remarks>
        public override void establishAttributes()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish saved attributes ...");

            establishAttributes(CPLLCSDKUI.prFalse);
        }

        /// <summary>
        /// Establish saved attributes.
        /// </summary>
        /// <remarks>This virtual method is intended to be overridden in derived classes to provide specific behavior or properties. It acts as a starting point for custom attribute logic.
        /// If you have a string, create extKeys() first to setup
        /// If you have a bool, boolKeys() first to setup
        /// If you have an int/long, longKeys() first to setup</remarks>
        /// <param name="value">The initial saved value.</param>
        public void establishAttributes(string value)
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish saved attributes using value " + value);

            // retrieveAttributes reads back only prOneS as on. Any other stored string, including
            // this default, seeds the control as off.
            addSaved(ioSave, value);
        }

        /// <summary>
        /// Retrieve saved attributes.
        /// </summary>
        /// <remarks>This virtual method is intended to be overridden in derived classes to provide specific behavior or properties. It acts as a starting point for custom attribute logic.
        /// If you have a string, get the setting string using getString() with the key.
        /// If you have a bool, get the setting bool using getBool() with the key.
        /// If you have an int/long, get the setting long using getLong() with the key.</remarks>
        public override void retrieveAttributes()
        {
            // seed the value
            storeValue(getSaved(ioSave, CPLLCSDKUI.prFalse) == CPLLCSDKUI.prOneS);

            onConsole?.Invoke(string.Format("{0}: {1}, Retrieve saved attributes {2} ...", Id, getName(), Value));
        }

        /// <summary>
        /// Establish custom connected properties.
        /// </summary>
        /// <remarks>This virtual method is intended to be overridden in derived classes to provide specific behavior or properties. It acts as a starting point for custom property logic.</remarks>
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish properties ...");

            // we have to have on/off...
            onButton().establishProperties();
            offButton().establishProperties();

            // This publishes Value as it stands now. A state retrieved later appears only after
            // the next storeValue.
            addState(stateId(), friendlyName(getName(), CPLLCSDKUIX.edOut), Value, null);
        }

        /// <summary>
        /// Establish actions that can be invoked by the connected system or a connected third party card
        /// </summary>
        /// <remarks>
        /// The function in the second argument has to be public or hidden behind virtual functions referenced publicly in order to
        /// be seen by the smart object manager, typically these functions are one single line that calls the 'hidden' function
        /// This virtual method is intended to be overridden in derived classes to provide specific behavior or properties. It acts as a starting point for custom value logic.
        /// </remarks>
        public override void establishActions()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish actions ...");

            // on/off being called directly
            onButton().usePress = false;
            // The on/off pair is driven directly, so usePress is cleared on each button before its
            // actions are established.
            onButton().establishActions();

            offButton().usePress = false;
            // The toggle action registered below is the only entry point that flips the state
            // without knowing the current value.
            offButton().establishActions();

            // bridge friendly action name to control
            addSequenceAction(actionId(), friendlyName(getName(), CPLLCSDKExtensionUIButton.pfPressAction), toggleStates);
        }

        /// <summary>
        /// Handle a press of the on or off state
        /// </summary>
        /// <param name="state">The desired state.</param>
        protected virtual void handleState(bool state)
        {
            // Any exception in here, including one thrown by an onValueChanged handler, goes to
            // onException and is not rethrown. The saved value may already have changed by then.
            try
            {
                onConsole?.Invoke(string.Format("{0}: {1}, handling state {2}.", Id, getName(), state));

                // we have to be active
                if (!isActive)
                    return;

                // batch the commands so everything is updated together
                using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    // set the states so the UI shows properly
                    setState(state);
                    // This runs inside the batch, so the saved value, both button visuals and the
                    // onValueChanged callback are flushed to the panel as one update.
                    updateUI(true, true);

                    // delegate that if we have it
                    onValueChanged?.Invoke(Value);
                }

                // The event fires after the batch is closed. It follows the resulting Value, not
                // which button was pressed, so a toggle fires the event of the state it lands on.
                if (Value)
                {
                    onButton().triggerEvent();
                }
                else
                {
                    offButton().triggerEvent();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(Id + ": " + getName() + ", handle state failure!", ex);
            }
        }

        /// <summary>
        /// Set the value of the on/off.
        /// </summary>
        /// <param name="state">The desired state.</param>
        public void setValue(bool state)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Set value {2} ...", Id, getName(), state));

            // just display the state
            setState(state);
            // Unlike handleState, this ignores isActive, does not call onValueChanged and fires no
            // event. It still saves the value.
            updateUI(true, true);
        }

        /// <summary>
        /// This function sets the state and saves it
        /// </summary>
        /// <param name="state">The state.</param>
        private void setState(bool state)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Set state {2} ...", Id, getName(), state));

            // store the state
            storeValue(state);

            // save state
            storeSaved(ioSave, Value ? CPLLCSDKUI.prOneS : CPLLCSDKUI.prFalse);
        }

        /// <summary>
        /// Establish actions that indicates to the connected system or a connected third party card what the
        /// event names are associated with these custom features
        /// </summary>
        /// <remarks>This virtual method is intended to be overridden in derived classes to provide specific behavior or properties. It acts as a starting point for custom event logic.</remarks>
        public override void establishEvents()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish events ...");

            // attach events
            onButton().establishEvents();
            offButton().establishEvents();
        }

        /// <summary>
        /// Create the touch panel UI.
        /// </summary>
        /// <param name="indent">The indent to use, default to 15.</param>
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Create UI, indent: {2} ...", Id, getName(), indent));
            // Both buttons are nested three columns deeper than the group markers that wrap them.
            return
CPLLCSDKUIX.uiButtonGroupBegin(indent) +
onButton().createUI(indent + 3) +
offButton().createUI(indent + 3) +
CPLLCSDKUIX.uiButtonGroupEnd(indent);
        }

        /// <summary>
        /// Initialize the UI.
        /// </summary>
        /// <remarks>Access the containers directly, set the approriate touch panel (this was set by the parent).</remarks>
        public override void initializeUI()
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Value {2}, Initialize UI ...", Id, getName(), Value));

            // initialize buttons
            onButton().setButton(resOnButton().text, Value ? CPLLCSDKUIX.scTransActive : CPLLCSDKUIX.scTransInactive);
            // The colours are the inverse of the on button, so exactly one of the two shows as
            // active.
            offButton().setButton(resOffButton().text, Value ? CPLLCSDKUIX.scTransInactive : CPLLCSDKUIX.scTransActive);
        }

        /// <summary>
        /// Update the UI.
        /// </summary>
        /// <param name="visible">What default visibility to use, default to true.</param>
        /// <param name="enabled">What default enabled to use, default to true.</param>
        /// <remarks>Visible and enabled are only to be used when child UI components are nested.</remarks>
        public override void updateUI(bool visible = true, bool enabled = true)
        {
            // The button matching the current value is disabled: the on button is enabled only
            // while Value is false. A second press on the active button therefore cannot come from
            // the panel.
            onConsole?.Invoke(string.Format("{0}: {1}, Value {2}, Update UI ...", Id, getName(), Value));

            // on button
            onButton().updateUI(resOnButton().text, Value ? CPLLCSDKUIX.scTransActive : CPLLCSDKUIX.scTransInactive, visible, !Value);

            // off button
            offButton().updateUI(resOffButton().text, Value ? CPLLCSDKUIX.scTransInactive : CPLLCSDKUIX.scTransActive, visible, Value);
        }

        /// <summary>
        /// Action call, on button pressed.
        /// </summary>
        private void onPressed()
        {
            // This is not filtered by the current value. Pressing on while already on still saves,
            // invokes onValueChanged and fires the on event again.
            handleState(true);
        }

        /// <summary>
        /// Action call, off button pressed.
        /// </summary>
        private void offPressed()
        {
            handleState(false);
        }

        /// <summary>
        /// Action call, toggle states.
        /// </summary>
        private void toggleStates()
        {
            // The target is computed from Value at call time. When the control is inactive,
            // handleState returns early and nothing changes.
            handleState(!Value);
        }
    }
}
