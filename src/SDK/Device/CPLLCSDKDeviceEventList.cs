/*
 * Exposes a numbered list of named events, from 1 to Number, on the owner. establishAttributes
 * adds one configuration field per event, RetrieveAttributes reads the names (or parameter arrays)
 * back into events and values, and establishEvents registers an owner event for each non-empty
 * name. trigger fires events by index, or by a string parsed into indices, records the last
 * description as Last, saves it as prop_saved_event and refreshes the UI feedback properties. An
 * optional enable/disable extension and a UI screen extension are created in the constructor,
 * wired in Link and disposed together. enableDisableUI switches between the main page markup and a
 * disabled variant.
 */
namespace SOLNOTEC.SDK.Device
{
    using System;
    using System.Collections.Generic;

    using Crestron.DeviceDrivers.EntityModel.Data;
    using Crestron.DeviceDrivers.SDK.EntityModel;

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;
    using SOLNOTEC.Support;

    /// <summary>A sdk device event list.</summary>
    public class CPLLCSDKDeviceEventList : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Default list size when the constructor's number argument is omitted; the constructor
        /// itself accepts up to 99.
        /// </summary>
        public const int cMaximum = 20;   // maximum possible

        /// <summary>
        /// Link hands this backing field to the extensions directly, so they log even when the
        /// onConsole getter returns null.
        /// </summary>
        private Action<string> _onConsole;

        /// <summary>An exception handler.</summary>
        ///
        /// <value>The exception.</value>
        public Action<string, Exception> onException;

        /// <summary>Event queue for all listeners interested inaddAttributes events.</summary>
        public Action addAttributes;

        /// <summary>Event queue for all listeners interested inonEventRaised events.</summary>
        public Action<int, string> onEventRaised;

        /// <summary>Minimum and maximum parameter values.</summary>
        public string[] Parameters;

        /// <summary>Gets the number.</summary>
        ///
        /// <value>The number.</value>
        public int Number { get; private set; }

        /// <summary>Gets the last used event value.</summary>
        ///
        /// <value>The last.</value>
        public string Last { get; private set; } = string.Empty;

        /// <summary>Example event value.</summary>
        public string Example = string.Empty;

        /// <summary>Gets the device.</summary>
        ///
        /// <value>A BaseClass.Device.</value>
        internal SOLNOTECBaseDevice device { get; set; }

        /// <summary>Gets the owner.</summary>
        ///
        /// <value>A ICPLLCOwner.</value>
        internal ICPLLCOwner owner { get; set; }

        /// <summary>Gets the settings.</summary>
        ///
        /// <value>A CPLLCSDKDeviceSettings.</value>
        internal CPLLCSDKDeviceSettings settings { get; set; }

        /// <summary>Gets the tracker.</summary>
        ///
        /// <value>A CPLLCSDKExtensionUIScreen.</value>
        private CPLLCSDKExtensionUIScreen screen { get; set; }

        /// <summary>Gets or sets the enable/disable.</summary>
        ///
        /// <value>The enable/disable.</value>
        private CPLLCSDKExtensionUIEnableDisable enableDisable { get; set; }

        /// <summary>Gets or sets the close icon.</summary>
        ///
        /// <value>The close icon.</value>
        private string iconClose { get; set; } = string.Empty;

        /// <summary>Maximum events.</summary>
        private string[] events { get; set; }

        /// <summary>Maximum parameter values.</summary>
        private string[][] values { get; set; }


        /// <summary>Query if Parameters is present.</summary>
        ///
        /// <returns>True if it succeeds, false if it fails.</returns>
        private bool hasParameters()
        {
            // Parameters counts only with at least two entries; a single-entry array falls back to
            // plain string fields.
            return this.Parameters != null && this.Parameters.Length > 1;
        }

        /// <summary>Initializes a new instance of the EventList class.</summary>
        ///
        /// <param name="owner">  The owner.</param>
        /// <param name="device"> The device.</param>
        /// <param name="number"> (Optional) The number.</param>
        public CPLLCSDKDeviceEventList(ICPLLCOwner owner, SOLNOTECBaseDevice device, int number = cMaximum)
        {
            try
            {
                this.device = device;
                this.owner = owner;
                this.settings = owner.Settings;

                // Set maximum number of events lists
                this.Number = Math.Max(1, Math.Min(99, number));

                // Number is clamped to 1..99 (0 becomes 1, 150 becomes 99) and sets the size of
                // both arrays. Every public index is 1-based and maps to slot index - 1.
                this.events = new string[this.Number];
                this.values = new string[this.Number][];

                if (this.settings.hasEnableDisable)
                {
                    // The enable/disable extension exists only when the settings ask for it.
                    // Elsewhere, a null enableDisable means the UI is treated as enabled.
                    this.enableDisable = new CPLLCSDKExtensionUIEnableDisable(this.owner, "Enable Disable", 0);
                }

                this.screen = new CPLLCSDKExtensionUIScreen(this.owner, this.device, this.settings, 10);
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Attributes '" + this.device?.Name + "' error.", ex);
            }
        }

        /// <summary>Log an error.</summary>
        ///
        /// <value>The log error.</value>
        public Action<string> onConsole
        {
            get
            {
                return this.owner?.isTesting ?? true ? this._onConsole : null;
            }
            set
            {
                this._onConsole = value;
            }
        }

        /// <summary>Dispose of this object.</summary>
        public void Dispose()
        {
            this.enableDisable?.Dispose();
            this.screen?.Dispose();
        }

        /// <summary>Handle the hardware linked event.</summary>
        public void Link()
        {
            try
            {
                this.onConsole?.Invoke($"{nameof(this.Link)} '{this.device.Name}' isTesting:{this.settings.isTesting}");

                if (this.enableDisable != null)
                {
                    // The extensions get the raw _onConsole, not the filtered getter. onException
                    // is added with +=, so only the handler set before Link is passed on, and
                    // later changes to it are not.
                    this.enableDisable.onConsole = this._onConsole;
                    this.enableDisable.onException += this.onException;
                    this.enableDisable.onValueChanged += this.enableDisableChanged;
                }
                else
                {
                    // Without an enable/disable extension, the main UI is rendered enabled right
                    // away.
                    this.enableDisableUI(true);
                }

                this.screen.onConsole = this._onConsole;
                this.screen.onException += this.onException;

                // updateUIInitialize sets owner.isInitialized, so the following updateUI only
                // checks its guards and does not initialize a second time.
                this.updateUIInitialize();
                this.updateUI();
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Attributes '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>Handle the license state change event.</summary>
        ///
        /// <param name="state">True to state.</param>
        public void licenseStateChanged(bool state)
        {
            // Availability here follows the licence state alone, with no check of the device.
            this.onConsole?.Invoke($"{nameof(this.licenseStateChanged)} '{this.device.Name}' state:{state}");
            ((SOLNOTECProperty<bool>)this.owner.Properties[SOLNOTECProperty.property_available]).Value = state;
        }

        /// <summary>Get the event key for an index.</summary>
        ///
        /// <param name="index">The index.</param>
        ///
        /// <returns>The event key.</returns>
        private static string eventKey(int index)
        {
            // Keys run event1 to eventN. The same key names the configuration field, the stored
            // parameters and the owner event for that index.
            return string.Format("event{0}", index);
        }

        /// <summary>Define the entity attributes.</summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                this.onConsole?.Invoke($"{nameof(this.establishAttributes)} '{this.device.Name}' owner.isTesting:{this.owner.isTesting} -- num:{this.Number}");

                // Fields are registered in this order inside the extension block: screen fields,
                // close icon, one field per event, the saved value, then the enable/disable and
                // host-added fields.
                this.owner.beginExtension(true, false);
                this.screen.establishAttributes();
                // settings.iconClose is passed in as this field's value, and RetrieveAttributes
                // falls back to it when the field is blank.
                this.owner.nd.addString("UI Close Icon", "Close Icon", "wWeM8uTYfByRL/WB", this.settings.iconClose, false, false);

                for (int i = 1; i <= this.Number; i++)
                {
                    // With parameters, each event gets a parameter field seeded with Example.
                    // Otherwise it gets a text field; for i = 3 that field's text is EVENT3 name.
                    if (this.hasParameters())
                    {
                        this.owner.nd.addParameters(eventKey(i), string.Format("Event{0}", i), this.Parameters, this.Example, string.Empty, false);
                    }
                    else
                    {
                        this.owner.nd.addString(eventKey(i), string.Format("Event{0}", i), string.Format("EVENT{0}", i, i) + " name", string.Empty, false, false);
                    }
                }

                // Stores the description of the last triggered event. trigger writes it and
                // RetrieveAttributes reads it back into Last.
                this.owner.nd.addSaved<string>("prop_saved_event", string.Empty);

                this.enableDisable?.establishAttributes();
                // addAttributes lets a host add its own fields before the extension block is
                // closed.
                this.addAttributes?.Invoke();

                this.owner.endExtension(func);
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Attributes '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>Handle the retrieve attributes event.</summary>
        public void RetrieveAttributes()
        {
            this.onConsole?.Invoke("UI '" + this.device.Name + "' retrieving attributes.");
            this.screen?.retrieveAttributes();

            this.iconClose = this.owner.nd.getString("UI Close Icon");

            // A blank or whitespace-only icon falls back to the settings icon.
            if (string.IsNullOrWhiteSpace(this.iconClose))
            {
                this.iconClose = this.settings.iconClose;
            }

            for (int i = 1; i <= this.Number; i++)
            {
                // Each slot gets either the parameter array for that key or a one-element array
                // holding the trimmed string, with null read as empty. Element 0 becomes the event
                // name, so an empty name leaves that event unregistered in establishEvents.
                this.values[i - 1] = this.hasParameters()
                    ? this.owner.nd.getParameters(eventKey(i),
                    this.Parameters.Length)
                    : new string[] { (this.owner.nd.getString(eventKey(i)) ??
                    string.Empty).Trim() };
                this.events[i - 1] = this.values[i - 1][0];
            }
        
            // Restores the last triggered description. null becomes empty, so updateFeedback shows
            // uiTitle instead.
            this.Last = this.owner.nd.getSaved<string>("prop_saved_event", string.Empty) ?? string.Empty;

            this.enableDisable?.retrieveAttributes();

            // Renders the UI using the retrieved enable state, or as enabled when there is no
            // extension.
            if(this.enableDisable != null)
            {
                this.enableDisableUI(this.enableDisable.State);
            }
            else
            {
                this.enableDisableUI(true);
            }
        }

        /// <summary>Define the entity properties.</summary>
        public void establishProperties()
        {
            try
            {
                this.onConsole?.Invoke("Properties '" + this.device.Name + "' creating.");

                // The base UI and main properties are set up first. updateFeedback and
                // enableDisableUI later write keys such as iosUI and coverType, which this method
                // does not create itself.
                this.owner.Base.establishPropertiesUI();
                this.owner.Base.establishPropertiesMain();

                // Availability starts as true and is later set by licenseStateChanged.
                this.owner.Properties[SOLNOTECProperty.property_available] = new SOLNOTECProperty<bool>(this.owner, SOLNOTECProperty.property_available) { Value = true };

                this.enableDisable?.establishProperties();
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Properties '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>Establish the entity actions.</summary>
        public void establishActions()
        {
            this.onConsole?.Invoke($"{nameof(this.establishActions)} '{this.device.Name}'");
            this.enableDisable?.establishActions();

            // SwitchControl is subscribed in addition to whatever actions the enable/disable
            // extension registers.
            SOLNOTECAction.UI(this.owner, "SwitchControl").onExecuted += this.uiEnableDisable;
        }

        /// <summary>Establish the entity events.</summary>
        public void establishEvents()
        {
            try
            {
                this.onConsole?.Invoke($"{nameof(this.establishEvents)} '{this.device.Name}'");
                this.enableDisable?.establishEvents();

                for (int i = 1; i <= this.Number; i++)
                {
                    string key = eventKey(i);
                    // Every key is removed before it may be recreated, so an event whose name has
                    // been cleared disappears, and all Number keys are rebuilt on each call.
                    SOLNOTECEvent.Remove(this.owner, key);

                    if (!string.IsNullOrEmpty(this.events[i - 1]))
                    {
                        this.owner.Events[key] = new SOLNOTECEvent(this.owner, key, this.eventDescription(i), true);
                    }
                }
            }
            catch (Exception ex)
            {
                this.onException?.Invoke($"{nameof(this.establishEvents)} '{this.device.Name}' error.", ex);
            }
        }

        private string eventDescription(int index)
        {
            // Example: index 2 named Doorbell gives Simpl_SwitchArray_Event_2_Doorbell. The same
            // string is the event description and the value trigger stores as Last.
            return $"Simpl_SwitchArray_Event_{index}_{this.events[index - 1]}";
        }

        /// <summary>Gets the values described by index.</summary>
        ///
        /// <value>The values.</value>
        public string[] getValues(int index)
        {
            this.onConsole?.Invoke($"{nameof(this.getValues)} '{this.device.Name}' index:{index}");
            // Out-of-range indices, and slots not yet filled by RetrieveAttributes, return an
            // empty array instead of null.
            if (index < 1 || index > this.Number)
            {
                return new string[0];
            }

            return this.values[index - 1] ?? new string[0];
        }

        /// <summary>Trigger an Event</summary>
        public bool trigger(int index)
        {
            this.onConsole?.Invoke($"{nameof(this.trigger)} '{this.device.Name}' index:{index} owner.isLicensed:{this.owner.isLicensed} owner.isEnabled:{this.owner.isEnabled}");

            try
            {
                // Checks run in order: range, then licence and enabled state, then registration.
                // Any failure returns false and leaves Last unchanged.
                if (index < 1 || index > this.Number)
                {
                    return false;
                }

                if (!this.owner.isLicensed || !this.owner.isEnabled)
                {
                    return false;
                }

                string eventName = eventKey(index);

                if (!this.owner.Events.ContainsKey(eventName))
                {
                    return false;
                }

                // Last and the saved value are updated before the feedback refresh, so the UI
                // shows the new description. onEventRaised then gets the index and the bare event
                // name.
                this.owner.Events[eventName].Trigger();

                this.Last = this.eventDescription(index);
                this.owner.nd.storeSaved<string>("prop_saved_event", this.Last);

                this.updateFeedback();
                this.onEventRaised?.Invoke(index, this.events[index - 1]);

                return true;
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Feedback '" + this.device.Name + "' error.", ex);
            }

            // Reached only after an exception has been caught and reported.
            return false;
        }

        /// <summary>Trigger an Event</summary>
        public int trigger(string events)
        {
            this.onConsole?.Invoke("Trigger '" + this.device.Name + "' events:" + events + ".");

            int count = 0;

            // A null parse result counts as no indices, and an index listed twice is triggered
            // twice. Example: indices 1, 5 and 30 with Number 20, where 1 and 5 are registered,
            // return 2.
            foreach (int index in SOLNOTECString.toEvents(events) ?? new List<int>())
            {
                if (this.trigger(index))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>Handle the initialization event.</summary>
        public void handleInitialization()
        {
            try
            {
                this.onConsole?.Invoke("Initializing '" + this.device.Name + "' begin.");

                this.updateFeedback();
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Initializing '" + this.device.Name + "' error.", ex);
            }
        }

        /// <summary>Update the event feedback.</summary>
        private void updateFeedback()
        {
            // Until an event has been triggered, uiTitle stands in for the last event. The icon
            // and texts are written in one batched update.
            string lastSaved = string.IsNullOrEmpty(this.Last) ? this.settings.uiTitle : this.Last;

            this.onConsole?.Invoke($"{nameof(this.updateFeedback)} '{this.device.Name}' -- iconClose:{this.iconClose} -- lastSaved:{lastSaved}");
            // UI
            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)this.owner.Properties["iosUIState"]).Value = this.iconClose;
                ((SOLNOTECProperty<string>)this.owner.Properties["iosUIAState"]).Value = lastSaved;
                ((SOLNOTECProperty<string>)this.owner.Properties["iosUIAAction"]).Value = lastSaved;
                ((SOLNOTECProperty<string>)this.owner.Properties["coverType"]).Value = this.settings.uiTitle;
            }
        }

        /// <summary>Enable or disable the tracker.</summary>
        public void enableDisableUI(bool state)
        {
            this.onConsole?.Invoke($"{nameof(this.enableDisableUI)} '{this.device.Name}' state:{state}");

            // UI
            string main = state ? this.uiMain() : this.uiDisabled();
            // When disabled, the command area is hidden with display: none and both action-state
            // properties get a fixed placeholder text. Only the enabled branch calls
            // updateFeedback to refill them.
            string styleDisabled = state ? string.Empty : "display: none;";
            string current = state ? string.Empty : "???";

            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)this.owner.Properties["iosUI"]).Value = main;
                ((SOLNOTECProperty<string>)this.owner.Properties["iosUICmd"]).Value = styleDisabled;
                ((SOLNOTECProperty<string>)this.owner.Properties["iosUIAState"]).Value = current;
                ((SOLNOTECProperty<string>)this.owner.Properties["iosUIAAction"]).Value = current;
            }

            if (state)
            {
                this.updateFeedback();
            }

        }

        /// <summary>
        /// Builds the enabled page from the header, page begin and end, and footer. It differs from
        /// uiDisabled only in the three extra arguments passed to uiHeader.
        /// </summary>
        private string uiMain()
        {
            this.onConsole?.Invoke($"{nameof(this.uiMain)} '{this.device.Name}' settings.hasHome:{this.settings.hasHome} settings.hasRoom:{this.settings.hasRoom}");
            

            return CPLLCSDKUIX.uiHeader(this.settings.hasHome, this.settings.hasRoom, true, true, false)
                 + CPLLCSDKUIX.uiPageBegin("UI Title", true)
                 + CPLLCSDKUIX.uiPageEnd()
                 + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private string uiDisabled()
        {
            this.onConsole?.Invoke($"{nameof(this.uiDisabled)} '{this.device.Name}'");
            return CPLLCSDKUIX.uiHeader(this.settings.hasHome, this.settings.hasRoom)
                 + CPLLCSDKUIX.uiPageBegin("UI Title", true)
                 + CPLLCSDKUIX.uiPageEnd()
                 + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>Handle the update event.</summary>
        public void update()
        {
            this.onConsole?.Invoke("Updating '" + this.device.Name + "' begin.");
            this.updateUI();
        }

        /// <summary>Update UIInitialize.</summary>
        public void updateUIInitialize()
        {
            this.onConsole?.Invoke($"{nameof(this.updateUIInitialize)} '{this.device.Name}' uiTitle:{this.settings.uiTitle}");

            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)this.owner.Properties["coverType"]).Value = this.settings.uiTitle;

                this.enableDisable?.initializeUI();
            }

            // Feedback is refreshed after coverType is set and the extension UI is initialized.
            // isInitialized is set only after all of this has run, so an exception leaves it false
            // and the next updateUI tries again.
            this.updateFeedback();

            // Must be last!
            this.owner.isInitialized = true;
        }

        /// <summary>Update UI.</summary>
        public void updateUI()
        {
            this.onConsole?.Invoke($"{nameof(this.updateUI)} '{this.device.Name}' owner.Base._hasError:{this.owner.Base._hasError} owner.initializing:{this.owner.initializing} owner.isLicensed:{this.owner.isLicensed} owner.isEnabled:{this.owner.isEnabled}");

            // No UI work is done while the base reports an error, while the owner is initializing,
            // or without a licence. Once initialized, later calls do nothing more.
            if (this.owner.Base._hasError || this.owner.initializing || !this.owner.isLicensed)
            {
                // Can't update UI yet
                return;
            }

            if (!this.owner.isInitialized)
            {
                this.updateUIInitialize();
            }
        }

        /// <summary>Enable Disable handler.</summary>
        ///
        /// <param name="state">True to state.</param>
        private void enableDisableChanged(bool state)
        {
            this.onConsole?.Invoke($"{nameof(this.enableDisableChanged)} '{this.device.Name}' state:{state}");
            // Runs from the enable/disable extension's onValueChanged, which Link wires up.
            this.enableDisableUI(state);
        }

        /// <summary>Enable Disable handler.</summary>
        ///
        /// <param name="_">         Action arguments.</param>
        /// <param name="dictionary">UI DriverEntityValue Dictionary.</param>
        private void uiEnableDisable(string _, IDictionary<string, DriverEntityValue> dictionary)
        {
            this.onConsole?.Invoke($"{nameof(this.uiEnableDisable)} '{this.device.Name}'");
        }

    }
}
