/*
 * Wraps one HVAC device for a Crestron driver host and builds the UI extensions it uses: screen,
 * PIN code, HVAC, and an optional enable/disable switch. The constructor creates the extensions
 * and Link wires their events back into this class. The establish and retrieve methods push
 * configuration, properties, actions and events through the shared owner, and update/updateUI
 * refresh owner properties in batched updates. Relay actions work on the list given to setRelays,
 * so that list must be set before establishActions, and timers started by the Timer action are
 * kept per relay index until replaced or disposed. Console output only reaches the caller while
 * the owner is in testing mode.
 */
using SOLNOTEC;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceHVAC : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        internal CPLLCHVACDevice _device { get; set; }
        internal ICPLLCOwner _owner { get; set; }
        internal CPLLCSDKDeviceSettings settings { get; set; }

        /// <summary>
        /// Each try/catch in this class invokes this with a context string. Link adds its value at
        /// that moment to each extension's handler, so a delegate assigned after Link does not
        /// reach the extensions.
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// Invoked from establishAttributes after the extensions' attributes and list name, and
        /// before endExtension, so that items added here are included in the same configuration
        /// pass.
        /// </summary>
        public Action addAttributes;

        private Action<string> _onConsole = null;

        public Action<string> onConsole
        {
            // Returns the delegate only when the owner is testing, or when there is no owner (the
            // `?? true`). Otherwise callers using `onConsole?.Invoke` log nothing. Link hands the
            // raw `_onConsole` to the extensions, bypassing this check.
            get { return (_owner?.isTesting ?? true) ? _onConsole : null; }
            set { _onConsole = value; }
        }

        #region UI Screens

        private CPLLCSDKExtensionUIScreen uiScreen 
        { 
            get { return _uiScreen; }
            set { _uiScreen = value; }
        }
        private CPLLCSDKExtensionUIScreen _uiScreen { get; set; }

        private CPLLCSDKExtensionUIPrompts uiPrompts
        {
            get { return _uiPrompts; }
            set { _uiPrompts = value; }
        }
        private CPLLCSDKExtensionUIPrompts _uiPrompts { get; set; }

        /// <summary>
        /// Stays null unless settings.hasEnableDisable was set at construction, so every use goes
        /// through `?.` or a null check.
        /// </summary>
        private CPLLCSDKExtensionUIEnableDisable uiEnableDisable
        {
            get { return _uiEnableDisable; }
            set { _uiEnableDisable = value; }
        }
        private CPLLCSDKExtensionUIEnableDisable _uiEnableDisable { get; set; }

        private CPLLCSDKExtensionUIPinCode uiPinCode
        {
            get { return _uiPinCode; }
            set { _uiPinCode = value; }
        }
        private CPLLCSDKExtensionUIPinCode _uiPinCode { get; set; }

        private CPLLCSDKExtensionUIHVAC uiHVAC
        {
            get { return _uiHVAC; }
            set { _uiHVAC = value; }
        }
        private CPLLCSDKExtensionUIHVAC _uiHVAC { get; set; }

        #endregion
        /// <summary>
        /// Device Constructor
        /// </summary>
        /// <param name="owner">Parent Object</param>
        /// <param name="device">Device Object</param>
        public CPLLCSDKDeviceHVAC(ICPLLCOwner owner, CPLLCHVACDevice device)
        {
            try
            {
                this._device = device;
                this._owner = owner;
                this.settings = owner.Settings;

                // Without this extension the device is treated as always enabled, and Link builds
                // the enabled UI directly.
                if (settings.hasEnableDisable)
                {
                    this.uiEnableDisable = new CPLLCSDKExtensionUIEnableDisable(_owner, _device.Name);
                }

                this.uiScreen = new CPLLCSDKExtensionUIScreen(_owner, _device, settings, 10);
                this.uiPinCode = new CPLLCSDKExtensionUIPinCode(_owner, _device, settings, 20);
                this.uiHVAC = new CPLLCSDKExtensionUIHVAC(_owner, _device, settings, 100, false);
            }
            catch (Exception ex) { onException?.Invoke($"{this._device.Name} Device Constructor", ex); }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        public void Dispose()
        {
            // The extensions are disposed first, then each pending relay timer. A relay whose
            // timer was still pending is switched off so that it is not left on after disposal.
            uiEnableDisable?.Dispose();
            uiScreen?.Dispose();
            uiPrompts?.Dispose();
            uiPinCode?.Dispose();
            uiHVAC?.Dispose();

            // Uses the same lock as establishRelayTimerHandler, so a timer cannot be added while
            // the dictionary is being cleared.
            lock (relayTimers)
            {
                foreach (var item in relayTimers)
                {
                    item.Value.Dispose();
                    try
                    {
                        // Timer keys are indexes into relays, and setRelays may have replaced that
                        // list since the timer was stored. Keys outside the current list are
                        // skipped. Each relay has its own try, so one failure does not stop the
                        // others.
                        if (item.Key >= 0 && item.Key < relays.Count)
                        {
                            relays[item.Key].setOff();
                        }
                    }
                    catch (Exception ex) { onException?.Invoke($"{_device.Name} _device Dispose", ex); }
                    
                }
                relayTimers.Clear();
            }
        }
        /// <summary>
        /// Link the UI elements and the local values
        /// </summary>
        public void Link()
        {
            try
            {
                // Must run after the constructor has created uiScreen, uiPinCode and uiHVAC, since
                // those three are used without null checks.
                onConsole?.Invoke($"{_device.Name} Link {settings.isTesting} {uiEnableDisable}.");

                if (uiEnableDisable != null)
                {
                    uiEnableDisable.onConsole = _onConsole;
                    uiEnableDisable.onException += onException;
                    uiEnableDisable.onValueChanged += onEnableDisableUIChange;
                }
                else { enableDisableUI(true); }

                uiScreen.onConsole = _onConsole;
                uiScreen.onException += onException;

                uiPinCode.onConsole = _onConsole;
                uiPinCode.onException += onException;
                uiPinCode.Link(settings.isTesting);
                uiPinCode.onPinLocked += pinLockedChange;
                uiPinCode.onPinUnLocked += pinUnlockedChange;

                uiHVAC.onConsole = _onConsole;
                uiHVAC.onException += onException;
                uiHVAC.onButtonPressed += uiHVACButtonPress;
                uiHVAC.onStateChanged += uiHVACStateChange;
                uiHVAC.Link(settings.isTesting);
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} Link ", ex); }
        }

        /// <summary>
        /// Licence State Change, from LicenceManager
        /// </summary>
        /// <param name="state"></param>
        public void licenseStateChanged(bool state)
        {
            // Public entry point, spelled "license", that simply forwards to the private "licence"
            // method below.
            onConsole?.Invoke($"{_device.Name} licenseStateChanged {state}");
            licenceStateChanged(state);
        }

        private void licenceStateChanged(bool b)
        {
            onConsole?.Invoke($"{_device.Name} licenceStateChanged {b} {_device.isAvailable}");

            // Does nothing until establishProperties has created the licence-state property.
            if (!_owner.Properties.ContainsKey(SOLNOTEC.Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE)) { return; }

            var p = (SOLNOTECProperty<bool>)_owner.Properties[SOLNOTEC.Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE];
            // The published state is true only when the licence is valid and the device is
            // available. For example, licensed but unavailable gives false.
            var v = b && _device.isAvailable;
            p.Value = v;
        }

        /// <summary>
        /// Establish Configuration Attributes
        /// </summary>
        /// <param name="func">Codelet for applying function</param>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($"{_device.Name} establishAttributes {_owner.isTesting} {settings.hasUi}");

                // Attributes added between beginExtension and endExtension are collected and then
                // applied through func. The order here sets the order in which configuration items
                // are added.
                _owner.beginExtension(true);

                uiScreen.establishAttributes();
                uiPinCode.establishAttributes();
                uiHVAC.establishAttributes();
                uiEnableDisable?.establishAttributes();

                // The list-name item is added only when the setting asks for it, matching the read
                // in RetrieveAttributes.
                if (settings.promptListName) { _owner.nd.addListName(); }

                addAttributes?.Invoke();

                _owner.endExtension(func);
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} Create Attributes.", ex); }
        }

        /// <summary>
        /// Recover Configuration values for this device
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke(_device.Name + " RetrieveAttributes");

            uiPinCode?.retrieveAttributes();
            // hasPin is copied after the PIN extension has read its values, so the header built by
            // deviceUI reflects the stored PIN. It is kept in sync later by the lock and unlock
            // handlers.
            settings.hasPin = uiPinCode?.hasPinCode ?? false;
            uiScreen?.retrieveAttributes();
            uiHVAC?.retrieveAttributes();

            // When list names are not prompted the value is forced to empty. A null stored string
            // also becomes empty before trimming.
            settings.listName = (settings.promptListName) ? (_owner.nd.getString(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ND_LISTNAME) ?? string.Empty).Trim() : string.Empty;

            uiEnableDisable?.retrieveAttributes();
            // The enable/disable state is read last and the UI is rebuilt with it, so the other
            // settings above are already in place when the UI string is generated.
            if (uiEnableDisable != null) { enableDisableUI(uiEnableDisable.State); }
        }

        /// <summary>
        /// Device Level Properties
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke($"{_device.Name} establishProperties");

                // Base UI and main properties are created first, because later code writes iosUI,
                // iosUICmd, coverType and others by key.
                _owner.Base.establishPropertiesUI();
                _owner.Base.establishPropertiesMain();

                // SOLNOTEC_SDK_LicenceState
                _owner.Properties[Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE] = new SOLNOTECProperty<bool>(_owner, Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE, null, null, null, null, false, true, false, null, null, null, null, null) { Value = true };

                uiEnableDisable?.establishProperties();
                uiPinCode?.establishProperties();
                uiHVAC?.establishProperties();
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} establishProperties", ex); }
        }

        private long currentLampHours { get; set; }
        private SOLNOTECTimer updateTimer { get; set; }

        /// <summary>
        /// Device Level Actions
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke($"{_device.Name} establishActions");

            // Extension actions are registered before the relay actions, which read the relays
            // list set earlier by setRelays.
            uiEnableDisable?.establishActions();
            uiPinCode?.establishActions();
            uiHVAC?.establishActions();

            establishRelays();
        }

        /// <summary>
        /// Set the Relays
        /// </summary>
        /// <param name="relays">List of support Relays</param>
        public void setRelays(IEnumerable<SOLNOTECRelayDevice> relays)
        {
            onConsole?.Invoke($"{_device.Name} setRelays");

            // Keeps only relays that are both connected and supported, and a null argument gives
            // an empty list. Action values "Relay_n" index this filtered list, not the list passed
            // in.
            this.relays = relays?.Where(x => x.connected && x.supported)?.ToList() ?? new List<SOLNOTECRelayDevice>();
        }

        /// <summary>
        /// Establish Relays
        /// </summary>
        private void establishRelays()
        {
            onConsole?.Invoke($"{_device.Name} {relays.Count} {nameof(establishRelays)}.");

            // Previous relay actions and the list property are removed first, so a repeated call
            // does not leave stale entries. They also disappear when there are no relays or
            // actions are turned off.
            SOLNOTECAction.Remove(_owner, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_ON);
            SOLNOTECAction.Remove(_owner, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_OFF);
            SOLNOTECAction.Remove(_owner, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_TIMER);
            if (_owner.Properties.ContainsKey(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST))
            {
                _owner.Properties[Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST].Remove();
                _owner.Properties.Remove(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST);
            }

            if (relays.Count == 0 || !settings.hasActions) { return; }

            List<DriverEntityAvailableValue> availableValues = new List<DriverEntityAvailableValue>();
            // Values are numbered from one with the relay name as the label. For example, three
            // relays give Relay_1, Relay_2 and Relay_3.
            for (int i = 0; i < relays.Count; i++) { availableValues.Add(CPLLCIO.CreateAvailableValue($"Relay_{i + 1}", relays[i].Name)); }
            _owner.Properties[Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST] = new SOLNOTECProperty<IEnumerable<DriverEntityAvailableValue>>(_owner, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST, null, null, null, null, false, true, false, null, null, null, null, null) { Value = availableValues };

            // On and Off ignore the time argument; only Timer adds a time parameter and passes its
            // value on.
            establishRelayAction(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_ON, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_ON_DESCRIPTION, false, (r, t) => { r.setOn(); });
            establishRelayAction(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_OFF, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_OFF_DESCRIPTION, false, (r, t) => { r.setOff(); });
            establishRelayAction(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_TIMER, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_TIMER_DESCRIPTION, true, establishRelayTimerHandler);

        }

        private void establishRelayAction(string name, string desc, bool hasTimer, Action<SOLNOTECRelayDevice, double> actionFunc)
        {
            onConsole?.Invoke($"{_device.Name} establishRelayAction {name}");

            var action = new SOLNOTECAction(_owner, name, desc);
            action.AddParameter<string>(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST, null, null, Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST);
            if (hasTimer) { action.AddParameter<double>(Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_TIME, null); }
            action.Create();

            action.onExecuted += (n, p) =>
            {
                onConsole?.Invoke($"{_device.Name} establishRelayAction onExecuted ");

                // The selected value is split at '_' and its number is reduced by one. "Relay_2"
                // gives index 1. A value without '_' or with a non-numeric suffix makes the parse
                // throw inside this handler.
                int i = int.Parse(p[Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_LIST].StringValue.Split('_')[1]) - 1;
                double seconds = (hasTimer) ? p[Constants.SOLNOTECConstants.STRING_SOLNOTEC_ACTION_TIME].DoubleValue : 0;
                onConsole?.Invoke($"{_device.Name} establishRelayAction onExecuted {n} / {i} {seconds}");
                // The index is checked against the current list, since setRelays may have
                // shortened it after the action list was built.
                if (i < 0 || i >= relays.Count) { return; }

                // The relay is looked up at execution time, so a replaced relays list changes
                // which relay an index reaches.
                actionFunc(relays[i], seconds);
            };

            _owner.Actions[name] = action;
        }

        private List<SOLNOTECRelayDevice> relays { get; set; } = new List<SOLNOTECRelayDevice>();
        /// <summary>
        /// Holds at most one timer per relay index, guarded by locking the dictionary itself.
        /// Entries are not removed when a timer fires; they stay until replaced here or cleared in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<int, SOLNOTECTimer> relayTimers = new Dictionary<int, SOLNOTECTimer>();

        private void establishRelayTimerHandler(SOLNOTECRelayDevice relay, double seconds)
        {
            onConsole?.Invoke($"{_device.Name} establishRelayTimerHandler {relay.Name} / {seconds}");

            // A zero or negative time does nothing: the relay is not switched on and no timer is
            // created.
            if (seconds <= 0) { return; }

            // The relay comes from relays[i] in the action handler, so IndexOf finds it while the
            // list is unchanged.
            int i = relays.IndexOf(relay);

            lock (relayTimers)
            {
                // A repeated Timer call for the same relay disposes the earlier timer before
                // switching on again and storing the new one under the same index.
                if (relayTimers.TryGetValue(i, out var oldTimer)) { oldTimer.Dispose(); }

                relay.setOn();
                relayTimers[i] = new SOLNOTECTimer(() =>
                {
                    relay.setOff();
                }, seconds, false, false);
            }
        }

        /// <summary>
        /// Device Level Events
        /// </summary>
        public void establishEvents()
        {
            onConsole?.Invoke($"{_device.Name} establishEvents");

            uiEnableDisable?.establishEvents();
            uiPinCode?.establishEvents();

            // hasEvents gates only the HVAC events; enable/disable and PIN events are always
            // registered.
            if (!settings.hasEvents) { return; }

            uiHVAC?.establishEvents();
        }

        /// <summary>
        /// Handle Initialization Events
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke($"{_device.Name} handleInitialization");
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} handleInitialization.", ex); }
        }

        /// <summary>
        /// Update the UI 
        /// </summary>
        /// <param name="state"></param>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke($"{_device.Name} enableDisableUI");

            // Enabled: full UI, empty command text, and status taken from HVAC feedback. Disabled:
            // empty page, boxed "Device Disabled" text, and status fixed to "HVAC".
            string ui = state ? deviceUI() : disabledUI();
            string display = state ? "" : "{BOX}Device Disabled{/BOX}";
            string status = state ? uiHVAC.getFB() : "HVAC";
            // All four properties change inside one batched update, so they are published
            // together.
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties["iosUI"] as SOLNOTECProperty<string>).Value = ui;

                (_owner.Properties["iosUICmd"] as SOLNOTECProperty<string>).Value = display;
                (_owner.Properties["iosUIAState"] as SOLNOTECProperty<string>).Value = status;
                (_owner.Properties["iosUIAAction"] as SOLNOTECProperty<string>).Value = status;
            }
            onConsole?.Invoke($"enableDisableUI {ui}");
        }

        /// <summary>
        /// Device UI
        /// </summary>
        /// <returns></returns>
        private string deviceUI()
        {
            onConsole?.Invoke($"{_device.Name} {nameof(deviceUI)} {settings.hasHome} {settings.hasRoom} {settings.hasClick} {settings.hasTileOnly} {settings.hasPin}.");

            var sb = new StringBuilder();

            // hasPin is passed to the header here, which is why RetrieveAttributes and the PIN
            // handlers keep settings.hasPin current.
            sb.Append(CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, settings.hasClick, settings.hasTileOnly, settings.hasPin));
            sb.Append(CPLLCSDKUIX.uiPageBegin("Page01", true));
            sb.Append(uiPinCode?.createUI(0x0F));
            // The same value is passed to uiControlGroupBegin and uiControlGroupEnd, and the HVAC
            // controls sit between them, after the PIN UI.
            sb.Append(CPLLCSDKUIX.uiControlGroupBegin("HVAC and Fans", 0x0C));
            sb.Append(uiHVAC?.createUI(0x0F));
            sb.Append(CPLLCSDKUIX.uiControlGroupEnd(0x0C));
            sb.Append(CPLLCSDKUIX.uiPageEnd());
            sb.Append(CPLLCSDKUIX.uiFooter(""));
            return sb.ToString();
        }

        /// <summary>
        /// Disabled UI
        /// </summary>
        /// <returns></returns>
        private string disabledUI()
        {
            onConsole?.Invoke($"{_device.Name} {nameof(disabledUI)}.");

            var sb = new StringBuilder();
            // Only the home and room flags are passed, so the disabled page carries no click,
            // tile-only or PIN header options.
            sb.Append(CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom));
            sb.Append(CPLLCSDKUIX.uiPageBegin("Page01", true));
            sb.Append(CPLLCSDKUIX.uiPageEnd());
            sb.Append(CPLLCSDKUIX.uiFooter(""));
            return sb.ToString();
        }

        /// <summary>
        /// Update the Device
        /// </summary>
        public void update()
        {
            // Publishes licence state before the try. updateUI does the same, so on this path it
            // runs twice.
            licenceStateChanged(_owner.isLicensed);

            try
            {
                onConsole?.Invoke($"{_device.Name} Update {_device.isOn}.");
                updateUI();
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} update.", ex); }
        }

        /// <summary>
        /// Update Initialize
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke($"{_device.Name} updateUIInitialize");

            // Initial values are set in one batch. isInitialized is set afterwards, so updateUI
            // runs this only once, until something else clears the flag.
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties["coverType"] as SOLNOTECProperty<string>).Value = settings.coverType;

                uiEnableDisable?.initializeUI();
                uiPinCode?.initializeUI();
                uiHVAC?.initializeUI();
            }
            _owner.isInitialized = true;
        }

        /// <summary>
        /// Update UI Logic
        /// </summary>
        public void updateUI()
        {
            licenceStateChanged(_owner.isLicensed);

            try
            {
                onConsole?.Invoke($"{_device.Name} UpdateUI {_owner.Base._hasError} || {_owner.initializing} || {_owner.isLicensed} || {_owner.isEnabled} || {_device.isOn}.");

                // No UI work is done while the base reports an error, while the owner is
                // initializing, or while unlicensed. The licence state above is still published in
                // each of these cases.
                if (_owner.Base._hasError || _owner.initializing || !_owner.isLicensed) { return; }
                if (!_owner.isInitialized) { updateUIInitialize(); }

                onConsole?.Invoke($"{_device.Name} UpdateUI Pass ");

                // Device values are pulled into the HVAC extension only when the settings mark
                // this as a device; otherwise the existing values are redrawn.
                if (settings.isDevice)
                {
                    uiHVAC?.updateDeviceValues();
                }

                using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    uiPinCode?.updateUI(true, true);
                    uiHVAC?.updateUI(true, true);
                }
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} updateUI.", ex); }
        }

        /// <summary>
        /// Fired by the enable/disable extension after Link subscribed it, and rebuilds the whole
        /// UI for the new state.
        /// </summary>
        private void onEnableDisableUIChange(bool state)
        {
            onConsole?.Invoke($"{_device.Name} onEnableDisableUIChange {state}");
            enableDisableUI(state);
        }

        /// <summary>
        /// After a lock, hasPin is refreshed from the extension so the next deviceUI header
        /// matches.
        /// </summary>
        private void pinLockedChange()
        {
            onConsole?.Invoke($"{_device.Name} {nameof(pinLockedChange)}.");

            settings.hasPin = uiPinCode.hasPinCode;
        }

        private void pinUnlockedChange()
        {
            onConsole?.Invoke($"{_device.Name} {nameof(pinUnlockedChange)}.");

            (_owner.Properties["iosUIAAction"] as SOLNOTECProperty<string>).Value = uiHVAC.getLabel();

            settings.hasPin = uiPinCode.hasPinCode;
        }

        private void uiHVACButtonPress()
        {
            // Each HVAC button press calls timerExtend on the PIN extension; this is the only
            // reaction to a button press in this class.
            this.uiPinCode?.timerExtend();
        }

        private void uiHVACStateChange(string icon, string fb)
        {
            onConsole?.Invoke($"{_device.Name} {nameof(uiHVACStateChange)} {settings.isDevice}");

            // The icon goes to iosUIState, and the feedback text goes to both iosUIAState and
            // iosUIAAction in one batch. These are the same feedback properties enableDisableUI
            // sets when enabled.
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties["iosUIState"] as SOLNOTECProperty<string>).Value = icon;

                (_owner.Properties["iosUIAState"] as SOLNOTECProperty<string>).Value = fb;
                (_owner.Properties["iosUIAAction"] as SOLNOTECProperty<string>).Value = fb;
            }
        }
    }
}
