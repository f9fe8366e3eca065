/*
 * Adapts a weather station device to a driver extension: it declares configuration fields,
 * properties, actions and events, reads the configured limits back, and turns the station's
 * readings into a header, a list of text lines and threshold events. establishProperties,
 * establishAttributes, establishActions and establishEvents declare that surface, Link wires the
 * UI helpers, and RetrieveAttributes re-reads every limit and then calls update(). Each update()
 * writes availability, header text and list lines in one batched property update, refreshes the
 * tile state, then runs triggerEvents. One metric/imperial switch from useCelsius() sets the units
 * for temperature, wind, rain, lightning distance, pressure and entered elevation, and entered
 * limits are compared in those display units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceWeather : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Disposes each UI helper. The null-conditional calls are needed because the
        /// enable/disable control exists only when settings ask for it, and because the constructor
        /// catches exceptions and may stop before later helpers are created.
        /// </summary>
        public void Dispose() // IDispose
        {
            enableDisableControl?.Dispose();
            screenUI?.Dispose();
            pinCodeUI?.Dispose();
            textDisplayUI?.Dispose();
            textListUI?.Dispose();
        }

        #region Device

        internal SOLNOTEC.BaseClass.SOLNOTECWeatherDevice device { get; set; }

        #endregion

        #region Owner

        internal ICPLLCOwner owner { get; set; }

        #endregion

        #region Settings

        internal CPLLCSDKDeviceSettings settings { get; set; }

        /// <summary>
        /// The getter hands out the console delegate only while the owner reports testing, or when
        /// there is no owner yet; otherwise it returns null, and every onConsole?.Invoke call in
        /// this class does nothing.
        /// </summary>
        public Action<string> onConsole { get { return owner?.isTesting ?? true ? _onConsole : null; } set { _onConsole = value; } }

        private Action<string> _onConsole;
        public Action<string, Exception> onException;
        public Action addAttributes;

        #endregion

        #region UI

        SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIScreen screenUI { get; set; }
        SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIEnableDisable enableDisableControl { get; set; }
        SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIPinCode pinCodeUI { get; set; }
        SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUITextDisplay textDisplayUI { get; set; }
        SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUITextList textListUI { get; set; }

        #endregion

        #region Events

        SOLNOTECChangeEvent eventRainStarted { get; set; }
        SOLNOTECChangeEvent eventWindAbove { get; set; }
        SOLNOTECChangeEvent eventTempAboveHigh { get; set; }
        SOLNOTECChangeEvent eventTempBelowLow { get; set; }
        SOLNOTECEvent eventLightning { get; set; }
        SOLNOTECEvent eventAlertIssued { get; set; }
        SOLNOTECChangeEvent eventAlertActive { get; set; }
        /// <summary>
        /// One change event per monitored alert name, keyed case-insensitively by the built-in name
        /// or the custom name as entered; it is filled by establishEvents and matched against
        /// canonical names of active alerts in updateAlertEvents.
        /// </summary>
        private readonly Dictionary<string, SOLNOTECChangeEvent> _alertEvents = new Dictionary<string, SOLNOTECChangeEvent>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Identifiers of every alert and sensor event created on the last establishEvents run,
        /// kept so the next run can remove them before building new ones.
        /// </summary>
        private readonly List<string> _customEventIds = new List<string>();
        /// <summary>
        /// Wet/dry change events for station sensors, keyed by sensor id, with a null id stored
        /// under the empty string.
        /// </summary>
        private readonly Dictionary<string, SOLNOTECChangeEvent> _sensorEvents = new Dictionary<string, SOLNOTECChangeEvent>();
        private List<string> _customAlertEvents = new List<string>();
        /// <summary>
        /// Null means no alert baseline has been taken yet; the first updateAlertEvents call after
        /// RetrieveAttributes records the current alert ids without firing eventAlertIssued.
        /// </summary>
        private HashSet<string> _alertIdsSeen;
        /// <summary>
        /// Minimum severity rank an alert needs to count: 0 for Minor, 1 for Severe, 2 for Extreme,
        /// matching the index in AlertSeverityOptions.
        /// </summary>
        private int _alertRank;
        /// <summary>
        /// Lightning distance limit in display units; 0 means a strike at any distance counts.
        /// </summary>
        private long _lightningNear;
        /// <summary>
        /// Wind gust limit in display units; 0 turns the wind event logic off.
        /// </summary>
        private long _windHigh;
        /// <summary>
        /// Temperature limits in the display scale; null leaves the matching event untouched.
        /// </summary>
        private double? _tempHigh, _tempLow;
        /// <summary>
        /// _lightningArmed is false until the first lightning reading has been recorded;
        /// _windAboveActive holds the hysteresis state of the wind event between updates.
        /// </summary>
        private bool _lightningArmed, _windAboveActive;
        private DateTime _lastLightningTime = DateTime.MinValue;

        /// <summary>
        /// Built-in alert names; establishEvents creates one change event for each when the device
        /// reports alerts.
        /// </summary>
        private static readonly string[] AlertEvents = new[]
        {
            "Tornado Warning", "Tornado Watch", "Severe Thunderstorm Warning", "Severe Thunderstorm Watch", "Winter Storm", "Blizzard", "Ice Storm", "Heat Advisory", "High Wind Warning", "Wind Advisory", "Marine Weather Statement", "Dense Fog", "Flood", "Freeze", "Flash Flood", "Special Weather Statement", "Frost", "Air Quality Alert", "Small Craft Advisory", "Gale Warning", "Special Marine Warning"
        };
        /// <summary>
        /// Maps alternative alert names to a built-in name, so "Flood Warning" from the feed or
        /// from the custom list is treated as "Flood".
        /// </summary>
        private static readonly Dictionary<string, string> AlertEventAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Special Weather Advisory", "Special Weather Statement" }, { "Flash Flood Warning", "Flash Flood" }, { "Flood Warning", "Flood" }, { "Special Weather Bulletin", "Special Weather Statement" }, { "Marine Wx Advisory", "Marine Weather Statement" }, { "Special Marine Advisory", "Special Marine Warning" }
        };

        /// <summary>
        /// Choices for the alert level field; an option's index is the rank alertSeverityRank must
        /// reach, so "Severe" at index 1 accepts severe and extreme alerts.
        /// </summary>
        private static readonly string[] AlertSeverityOptions = new[] { "Minor", "Severe", "Extreme" };
        /// <summary>
        /// Sixteen compass points, each covering 22.5 degrees, indexed by compassPoint.
        /// </summary>
        private static readonly string[] CompassPoints = new[]
        {
            "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"
        };

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the device and owner, copies the owner's settings, and creates the UI helpers;
        /// the enable/disable control is created only when settings.hasEnableDisable is set. The
        /// numbers passed to each helper are kept as given. Any exception is caught and reported
        /// through onException instead of propagating.
        /// </summary>
        public CPLLCSDKDeviceWeather(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECWeatherDevice device)
        {
            try
            {
                this.device = device;
                this.owner = owner;
                settings = owner.Settings;
                //
                if (settings.hasEnableDisable)
                    enableDisableControl = new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIEnableDisable(this.owner, "Enabled", 0);
                screenUI = new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIScreen(this.owner, this.device, settings, 10);
                pinCodeUI = new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIPinCode(this.owner, this.device, settings, 20);
                textDisplayUI = new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUITextDisplay(this.owner, "Weather_Header", 30, 3);
                textListUI = new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUITextList(this.owner, "Forecast", 100, 40, false, false);

            }
            catch (Exception ex) { onException?.Invoke("GetDeviceDriverExtension- " + this.device?.Name + " Constructor Error- ", ex); }
        }

        #endregion

        #region  Driver Delegates

        /// <summary>
        /// Wires console and exception callbacks and the change handlers into each UI helper, links
        /// the list and pin helpers with the testing flag, then initializes and refreshes the UI.
        /// Without an enable/disable control the enabled UI is built at once, since no
        /// value-changed callback will ever do it.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} Link() TEST- {settings.isTesting}");
                if (enableDisableControl != null)
                {
                    enableDisableControl.onConsole = _onConsole;
                    enableDisableControl.onException += onException;
                    enableDisableControl.onValueChanged += onEnableDisableChanged;
                }
                else
                    enableDisableUI(true);
                //
                screenUI.onConsole = _onConsole;
                screenUI.onException += onException;
                textDisplayUI.onConsole = _onConsole;
                textDisplayUI.onException += onException;
                textListUI.onConsole = _onConsole;
                textListUI.onException = onException;
                textListUI.Link(settings.isTesting);
                pinCodeUI.onConsole = _onConsole;
                pinCodeUI.onException += onException;
                pinCodeUI.Link(settings.isTesting);
                pinCodeUI.onPinLocked += onPinCodeLocked;
                pinCodeUI.onPinUnLocked += onPinCodeUnlocked;
                //
                updateUIInitialize();
                updateUI();
            }
            catch (Exception ex) { onException?.Invoke("GetDeviceDriverExtension- " + device.Name + " Link() Error- ", ex); }
        }

        /// <summary>
        /// Availability is the license state combined with the device's own availability, so an
        /// unlicensed driver always shows the device as unavailable.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} licenseStateChanged() State- {state}");
            ((SOLNOTECProperty<bool>)owner.Properties[SOLNOTECProperty.property_available]).Value = state & device.isAvailable;
        }

        /// <summary>
        /// Adds configuration fields between owner.beginExtension and owner.endExtension, choosing
        /// fields from the device's capabilities: lightning distance, wind limit, alert level and
        /// list, high and low temperature, the extra sensor thresholds and, for station pressure,
        /// an elevation field. addAttributes lets an outside caller add its own fields before the
        /// set is closed.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} establishAttributes() TEST- {owner.isTesting}");
                owner.beginExtension(true, false);
                screenUI.establishAttributes();
                pinCodeUI.establishAttributes();
                enableDisableControl?.establishAttributes();
                owner.nd.addTempScale(false, "UI_TempScale");
                if (device.hasLightning)
                {
                    owner.nd.addNumber("Lightning_Distance", "Lightning Distance to Show (blank for always)", "Choose how far away lightning must occur to show on the user interface", 10, 0, 100, false, false);
                }
                if (device.hasWind)
                {
                    owner.nd.addNumber("Wind_Limit", "Wind Exceeded Limit", "Choose how high wind must exceed before show alert", 0, 0, 200, false, false);
                }
                if (device.hasAlerts)
                {
                    owner.nd.addList("Alert_Severity", "Weather Alert Level", "Select the weather alert level", AlertSeverityOptions[0], AlertSeverityOptions, false);
                    owner.nd.addString("Alert_Events", "Weather Alert Events", "Enter a list of weather alert events to monitor", string.Empty, false, false);
                }
                if (device.hasTemperature)
                {
                    owner.nd.addString("High_Temperature", "Temperature to Show, High (leave blank for always)", "Enter the high temperature above that to display/trigger", string.Empty, false, false);
                    owner.nd.addString("Low_Temperature", "Temperature to Show, Low (leave blank for always)", "Enter the low temperature below that to display/trigger", string.Empty, false, false);
                }
                // Only the threshold fields whose sensor the device has are offered;
                // RetrieveAttributes reads the same filter back.
                foreach (var s in extraSensorFields().Where(x => x.isAvailable()))
                {
                    owner.nd.addString(s.thresholdId, s.thresholdName, s.thresholdDescription, string.Empty, false, false);
                }
                // Elevation is asked for only when pressure is reported at station level, since
                // only then is it converted to sea level.
                if (device.hasPressure && device.isStationPressure)
                {
                    owner.nd.addString("Elevation", "Station Elevation (leave blank to host the elevation)", "Enter the elevation of the station monitored", string.Empty, false, false);
                }
                addAttributes?.Invoke();
                //
                owner.endExtension(func);
            }
            catch (Exception ex) { onException?.Invoke("GetDeviceDriverExtension- " + device.Name + " - establishAttributtes() Error- ", ex); }
        }

        /// <summary>
        /// Reads every configured value back into fields, resets the threshold and alert state, and
        /// calls update() so the new limits take effect at once. The pin state is read before the
        /// enable/disable state, so settings.hasPin is current when enableDisableUI rebuilds the
        /// HTML header.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " - RetrieveAttributtes()");
            pinCodeUI?.retrieveAttributes();
            settings.hasPin = pinCodeUI?.hasPinCode ?? false;
            screenUI?.retrieveAttributes();
            enableDisableControl?.retrieveAttributes();
            enableDisableUI(enableDisableControl?.State ?? true);
            settings.tempScale = owner.nd.getString("Use");
            // Fields the device cannot use are read as 0 or null, which turns the matching check
            // in triggerEvents off.
            _lightningNear = device.hasLightning ? owner.nd.getLong("Lightning_Distance") : 0;
            _windHigh = device.hasWind ? owner.nd.getLong("Wind_Limit") : 0;
            _tempHigh = device.hasTemperature ? parseDouble(owner.nd.getString("High_Temperature")) : null;
            _tempLow = device.hasTemperature ? parseDouble(owner.nd.getString("Low_Temperature")) : null;
            var elevation = device.isStationPressure ? parseDouble(owner.nd.getString("Elevation")) : null;
            // Elevation is entered in feet when the display is imperial and stored in metres; 1000
            // ft becomes 304.8 m, while a metric entry is kept as given.
            _stationElevationMeters = elevation.HasValue ? (useCelsius() ? elevation.Value : elevation.Value * 0.3048) : (double?)null;
            onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} RetrieveAttributes() TempScale- {settings.tempScale} LightningNear-{_lightningNear} WindHigh-{_windHigh} TempHigh-{_tempHigh} TempLow-{_tempLow}");
            // An unknown or missing option gives index -1, which Math.Max raises to rank 0, so
            // every alert counts.
            _alertRank = device.hasAlerts ? Math.Max(0, Array.IndexOf(AlertSeverityOptions, owner.nd.getString("Alert_Severity") ?? string.Empty)) : 0;
            // Clearing the seen set makes the next alert check a fresh baseline, so alerts that
            // were already active do not fire as newly issued after a reconfiguration.
            _alertIdsSeen = null;
            // The custom list is comma separated, trimmed, stripped of empty parts and
            // de-duplicated ignoring case; "Hurricane Warning, hurricane warning," gives one
            // entry.
            _customAlertEvents = (device.hasAlerts
                ? (owner.nd.getString("Alert_Events") ?? string.Empty).Split(',').Select(part => part.Trim()).Where(part => part != string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>());
            // Every change event is reset after the limits change, before update() feeds it a new
            // state; the wind hysteresis flag is cleared for the same reason.
            foreach (SOLNOTECChangeEvent e in _alertEvents.Values) e.Reset();
            foreach (SOLNOTECChangeEvent e in _sensorEvents.Values) e.Reset();
            eventAlertActive?.Reset();
            foreach (var s in extraSensorFields())
            {
                // A threshold stays null when its sensor is missing or the text does not parse,
                // and triggerEvents skips null thresholds.
                s.thresholdLimit = s.isAvailable() ? parseDouble(owner.nd.getString(s.thresholdId)) : null;
                s.changeEvent?.Reset();
            }
            eventTempAboveHigh?.Reset();
            eventTempBelowLow?.Reset();
            eventWindAbove?.Reset();
            _windAboveActive = false;
            update();
        }

        #endregion

        #region Threshold Fields

        /// <summary>
        /// Builds the extra threshold definitions once and caches them in _sensorFields; later
        /// calls return the same objects, so thresholdLimit and changeEvent written into them
        /// persist. The lambdas read the device live on each call, and the rain values are
        /// converted to display units so that they compare with limits entered in those units.
        /// </summary>
        private List<SensorField> extraSensorFields()
        {
            if (_sensorFields != null)
                return _sensorFields;
            string precipChanceText = "Probability of precipitation (0-100 percent)";
            _sensorFields = new List<SensorField>
            {
                new SensorField
                {
                    // Each definition ties a configuration field to an event pair: the event fires
                    // when the value crosses the limit in the direction given by belowTrigger
                    // (above by default), and the sequence event marks the return.
                    thresholdId = "Humidity_Above", thresholdName = "Humidity % Above",
                    isAvailable = () => device.hasHumidity, sensorValue = () => device.humidity,
                    thresholdDescription = "Trigger when humidity is higher than this value",
                    eventId = "Event_Humidity_Above", eventName = "Humidity % Above", sequenceId = "Event_Humidity_Above_Restored", sequenceName = "Humidity % Above Restored"
                },
                new SensorField
                {
                    thresholdId = "Humidity_Below", thresholdName = "Humidity % Below",
                    isAvailable = () => device.hasHumidity, sensorValue = () => device.humidity, belowTrigger = true,
                    thresholdDescription = "Trigger when humidity is lower than this value",
                    eventId = "Event_Humidity_Below", eventName = "Humidity % Below", sequenceId = "Event_Humidity_Below_Restored", sequenceName = "Humidity % Below Restored"
                },
                new SensorField
                {
                    thresholdId = "UV_Above", thresholdName = "UV Above",
                    isAvailable = () => device.hasUV, sensorValue = () => device.uv,
                    thresholdDescription = "Trigger when UV is higher than this value",
                    eventId = "Event_UV_Above", eventName = "UV Above", sequenceId = "Event_UV_Above_Restored", sequenceName = "UV Above Restored"
                },
                new SensorField
                {
                    thresholdId = "Rain_Rate_Above", thresholdName = "Rain Rate Above",
                    isAvailable = () => device.hasRain, sensorValue = () => convertRainfall(device.rainRate),
                    thresholdDescription = "Trigger when rain rate is higher than this value (" + precipChanceText + ")",
                    eventId = "Event_Rain_Rate_Above", eventName = "Rain Rate Above", sequenceId = "Event_Rain_Rate_Above_Restored", sequenceName = "Rain Rate Above Restored"
                },
                new SensorField
                {
                    thresholdId = "Rain_Today_Above", thresholdName = "Rain Today Above",
                    isAvailable = () => device.hasRain, sensorValue = () => convertRainfall(device.rainToday),
                    thresholdDescription = "Trigger when rain today is higher than this value (" + precipChanceText + ")",
                    eventId = "Event_Rain_Today_Above", eventName = "Rain Today Above", sequenceId = "Event_Rain_Today_Above_Restored", sequenceName = "Rain Today Above Restored"
                }
            };
            return _sensorFields;
        }

        #endregion

        #region  Driver Properties

        /// <summary>
        /// Sets up the base UI and main properties, then the availability property starting at
        /// true, then the properties of each UI helper; the enable/disable and pin helpers are
        /// skipped when absent.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " establishProperties()");
                owner.Base.establishPropertiesUI();
                owner.Base.establishPropertiesMain();
                owner.Properties[SOLNOTECProperty.property_available] = new SOLNOTECProperty<bool>(owner, SOLNOTECProperty.property_available, null, null, null, null, false, true, false, null, null, null, null, null)
                {
                    Value = true
                };

                enableDisableControl?.establishProperties();
                pinCodeUI?.establishProperties();
                textDisplayUI.establishProperties();
                textListUI.establishProperties();
            }
            catch (Exception ex) { onException?.Invoke("GetDeviceDriverExtension- " + device.Name + " establishProperties()", ex); }
        }

        #endregion

        #region  Driver Actions

        /// <summary>
        /// Only the enable/disable and pin helpers contribute actions.
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " establishActions()");
            enableDisableControl?.establishActions();
            pinCodeUI?.establishActions();
        }

        #endregion

        #region  Driver Events

        /// <summary>
        /// Rebuilds every event from scratch. All fixed, alert, custom and sensor event ids from
        /// earlier runs are removed first and the fields cleared, so a run never leaves duplicates,
        /// and when settings.hasEvents is off the method stops there with no events at all. Events
        /// are then created only for the capabilities the device reports.
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " establishEvents()");
                enableDisableControl?.establishEvents();
                pinCodeUI?.establishEvents();
                foreach (var id in new[] { "Event_Rain_Started", "Event_Rain_Sequence", "Event_Lightning", "Event_Wind_Above", "Event_Wind_Sequence", "Event_Temp_Above_High", "Event_Temp_Above_High_Sequence", "Event_Temp_Below_Low", "Event_Temp_Below_Low_Sequence", "Event_Alert_Issued", "Event_Alert_Active", "Event_Alert_Active_Sequence" })
                    SOLNOTECEvent.Remove(owner, id);
                eventRainStarted = null;
                eventWindAbove = null;
                eventTempAboveHigh = null;
                eventTempBelowLow = null;
                eventLightning = null;
                foreach (var id in _customEventIds)
                    SOLNOTECEvent.Remove(owner, id);
                foreach (var sensor in extraSensorFields())
                {
                    SOLNOTECEvent.Remove(owner, sensor.eventId);
                    SOLNOTECEvent.Remove(owner, sensor.sequenceId);
                    sensor.changeEvent = null;
                }
                _customEventIds.Clear();
                _alertEvents.Clear();
                _sensorEvents.Clear();

                eventAlertIssued = null;
                eventAlertActive = null;
                if (!settings.hasEvents)
                {
                    return;
                }
                if (device.hasRain)
                {
                    eventRainStarted = makeChangeEvent(
                        "Event_Rain_Started", "Rain Started", "Event_Rain_Sequence", "Show Rain");
                }
                if (device.hasWind)
                {
                    eventWindAbove = makeChangeEvent("Event_Wind_Above", "Wind Exceeded Limit", "Event_Wind_Sequence", "Wind Below Limit");
                }
                if (device.hasTemperature)
                {
                    eventTempAboveHigh = makeChangeEvent("Event_Temp_Above_High", "Temperature Above High Limit", "Event_Temp_Above_High_Sequence", "Temperature Below High Limit");
                    eventTempBelowLow = makeChangeEvent("Event_Temp_Below_Low", "Temperature Below Low Limit", "Event_Temp_Below_Low_Sequence", "Temperature Above Low Limit");
                }
                if (device.hasAlerts)
                {
                    eventAlertActive = makeChangeEvent("Event_Alert_Active", "Weather Alert Active", "Event_Alert_Active_Sequence", "Weather Alert Ended");
                    eventAlertIssued = new SOLNOTECEvent(owner, "Event_Alert_Issued", "New Weather Alert Issued", true);
                    eventAlertIssued.onConsole = _onConsole;
                    eventAlertIssued.onException = onException;
                    // Custom names are added after the built-in list, except those whose canonical
                    // name is already built in; "Flood Warning" maps to "Flood" and is skipped,
                    // while "Hurricane Warning" gets its own event.
                    foreach (string alertEvent in AlertEvents.Concat(_customAlertEvents.Where(name => !AlertEvents.Contains(canonicalAlertEventName(name), StringComparer.OrdinalIgnoreCase))))
                    {
                        // The id keeps only letters and digits, so "Heat Advisory" becomes
                        // Event_Alert_HeatAdvisory; two names differing only in punctuation would
                        // share an id.
                        string id = "Event_Alert_" + new string(alertEvent.Where(char.IsLetterOrDigit).ToArray());
                        _alertEvents[alertEvent] = makeChangeEvent(id, alertEvent + " Alert Active", id + "_Sequence", alertEvent + " Alert Ended");
                        _customEventIds.Add(id);
                        _customEventIds.Add(id + "_Sequence");
                    }
                }
                if (device.hasSensors)
                {
                    // Soil moisture sensors report a value rather than a wet/dry state, so they
                    // get no event; every other sensor gets a Wet event and a Dry sequence event.
                    foreach (SOLNOTECWeatherSensor sensor in device.sensors.Where(s => s.kind != SOLNOTECWeatherSensorKind.soilMoisture))
                    {
                        // A sensor with a null id gets the bare id Event_Sensor_ and is keyed
                        // under the empty string.
                        string id = "Event_Sensor_" + new string((sensor.id ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
                        _sensorEvents[sensor.id ?? string.Empty] = makeChangeEvent(id, sensor.name + " Wet", id + "Dry", sensor.name + " Dry");
                        _customEventIds.Add(id);
                        _customEventIds.Add(id + "Dry");
                    }
                }
                // Threshold events are created only for sensors the device has, so changeEvent
                // stays null for the others and the ?. in triggerEvents skips them.
                foreach (var s in extraSensorFields().Where(x => x.isAvailable()))
                    s.changeEvent = makeChangeEvent(s.eventId, s.eventName, s.sequenceId, s.sequenceName);
                if (device.hasLightning)
                {
                    eventLightning = new SOLNOTECEvent(owner, "Event_Lightning", "Nearby Lightning", true);
                    eventLightning.onConsole = _onConsole;
                    eventLightning.onException = onException;
                }
            }
            catch (Exception ex) { onException?.Invoke("GetDeviceDriverExtension- " + device.Name + " establishEvents()", ex); }
        }

        /// <summary>
        /// Creates a change event with the primary and sequence identifiers and hands it this
        /// class's console and exception callbacks.
        /// </summary>
        private SOLNOTECChangeEvent makeChangeEvent(string identifier, string name, string sequenceIdentifier, string sequenceName) => new SOLNOTECChangeEvent(owner, identifier, name, sequenceIdentifier, sequenceName) { onConsole = _onConsole, onException = onException };

        #endregion

        #region  Driver Delegate Utility

        public void handleInitialization()
        {
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " handleInitialization()");
            update();
        }

        /// <summary>
        /// Swaps the whole page between the full UI and an empty disabled page and sets the UI
        /// command to "none" when disabled; both properties are written in one batch, then the tile
        /// state follows.
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} enableDisableUI() State- {state}");
            string html = state ? createMinimumHTML() : createDisabledHTML();
            string uiCmd = state ? string.Empty : "none";
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner.Properties["iosUI"]).Value = html;
                ((SOLNOTECProperty<string>)owner.Properties["iosUICmd"]).Value = uiCmd;
            }
            set_UI_State(state);
        }

        /// <summary>
        /// Assembles the page from header, content begin, pin code UI, forecast list, content end
        /// and footer; the pin section is left out when the pin helper is null.
        /// </summary>
        private string createMinimumHTML()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} createMinimumHTML() Home- {settings.hasHome} Room- {settings.hasRoom} Tile-{settings.hasTileOnly} isPin- {settings.hasPin}");
            return
                SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, false, settings.hasTileOnly, settings.hasPin) + SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiPageBegin("Content", true) + pinCodeUI?.createUI(15) + textListUI.createUI(12) + SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiPageEnd() + SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private string createDisabledHTML()
        {
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " createDisabledHTML()");
            return
                SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom) + SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiPageBegin("Content", true) + SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiPageEnd() + SOLNOTEC.SDK.Extension.CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// The enabled tile takes its icon state from getColorName(), the disabled tile shows
        /// "offline"; title and open icon come from settings.
        /// </summary>
        private void set_UI_State(bool state)
        {
            string state_icon = state ? getColorName() : "offline";
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " set_UI_State() State- " + state_icon);
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner.Properties["iosUIState"]).Value = settings.iconOpen;
                ((SOLNOTECProperty<string>)owner.Properties["coverType"]).Value = settings.uiTitle;
                ((SOLNOTECProperty<string>)owner.Properties["iosUIAState"]).Value = state_icon;
                ((SOLNOTECProperty<string>)owner.Properties["iosUIAAction"]).Value = state_icon;
            }
        }

        /// <summary>
        /// The display scale comes from settings given the device's own scale, and the same flag
        /// picks metric or imperial for every unit in this class.
        /// </summary>
        private bool useCelsius()
        {
            return settings.isCelsius(device.isCelsius);
        }

        /// <summary>
        /// Converts only when the display scale differs from the device scale; 212 °F shown in
        /// Celsius is (212 − 32) × 5 / 9 = 100.
        /// </summary>
        private string formatTemperature(double temperature)
        {
            bool celsius = useCelsius();
            if (celsius != device.isCelsius) temperature = celsius ? (temperature - 32) * 5 / 9 : temperature * 9 / 5 + 32;
            return $"{temperature} °{(celsius ? "C" : "F")}";
        }

        /// <summary>
        /// Same conversion as formatTemperature without the unit text, used to compare readings
        /// with limits entered in the display scale.
        /// </summary>
        private double convertTemperature(double temperature)
        {
            var celsius = useCelsius();
            if (celsius == device.isCelsius) return temperature;
            return !celsius ? temperature * 9 / 5 + 32 : (temperature - 32) * 5 / 9;
        }

        /// <summary>
        /// Treats the device speed as metres per second: 10 m/s becomes 22.3694 mph or 36 kph.
        /// </summary>
        private double convertWind(double speed)
        {
            return !useCelsius() ? speed * 2.23694 : speed * 3.6;
        }

        private string formatWind(double speed)
        {
            return $"{convertWind(speed)} {(useCelsius() ? "kph" : "mph")}";
        }

        /// <summary>
        /// Millimetres become inches rounded to two places for imperial (12.7 mm gives 0.5) or stay
        /// millimetres rounded to one place for metric.
        /// </summary>
        private double convertRainfall(double millimeters)
        {
            return !useCelsius() ? Math.Round(millimeters / 25.4, 2) : Math.Round(millimeters, 1);
        }

        private string formatRain(double millimeters)
        {
            if (!useCelsius())
                return $"{millimeters / 25.4} in";
            return $"{millimeters} mm";
        }

        /// <summary>
        /// Kilometres become miles for imperial: 10 km gives 6.21371 mi.
        /// </summary>
        private double convertLightning(long kilometers)
        {
            return !useCelsius() ? kilometers * 0.621371 : kilometers;
        }

        private string formatLightning(long kilometers)
        {
            return $"{convertLightning(kilometers)} {(useCelsius() ? "km" : "mi")}";
        }

        /// <summary>
        /// Only hPa or mb readings are converted: station pressure is raised to sea level when an
        /// elevation is known, then shown in inHg for imperial (1013.25 hPa gives about 29.92 inHg)
        /// or hPa for metric. Other units are shown as reported, unit text included.
        /// </summary>
        private string formatPressure()
        {
            string raw = (device.pressureUnits ?? string.Empty).Trim();
            bool convertible = raw.Equals("hPa", StringComparison.OrdinalIgnoreCase) || raw.Equals("mb", StringComparison.OrdinalIgnoreCase);
            double pressure = device.pressure;
            double? elevation = stationElevationMeters();
            if (convertible && device.isStationPressure && elevation.HasValue)
                pressure = seaLevelPressure(pressure, elevation.Value);
            if (convertible && !useCelsius())
            {
                return $"{pressure * 0.02953} inHg";
            }
            if (convertible) return $"{pressure} hPa";
            return $"{pressure} {raw}".Trim();
        }

        /// <summary>
        /// A configured elevation takes precedence over one the device reports; with neither,
        /// pressure is not raised to sea level.
        /// </summary>
        private double? stationElevationMeters()
        {
            if (_stationElevationMeters.HasValue) return _stationElevationMeters;
            return device.hasElevation ? device.elevation : (double?)null;
        }

        /// <summary>
        /// Applies the barometric reduction using the current air temperature in Celsius, or 15 °C
        /// when the device has no temperature. At 100 m and 15 °C the factor is (1 − 0.65 / 288.8)
        /// raised to −5.257, about 1.0119, so 1000 hPa becomes about 1011.9 hPa.
        /// </summary>
        private double seaLevelPressure(double stationPressure, double elevationMeters)
        {
            double temperatureC = device.hasTemperature ? (device.isCelsius ? device.temperature : (device.temperature - 32) * 5 / 9) : 15.0;
            return stationPressure * Math.Pow(1 - 0.0065 * elevationMeters / (temperatureC + 0.0065 * elevationMeters + 273.15), -5.257);
        }

        /// <summary>
        /// The double modulo maps any angle into 0–359, with negatives included; −10 gives 350, 350
        /// / 22.5 rounds to 16, and % 16 wraps that to index 0, "N".
        /// </summary>
        private static string compassPoint(long degrees)
        {
            long normalized = ((degrees % 360) + 360) % 360;
            return CompassPoints[(int)Math.Round(normalized / 22.5) % 16];
        }

        /// <summary>
        /// Does nothing while the base reports an error, while the owner is initializing or when
        /// unlicensed. Availability, header and list lines are written in one batch; tile state and
        /// events follow outside it. Exceptions are reported rather than thrown.
        /// </summary>
        public void update()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} update() WEATHER {device}");
            if (owner.Base._hasError || owner.initializing || !owner.isLicensed) return;
            try
            {
                using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    ((SOLNOTECProperty<bool>)owner.Properties[SOLNOTECProperty.property_available]).Value = device.isAvailable;
                    updateTextDisplay();
                    textListUI.setLines(buildForecastLines());
                }
                set_UI_State(enableDisableControl?.State ?? true);
                triggerEvents();
            }
            catch (Exception ex) { onException?.Invoke("GetDeviceDriverExtension- " + device.Name + " update() Error- ", ex); }
        }

        private void updateTextDisplay()
        {
            if (!device.isAvailable)
            {
                textDisplayUI.setText("Weather station offline", string.Empty, string.Empty, string.Empty);
                return;
            }
            // "Raining" takes precedence over the reported conditions, and with no conditions the
            // header falls back to the text "Weather_Header".
            string headline = device.hasRain && device.isRaining ? "Raining" : (string.IsNullOrEmpty(device.conditions) ? "Weather_Header" : device.conditions);
            // Temperature and humidity are joined with " - " even when one of them is missing.
            string tempHumidity = (device.hasTemperature ? formatTemperature(device.temperature) : string.Empty) + " - " + (device.hasHumidity ? $"{device.humidity}% humidity" : string.Empty);
            string wind = device.hasWind ? "Wind Speed " + formatWind(device.windSpeed) + ": " + compassPoint(device.windDirection) + " Gusting " + formatWind(device.windGust) : string.Empty;
            textDisplayUI.setText(headline, tempHumidity.Trim(), wind, string.Empty);
        }

        /// <summary>
        /// Builds the list in a fixed order: conditions with temperature and humidity, wind,
        /// alerts, rain, pressure, UV, solar radiation, light level, lightning, battery, sensors,
        /// update time and forecast days. An unavailable device gives an empty list.
        /// </summary>
        private List<string> buildForecastLines()
        {
            var lines = new List<string>();
            if (!device.isAvailable) return lines;
            string temp = device.hasTemperature ? formatTemperature(device.temperature) : string.Empty;
            if (device.hasHumidity) temp = temp == string.Empty ? $"{device.humidity}% humidity" : $"{temp}, {device.humidity}% humidity";
            if (temp != string.Empty) lines.Add(string.IsNullOrEmpty(device.conditions) ? temp : device.conditions + ": " + temp);
            // Shows "Calm" only when both the converted speed and the converted gust are below 1
            // in the display unit.
            if (device.hasWind) lines.Add(convertWind(device.windSpeed) < 1.0 && convertWind(device.windGust) < 1.0 ? "Calm" : "Wind Speed " + formatWind(device.windSpeed) + ": " + compassPoint(device.windDirection) + " Gusting " + formatWind(device.windGust));
            if (device.hasAlerts)
                foreach (SOLNOTECWeatherAlert a in device.alerts) lines.Add(a.end == DateTime.MinValue ? "Alert: " + a.eventName : $"Alert: {a.eventName} until {a.end}");
            if (device.hasRain)
            {
                lines.Add("Rained today: " + formatRain(device.rainToday));
                if (device.rainRate > 0) lines.Add($"Raining at rate {formatRain(device.rainRate)} per hour");
            }
            // Labelled station pressure only when it is reported at station level and no elevation
            // is known, because only then is it shown unconverted.
            if (device.hasPressure) lines.Add((device.isStationPressure && !stationElevationMeters().HasValue ? "Station pressure: " : "Pressure: ") + formatPressure());
            if (device.hasUV) lines.Add($"UV index {device.uv}");
            if (device.hasSolarRadiation) lines.Add($"Solar radiation {device.solarRadiation} W/m2");
            if (device.hasLightLevel) lines.Add($"Light level {device.lightLevel} lux");
            if (device.hasLightning) lines.Add(device.lightningTime == DateTime.MinValue ? "No lightning detected" : $"Lightning {formatLightning(device.lightningDistance)} away at {device.lightningTime} ({device.lightningCount} strikes)");
            if (device.hasBattery) lines.Add($"Station battery {device.batteryVolts} V");
            if (device.hasSensors)
                foreach (SOLNOTECWeatherSensor s in device.sensors.Where(s => s != null))
                {
                    switch (s.kind)
                    {
                        // A negative humidity on a temperature sensor means none is reported, and
                        // only the temperature is shown.
                        case SOLNOTECWeatherSensorKind.temperature: lines.Add(s.humidity >= 0 ? $"{s.name}: {formatTemperature(s.temperature)}, {s.humidity}% humidity" : s.name + ": " + formatTemperature(s.temperature)); break;
                        case SOLNOTECWeatherSensorKind.soilMoisture: lines.Add($"{s.name}: {s.value} soil moisture"); break;
                        case SOLNOTECWeatherSensorKind.leak: lines.Add(s.name + ": " + (s.isWet ? "WET" : "Dry")); break;
                        case SOLNOTECWeatherSensorKind.airQuality: lines.Add($"{s.name}: {s.value} air quality"); break;
                    }
                }
            if (device.updated != DateTime.MinValue) lines.Add(string.IsNullOrEmpty(device.Manufacturer) ? $"Conditions updated at {device.updated}" : $"Conditions updated at {device.updated} with a {device.Manufacturer} weather station");
            if (device.hasForecast)
                foreach (SOLNOTECWeatherForecast forecast in device.forecast)
                {
                    // Today's forecast reads "Today"; other days use the weekday name in the
                    // current culture. A negative precipitation chance is left out of the line.
                    string day = forecast.date.Date == DateTime.Today ? "Today" : forecast.date.ToString("dddd");
                    lines.Add(forecast.precipChance < 0 ? day + ", " + forecast.conditions + ": " + formatTemperature(forecast.high) + "/" + formatTemperature(forecast.low) : $"{day}, {forecast.conditions}: {formatTemperature(forecast.high)}/{formatTemperature(forecast.low)}, {forecast.precipChance}% precip");
                }
            return lines;
        }

        /// <summary>
        /// Feeds each event its current state; nothing runs while the device is unavailable or the
        /// driver is disabled, so events hold their last state until then. Temperature and extra
        /// sensor checks compare converted readings against limits entered in display units; with a
        /// high limit of 85 in Fahrenheit, a 30 °C reading becomes 86 and counts as above.
        /// </summary>
        private void triggerEvents()
        {
            if (!device.isAvailable || !(enableDisableControl?.State ?? true)) return;
            if (device.hasRain)
            {
                eventRainStarted?.Update(device.isRaining);
            }
            if (device.hasTemperature)
            {
                double currentTemp = convertTemperature(device.temperature);
                if (_tempHigh.HasValue)
                {
                    eventTempAboveHigh?.Update(currentTemp > _tempHigh.Value);
                }
                if (_tempLow.HasValue)
                {
                    eventTempBelowLow?.Update(currentTemp < _tempLow.Value);
                }
            }
            foreach (var s in extraSensorFields().Where(s => s.thresholdLimit.HasValue))
            {
                double value = s.sensorValue();
                s.changeEvent?.Update(s.belowTrigger ? value < s.thresholdLimit.Value : value > s.thresholdLimit.Value);
            }
            // With a limit of 30, a gust of 30 sets the state, a gust of 25 keeps it because 25 is
            // still at least 24, and a gust of 23 clears it.
            if (device.hasWind && _windHigh > 0)
            {
                // Wind gust uses hysteresis so it doesn't flap: arms at the threshold, then clears only 20% below it.
                double gust = convertWind(device.windGust);
                if (gust >= _windHigh) _windAboveActive = true;
                else if (gust < _windHigh * 0.8) _windAboveActive = false;
                eventWindAbove?.Update(_windAboveActive);
            }
            if (device.hasAlerts) updateAlertEvents();
            // Only sensors that got an event in establishEvents are updated, looked up by id; a
            // sensor added since then is ignored until establishEvents runs again.
            if (device.hasSensors) foreach (var s in device.sensors.Where(s => s.kind != SOLNOTECWeatherSensorKind.soilMoisture)) { if (_sensorEvents.TryGetValue(s.id ?? string.Empty, out SOLNOTECChangeEvent e)) e.Update(s.isWet); }

            if (device.hasLightning)
            {
                // A new strike is detected by a change in lightningTime rather than in the count.
                // The first reading only records the time, so a strike that happened before this
                // instance started does not fire; later strikes fire when within the distance
                // limit, or at any distance when the limit is 0.
                if (!_lightningArmed || device.lightningTime != _lastLightningTime)
                {
                    // A strike is newer than the last one seen (or the first this driver instance examined)
                    bool firstCheck = !_lightningArmed; _lightningArmed = true;
                    _lastLightningTime = device.lightningTime;
                    bool withinDistance = _lightningNear == 0 || convertLightning(device.lightningDistance) <= _lightningNear;
                    onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} Lightning Distance- {device.lightningDistance} Near- {withinDistance} First- {firstCheck}");
                    if (withinDistance && !firstCheck)
                    {
                        eventLightning?.Trigger();
                    }
                }
            }
        }

        /// <summary>
        /// Filters alerts by the configured rank, then fires eventAlertIssued once for each id not
        /// seen before, except during the baseline pass, which only records ids. The active event
        /// follows whether any accepted alert remains, and each per-name event follows whether an
        /// alert with that canonical name is active.
        /// </summary>
        private void updateAlertEvents()
        {
            List<SOLNOTECWeatherAlert> alerts = device.alerts.Where(isAlertForConfiguredRank).ToList();
            bool baseline = _alertIdsSeen == null;
            if (baseline) _alertIdsSeen = new HashSet<string>();
            onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} Alerts accepted- {alerts.Count} of {device.alerts.Count} (Rank {_alertRank}, baseline- {baseline})");
            foreach (SOLNOTECWeatherAlert alert in alerts)
                if (_alertIdsSeen.Add(alert.id ?? string.Empty) && !baseline) eventAlertIssued?.Trigger();
            eventAlertActive?.Update(alerts.Count > 0);
            var activeEventNames = new HashSet<string>(alerts.Select(a => canonicalAlertEventName(a.eventName)), StringComparer.OrdinalIgnoreCase);
            foreach (var entry in _alertEvents) entry.Value.Update(activeEventNames.Contains(entry.Key));
        }

        /// <summary>
        /// Trims the name and maps a known alias to its built-in name; unknown names are returned
        /// trimmed, and null becomes the empty string.
        /// </summary>
        private static string canonicalAlertEventName(string name)
        {
            string value = (name ?? string.Empty).Trim();
            string target;
            return AlertEventAliases.TryGetValue(value, out target) ? target : value;
        }

        /// <summary>
        /// Compares ignoring case and surrounding spaces: "Extreme" or "Critical" give 2, "Severe"
        /// gives 1, and anything else, including null or "Moderate", gives 0.
        /// </summary>
        private static int alertSeverityRank(string severity)
        {
            string value = (severity ?? string.Empty).Trim().ToLowerInvariant();
            if (value == "extreme" || value == "critical") return 2;
            if (value == "severe") return 1;
            return 0;
        }

        /// <summary>
        /// Sets the title and lets each helper initialize its UI in one batch, then sets the tile
        /// state and marks the owner initialized, which updateUI checks to avoid running this
        /// twice.
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " updateUIInitialize() Title- " + settings.uiTitle);
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner.Properties["coverType"]).Value = settings.uiTitle;
                enableDisableControl?.initializeUI();
                pinCodeUI?.initializeUI();
                textDisplayUI.initializeUI();
                textListUI.initializeUI();
            }
            set_UI_State(enableDisableControl?.State ?? true);
            owner.isInitialized = true;
        }

        /// <summary>
        /// Skips work under the same error, initializing and license conditions as update(),
        /// initializing the UI first when that has not happened, then refreshes the pin UI and runs
        /// update().
        /// </summary>
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} updateUI() Error- {owner.Base._hasError} Initializing- {owner.initializing} Licensed- {owner.isLicensed} IsEnabled- {owner.isEnabled}");
                if (owner.Base._hasError || owner.initializing || !owner.isLicensed) return;
                if (!owner.isInitialized) updateUIInitialize();
                using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    pinCodeUI?.updateUI(true, true);
                }
                update();
            }
            catch (Exception ex) { onException?.Invoke("GetDeviceDriverExtension- " + device.Name + " updateUI() Error- ", ex); }
        }

        /// <summary>
        /// Rebuilds the page and tile state whenever the enable/disable control changes value.
        /// </summary>
        private void onEnableDisableChanged(bool state)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceWeather- {device.Name} onEnableDisableChanged() State- {state}");
            enableDisableUI(state);
        }

        /// <summary>
        /// Locking and unlocking both copy the pin helper's current hasPinCode into settings, which
        /// createMinimumHTML passes to the page header.
        /// </summary>
        private void onPinCodeLocked()
        {
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " onPinCodeLocked()");
            settings.hasPin = pinCodeUI.hasPinCode;
        }

        private void onPinCodeUnlocked()
        {
            onConsole?.Invoke("GetDeviceDriverExtension- " + device.Name + " onPinCodeUnlocked()");
            settings.hasPin = pinCodeUI.hasPinCode;
        }
        public const string ceRainStarted = "ceRainStarted", ceRainStopped = "ceRainStopped", ceLightning = "ceLightning";
        public const string ceWindAbove = "ceWindAbove", ceWindBelow = "ceWindBelow";
        public const string ceTempAboveHigh = "ceTempAboveHigh", ceTempBelowHigh = "ceTempBelowHigh", ceTempBelowLow = "ceTempBelowLow", ceTempAboveLow = "ceTempAboveLow";
        public const string ceAlertIssued = "ceAlertIssued", ceAlertActive = "ceAlertActive", ceAlertsEnded = "ceAlertsEnded";
        public const string ioAlertSeverity = "alertSeverity", ioAlertEvents = "alertEvents", ioLightningDistance = "lightningDistance", ioWindLimit = "windLimit", ioTempHigh = "tempHigh", ioTempLow = "tempLow", ioElevation = "elevation";

        #region Rule Threshold Sensors

        /// <summary>
        /// One extra threshold: its configuration field, its direction, live accessors for
        /// availability and the reading, its event pair, and the limit and event that
        /// RetrieveAttributes and establishEvents fill in.
        /// </summary>
        private sealed class SensorField
        {
            public string thresholdId, thresholdName, thresholdDescription;
            public bool belowTrigger;
            public Func<bool> isAvailable;
            public Func<double> sensorValue;
            public string eventId, eventName, sequenceId, sequenceName;
            public double? thresholdLimit;
            public SOLNOTECChangeEvent changeEvent;
        }

        /// <summary>
        /// Cache for extraSensorFields; null until the first call builds the list.
        /// </summary>
        private List<SensorField> _sensorFields;
        /// <summary>
        /// Elevation from configuration in metres, or null when none was entered or the entry did
        /// not parse.
        /// </summary>
        private double? _stationElevationMeters;
        /// <summary>
        /// Parses with the invariant culture and returns null for blank or unparsable text; "12.5"
        /// gives 12.5, while "12,5" is rejected because NumberStyles.Float does not allow group
        /// separators.
        /// </summary>
        private static double? parseDouble(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : (double?)null;
        }

        /// <summary>
        /// An alert counts when its severity rank is at least the configured rank, so rank 0
        /// accepts every alert.
        /// </summary>
        private bool isAlertForConfiguredRank(SOLNOTECWeatherAlert alert) => alertSeverityRank(alert.severity) >= _alertRank;

        #endregion

        #endregion
    }
}
