/*
 * Adapts a cover device (gate, shade, curtain, garage door, door or entry) to the owner's entity
 * model. The constructor picks a cover type string from the device category, and the establish
 * methods register properties, UI actions and events on the owner. Update copies the device's
 * isOn, isMoving and isAvailable flags into those properties and fires events when the position
 * changes. The UI buttons go through moveDoor, which commands the device and, when it is not
 * waiting for feedback, shows the position itself through showInitialState and a timer whose
 * callback is showFinalState. The integer savedState holds the last reported position (1 closed, 2
 * closing, 3 opening, 4 open) so that eventTrigger fires only on changes.
 */
namespace SOLNOTEC.SDK.Device
{
    using System;

    using Crestron.DeviceDrivers.EntityModel.Data;
    using Crestron.DeviceDrivers.SDK.EntityModel;

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    using Extension;
    using Definitions;

/// <summary>SOLNOTEC.SDK.Device.CPLLCSDKDeviceCover</summary>
public class CPLLCSDKDeviceCover : ICPLLCDevice
    {
        /// <summary>
        /// Backing field for onConsole. The setter stores the value even when the getter hides it,
        /// so logging starts working if the owner's testing flag turns on later.
        /// </summary>
        private Action<string> _onConsole;
        /// <summary>An exception handler.</summary>
        public Action<string, Exception> onException;
        /// <summary>On state change.</summary>
        public Action<bool> onStateChanged;
        /// <summary>Event queue for all listeners interested inonMoving events.</summary>
        public Action<bool> onMoving;

        /// <summary>An anonymous thing.</summary>
        ///
        /// <value>A SOLNOTEC.BaseClass.SOLNOTECCoverDevice.</value>
        internal SOLNOTECCoverDevice device { get; set; }

        /// <summary>The owner.</summary>
        ///
        /// <value>A ICPLLCOwner.</value>
        internal ICPLLCOwner owner { get; set; }

        /// <summary>The settings.</summary>
        ///
        /// <value>A CPLLCSDKDeviceSettings.</value>
        internal CPLLCSDKDeviceSettings settings { get; set; }


        /// <summary>Gets or sets the timer.</summary>
        ///
        /// <value>A SOLNOTECTimer.</value>
        private SOLNOTECTimer timer { get; set; }

        /// <summary>Gets or sets the saved state.</summary>
        ///
        /// <value>The status of the saved.</value>
        private int savedState { get; set; }

        /// <summary>Initializes a new instance of the CPLLCSDKDeviceCover class.</summary>
        ///
        /// <param name="owner">  The owner.</param>
        /// <param name="device"> The device.</param>
        public CPLLCSDKDeviceCover(ICPLLCOwner owner, SOLNOTECCoverDevice device)
        {
            this.device = device;
            this.owner = owner;
            // settings is the same object as owner.Settings, so the hasUi and coverType values
            // written below are seen by any other code that reads owner.Settings.
            this.settings = owner.Settings;

            this.settings.hasUi = false;

            // Set Type
            this.settings.coverType = "gate"; // MNoC/Simpl Next
            // coverType starts as "gate" and keeps that value for any category not listed below;
            // unknown maps to "entry", not to the default. updateEvent uses this string as the
            // prefix of event descriptions, so a shade's open event becomes "shade_Open Event".
            switch (this.device.Category)
            {
                case SOLNOTECCoverCat.unknown:
                    this.settings.coverType = "entry"; // MNoC/Simpl Next
                    break;

                case SOLNOTECCoverCat.shade:
                    this.settings.coverType = "shade"; // MNoC/Simpl Next
                    break;

                case SOLNOTECCoverCat.curtain:
                    this.settings.coverType = "curtain"; // MNoC/Simpl Next
                    break;

                case SOLNOTECCoverCat.garagedoor:
                    this.settings.coverType = "garage"; // MNoC/Simpl Next
                    break;

                case SOLNOTECCoverCat.door:
                    this.settings.coverType = "door"; // MNoC/Simpl Next
                    break;

                case SOLNOTECCoverCat.gate:
                    this.settings.coverType = "gate"; // MNoC/Simpl Next
                    break;
            }
        }

        /// <summary>Log an error.</summary>
        ///
        /// <value>The on console.</value>
        public Action<string> onConsole
        {
            get
            {
                // Console output is suppressed unless the owner reports isTesting; with no owner,
                // the ?? true keeps it on. Every call site uses ?.Invoke, so a null result just
                // skips the message.
                return this.owner?.isTesting ?? true ? this._onConsole : null;
            }
            set
            {
                this._onConsole = value;
            }
        }

        /// <summary>Handle the hardware linked event.</summary>
        public void Link()
        {
            // Raises the definition change first, then Update publishes the current state, then
            // polling starts. An exception in any step skips the later steps and goes to
            // onException instead of propagating.
            this.onConsole?.Invoke("Link '" + this.device.Name + "' begin.");
            try
            {
                this.owner.Entity.RaiseDefinitionChangedEvent();
                this.Update();
                this.owner.startPolling();
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Link '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>Handle the license state change event.</summary>
        ///
        /// <param name="state">True to state.</param>
        public void licenseStateChanged(bool state)
        {
            ((SOLNOTECProperty<bool>)this.owner.Properties[SOLNOTECProperty.property_available]).Value = state && this.device.isAvailable;
        }

        /// <summary>Retrieve the attribute configuration from the UI.</summary>
        public void RetrieveAttributes() { }

        /// <summary>Dispose of this object.</summary>
        public void Dispose()
        {
            // timer is created only for timed transitions, so it may still be null here. Polling
            // is stopped on the owner as part of disposal.
            this.timer?.Dispose();
            this.owner.stopPolling();
        }

        /// <summary>Establish attributes.</summary>
        ///
        /// <param name="func">The function.</param>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                this.onConsole?.Invoke($"{nameof(this.establishAttributes)} '{this.device.Name}' isTesting:{this.owner.isTesting} Model:{this.device.Model} ID:{this.device.ID} owner:{this.owner}");

                // Configuration items are added between beginExtension and endExtension(func). If
                // an exception is thrown before endExtension, func is never applied.
                this.owner.beginExtension(false, true);

                this.owner.nd.addStep("Device Settings Configuration");
                this.owner.standardPromptsExtension();

                this.owner.endExtension(func);
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Attributes '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>translate a value from the device to a user readable text.</summary>
        ///
        /// <returns>An EntryError?.</returns>
        private EntryError? entryError()
        {
            // lockCloseFail and jammed both report Jammed. Any other device code yields null, and
            // Update writes that null into the Entry Mode Status property.
            switch (this.device.entryError)
            {
                case SOLNOTECEntryError.lockCloseFail:
                case SOLNOTECEntryError.jammed:
                    return EntryError.Jammed;

                case SOLNOTECEntryError.objectInPath:
                    return EntryError.ObjectInPath;

                case SOLNOTECEntryError.manuallyStopped:
                    return EntryError.ManuallyStopped;

                case SOLNOTECEntryError.unknown:
                    return EntryError.Unknown;

                default: return null;
            }
        }

        /// <summary>Define the entity properties.</summary>
        public void establishProperties()
        {
            this.onConsole?.Invoke($"{nameof(this.establishProperties)} '{this.device.Name}' {this.owner}");

            // Update, moveDoor and licenseStateChanged look up these keys and cast them. The
            // generic type given here must match those casts, or the casts throw.
            this.owner.Properties[SOLNOTECProperty.property_available] = new SOLNOTECProperty<bool>(this.owner, SOLNOTECProperty.property_available);
            // Switch Enable starts as true. moveDoor drops every command while it is false.
            this.owner.Properties["Switch Enable"] = new SOLNOTECProperty<bool>(this.owner, "Switch Enable") { Value = true };
            this.owner.Properties["Open/Closed State"] = new SOLNOTECProperty<EntryState?>(this.owner, "Open/Closed State");
            this.owner.Properties["Entry Mode Status"] = new SOLNOTECProperty<EntryError?>(this.owner, "Entry Mode Status");
            // The override list is computed once, here. Later changes to hasTransition or
            // hasMultiState only show up after properties are established again.
            this.owner.Properties["Motor Status Override"] = new SOLNOTECProperty<System.Collections.Generic.ICollection<EntryState>>(this.owner, "Motor Status Override") { Value = this.getStatusValue() };
        }

        /// <summary>Get the status value.</summary>
        ///
        /// <returns>The status value.</returns>
        private System.Collections.Generic.ICollection<EntryState> getStatusValue()
        {
            this.onConsole?.Invoke($"{nameof(this.getStatusValue)} '{this.device.Name}' hasTransition:{this.device.hasTransition} -- settings.hasMultiState:{this.settings.hasMultiState}");
            // Closed and Open are always listed. Opening and Closing are added when the device
            // reports transitions or the settings ask for multi-state: hasTransition true gives
            // four states, and both flags false give two.
            var list = new System.Collections.Generic.List<EntryState>() { EntryState.Closed, EntryState.Open };

            if (this.device.hasTransition || this.settings.hasMultiState)
            {
                list.Add(EntryState.Opening);
                list.Add(EntryState.Closing);
            }

            return list;
        }

        /// <summary>Defines the entity Actions.</summary>
        public void establishActions()
        {
            this.onConsole?.Invoke($"{nameof(this.establishActions)} '{this.device.Name}' {this.owner}");

            // AUTO or MNoC generated UI's and API
            this.settings.textOpen = "Open";
            this.settings.textClose = "Close";

            // UI - Standard
            SOLNOTECAction.UI(this.owner, "btnOpen").onExecuted += this.uiOpen;
            SOLNOTECAction.UI(this.owner, "btnClose").onExecuted += this.uiClose;
            SOLNOTECAction.UI(this.owner, "btnOpenClose").onExecuted += this.uiOpenClose;

            // The hold-open button is wired only when the device supports hold-open. The other
            // three buttons are wired unconditionally.
            if(this.device.hasHoldOpen)
            {
                SOLNOTECAction.UI(this.owner, "btnHoldOpen").onExecuted += this.uiHoldOpen;
            }
        }

        /// <summary>Move the cover.</summary>
        ///
        /// <param name="close">   True to close.</param>
        /// <param name="holdOpen">True to hold open.</param>
        private void moveDoor(bool close, bool holdOpen)
        {
            this.onConsole?.Invoke($"{nameof(this.moveDoor)} '{this.device.Name}' -- device.isOn:{this.device.isOn} device.isMoving:{this.device.isMoving} -- value:{close} holdOpen:{holdOpen} -- owner.isLicensed:{this.owner.isLicensed}");
            // Commands are dropped without feedback when Switch Enable is false or the owner is
            // unlicensed.
            if (!((SOLNOTECProperty<bool>)this.owner.Properties["Switch Enable"]).Value || !this.owner.isLicensed)
            {
                return;
            }

            // A command reaches the hardware only when the settings mark this as a device. close
            // takes priority over holdOpen, so close true with holdOpen true still closes.
            if (this.settings.isDevice)
            {
                if(close)
                    this.device.setClose();
                else if (holdOpen)
                    this.device.setHoldOpen();
                else
                    this.device.setOpen();


                // With multi-state or feedback-only settings, the device's own reports set the
                // state. So no simulated position is shown and Update is not called here.
                if(this.settings.hasMultiState || this.settings.useOnlyFeedback)
                {
                    return;
                }
            }

            // Delayed feedback for motor
            this.device.isOn = close;
            // isOn is set to the requested position before the state is shown, because Update maps
            // isOn true to Closed and showFinalState reads isOn when the timer fires. On the
            // non-device path no command was sent, so only the displayed state changes.
            this.showInitialState(close);

            this.Update();
        }

        /// <summary>
        /// Sets device.state at the start of a move. Multi-state settings go straight to closing or
        /// opening. Without a transition, the end state is set at once unless the settings are
        /// feedback-only, in which case state is left alone. With a transition and feedback-only,
        /// the state becomes closing or opening and no timer starts. Otherwise a zero duration sets
        /// the end state at once, and a non-zero duration starts a timer that calls showFinalState.
        /// </summary>
        private void showInitialState(bool isClosed)
        {
            this.onConsole?.Invoke($"{nameof(this.showInitialState)} '{this.device.Name}' isClosed:{isClosed} hasMultiState:{this.settings.hasMultiState}, hasTransition: {this.device.hasTransition} useOnlyFeedback: {this.settings.useOnlyFeedback}");

            // Always clean up any running timer first to prevent stale state updates
            this.timer?.Dispose();

            if(!this.settings.hasMultiState)
            {
                if(!this.device.hasTransition)
                {
                    if(!this.settings.useOnlyFeedback)
                    {
                        this.device.state = isClosed ? SOLNOTECMoveState.closed : SOLNOTECMoveState.open;
                    }
                    return;
                }

                if(!this.settings.useOnlyFeedback)
                {
                    long transitionTime = isClosed ? this.device.transitionClose : this.device.transitionOpen;

                    // Example: closing with transitionClose 0 ends as closed at once with no
                    // timer. With a non-zero transitionClose, the state reads closing until
                    // showFinalState runs.
                    if(transitionTime == 0L)
                    {
                        this.device.state = isClosed ? SOLNOTECMoveState.closed : SOLNOTECMoveState.open;
                        return;
                    }

                    // The earlier timer was disposed above, so the field only ever holds the timer
                    // for the most recent move.
                    this.timer = new SOLNOTECTimer(this.showFinalState, (double)transitionTime, false, true);
                }
            }

            this.device.state = isClosed ? SOLNOTECMoveState.closing : SOLNOTECMoveState.opening;
        }

        private void showFinalState()
        {
            this.onConsole?.Invoke($"{nameof(this.showFinalState)} '{this.device.Name}' isOn:{this.device.isOn}");

            // The final position comes from isOn at the moment the timer fires, not from the
            // direction that started the timer. Update then republishes the properties.
            this.device.state = this.device.isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.open;
            this.Update();
        }

        /// <summary>Defines the entity Events.</summary>
        public void establishEvents()
        {
            this.onConsole?.Invoke($"{nameof(this.establishEvents)} '{this.device.Name}' {this.owner}");

            // These four keys are the ones Update passes to eventTrigger. Their descriptions get
            // the coverType prefix in updateEvent.
            this.updateEvent("Device open event", "Open Event");
            this.updateEvent("Device opening event", "Opening Event");
            this.updateEvent("Device closing event", "Closing Event");
            this.updateEvent("Device closed event", "Closed Event");
        }

        /// <summary>Updates the Event.</summary>
        ///
        /// <param name="key">The key.</param>
        /// <param name="description">The description.</param>
        private void updateEvent(string key, string description)
        {
            this.onConsole?.Invoke($"{nameof(this.updateEvent)} '{this.device.Name}' key:{key} description:{description} hasEvents{this.settings.hasEvents}");
            // The old event is removed first, so calling this with hasEvents off leaves no event
            // under the key. With hasEvents on, the event is recreated; for a garage the closed
            // event is described as garage_Closed Event.
            SOLNOTECEvent.Remove(this.owner, key);

            if (this.settings.hasEvents)
            {
                this.owner.Events[key] = new SOLNOTECEvent(this.owner, key, this.settings.coverType + "_" + description, true);
            }
        }

        /// <summary>
        /// 
        /// Trigger and Event for a cover device if the state is different from the saved state
        /// 
        /// </summary>
        /// <remarks>Added 2025-10-08.</remarks>
        /// <param name="state">-- the current device state as an integer</param>
        /// <param name="key">  -- the event key we want to trigger -- should already exist in this.owner.Events </param>
        private void eventTrigger(int state, string key)
        {
            this.onConsole?.Invoke($"{nameof(this.eventTrigger)} '{this.device.Name}' state:{state} key:{key} savedState:{this.savedState}");

            // Don't trigger events on the initial load
            if(this.savedState == 0)
            {
                // A first report of a resting state (1 or 4) is only recorded. A first report of 2
                // or 3 falls through and fires, because 0 differs from any state.
                if(state == 1 || state == 4)
                {
                    this.savedState = state;

                    return;
                }
            }

            // If the state is different, then trigger the event
            if(this.savedState != state && this.owner.Events.ContainsKey(key))
            {
                // Repeated reports of the same state do not fire again. The key check skips keys
                // that were never created because hasEvents was off.
                this.owner.Events[key].Trigger();
            }

            // savedState is updated even when nothing fired. Example: moving from 4 to 2 fires the
            // closing event, and a second report of 2 fires nothing.
            this.savedState = state;
        }

        /// <summary>Handle the initialization event.</summary>
        public void handleInitialization()
        {
            try
            {
                this.onConsole?.Invoke("Initializing '" + this.device.Name + "' begin.");

                // Unlike Link, this only starts polling; it raises no definition change and
                // publishes no state.
                this.owner.startPolling();
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Initializing '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>Handle the update event.</summary>
        public void update()
        {
            try
            {
                this.onConsole?.Invoke($"{nameof(this.update)} on Device '{this.device.Name}' begin {this.device.isOn}");
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Updating '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>Update the device feedbacks.</summary>
        #region Called from Driver.cs onDeviceChange
        public void Update()
        {
            this.onConsole?.Invoke($"{nameof(this.Update)} '{this.device.Name}' {this.device.Category} -- owner.isLicensed:{this.owner.isLicensed} device.isOn:{this.device.isOn} device.isMoving:{this.device.isMoving} device.isAvailable:{this.device.isAvailable}");

            // Falls out of sync when updating when the cover is not already not moving, catches it up here
            if(this.savedState == 0 && this.device.isAvailable && !this.device.isMoving)
            {
                // savedState is seeded before the licence check, so the first published resting
                // state does not fire an open or closed event. A device that is moving is left at
                // 0, so its first transition report still fires.
                this.savedState = this.device.isOn ? 1 : 4;
            }

            // An unlicensed owner gets no updates here, not even availability; licenseStateChanged
            // sets availability in that case.
            if (!this.owner.isLicensed)
            {
                return;
            }

            try
            {
                //Safe to update property values
                ((SOLNOTECProperty<bool>)this.owner.Properties[SOLNOTECProperty.property_available]).Value = this.device.isAvailable;
                // When the device is unavailable, only the availability property changes; position
                // and error keep their last values.
                if (!this.device.isAvailable)
                {
                    return;
                }

                //Safe to update property values
                ((SOLNOTECProperty<EntryError?>)this.owner.Properties["Entry Mode Status"]).Value = this.entryError();

                // isOn true means closed or closing, and isMoving selects the transition state.
                // Example: isMoving true with isOn false gives Opening and state code 3.
                if (this.device.isMoving)
                {
                    if (this.device.isOn)
                    {
                        ((SOLNOTECProperty<EntryState?>)this.owner.Properties["Open/Closed State"]).Value = EntryState.Closing;
                        this.eventTrigger(2, "Device closing event");
                    }
                    else
                    {
                        ((SOLNOTECProperty<EntryState?>)this.owner.Properties["Open/Closed State"]).Value = EntryState.Opening;
                        this.eventTrigger(3, "Device opening event");
                    }
                }
                else
                {
                    if (this.device.isOn)
                    {
                        ((SOLNOTECProperty<EntryState?>)this.owner.Properties["Open/Closed State"]).Value = EntryState.Closed;
                        this.eventTrigger(1, "Device closed event");
                    }
                    else
                    {
                        ((SOLNOTECProperty<EntryState?>)this.owner.Properties["Open/Closed State"]).Value = EntryState.Open;
                        this.eventTrigger(4, "Device open event");
                    }
                }
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Updating '" + this.device.Name + "' error.", ex);
            }
        }
        #endregion Called from Driver.cs onDeviceChange

        /// <summary>UI open/close toggle.</summary>
        ///
        /// <param name="_">         The ignored value.</param>
        /// <param name="dictionary">UI DriverEntityValue Dictionary.</param>
        private void uiOpenClose(string _, System.Collections.Generic.IDictionary<string, DriverEntityValue> dictionary)
        {
            // Toggles from the current isOn. moveDoor updates isOn unless multi-state or
            // feedback-only settings make it return early, so in the other cases repeated presses
            // alternate even without device feedback.
            this.moveDoor(!this.device.isOn, false);
        }

        /// <summary>Close the cover.</summary>
        ///
        /// <param name="_">         The ignored value.</param>
        /// <param name="dictionary">UI DriverEntityValue Dictionary.</param>
        private void uiClose(string _, System.Collections.Generic.IDictionary<string, DriverEntityValue> dictionary)
        {
            // Always requests a close, whatever the current state.
            this.moveDoor(true, false);
        }

        /// <summary>Open the cover.</summary>
        ///
        /// <param name="_">         The ignored value.</param>
        /// <param name="dictionary">UI DriverEntityValue Dictionary.</param>
        private void uiOpen(string _, System.Collections.Generic.IDictionary<string, DriverEntityValue> dictionary)
        {
            this.moveDoor(false, false);
        }

        /// <summary>Open the cover and hold it open.</summary>
        ///
        /// <param name="_">         The ignored value.</param>
        /// <param name="dictionary">UI DriverEntityValue Dictionary.</param>
        private void uiHoldOpen(string _, System.Collections.Generic.IDictionary<string, DriverEntityValue> dictionary)
        {
            // holdOpen matters only because close is false here. On a device it selects
            // setHoldOpen; otherwise it is shown like a normal open.
            this.moveDoor(false, true);
        }
    }
}
