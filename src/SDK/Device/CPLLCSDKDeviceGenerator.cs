/*
 * Connects a generator device model to a Crestron driver: it builds the tile and page UI, the
 * configuration attributes, the properties and paired on/off change events, and keeps them in step
 * with the generator's state. The constructor creates the UI extensions. The establish methods
 * register attributes, properties, actions and events with the owner. Link wires the extension
 * callbacks and draws the first UI. RetrieveAttributes reads the configuration back, caches the
 * low-battery threshold and resets the events. update pushes availability, text lines and icons,
 * then updateIOs fires events from the status, sharing pvBatteryLow, pvAnyStatusObserved,
 * pvCustom.hasPin and pvOwner.isInitialized across calls.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

using System;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceGenerator : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        // [CE]
        public const string ceRunning = "ceRunning";
        /// <summary>
        /// Each event ID belongs to an on/off pair that eventNew turns into one change event, such
        /// as ceRunning with ceStopped; establishEvents removes all sixteen from the owner before
        /// any are recreated.
        /// </summary>
        public const string ceStopped = "ceStopped";
        public const string ceExerciseStarted = "ceExerciseStarted";
        public const string ceExerciseEnded = "ceExerciseEnded";
        public const string ceReady = "ceReady";
        public const string ceNotReady = "ceNotReady";
        public const string ceUtilityLost = "ceUtilityLost";
        public const string ceUtilityRestored = "ceUtilityRestored";
        public const string ceAlarm = "ceAlarm";
        public const string ceAlarmCleared = "ceAlarmCleared";
        public const string ceMaintenanceDue = "ceMaintenanceDue";
        public const string ceMaintenanceDone = "ceMaintenanceDone";
        public const string ceBatteryLow = "ceBatteryLow";
        public const string ceBatteryOk = "ceBatteryOk";
        public const string ceOffline = "ceOffline";
        public const string ceOnline = "ceOnline";

        // [IO]
        public const string ioLowBattery = "lowBattery";

        /// <summary>
        /// The generator model that every display and event method reads; pvOwner supplies the
        /// property table, settings and the error, initializing and licensing flags.
        /// </summary>
        internal SOLNOTECGeneratorDevice pvGenerator;
        internal ICPLLCOwner pvOwner;
        /// <summary>
        /// Same object as owner.Settings; hasPin is written back into it by RetrieveAttributes and
        /// both pin events, and uiHdr reads it when the header is built.
        /// </summary>
        internal CPLLCSDKDeviceSettings pvCustom;
        private CPLLCSDKExtensionUIScreen pvExtensionScreen;
        private CPLLCSDKExtensionUIEnableDisable pvExtensionEnableDisable;
        private CPLLCSDKExtensionUIPinCode pvExtensionPinCode;
        private CPLLCSDKExtensionUITextList pvExtensionTextList;

        /// <summary>
        /// Each event stays null when hasEvents is false or the generator lacks the matching
        /// feature, and every Update or Reset call goes through ?. so a null event is simply
        /// skipped.
        /// </summary>
        private SOLNOTECChangeEvent pvEventRunning;
        private SOLNOTECChangeEvent pvEventExerciseStart;
        private SOLNOTECChangeEvent pvEventReady;
        private SOLNOTECChangeEvent pvEventUtility;
        private SOLNOTECChangeEvent pvEventAlarm;
        private SOLNOTECChangeEvent pvEventMaintenance;
        private SOLNOTECChangeEvent pvEventBattery;
        private SOLNOTECChangeEvent pvEventOnline;

        private double? pvBatteryThresholdVolts;  // cached at Retrieve time
        /// <summary>
        /// Reset to false by RetrieveAttributes, so a newly configured threshold always starts from
        /// the not-low state.
        /// </summary>
        private bool pvBatteryLow;                // current hysteresis state
        /// <summary>
        /// Latches to true in updateIOs; nothing in this class sets it back to false.
        /// </summary>
        private bool pvAnyStatusObserved;          // tracks whether generator has reported a valid status at least once

        /// <summary>
        /// Stored as given; the onConsole getter decides whether it is exposed, while Link and
        /// eventNew hand this raw field to extensions and events.
        /// </summary>
        private Action<string> pvConsole;
        public Action<string, Exception> onException;
        public Action addAttributes;

        /// <summary>
        /// The enable/disable extension exists only when hasEnableDisable is set; when it is null,
        /// every caller treats the device as enabled through State ?? true.
        /// </summary>
        public CPLLCSDKDeviceGenerator(ICPLLCOwner owner, SOLNOTECGeneratorDevice device)
        {
            try
            {
                pvGenerator = device;
                pvOwner = owner;
                pvCustom = owner.Settings;

                if (pvCustom.hasEnableDisable) pvExtensionEnableDisable = new CPLLCSDKExtensionUIEnableDisable(pvOwner, mpcControlName, 0);
                pvExtensionScreen = new CPLLCSDKExtensionUIScreen(pvOwner, pvGenerator, pvCustom, 10);
                pvExtensionPinCode = new CPLLCSDKExtensionUIPinCode(pvOwner, pvGenerator, pvCustom, 20);
                pvExtensionTextList = new CPLLCSDKExtensionUITextList(pvOwner, "_sU_STATUS", 100, 20, false, false);
            }
            catch (Exception e) { onException?.Invoke($"{logPrefix} {pvGenerator?.Name} ConstructorExtension ERROR", e); }
        }

        // [CALLBACK]
        public Action<string> onConsole
        {
            // Returns the console callback while the owner is testing or when there is no owner;
            // otherwise it returns null, so every onConsole?.Invoke in this class does nothing.
            get
            { return (pvOwner?.isTesting ?? true) ? pvConsole : null; }
            set
            { pvConsole = value; }
        }

        /// <summary>
        /// Each extension is disposed through ?. so a device built without the enable/disable
        /// extension is handled too.
        /// </summary>
        public void Dispose()
        {
            pvExtensionEnableDisable?.Dispose();
            pvExtensionScreen?.Dispose();
            pvExtensionPinCode?.Dispose();
            pvExtensionTextList?.Dispose();
        }

        /// <summary>
        /// Wires console, exception and value callbacks into each extension, then draws the first
        /// UI.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(Link)} HasTesting{pvCustom.isTesting}");
                if (pvExtensionEnableDisable != null)
                {
                    pvExtensionEnableDisable.onConsole = pvConsole;
                    pvExtensionEnableDisable.onException += onException;
                    pvExtensionEnableDisable.onValueChanged += eventEnableDisable;
                }
                else
                    enableDisableUI(true);
                pvExtensionScreen.onConsole = pvConsole;
                pvExtensionScreen.onException += onException;
                pvExtensionTextList.onConsole = pvConsole;
                pvExtensionTextList.onException = onException;
                pvExtensionTextList.Link(pvCustom.isTesting);

                pvExtensionPinCode.onConsole = pvConsole;
                pvExtensionPinCode.onException += onException;
                pvExtensionPinCode.Link(pvCustom.isTesting);
                pvExtensionPinCode.onPinLocked += eventPinCodeLocked;
                pvExtensionPinCode.onPinUnLocked += eventPinCodeUnLocked;
                // updateUIInitialize sets pvOwner.isInitialized, so the updateUI call that follows
                // skips its own initialization and goes straight to the pin refresh and update.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception e) { onException?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(Link)} ERROR", e); }
        }

        /// <summary>
        /// Available is true only when the license and the generator are both available; a licensed
        /// device whose generator is unavailable still shows false.
        /// </summary>
        public void licenseStateChanged(bool state)
        { 
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(licenseStateChanged)} State={state}");
            ((SOLNOTECProperty<bool>)pvOwner.Properties[mpcPropAvailable]).Value = state && pvGenerator.isAvailable;
        }

        /// <summary>
        /// Every attribute is added between beginExtension and endExtension, and func is handed to
        /// endExtension to apply the collected items.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} ESTABLISH ATTRIBUTES IsTesting={pvOwner.isTesting}");
                pvOwner.beginExtension(true, false);
                pvExtensionScreen.establishAttributes();
                pvExtensionPinCode.establishAttributes();
                pvExtensionEnableDisable?.establishAttributes();
                // The threshold attribute defaults to an empty string, which parseThreshold turns
                // into null, so no battery event fires until a value is configured.
                if (pvGenerator.hasBattery)
                    pvOwner.nd.addString(mpcPropLowBattery, mpcLowBatteryName, mpcLowBatteryHelp, string.Empty, false, false);
                addAttributes?.Invoke();
                pvOwner.endExtension(func);
            }
            catch (Exception e) { onException?.Invoke($"{logPrefix} {pvGenerator.Name} ESTABLISH ATTRIBUTES ERROR", e); }
        }

        /// <summary>
        /// The pin attributes are read before hasPin is set, and hasPin is set before
        /// enableDisableUI, because uiHdr reads hasPin while building the header.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(RetrieveAttributes)} ENTER");
            pvExtensionPinCode?.retrieveAttributes();
            pvCustom.hasPin = pvExtensionPinCode?.hasPinCode == true;
            pvExtensionScreen?.retrieveAttributes();
            pvExtensionEnableDisable?.retrieveAttributes();
            enableDisableUI(pvExtensionEnableDisable?.State ?? true);

            // [THRESHOLD] Cache the configured battery threshold so each poll does not re-execute the string lookup
            pvBatteryThresholdVolts = pvGenerator.hasBattery ? parseThreshold(pvOwner.nd.getString(mpcPropLowBattery)) : null;
            pvBatteryLow = false;
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(RetrieveAttributes)} BatteryThreshold Volts={pvBatteryThresholdVolts}");

            var lcpcEvents = new[]
            {
                pvEventRunning, pvEventExerciseStart, pvEventReady, pvEventUtility,
                pvEventAlarm, pvEventMaintenance, pvEventBattery, pvEventOnline
            };
            // Reset is called on each event that exists; events left null by establishEvents are
            // skipped.
            foreach (var e in lcpcEvents) e?.Reset();

            update();
        }

        // [THRESHOLD] Number parser - invariant culture, returns null on bad input.
        private static double? parseThreshold(string raw)
        {
            // Null, empty and whitespace-only input all give null, meaning no threshold.
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // For example " 12.2 " trims and parses to 12.2, while "12,2" gives null, because
            // under invariant culture a comma is not the decimal separator and NumberStyles.Float
            // does not allow thousands separators.
            return double.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lvValue)
                ? lvValue
                : default(double?);
        }

        /// <summary>
        /// The owner's base UI and main properties are created before the Available entry;
        /// licenseStateChanged and update cast that entry to SOLNOTECProperty&lt;bool&gt;, so it
        /// must exist before they run.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} ESTABLISH PROPERTIES");

                pvOwner.Base.establishPropertiesUI();
                pvOwner.Base.establishPropertiesMain();
                pvOwner.Properties[mpcPropAvailable] = new SOLNOTECProperty<bool>(pvOwner, mpcPropAvailable, prog: false, ui: true) { Value = true };

                pvExtensionEnableDisable?.establishProperties();
                pvExtensionPinCode?.establishProperties();
                pvExtensionTextList.establishProperties();
            }
            catch (Exception e) { onException?.Invoke($"{logPrefix} {pvGenerator.Name} ESTABLISH PROPERTIES", e); }
        }

        public void establishActions()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(establishActions)} EXTENSIONS");
            // Only the enable/disable and pin extensions contribute actions; the screen and text
            // list extensions add none here.
            pvExtensionEnableDisable?.establishActions();
            pvExtensionPinCode?.establishActions();
        }

        /// <summary>
        /// Recreates the change events from scratch, so repeated calls never leave duplicates.
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(establishEvents)}");
                pvExtensionEnableDisable?.establishEvents();
                pvExtensionPinCode?.establishEvents();

                var lcpcEvents = new[]
                {
                    ceRunning, ceStopped, ceExerciseStarted, ceExerciseEnded, ceReady, ceNotReady,
                    ceUtilityLost, ceUtilityRestored, ceAlarm, ceAlarmCleared,
                    ceMaintenanceDue, ceMaintenanceDone, ceBatteryLow, ceBatteryOk, ceOffline, ceOnline
                };
                // All sixteen IDs are removed and the fields cleared before the hasEvents check,
                // so turning events off also removes the ones made by an earlier call.
                foreach (var e in lcpcEvents) SOLNOTECEvent.Remove(pvOwner, e);
                pvEventRunning = null; pvEventExerciseStart = null; pvEventReady = null;
                pvEventUtility = null; pvEventAlarm = null; pvEventMaintenance = null;
                pvEventBattery = null; pvEventOnline = null;

                if (pvCustom.hasEvents == false) return;

                pvEventRunning = eventNew(ceRunning, CE.Running_Label, ceStopped, CE.Running_Desc);
                pvEventExerciseStart = eventNew(ceExerciseStarted, CE.ExerciseStarted_Label, ceExerciseEnded, CE.ExerciseStarted_Desc);
                pvEventReady = eventNew(ceReady, CE.Ready_Label, ceNotReady, CE.Ready_Desc);
                pvEventAlarm = eventNew(ceAlarm, CE.Alarm_Label, ceAlarmCleared, CE.Alarm_Desc);
                // In this pair ceOffline is the on ID, so updateIOs passes true when the generator
                // is offline and false when it is back online.
                pvEventOnline = eventNew(ceOffline, CE.Offline_Label, ceOnline, CE.Offline_Desc);

                // Utility, maintenance and battery events are created only when the generator
                // reports that feature, and updateIOs also checks the same flags before updating
                // them.
                if (pvGenerator.hasUtility)
                    pvEventUtility = eventNew(ceUtilityLost, CE.UtilityLost_Label, ceUtilityRestored, CE.UtilityLost_Desc);
                if (pvGenerator.hasMaintenance)
                    pvEventMaintenance = eventNew(ceMaintenanceDue, CE.MaintenanceDue_Label, ceMaintenanceDone, CE.MaintenanceDue_Desc);
                if (pvGenerator.hasBattery)
                    pvEventBattery = eventNew(ceBatteryLow, CE.BatteryLow_Label, ceBatteryOk, CE.BatteryLow_Desc);
            }
            catch (Exception e) { onException?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(establishEvents)}", e); }
        }

        // [HELPER] Event factory
        private SOLNOTECChangeEvent eventNew(string onId, string onName, string offId, string offName)
        {
            // The new event copies pvConsole and onException as they are at this moment; assigning
            // new callbacks later does not reach events that already exist.
            return new SOLNOTECChangeEvent(pvOwner, onId, onName, offId, offName) { onConsole = pvConsole, onException = onException };
        }

        public void handleInitialization()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(handleInitialization)} ENTERING");
            // update returns at once while the owner is initializing, in error or unlicensed, so
            // this call may change nothing.
            update();
        }

        /// <summary>
        /// Enabled shows the full header with pin and status list and an empty command string;
        /// disabled shows a bare page with disabled button markup. Either way the icons are
        /// refreshed afterwards.
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(enableDisableUI)} State={state}");
            string lcpcHdr = state ? uiHdr() : uiHdrDisabled();
            string lcpcBtnOne = state ? string.Empty : CPLLCSDKUIX.uiButtonDisabled(0, 0, 0, 0);

            // The header and command properties are written inside one batched update.
            using (pvOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)pvOwner.Properties[mpcPropUI]).Value = lcpcHdr;
                ((SOLNOTECProperty<string>)pvOwner.Properties[mpcPropUICmd]).Value = lcpcBtnOne;
            }
            bUpdateIOsScreen(state);
        }

        private string uiHdr()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(uiHdr)} hasHome={pvCustom.hasHome} hasRoom={pvCustom.hasRoom} hasTileOnly={pvCustom.hasTileOnly} hasPin={pvCustom.hasPin}");
            // When the pin extension is null, ?. gives null and string concatenation treats it as
            // empty, so the page holds only the status text list.
            return CPLLCSDKUIX.uiHeader(pvCustom.hasHome, pvCustom.hasRoom, false, pvCustom.hasTileOnly, pvCustom.hasPin) +
                CPLLCSDKUIX.uiPageBegin(CPLLCSDKExtensionUIScreen.mpcPageDefault, true) +
                pvExtensionPinCode?.createUI(15) +
                pvExtensionTextList.createUI(12) +
                CPLLCSDKUIX.uiPageEnd() +
                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private string uiHdrDisabled()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(uiHdrDisabled)} ENTER");
            return CPLLCSDKUIX.uiHeader(pvCustom.hasHome, pvCustom.hasRoom) +
                CPLLCSDKUIX.uiPageBegin(CPLLCSDKExtensionUIScreen.mpcPageDefault, true) +
                CPLLCSDKUIX.uiPageEnd() +
                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private void bUpdateIOsScreen(bool enabled)
        {
            // A disabled device always shows iconClosed instead of a status icon.
            string lcpcIcon = enabled ? getDisplayIcon() : pvCustom.iconClosed;
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(bUpdateIOsScreen)} ENTERING Icon={lcpcIcon}");
            using (pvOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)pvOwner.Properties[mpcPropUIState]).Value = pvCustom.iconOpen;
                ((SOLNOTECProperty<string>)pvOwner.Properties[mpcPropCoverType]).Value = pvCustom.uiTitle;
                ((SOLNOTECProperty<string>)pvOwner.Properties[mpcPropUIAState]).Value = lcpcIcon;
                ((SOLNOTECProperty<string>)pvOwner.Properties[mpcPropUIAAction]).Value = lcpcIcon;
            }
        }

        /// <summary>
        /// Checks run in priority order: offline, then utility lost, then fault, then normal state.
        /// For example an unavailable generator that also reports a fault shows iconOffline.
        /// </summary>
        private string getDisplayIcon()
        {
            if (pvGenerator.isAvailable == false || pvGenerator.status == SOLNOTECGeneratorStatus.offline)
                return pvCustom.iconOffline;  // Offline / Unreachable

            if (pvGenerator.hasUtility == true && pvGenerator.isUtilityLost == true)
                return pvCustom.iconUtilityLost;  // Utility Lost

            // A fault needs both hasFault and a non-empty code; the icon is iconFaultCode with the
            // code appended, such as iconFaultCode + "E1" for code "E1".
            if (pvGenerator.hasFault == true && string.IsNullOrEmpty(pvGenerator.faultCode) == false)
                return $"{pvCustom.iconFaultCode}{pvGenerator.faultCode}";  // Fault

            return getDisplayIconState();  // Normal State
        }

        private string getDisplayIconState()
        {
            // Non-empty status text from the device takes precedence over the icon mapped from the
            // status.
            if (string.IsNullOrEmpty(pvGenerator.statusText) == false)
                return pvGenerator.statusText;

            switch (pvGenerator.status)
            {
                case SOLNOTECGeneratorStatus.ready: return pvCustom.iconReady;
                case SOLNOTECGeneratorStatus.running: return pvCustom.iconRunning;
                case SOLNOTECGeneratorStatus.exercising: return pvCustom.iconExercising;
                case SOLNOTECGeneratorStatus.warning: return pvCustom.iconWarning;
                case SOLNOTECGeneratorStatus.stopped: return pvCustom.iconStopped;
                case SOLNOTECGeneratorStatus.offline: return pvCustom.iconOffline;
                // unknown and any status without a case here fall back to iconUnknown.
                default: return pvCustom.iconUnknown;
            }
        }

        public void update()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(update)} {pvGenerator}");
            // Nothing is pushed while the owner is in error, still initializing or unlicensed.
            if (pvOwner.Base._hasError || pvOwner.initializing || pvOwner.isLicensed == false) return;

            try
            {
                using (pvOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    ((SOLNOTECProperty<bool>)pvOwner.Properties[mpcPropAvailable]).Value = pvGenerator.isAvailable;
                    // Availability and the text lines are written in one batch, before the icons
                    // and events.
                    pvExtensionTextList.setLines(getDisplayLines());
                }

                // The icon uses the enable state, and updateIOs returns early while disabled, so a
                // disabled device shows iconClosed and raises no events.
                bUpdateIOsScreen(pvExtensionEnableDisable?.State ?? true);
                updateIOs();
            }
            catch (Exception e) { onException?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(update)} ERROR", e); }
        }

        // Formats a timestamp for the detail list - marked as today, or day + time otherwise
        private static string dateTime(DateTime dateTime)
        {
            // A timestamp on the current date gives "Today HH:mm", and any other day gives "MM-dd
            // HH:mm".
            return dateTime.Date == DateTime.Today ? $"Today {dateTime:HH:mm}" : $"{dateTime:MM-dd HH:mm}";
        }

        private System.Collections.Generic.List<string> getDisplayLines()
        {
            var lcpcLines = new System.Collections.Generic.List<string>();
            var generator = pvGenerator;

            // The Status line is always first; an unavailable generator shows iconOffline there
            // instead of its status text.
            lcpcLines.Add($"Status  {(generator.isAvailable ? getDisplayIconState() : pvCustom.iconOffline)}");

            if (generator.hasUtility && generator.isUtilityLost)
                lcpcLines.Add("Utility Lost");

            if (generator.hasFault && string.IsNullOrEmpty(generator.faultCode) == false)
                lcpcLines.Add($"Fault  {generator.faultCode} {generator.faultText}".Trim());

            if (generator.hasMaintenance && generator.maintenanceDue)
                lcpcLines.Add(string.IsNullOrEmpty(generator.maintenanceText) ? "Maintenance Due" : $"Maintenance Due: {generator.maintenanceText}");

            // F1 keeps one decimal, so 12.345 volts shows as "Battery  12.3 V".
            if (generator.hasBattery)
                lcpcLines.Add($"Battery  {generator.batteryVolts:F1} V");

            if (generator.hasRunHours)
                lcpcLines.Add($"Run Hours  {generator.runHours:F1} h");

            if (generator.hasHoursProtected)
                lcpcLines.Add($"Hrs Protected  {generator.hoursProtected:F1} h");

            if (generator.hasExerciseTime)
                lcpcLines.Add($"Test  {generator.exerciseMinutes} mins");

            if (generator.hasFuel)
                lcpcLines.Add($"Fuel  {generator.fuelLevel}%");

            if (generator.hasUtilityVolts)
                lcpcLines.Add($"Utility In  {generator.utilityVolts:F0} V");

            if (generator.hasSignal)
                lcpcLines.Add($"Signal  {generator.signalStrength}%");

            // With no manufacturer or model, a serial "S1" first gives ", Serial S1", and trimming
            // commas and spaces leaves "Serial S1".
            string lcpcDevice = $"{generator.Manufacturer} {generator.Model}".Trim();
            if (string.IsNullOrEmpty(generator.SerialNumber) == false)
                lcpcDevice = $"{lcpcDevice}, Serial {generator.SerialNumber}".Trim(new char[] { ',', ' ' });
            // If there is no manufacturer, model or serial, no device line is added.
            if (lcpcDevice.Length > 0)
                lcpcLines.Add(lcpcDevice);

            // DateTime.MinValue means the generator has never been seen, so no Last Seen line is
            // added.
            if (generator.lastSeen != DateTime.MinValue)
                lcpcLines.Add($"Last Seen  {dateTime(generator.lastSeen)}");

            return lcpcLines;
        }

        /// <summary>
        /// Raises change events from the current generator state; all of them wait until a real
        /// status has been seen.
        /// </summary>
        private void updateIOs()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(updateIOs)} ENTER Available={pvGenerator.isAvailable} Status={pvGenerator.status}");

            // A disabled device raises no events at all, including online/offline.
            if ((pvExtensionEnableDisable?.State ?? true) == false) return;

            // Seeing an available generator or any status other than unknown latches
            // pvAnyStatusObserved.
            if (pvGenerator.isAvailable || pvGenerator.status != SOLNOTECGeneratorStatus.unknown)
                pvAnyStatusObserved = true;
            if (pvAnyStatusObserved == false) return;

            // Offline means either unavailable or an explicit offline status, the same rule
            // getDisplayIcon uses.
            bool lcpcOffline = pvGenerator.isAvailable == false || pvGenerator.status == SOLNOTECGeneratorStatus.offline;

            // [ONLINE EVENT] Offline/Online first, before any status-derived events
            pvEventOnline?.Update(lcpcOffline);

            // [GUARD] Once offline, status-derived events are held until the system reconnects
            // [GUARD] Also skip while status unknown - we have not yet observed a real value to act on
            if (lcpcOffline || pvGenerator.status == SOLNOTECGeneratorStatus.unknown)
                return;

            // [ON/OFF]
            pvEventRunning?.Update(pvGenerator.isRunning);

            // [EXERCISE]
            pvEventExerciseStart?.Update(pvGenerator.status == SOLNOTECGeneratorStatus.exercising);

            // [READY]
            pvEventReady?.Update(pvGenerator.status == SOLNOTECGeneratorStatus.ready);

            // [ALARM]
            pvEventAlarm?.Update(pvGenerator.status == SOLNOTECGeneratorStatus.warning || (pvGenerator.hasFault == true && string.IsNullOrEmpty(pvGenerator.faultCode) == false));

            // [MONITOR LOST UTILITY]
            if (pvGenerator.hasUtility) pvEventUtility?.Update(pvGenerator.isUtilityLost);

            // [MONITOR MAINTENANCE ALERTS]
            if (pvGenerator.hasMaintenance) pvEventMaintenance?.Update(pvGenerator.maintenanceDue);

            // [BATTERY LOW]
            if (pvGenerator.hasBattery && pvBatteryThresholdVolts.HasValue && pvGenerator.batteryVolts > 0.0)
            {
                // Hysteresis with a 0.3 V band. With a 12.0 V threshold, 11.9 V sets low, 12.1 V
                // keeps the previous state, and 12.4 V clears it. A reading of zero or below skips
                // this block, so the state and the event stay unchanged.
                if (pvGenerator.batteryVolts < pvBatteryThresholdVolts.Value)
                    pvBatteryLow = true;          // below floor - enter/stay low
                else if (pvGenerator.batteryVolts >= pvBatteryThresholdVolts.Value + 0.3)
                    pvBatteryLow = false;         // recovery past hysteresis - clear
                // else hold previous state - inside hysteresis band

                pvEventBattery?.Update(pvBatteryLow);
            }
        }

        // [BRIDGE : UI Operation]
        public void updateUIInitialize()
        {
            // Applies the title, initializes each extension inside one batch, pushes the icons,
            // and then marks the owner initialized.
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(updateUIInitialize)} ApplyHeading! UITitle={pvCustom.uiTitle}");
            using (pvOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)pvOwner.Properties[mpcPropCoverType]).Value = pvCustom.uiTitle;
                pvExtensionEnableDisable?.initializeUI();
                pvExtensionPinCode?.initializeUI();
                pvExtensionTextList.initializeUI();
            }
            bUpdateIOsScreen(pvExtensionEnableDisable?.State ?? true);
            // updateUI checks this flag, so initialization runs only once until the flag is
            // cleared.
            pvOwner.isInitialized = true;
        }

        // [BRIDGE : UI Operation]
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} updateUI HasError={pvOwner.Base._hasError} initializing={pvOwner.initializing} IsLicensedValue={pvOwner.isLicensed} IsEnabledUI={pvOwner.isEnabled} ENTER");
                // Uses the same guard as update, so initialization is also put off while the owner
                // is initializing, in error or unlicensed.
                if (pvOwner.Base._hasError || pvOwner.initializing || pvOwner.isLicensed == false) return;

                if (pvOwner.isInitialized == false) updateUIInitialize();

                using (pvOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    // The pin UI is refreshed in its own batch before update pushes availability,
                    // lines, icons and events.
                    pvExtensionPinCode?.updateUI(true, true);
                }
                update();
            }
            catch (Exception e) { onException?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(updateUI)} ERROR", e); }
        }

        // [EVENT]
        private void eventEnableDisable(bool value)
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(eventEnableDisable)} Value={value}");
            // Redraws the header and icons at once; events are raised again from the next update
            // after the device is re-enabled.
            enableDisableUI(value);
        }

        // [EVENT]
        private void eventPinCodeLocked()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(eventPinCodeLocked)} ENTERING");
            // Only the setting is changed here; the header built from hasPin is redrawn on the
            // next enableDisableUI call.
            pvCustom.hasPin = pvExtensionPinCode.hasPinCode;
        }

        // [EVENT]
        private void eventPinCodeUnLocked()
        {
            onConsole?.Invoke($"{logPrefix} {pvGenerator.Name} {nameof(eventPinCodeUnLocked)} ENTERING");
            // Same as the locked case: the current hasPinCode is copied into the setting without
            // redrawing the header.
            pvCustom.hasPin = pvExtensionPinCode.hasPinCode;
        }
    }
}
