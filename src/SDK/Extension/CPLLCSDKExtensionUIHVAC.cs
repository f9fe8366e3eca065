/*
 * Puts a scaled view of one HVAC device together with a thermostat control, a mode drop down and,
 * in a list, a text line. The constructor builds the parts, Link wires their callbacks back to
 * this class, and each establish, create and update call is passed on to the parts. A thermostat
 * mode change goes through sendMode and a setpoint change through sendSetpoint to the device, then
 * changed() refreshes the UI and raises the events. The drop down shows mode names, and modeKey
 * maps a name back to the device's mode key.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// An HVAC device's controls: its thermostat (setpoints, shown in °F or °C as the settings say) and its mode.
    /// In a list (an overview) it also shows its name and state.
    /// </summary>
    public class CPLLCSDKExtensionUIHVAC : CPLLCSDKExtensionUIBase
    {
        /// <summary>Ids used: the thermostat, the mode drop down, the list line.</summary>
        public const int totalIDs = 3;

        /// <summary>Icon and feedback text after a change.</summary>
        public Action<string, string> onStateChanged;
        /// <summary>A control was used.</summary>
        public Action onButtonPressed;

        /// <summary>
        /// Every read of the device and every command sent to it goes through this scaled view.
        /// </summary>
        private readonly CPLLCSDKHVACScaled scaled;
        private readonly IThermostat thermostat;
        private readonly CPLLCSDKExtensionUIDropDown uiMode;
        /// <summary>
        /// Null unless the control is built for a list, so every use is null-conditional.
        /// </summary>
        private readonly CPLLCSDKExtensionUITextDisplay uiLine;

        public CPLLCSDKExtensionUIHVAC(ICPLLCOwner owner, CPLLCHVACDevice device, CPLLCSDKDeviceSettings settings, int id, bool isList = false)
        {
            establishConfiguration(owner);
            establishConfiguration(device);
            establishConfiguration(settings);
            establishConfiguration(settings.coverType);
            establishConfiguration(id);
            establishConfiguration(isList);

            Prefix = "hvac";

            // The settings decide the scale from the device's own one, and that scale then picks
            // the thermostat's value type.
            scaled = new CPLLCSDKHVACScaled(owner, device, settings.isCelsius(device.isCentigrade));
            // The Celsius thermostat holds double values, the Fahrenheit one long values.
            if (scaled.isCentigrade) { thermostat = new CPLLCSDKExtensionUIThermostat<double>(owner, scaled, settings, id); }
            else { thermostat = new CPLLCSDKExtensionUIThermostat<long>(owner, scaled, settings, id); }

            // Not saved, because its value is set again from the device's current mode in
            // retrieveAttributes and updateDeviceValues.
            uiMode = new CPLLCSDKExtensionUIDropDown(owner, "Mode", id + 1, settings) { hasSave = false };
            uiMode.setAvailable(device.modes.Keys.Select(modeName).ToList());
            uiMode.Value = modeName(scaled.currentMode);

            // Ids run id (thermostat), id + 1 (mode), id + 2 (line), which is totalIDs = 3.
            if (isList) { uiLine = new CPLLCSDKExtensionUITextDisplay(owner, device.Name, id + 2); }
        }

        private string modeName(string key)
        {
            // Falls back to the key itself when it has no name or an empty one, and to "" when the
            // key is null.
            return key != null && scaled.modes.TryGetValue(key, out var name) && !string.IsNullOrEmpty(name) ? name : key ?? string.Empty;
        }

        private string modeKey(string nameOrKey)
        {
            // Matches a mode name first, then a key, both ignoring case; for no match the default
            // pair's Key is null, so the key search runs, and null is returned when that fails
            // too.
            return scaled.modes.FirstOrDefault(m => string.Equals(m.Value, nameOrKey, StringComparison.OrdinalIgnoreCase)).Key
                ?? scaled.modes.Keys.FirstOrDefault(k => string.Equals(k, nameOrKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The thermostat's label (its mode).</summary>
        public string getLabel() => thermostat.getLabel();

        /// <summary>Feedback: the mode and the current temperature.</summary>
        public string getFB()
        {
            string mode = modeName(scaled.currentMode);
            // For example mode "Heat", 21.5 and Celsius give "Heat 21.5°C"; Trim drops the leading
            // space when the mode name is empty.
            return scaled.hasCurrentTemp ? string.Format("{0} {1}°{2}", mode, scaled.currentTemp, scaled.isCentigrade ? "C" : "F").Trim() : mode;
        }

        public override void Dispose()
        {
            onConsole?.Invoke($"{Id} {getName()} Dispose");
            thermostat.Dispose();
            uiMode.Dispose();
            uiLine?.Dispose();
        }

        public override void Link(bool isTesting = false)
        {
            base.Link(isTesting);

            thermostat.onConsole = _onConsole;
            thermostat.onException = onException;
            // Each setpoint callback passes the scaled setter for that setpoint to sendSetpoint.
            thermostat.onModeChanged = sendMode;
            thermostat.onHeatSetpointChanged = () => sendSetpoint(scaled.setHeatTemp);
            thermostat.onCoolSetpointChanged = () => sendSetpoint(scaled.setCoolTemp);
            thermostat.onAutoSetpointChanged = () => sendSetpoint(scaled.setAutoTemp);
            thermostat.Link(isTesting);

            uiMode.onConsole = _onConsole;
            uiMode.onException = onException;
            // A drop down choice goes to selectMode, which hands the key to the thermostat rather
            // than sending it itself.
            uiMode.onValueChanged = selectMode;
            uiMode.Link(isTesting);

            if (uiLine != null) { uiLine.onConsole = _onConsole; uiLine.onException = onException; uiLine.Link(isTesting); }
        }

        public override void establishAttributes()
        {
            thermostat.establishAttributes();
        }

        public override void retrieveAttributes()
        {
            thermostat.retrieveAttributes();
            // The drop down is set again once the thermostat has read its saved attributes back.
            uiMode.Value = modeName(scaled.currentMode);
        }

        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id} {getName()} establishProperties {scaled.heat.min}-{scaled.heat.max} {scaled.cool.min}-{scaled.cool.max} celsius {scaled.isCentigrade}");
            thermostat.establishProperties(scaled.heat, scaled.cool);
            uiMode.establishProperties();
            uiLine?.establishProperties();
        }

        public override void establishActions()
        {
            thermostat.establishActions();
            uiMode.establishActions();
        }

        public override void establishEvents()
        {
            thermostat.establishEvents();
        }

        public override void initializeUI()
        {
            thermostat.initializeUI();
            // In a list the drop down label carries the device name, such as "Hall Mode".
            uiMode.initializeUI(getIsList() ? getName() + " Mode" : "Mode");
            uiLine?.setText(getName(), getFB());
        }

        /// <summary>Reads the device again (in the shown scale).</summary>
        public override void updateDeviceValues()
        {
            // Icon and feedback are taken before the refresh, so onStateChanged is raised only
            // when what is shown changes: "Heat 20°F" to "Heat 21°F" raises it, an unchanged
            // string does not.
            string was = thermostat.getIcon() + getFB();
            scaled.refresh();
            thermostat.updateDeviceValues();
            uiMode.Value = modeName(scaled.currentMode);
            if (was != thermostat.getIcon() + getFB()) { onStateChanged?.Invoke(thermostat.getIcon(), getFB()); }
        }

        public override void updateUI(bool visible = true, bool enabled = true)
        {
            onConsole?.Invoke($"{Id} {getName()} updateUI {scaled.currentMode} {visible}:{enabled}");
            thermostat.updateUI(visible, enabled);
            uiMode.updateUI(visible, enabled);
            uiLine?.setText(getName(), getFB());
        }

        public override string createUI(int indent = 15)
        {
            return (uiLine?.createUI(indent) ?? string.Empty) + thermostat.createUI(indent) + uiMode.createUI(indent);
        }

        // a mode chosen in the UI or by a sequence
        private void selectMode(string name)
        {
            // An unknown name gives a null key and is ignored.
            string key = modeKey(name);
            onConsole?.Invoke($"{Id} {getName()} selectMode {name} = {key}");
            if (key != null) { thermostat.setMode(key, true); }
        }

        // the thermostat changed mode: send it to the device
        private void sendMode(string mode)
        {
            string key = modeKey(mode);
            onConsole?.Invoke($"{Id} {getName()} sendMode {mode} = {key}");
            // When the mode is unknown or the extension is not active, nothing is sent and the
            // drop down keeps its value.
            if (key == null || !isActive) { return; }

            // The current mode is stored first, so that getFB and the drop down show the new mode
            // at once.
            scaled.currentMode = key;
            scaled.pushMode();
            scaled.sendModeCommand(key);
            uiMode.setValue(modeName(key));
            changed();
        }

        // the thermostat changed a setpoint: send it to the device (converted to its scale)
        private void sendSetpoint(Action<double> send)
        {
            onConsole?.Invoke($"{Id} {getName()} sendSetpoint {thermostat.getDouble()}");
            // The value is read as a double whatever the thermostat's type.
            send(thermostat.getDouble());
            changed();
        }

        private void changed()
        {
            // Clients hear of the use first, then the thermostat is shown visible and enabled
            // whatever updateUI last set, then the line and the state event follow.
            onButtonPressed?.Invoke();
            thermostat.updateUI(true, true);
            uiLine?.setText(getName(), getFB());
            onStateChanged?.Invoke(thermostat.getIcon(), getFB());
        }
    }
}
