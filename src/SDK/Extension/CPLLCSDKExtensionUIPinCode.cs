using Crestron.DeviceDrivers.SDK;
using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Represents a pin code UI consisting of a secure display and entry interface for managing pin code input and
    /// lock/unlock states.
    /// </summary>
    /// <remarks>This class encapsulates the logic for showing or hiding a pin code prompt, managing lock and
    /// unlock actions, and automatically re-hiding the prompt after a configurable timeout. It is designed to work in
    /// environments such as multi-room AV controls where pin code protection is required for device access. The class
    /// exposes events and actions for integration with associated UI buttons and systems, and supports UI initialization and
    /// updates. Thread safety is not guaranteed; external synchronization may be required if accessed from multiple
    /// threads.</remarks>
    public partial class CPLLCSDKExtensionUIPinCode : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Total number of unique IDs needed
        /// <para>The pin code (keypad): value = defValue</para>
        /// <para>The base pin code (button): value = base</para>
        /// <para>The base pin code re-enter (button): value = renter</para>
        /// <para>The unlock (button): value = unlock</para>
        /// <para>The lock (button): value = lock</para>
        /// </summary>
        public const int totalIDs = 5;


        /// <summary>
        /// This callback function is invoked when the pin is unlocked, allowing for custom handling
        /// of unlock events.
        /// </summary>
        public Action onPinUnLocked;

        /// <summary>
        /// This callback function is invoked when the pin is locked, allowing for custom handling
        /// of lock events.
        /// </summary>
        public Action onPinLocked;


        bool bHasPinCode;
        CPLLCSDKExtensionUIKeypad uiPinCode;
        CPLLCSDKExtensionUIButton uiPinCodeBase;
        CPLLCSDKExtensionUIButton uiPinCodeBaseR;
        CPLLCSDKExtensionUIButton uiPinCodeLock;
        CPLLCSDKExtensionUIButton uiPinCodeUnLock;
        SOLNOTEC.Support.SOLNOTECTimer tHide;
        /// <summary>
        /// This is true from timerStart until timerStop, and timerExtend acts only while it is set.
        /// </summary>
        bool bTimer;
        /// <summary>
        /// Entered codes are compared against this. It is never left empty while the default pin
        /// code setting is non-empty.
        /// </summary>
        string pcBase;
        /// <summary>
        /// Whether this is empty decides hasPinCode.
        /// </summary>
        string pcDefault;
        string pinCode;
        /// <summary>
        /// The value is in seconds and is never below 1 after retrieveAttributes.
        /// </summary>
        long secRehide;
        /// <summary>
        /// Only verifyBase sets this. Lock, show and hide clear it, and sysUnLock requires it.
        /// </summary>
        bool bBaseVerified;





        /// <summary>
        /// Initializes a new instance of the PinCode class, representing a secure pin code display and action interface.
        /// </summary>
        /// <remarks>This constructor initializes the secure pin code display and action controls, ensuring that the pin code text is displayed securely upon instantiation.</remarks>
        /// <param name="owner">The owner of this SDK variable, used for registration and saving.</param>
        /// <param name="device">The device that owns the parameter, which is unique to the device.</param>
        /// <param name="settings">The parsed device settings.</param>
        /// <param name="id">The ID in the registry.</param>
        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id)
        {
            // control
            establishConfiguration(owner);
            establishConfiguration(device);
            establishConfiguration(settings);
            // This reads the settings established on the line above, so it must stay after it.
            establishConfiguration(getSettings().coverType);

            // ui
            establishConfiguration(id);
            // The controls take the ids id to id + 4, totalIDs in all, so the caller must reserve
            // five consecutive ids. Example: id 200 uses 200 to 204.
            Prefix = CPLLCSDKUIX.tpPCPrefix;
            setPinCodeKeypad(new CPLLCSDKExtensionUIKeypad(getOwner(), CPLLCSDKUIXKeypadPinCode.ksPinCodeOpts, id + 0, pfPinCode, pfPinCodeDef));
            setBaseButton(createButton(CPLLCSDKUIX.ksBase, id + 1));
            setBaseRButton(createButton(CPLLCSDKUIX.ksRBase, id + 2));
            setLockButton(createButton(CPLLCSDKUIX.ksLock, id + 3));
            setUnlockButton(createButton(CPLLCSDKUIX.ksUnlock, id + 4));
        }

        /// <summary>
        /// Get the has pin code state.
        /// </summary>
        public bool hasPinCode
            => bHasPinCode;

        /// <summary>
        /// Set the has pin code state.
        /// </summary>
        private void setHasPinCode(bool b)
            => bHasPinCode = b;

        /// <summary>
        /// Prompt visible pin code property name.
        /// </summary>
        public string prPCVisible
            => string.Format("{0}PCVisible", getVar());

        /// <summary>
        /// Prompt visible pin code An property name.
        /// </summary>
        public string prPCCVisible
            => string.Format("{0}PCCVisible", getVar());

        /// <summary>
        /// Propmpt visible pin code unlocked property name.
        /// </summary>
        public string prPCUVisible
            => string.Format("{0}PCUVisible", getVar());

        /// <summary>
        /// Saved key for the base pin code.
        /// </summary>
        private string savedBaseId()
            => string.Format("{0}PCB", getVar());

        /// <summary>
        /// State id for the has pin code state.
        /// </summary>
        private string stateId()
            => string.Format("{0}PCBR", getVar());

        /// <summary>
        /// Saved key for the last known default pin code.
        /// </summary>
        private string savedDefaultId()
            => string.Format("{0}PCL", getVar());

        /// <summary>
        /// Setting id for the default pin code.
        /// </summary>
        private string pinCodeId()
            => string.Format("{0}PCU", getVar());

        /// <summary>
        /// Setting id for the rehide seconds.
        /// </summary>
        private string rehideId()
            => string.Format("{0}PC", getVar());

        /// <summary>
        /// Get the device in the registry representing the secure pin code.
        /// </summary>
        private CPLLCSDKExtensionUIKeypad pinCodeKeypad()
            => uiPinCode;

        /// <summary>
        /// Set the device in the registry representing the secure pin code.
        /// </summary>
        private void setPinCodeKeypad(CPLLCSDKExtensionUIKeypad b)
            => uiPinCode = b;

        /// <summary>
        /// Get the device in the registry representing the verify base pin code.
        /// </summary>
        private CPLLCSDKExtensionUIButton baseButton()
            => uiPinCodeBase;

        /// <summary>
        /// Set the device in the registry representing the verify base pin code.
        /// </summary>
        private void setBaseButton(CPLLCSDKExtensionUIButton b)
            => uiPinCodeBase = b;

        /// <summary>
        /// Get the device in the registry representing the verify re-enter base pin code.
        /// </summary>
        private CPLLCSDKExtensionUIButton baseRButton()
            => uiPinCodeBaseR;

        /// <summary>
        /// Set the device in the registry representing the verify re-enter base pin code.
        /// </summary>
        private void setBaseRButton(CPLLCSDKExtensionUIButton b)
            => uiPinCodeBaseR = b;

        /// <summary>
        /// Get the device in the registry representing the lock.
        /// </summary>
        private CPLLCSDKExtensionUIButton lockButton()
            => uiPinCodeLock;

        /// <summary>
        /// Set the device in the registry representing the lock.
        /// </summary>
        private void setLockButton(CPLLCSDKExtensionUIButton b)
            => uiPinCodeLock = b;

        /// <summary>
        /// Get the device in the registry representing the unlock.
        /// </summary>
        private CPLLCSDKExtensionUIButton unlockButton()
            => uiPinCodeUnLock;

        /// <summary>
        /// Set the device in the registry representing the unlock.
        /// </summary>
        private void setUnlockButton(CPLLCSDKExtensionUIButton b)
            => uiPinCodeUnLock = b;

        /// <summary>
        /// Get the timer for the hidden pin code.
        /// </summary>
        private SOLNOTEC.Support.SOLNOTECTimer hideTimer()
            => tHide;

        /// <summary>
        /// Set the timer for the hidden pin code.
        /// </summary>
        private void setHideTimer(SOLNOTEC.Support.SOLNOTECTimer b)
            => tHide = b;

        /// <summary>
        /// Get if the timer is active.
        /// </summary>
        private bool timerActive()
            => bTimer;

        /// <summary>
        /// Set the timer is active.
        /// </summary>
        private void setTimerActive(bool b)
            => bTimer = b;

        /// <summary>
        /// Get the secure base pin code.
        /// </summary>
        private string basePinCode()
            => pcBase;

        /// <summary>
        /// Set the secure base pin code.
        /// </summary>
        private void setBasePinCode(string b)
            => pcBase = b;

        /// <summary>
        /// Get the default pin code from the settings.
        /// </summary>
        private string defaultPinCode()
            => pcDefault;

        /// <summary>
        /// Set the default pin code from the settings.
        /// </summary>
        private void setDefaultPinCode(string b)
            => pcDefault = b;

        /// <summary>
        /// Get the secure pin code.
        /// </summary>
        private string enteredPinCode()
            => pinCode;

        /// <summary>
        /// Set the secure pin code.
        /// </summary>
        private void setEnteredPinCode(string b)
            => pinCode = b;

        /// <summary>
        /// Get the unlock rehide seconds value.
        /// </summary>
        private long rehideSeconds()
            => secRehide;

        /// <summary>
        /// Set the unlock rehide seconds value.
        /// </summary>
        private void setRehideSeconds(long b)
            => secRehide = b;

        /// <summary>
        /// Create a new pin code for adding a UI secure button-control.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="id">the ID.</param>
        private CPLLCSDKExtensionUIButton createButton(string name, int id)
        {
            // create a new button
            return new CPLLCSDKExtensionUIButton(getOwner(), name, id, new CPLLCSDKUIXButton())
            {
                hasSequence = false,
                usePress = false,

                // we control the visibility based on the state of pin code
                hasVisible = false,
                hasEnable = false
            };
        }

        /// <summary>
        /// Dispose of any streams
        /// </summary>
        public override void Dispose()
        {
            // The timer goes first. Its callback calls showPinCode, which uses the keypad and the
            // buttons disposed below.
            onConsole?.Invoke(Id + ": " + getName() + ", Disposing ...");

            hideTimer()?.Dispose();
            pinCodeKeypad()?.Dispose();
            baseButton()?.Dispose();
            baseRButton()?.Dispose();
            lockButton()?.Dispose();
            unlockButton()?.Dispose();
        }

        /// <summary>
        /// Link the SDK control.
        /// </summary>
        /// <param name="isTesting">Are we only testing? Default to false..</param>
        public override void Link(bool isTesting = false)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Link ... {2}", Id, getName(), isTesting));

            // get the base
            base.Link(isTesting);

            // link primary
            pinCodeKeypad().onConsole = _onConsole;
            // Keypad edits go to onValueChanged, which records the entered code that pinCodesMatch
            // and sysUnLock use.
            pinCodeKeypad().onException = onException;
            pinCodeKeypad().onValueChanged = onValueChanged;

            // link controls
            baseButton().onConsole = _onConsole;
            baseButton().onException = onException;
            // Each button calls its handler directly. Press sequencing and press tracking are
            // switched off in createButton.
            baseButton().onButtonPressed = verifyBase;

            // link controls
            baseRButton().onConsole = _onConsole;
            baseRButton().onException = onException;
            baseRButton().onButtonPressed = verifyBaseR;

            // link controls
            lockButton().onConsole = _onConsole;
            lockButton().onException = onException;
            lockButton().onButtonPressed = sysLock;

            // link controls
            unlockButton().onConsole = _onConsole;
            unlockButton().onException = onException;
            unlockButton().onButtonPressed = sysUnLock;
        }

        /// <summary>
        /// Establish saved attributes.
        /// </summary>
        public override void establishAttributes()
        {
            onConsole?.Invoke(string.Format(
                "{0}: {1}, Establish saved attributes hasUI {2} promptPin {3} ...", Id, getName(), getSettings().hasUi, getSettings().promptPin));

            // Both saved keys are added whatever the settings, since retrieveAttributes reads them
            // unconditionally.
            addSaved(savedBaseId(), string.Empty);
            addSaved(savedDefaultId(), string.Empty);

            // check
            if (!getSettings().hasUi || !getSettings().promptPin)
                return;

            // secure pin code
            getOwner().nd.addString(pinCodeId(), CPLLCSDKUIX.pkPinCodeC, CPLLCSDKUIX.pkPinCodeD, getSettings().defPin ?? string.Empty, getSettings().forcePin, false);

            // rehide seconds value
            getOwner().nd.addNumber(rehideId(), CPLLCSDKUIX.pkSRehide, CPLLCSDKUIX.pkUSRD, 10, true, false);
        }

        /// <summary>
        /// Retrieve saved attributes.
        /// </summary>
        public override void retrieveAttributes()
        {
            // The base code is the saved one, or the default pin code setting when nothing is
            // saved. hasPinCode is true only when that setting is non-empty, and a rehide value of
            // zero or less becomes 10. The saved default key records the setting a keypad-set base
            // was saved under. When a base exists and nothing is recorded, the current setting is
            // recorded. When the recorded value differs from the setting, the saved base is
            // cleared. Example: saved base "4321" recorded under "1111", with the setting now
            // "2222", gives base "2222".
            onConsole?.Invoke(string.Format(
                "{0}: {1}, Retrieve saved attributes hasUI {2} promptPin {3} ...", Id, getName(), getSettings().hasUi, getSettings().promptPin));

            // have to use the base pin code
            setBasePinCode(getSaved(savedBaseId(), string.Empty));

            // default pin code
            setDefaultPinCode(getOwner().nd.getString(pinCodeId()));

            // rehide seconds value
            setRehideSeconds(getOwner().nd.getLong(rehideId()));

            // state
            setHasPinCode(!string.IsNullOrEmpty(defaultPinCode()));

            // default rehide seconds
            if (rehideSeconds() <= 0)
                setRehideSeconds(10);

            // if new pin code (saved is an empty the same or a new pin code)
            var savedDefault = getSaved(savedDefaultId(), string.Empty);

            // base pin code default, not saved
            if (!string.IsNullOrEmpty(basePinCode()))
            {
                // if empty, save
                if (string.IsNullOrEmpty(savedDefault))
                {
                    // use the default pin code
                    storeSaved(savedDefaultId(), defaultPinCode() ?? string.Empty);
                }
                else
                    // dont change current code
                    if (savedDefault != defaultPinCode())
                    {
                        // clear the base pin code
                        setBasePinCode(string.Empty);

                        // save the new
                        storeSaved(savedBaseId(), basePinCode());
                    }
            }

            // is it blank?
            if (string.IsNullOrEmpty(basePinCode()))
                // lock with default pin code
                setBasePinCode(defaultPinCode());
        }

        /// <summary>
        /// Establish custom connected properties.
        /// </summary>
        public override void establishProperties()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish properties ...");

            // hide/show view more secure display
            base.addProperty(prPCVisible, null, null, false, null);

            // has configure
            base.addProperty(prPCCVisible, null, null, false, null);

            // has unlocked configure
            base.addProperty(prPCUVisible, null, null, false, null);


            // we have a pin code
            if (getSettings().hasUi && getSettings().promptPin)
            {
                // The state starts from hasPinCode as it stands when this runs. It exists only
                // when there is a UI and pin prompting is on.
                addState(stateId(), CPLLCSDKUIX.yePC, hasPinCode, null);
            }

            // configure
            pinCodeKeypad().establishProperties();
            // The child controls are configured whether or not pin prompting is on.
            baseButton().establishProperties();
            baseRButton().establishProperties();
            lockButton().establishProperties();
            unlockButton().establishProperties();
        }

        /// <summary>
        /// Establish actions that can be invoked by the connected system or a connected third party card
        /// </summary>
        /// <remarks>
        /// The function in the second argument has to be public or hidden behind virtual functions referenced publicly in order to
        /// be seen by the smart object manager, typically these functions are one single line that calls the 'hidden' function
        /// </remarks>
        public override void establishActions()
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish actions ...");

            // configure
            pinCodeKeypad().establishActions();
            baseButton().establishActions();
            baseRButton().establishActions();
            lockButton().establishActions();
            unlockButton().establishActions();
        }

        /// <summary>
        /// Value changed
        /// </summary>
        private void onValueChanged(string newValue)
        {
            onConsole?.Invoke(Id + ": " + getName() + ", onValueChanged ...");

            // The entered code follows every keypad change, so verify and unlock always see what
            // the keypad shows.
            setEnteredPinCode(newValue);

            // default
            setProperty(prPCCL, enteredPinCode());
        }

        /// <summary>
        /// Check to see if pin codes match.
        /// </summary>
        private bool pinCodesMatch()
        {
            // Case is ignored under the current culture. Two empty codes match, so with an empty
            // base an empty keypad passes both verify buttons.
            return string.Equals(enteredPinCode(), basePinCode(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Verify base pin code
        /// </summary>
        private void verifyBase()
        {
            // A match with the base moves from the verify pair to the lock/unlock pair and allows
            // sysUnLock. A mismatch changes nothing, and the typed value stays in the keypad.
            onConsole?.Invoke(Id + ": " + getName() + ", Verify base pin code ...");

            // check
            if (!pinCodesMatch())
                return;

            // base pin code confirmed, a new code may be set
            bBaseVerified = true;

            // clear the entered pin code
            setEnteredPinCode(string.Empty);
            // The keypad is cleared so that the next entry is the new code and not the one just
            // verified.
            pinCodeKeypad().setValue(enteredPinCode());

            // batch the commands so everything is updated together
            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                // default
                setProperty(prPCCL, enteredPinCode());

                // Only one button pair shows at a time: the verify pair before verification, the
                // lock/unlock pair after it.
                setProperty(prPCCVisible, false);
                setProperty(prPCUVisible, true);
            }
        }

        /// <summary>
        /// Verify re-enter base pin code
        /// </summary>
        private void verifyBaseR()
        {
            // A match closes the prompt and starts the rehide timer. The base code is left
            // unchanged.
            onConsole?.Invoke(Id + ": " + getName() + ", Verify re-enter base pin code ...");

            // check
            if (pinCodesMatch())
                hidePinCode();
        }

        /// <summary>
        /// Lock
        /// </summary>
        private void sysLock()
        {
            // This returns to the verify stage without hiding the prompt, so verifyBase is needed
            // again before an unlock.
            onConsole?.Invoke(Id + ": " + getName() + ", Lock ...");

            // base pin code has to be confirmed again
            bBaseVerified = false;

            // clear the entered pin code
            setEnteredPinCode(string.Empty);
            // The keypad is cleared so that a verified code typed earlier cannot be unlocked with
            // straight away.
            pinCodeKeypad().setValue(enteredPinCode());

            // batch the commands so everything is updated together
            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                // default
                setProperty(prPCCL, enteredPinCode());

                // lock
                setProperty(prPCCVisible, true);
                setProperty(prPCUVisible, false);
            }
        }

        /// <summary>
        /// Unlock
        /// </summary>
        private void sysUnLock()
        {
            // A new code is accepted only after verifyBase succeeded since the last show, hide or
            // lock. An empty entry is ignored, so the base is never saved empty from here.
            onConsole?.Invoke(Id + ": " + getName() + ", Unlock ...");

            // base pin code has to be confirmed first
            if (!bBaseVerified)
                return;

            // sanity
            if (string.IsNullOrEmpty(enteredPinCode()))
                return;

            // save a new code
            setBasePinCode(enteredPinCode());
            // Both keys must be stored together. Recording the current default beside the new base
            // lets retrieveAttributes keep this base across restarts until the default setting
            // changes.
            storeSaved(savedBaseId(), basePinCode());

            // like new, reset the lock
            storeSaved(savedDefaultId(), defaultPinCode() ?? string.Empty);

            // rehide
            hidePinCode();
        }

        /// <summary>
        /// Show pin code.
        /// </summary>
        /// <param name="raise">Raise event when complete? Default to true.</param>
        public void showPinCode(bool raise = true)
        {
            // This is the locked state: the keypad is cleared, the verify buttons show and the
            // protected controls hide. onPinLocked runs while the batch is still open.
            // initializeUI passes false so no event is raised at start-up.
            onConsole?.Invoke(Id + ": " + getName() + ", Show pin code ...");

            // base pin code has to be confirmed again
            bBaseVerified = false;

            // clear pin code
            setEnteredPinCode(string.Empty);
            pinCodeKeypad().setValue(enteredPinCode());

            // batch the commands so everything is updated together
            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                // default
                setProperty(prPCCL, enteredPinCode());

                // secure display
                setProperty(prPCVisible, true);

                // setup to verify code
                setProperty(prPCCVisible, true);
                // The lock/unlock pair stays off until verifyBase succeeds.
                setProperty(prPCUVisible, false);

                // hide off
                setProperty(prPCHVisible, false);

                // action
                onPinLocked?.Invoke();

                // state
                setState(stateId(), true);
            }

            // fire event
            if (raise)
                raiseEvent(evShowPC);
        }

        /// <summary>
        /// Hide pin code.
        /// </summary>
        /// <param name="raise">Raise event when complete? Default to true.</param>
        public void hidePinCode(bool raise = true)
        {
            // This is the unlocked state: the protected controls show and both button groups are
            // off. The rehide timer starts at the end, so the prompt comes back after
            // rehideSeconds. onPinUnLocked runs while the batch is still open.
            onConsole?.Invoke(Id + ": " + getName() + ", Hide pin code ...");

            // base pin code has to be confirmed again
            bBaseVerified = false;

            // clear pin code
            setEnteredPinCode(string.Empty);
            pinCodeKeypad().setValue(enteredPinCode());

            // batch the commands so everything is updated together
            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                // default
                setProperty(prPCCL, enteredPinCode());

                // secure display
                setProperty(prPCVisible, false);

                // setup to verify code
                setProperty(prPCCVisible, false);
                // Both pairs go off with the outer group, since the prompt is not shown.
                setProperty(prPCUVisible, false);

                // hide off
                setProperty(prPCHVisible, true);

                // action
                onPinUnLocked?.Invoke();

                // state
                setState(stateId(), false);
            }

            // fire event
            if (raise)
                raiseEvent(evHidePC);

            // start rehide timer
            timerStart();
        }

        /// <summary>
        /// Start timer.
        /// </summary>
        public void timerStart()
        {
            // Without a default pin code no timer starts, so a hidden prompt stays hidden. Any
            // earlier timer is disposed first, so only one rehide is ever pending. The seconds
            // pass through int before double, so 10 becomes 10.0.
            onConsole?.Invoke(string.Format("{0}: {1}, Start rehide timer, has a pin code {2} ...", Id, getName(), hasPinCode));

            // no need
            if (!hasPinCode)
                return;

            // super sanity
            hideTimer()?.Dispose();

            // rehide timer
            setHideTimer(new SOLNOTEC.Support.SOLNOTECTimer(timerStop, (double)(int)rehideSeconds(), false, false));

            // is working
            setTimerActive(true);
        }

        /// <summary>
        /// Extend timer.
        /// </summary>
        public void timerExtend()
        {
            // This only restarts a running timer and does nothing after timerStop. The full period
            // starts again from this call: called 7 s into a 10 s period, the prompt returns 10 s
            // later, not 3.
            onConsole?.Invoke(string.Format("{0}: {1}, Extend rehide timer, has a pin code {2} is enabled {3} ...", Id, getName(), hasPinCode, timerActive()));

            // no need
            if (!hasPinCode || !timerActive())
                return;

            // super sanity
            hideTimer()?.Dispose();

            // rehide timer
            setHideTimer(new SOLNOTEC.Support.SOLNOTECTimer(timerStop, (double)(int)rehideSeconds(), false, false));
        }

        /// <summary>
        /// Timer callback.
        /// </summary>
        public void timerStop()
        {
            // This runs as the timer callback. The flag is cleared before showPinCode, so a
            // timerExtend after this point does nothing until hidePinCode starts a new timer.
            onConsole?.Invoke(Id + ": " + getName() + ", Stop rehide timer ...");

            // timer ended
            setTimerActive(false);

            // clear
            hideTimer()?.Dispose();

            // rehide
            showPinCode();
        }

        /// <summary>
        /// Establish actions that indicates to the connected system or a connected third party card what the
        /// event names are associated with these custom features
        /// </summary>
        public override void establishEvents()
        {
            // When pin prompting is off, both events are removed and never added, and events are
            // not marked ready.
            onConsole?.Invoke(string.Format("{0}: {1}, Establish events, promptPin {2} ...", Id, getName(), getSettings().promptPin));

            // check
            if (!getSettings().promptPin)
            {
                removeEvent(evShowPC);
                removeEvent(evHidePC);

                return;
            }

            // The prefix is the name plus a space, or nothing when the name is empty. Example: a
            // name of "Room" gives event names starting "Room Show" and "Room Hide".
            establishEvents(prPCF);
        }

        /// <summary>
        /// Establish actions that indicates to the connected system or a connected third party card what the
        /// event names are associated with these custom features
        /// </summary>
        /// <param name="name">The event name to use.</param>
        public void establishEvents(string name)
        {
            onConsole?.Invoke(Id + ": " + getName() + ", Establish events, name " + name);

            addEvent(evShowPC, name + "Show" + CPLLCSDKUIX.pkPC);
            addEvent(evHidePC, name + "Hide" + CPLLCSDKUIX.pkPC);

            setEventsReady(true);
        }

        /// <summary>
        /// Create the touch panel UI.
        /// </summary>
        /// <param name="indent">The indent to use for the nested controls, default to 15.</param>
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke(string.Format("{0}: {1}, Create UI, indent: {2} ...", Id, getName(), indent));
            // The outer group shows with prPCVisible and holds the keypad and both button groups.
            // The verify pair follows prPCCVisible and the lock/unlock pair follows prPCUVisible.
            // Each group's begin and end must stay paired.
            return
CPLLCSDKUIX.uiControlGroupBegin(prPCVisible, 12) +
// secure pin code
pinCodeKeypad().createUI(indent) +
CPLLCSDKUIX.uiButtonGroupBegin(prPCCVisible, 15) +
baseButton().createUI(indent + 3) +        // verify
baseRButton().createUI(indent + 3) +        // verify again
CPLLCSDKUIX.uiButtonGroupEnd(15) +
CPLLCSDKUIX.uiButtonGroupBegin(prPCUVisible, 15) +
lockButton().createUI(indent + 3) +
unlockButton().createUI(indent + 3) +
CPLLCSDKUIX.uiButtonGroupEnd(15) +
CPLLCSDKUIX.uiControlGroupEnd(12);
        }

        /// <summary>
        /// Initialize the UI.
        /// </summary>
        /// <remarks>Access the containers directly, set the approriate touch panel (this was set by the parent).</remarks>
        public override void initializeUI()
        {
            // The UI starts locked when a default pin code exists and unlocked otherwise, without
            // raising events. Without a pin code the unlocked start starts no timer.
            onConsole?.Invoke(string.Format("{0}: {1}, Value {2}, Initialize UI ...", Id, getName(), hasPinCode));

            // set default
            if (hasPinCode)
            {
                showPinCode(false);
            }
            else
            {
                hidePinCode(false);
            }

            // pins
            pinCodeKeypad().initializeUI();

            // set labels
            baseButton().setButton(CPLLCSDKUIX.pkLockOpts, CPLLCSDKUIX.scTransActive);     // verify
            // The labels are set after the keypad is initialized.
            baseRButton().setButton(CPLLCSDKUIX.pkLockOptsR, CPLLCSDKUIX.scTransActive);    // verify again

            // visibility
            lockButton().setButton(CPLLCSDKUIX.axLock, CPLLCSDKUIX.scTransInactive);    // !lock
            unlockButton().setButton(CPLLCSDKUIX.axUnLock, CPLLCSDKUIX.scTransActive);    // unlock

            // initialized
            initializeUICompleted(true);
        }

        /// <summary>
        /// Update the UI.
        /// </summary>
        public override void updateUI(bool visible = true, bool enabled = true)
        {
            // This initializes on first use, so updateUI may run before initializeUI.
            onConsole?.Invoke(string.Format("{0}: {1}, Has UI? {2} Update UI, hasPinCode {3} ...", Id, getName(), visible, enabled, isInitializeUICompleted()));

            // host components are not initialized
            if (!isInitializeUICompleted())
                initializeUI();

            // Each child is updated as visible and enabled, and the arguments are not passed on.
            // Their visibility is left to the group properties set by show, hide, verify and lock.
            pinCodeKeypad().updateUI(true, true);
            baseButton().updateUI(true, true);
            baseRButton().updateUI(true, true);
            lockButton().updateUI(true, true);
            unlockButton().updateUI(true, true);
        }
    }
}
