/*
 * Gathers HVAC devices onto one overview page. addDevice wraps each device in a
 * CPLLCSDKExtensionUIHVAC widget with its own id block, and enableDisableUI rebuilds the page text
 * from every widget. The host's steps (Link, establishProperties, establishActions, updateUI) set
 * flags, so a thermostat added after a step has that step replayed at once. Device changes enter
 * through update(device) and reach the widgets and the tile text, which counts the thermostats
 * whose mode is not "off". The list is guarded by a lock and read through snapshots.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// One page of several thermostats: each HVAC device added is shown (by its list name) and driven through its own HVAC widget.
    /// </summary>
    public class CPLLCSDKDeviceHVACOverview : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        internal SOLNOTECBaseDevice _device { get; set; }
        internal ICPLLCOwner _owner { get; set; }
        internal CPLLCSDKDeviceSettings settings { get; set; }

        public Action<string, Exception> onException;

        private Action<string> _onConsole = null;

        public Action<string> onConsole
        {
            // Messages are passed on only while the owner is testing, or when there is no owner.
            // Otherwise every onConsole?.Invoke in this class does nothing.
            get { return (_owner?.isTesting ?? true) ? _onConsole : null; }
            set { _onConsole = value; }
        }

        /// <summary>
        /// This is the id of the first thermostat's block. Thermostat n (counting from 0) starts at
        /// cFirstId + n * CPLLCSDKExtensionUIHVAC.totalIDs, so the second one starts at 100 +
        /// totalIDs.
        /// </summary>
        private const int cFirstId = 100;

        /// <summary>
        /// Set once in the constructor. addDevice refuses any thermostat once this many are held.
        /// </summary>
        private readonly int maximum;
        private readonly List<CPLLCSDKExtensionUIHVAC> thermostats = new List<CPLLCSDKExtensionUIHVAC>();
        /// <summary>
        /// Holds list names by device id, including devices not yet added, so that addDevice can
        /// apply a name set earlier. It is guarded by the thermostats lock.
        /// </summary>
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        /// <summary>
        /// Records which host steps have run. addDevice uses these flags to replay link, property
        /// and action setup on a thermostat that arrives late.
        /// </summary>
        private bool linked, hasProperties, hasActions;

        /// <summary>
        /// Overview Constructor
        /// </summary>
        /// <param name="owner">Parent Object</param>
        /// <param name="device">The overview's own device</param>
        /// <param name="maximum">Most thermostats shown</param>
        public CPLLCSDKDeviceHVACOverview(ICPLLCOwner owner, SOLNOTECBaseDevice device, int maximum)
        {
            this._device = device;
            this._owner = owner;
            this.settings = owner.Settings;
            this.maximum = maximum;
            // The same settings object is handed to every thermostat widget, so all of them see
            // inOverview.
            settings.inOverview = true;
        }

        private CPLLCSDKExtensionUIHVAC[] all()
        {
            // A copy taken under the lock lets callers iterate over it, and call into widgets,
            // without holding the lock while addDevice may be adding.
            lock (thermostats) { return thermostats.ToArray(); }
        }

        private CPLLCSDKExtensionUIHVAC find(SOLNOTECBaseDevice device)
        {
            // Thermostats are matched by device ID, not by reference.
            return all().FirstOrDefault(t => t.getDevice().ID == device?.ID);
        }

        /// <summary>
        /// Add a thermostat; false when it is there already or the overview is full
        /// </summary>
        public bool addDevice(CPLLCHVACDevice device)
        {
            onConsole?.Invoke($"{_device.Name} addDevice {device?.ID} {device?.Name}");

            CPLLCSDKExtensionUIHVAC ui;
            lock (thermostats)
            {
                // Null, full or already-present (same ID) devices are refused. The check and the
                // Add share one lock, so two concurrent calls cannot both pass.
                if (device == null || thermostats.Count >= maximum || thermostats.Any(t => t.getDevice().ID == device.ID)) { return false; }
                // The id block comes from the count before adding. Since nothing is removed,
                // blocks stay contiguous and never overlap.
                ui = new CPLLCSDKExtensionUIHVAC(_owner, device, settings, cFirstId + thermostats.Count * CPLLCSDKExtensionUIHVAC.totalIDs, true);
                // A non-empty name stored by setName takes precedence over the device's own name.
                ui.Name = names.TryGetValue(device.ID, out var name) && name.Length > 0 ? name : device.Name;
                thermostats.Add(ui);
            }

            try
            {
                // The steps already run for the other thermostats are replayed in the same order,
                // so a late thermostat ends up matching them.
                if (linked) { link(ui); }
                if (hasProperties) { ui.establishProperties(); }
                if (hasActions) { ui.retrieveAttributes(); ui.establishActions(); }
                // Once the page is live, the new thermostat is filled in and the whole page text
                // is rebuilt to include it.
                if (_owner.isInitialized)
                {
                    ui.updateDeviceValues();
                    ui.initializeUI();
                    enableDisableUI(true);
                }
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} addDevice", ex); }
            // Returns true even if a replayed step threw; that exception goes only to onException.
            return true;
        }

        /// <summary>
        /// The name a thermostat is shown by (its list name)
        /// </summary>
        public void setName(SOLNOTECBaseDevice device, string name)
        {
            onConsole?.Invoke($"{_device.Name} setName {device?.ID} {name}");
            if (device == null) { return; }

            // The name is stored before the lookup, so a name given for a device not yet added
            // applies once it is added. Null is stored as empty, which later means the device's
            // own name is used.
            lock (thermostats) { names[device.ID] = name ?? string.Empty; }

            var ui = find(device);
            if (ui == null) { return; }
            ui.Name = string.IsNullOrEmpty(name) ? device.Name : name;
            // Before initialization the name is only held, and updateUIInitialize shows it later.
            if (_owner.isInitialized) { ui.initializeUI(); ui.updateUI(true, true); }
        }

        /// <summary>
        /// A thermostat changed
        /// </summary>
        public void update(SOLNOTECBaseDevice device)
        {
            var ui = find(device);
            onConsole?.Invoke($"{_device.Name} update {device?.ID} {ui != null}");

            // Unknown devices, and updates that arrive before licensing or initialization, are
            // dropped rather than queued. updateUI later refreshes all thermostats.
            if (ui == null || !_owner.isLicensed || !_owner.isInitialized) { return; }

            try
            {
                ui.updateDeviceValues();
                // The widget's property changes go out as one batch.
                using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false)) { ui.updateUI(true, true); }
                updateTile();
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} update", ex); }
        }

        public void Dispose()
        {
            // Each widget is disposed, but the list itself is left unchanged.
            foreach (var ui in all()) { ui.Dispose(); }
        }

        private void link(CPLLCSDKExtensionUIHVAC ui)
        {
            ui.onConsole = _onConsole;
            ui.onException = onException;
            // Any thermostat state change refreshes the tile counts; the icon and feedback
            // arguments are ignored.
            ui.onStateChanged = (icon, fb) => updateTile();
            ui.Link(settings.isTesting);
        }

        /// <summary>
        /// Link the UI elements and the local values
        /// </summary>
        public void Link()
        {
            onConsole?.Invoke($"{_device.Name} Link");
            // The flag is set before linking, so any thermostat added from now on is linked inside
            // addDevice.
            linked = true;
            foreach (var ui in all()) { link(ui); }
            enableDisableUI(true);
        }

        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke($"{_device.Name} licenseStateChanged {state}");
            licenceStateChanged(state);
        }

        private void licenceStateChanged(bool b)
        {
            // Before establishProperties creates the property there is nothing to set. Once it
            // exists, it is true only when the owner is licensed and the overview's own device is
            // available.
            if (!_owner.Properties.ContainsKey(Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE)) { return; }

            ((SOLNOTECProperty<bool>)_owner.Properties[Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE]).Value = b && _device.isAvailable;
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($"{_device.Name} establishAttributes");
                // Begin and end are called with nothing in between, so the overview registers no
                // configuration items of its own.
                _owner.beginExtension(true);
                _owner.endExtension(func);
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} Create Attributes.", ex); }
        }

        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"{_device.Name} RetrieveAttributes");
            foreach (var ui in all()) { ui.retrieveAttributes(); }
        }

        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke($"{_device.Name} establishProperties");

                _owner.Base.establishPropertiesUI();
                _owner.Base.establishPropertiesMain();
                // The available property starts true here, and licenceStateChanged later lowers it
                // when the owner is unlicensed or the device is unavailable.
                _owner.Properties[Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE] = new SOLNOTECProperty<bool>(_owner, Constants.SOLNOTECConstants.STRING_SOLNOTEC_SDK_LICENCESTATE, null, null, null, null, false, true, false, null, null, null, null, null) { Value = true };

                // The flag is set before the loop, so thermostats added afterwards get their
                // properties inside addDevice.
                hasProperties = true;
                foreach (var ui in all()) { ui.establishProperties(); }
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} establishProperties", ex); }
        }

        public void establishActions()
        {
            onConsole?.Invoke($"{_device.Name} establishActions");
            hasActions = true;
            foreach (var ui in all()) { ui.establishActions(); }
        }

        public void establishEvents()
        {
            onConsole?.Invoke($"{_device.Name} establishEvents");
        }

        public void handleInitialization()
        {
            onConsole?.Invoke($"{_device.Name} handleInitialization");
        }

        /// <summary>
        /// Update the UI
        /// </summary>
        public void enableDisableUI(bool state)
        {
            // Before establishProperties has created the page property, there is nothing to write.
            if (!_owner.Properties.ContainsKey("iosUI")) { return; }

            var sb = new StringBuilder();
            sb.Append(CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom));
            sb.Append(CPLLCSDKUIX.uiPageBegin("Page01", true));
            // Each thermostat gets its own control group, in the order the thermostats were added.
            foreach (var ui in all())
            {
                sb.Append(CPLLCSDKUIX.uiControlGroupBegin(0x0C));
                sb.Append(ui.createUI(0x0F));
                sb.Append(CPLLCSDKUIX.uiControlGroupEnd(0x0C));
            }
            sb.Append(CPLLCSDKUIX.uiPageEnd());
            sb.Append(CPLLCSDKUIX.uiFooter(""));

            // The page text and the cleared command are sent together in one batch.
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties["iosUI"] as SOLNOTECProperty<string>).Value = sb.ToString();
                (_owner.Properties["iosUICmd"] as SOLNOTECProperty<string>).Value = string.Empty;
            }
            updateTile();
        }

        // tile text: the number of thermostats and how many are on
        private void updateTile()
        {
            var uis = all();
            // Any mode other than "off" (in any case) counts as on, including a null mode. For
            // example, modes heat, OFF and cool give "3 Thermostats, 2 On". The cast holds because
            // addDevice accepts only CPLLCHVACDevice.
            string fb = string.Format("{0} Thermostats, {1} On", uis.Length, uis.Count(t => !string.Equals(((CPLLCHVACDevice)t.getDevice()).currentMode, "off", StringComparison.OrdinalIgnoreCase)));
            (_owner.Properties["iosUIAState"] as SOLNOTECProperty<string>).Value = fb;
            (_owner.Properties["iosUIAAction"] as SOLNOTECProperty<string>).Value = fb;
        }

        public void update()
        {
            licenceStateChanged(_owner.isLicensed);
            updateUI();
        }

        public void updateUIInitialize()
        {
            onConsole?.Invoke($"{_device.Name} updateUIInitialize");

            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties["coverType"] as SOLNOTECProperty<string>).Value = _device.Name;
                // Every widget is filled and its UI initialized inside the same batch that sets
                // the cover type to the overview device's name.
                foreach (var ui in all()) { ui.updateDeviceValues(); ui.initializeUI(); }
            }
            // This is set only after all widgets are initialized. addDevice, setName and
            // update(device) check it before touching the UI.
            _owner.isInitialized = true;
        }

        public void updateUI()
        {
            licenceStateChanged(_owner.isLicensed);

            try
            {
                // Nothing is shown while the owner has an error, is initializing or is unlicensed,
                // although the available flag was already updated above.
                if (_owner.Base._hasError || _owner.initializing || !_owner.isLicensed) { return; }
                // The first call that gets past the guard initializes lazily, then falls through
                // to a full refresh.
                if (!_owner.isInitialized) { updateUIInitialize(); }

                using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // All thermostats and the tile are updated together in one batch.
                    foreach (var ui in all()) { ui.updateDeviceValues(); ui.updateUI(true, true); }
                    updateTile();
                }
            }
            catch (Exception ex) { onException?.Invoke($"{_device.Name} updateUI.", ex); }
        }
    }
}
