/*
 * Models an appliance as a set of capability flags (hasCycle, hasTimer, hasDoor and so on), each
 * paired with the value it makes meaningful. It also holds lists of settings, modes, programs,
 * commands and alerts, plus virtual command methods for subclasses to override. The base command
 * methods change no state; they only report an unhandled call through the inherited onConsole
 * callback, if one is set. SOLNOTECApplianceSetting describes a setting that is either an on/off
 * switch or a bounded number. SOLNOTECApplianceMode describes a named mode with a list of choices.
 * setValue turns a setting name into its id before calling setSettingValue.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Values are not cleared when their capability flag is false, so callers must check the flag
    /// before reading a value. ToString is the only place here that does so.
    /// </summary>
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        private SOLNOTECApplianceStatus _status;
        private bool _hasCycle;
        private bool _hasStage;
        private bool _hasTimer;
        private long _secondsRemaining;
        private bool _hasDoor;
        private bool _isDoorOpen;
        private bool _hasTemperature;
        private double _temperature;
        private bool _isCelsius;
        private bool _hasStart;
        private bool _hasStop;
        /// <summary>
        /// Strings start as "unknown" or empty, never null, so ToString and the console messages
        /// can concatenate them without null checks.
        /// </summary>
        private string _applianceType = "unknown";
        private string _statusText = string.Empty;
        private string _cycle = string.Empty;
        private string _stage = string.Empty;
        /// <summary>
        /// The can* permissions default to true, while the matching has* capabilities default to
        /// false; the two are set independently.
        /// </summary>
        private bool _canStart = true;
        private bool _canStop = true;
        private bool _canControl = true;
        /// <summary>
        /// Every list starts empty so callers can Add at once. The list setters replace the
        /// reference, so code holding the old list stops seeing changes.
        /// </summary>
        private List<string> _alerts = new List<string>();
        private string _lastAlert = string.Empty;
        /// <summary>
        /// DateTime.MinValue marks "no alert yet"; lastSeen uses the same convention.
        /// </summary>
        private DateTime _lastAlertTime = DateTime.MinValue;
        private List<SOLNOTECApplianceSetting> _settings = new List<SOLNOTECApplianceSetting>();
        private List<string> _programs = new List<string>();
        private List<SOLNOTECApplianceMode> _modes = new List<SOLNOTECApplianceMode>();
        private string _program = string.Empty;
        private List<SOLNOTECApplianceCommand> _commands = new List<SOLNOTECApplianceCommand>();
        private List<string> _details = new List<string>();
        private DateTime _lastSeen = DateTime.MinValue;

        public SOLNOTECApplianceDevice() { }

        public string applianceType
        {
            get { return _applianceType; }
            set { _applianceType = value; }
        }

        public SOLNOTECApplianceStatus status
        {
            get { return _status; }
            set { _status = value; }
        }

        public string statusText
        {
            get { return _statusText; }
            set { _statusText = value; }
        }

        /// <summary>
        /// Derived from status and has no setter; any status other than running reads as not
        /// running.
        /// </summary>
        public bool isRunning
        {
            get { return status == SOLNOTECApplianceStatus.running; }
        }

        public bool hasCycle
        {
            get { return _hasCycle; }
            set { _hasCycle = value; }
        }

        public string cycle
        {
            get { return _cycle; }
            set { _cycle = value; }
        }

        public bool hasStage
        {
            get { return _hasStage; }
            set { _hasStage = value; }
        }

        public string stage
        {
            get { return _stage; }
            set { _stage = value; }
        }

        public bool hasTimer
        {
            get { return _hasTimer; }
            set { _hasTimer = value; }
        }

        /// <summary>
        /// Only shown by ToString when hasTimer is true; otherwise "N/A" is printed.
        /// </summary>
        public long secondsRemaining
        {
            get { return _secondsRemaining; }
            set { _secondsRemaining = value; }
        }

        public bool hasDoor
        {
            get { return _hasDoor; }
            set { _hasDoor = value; }
        }

        public bool isDoorOpen
        {
            get { return _isDoorOpen; }
            set { _isDoorOpen = value; }
        }

        public bool hasTemperature
        {
            get { return _hasTemperature; }
            set { _hasTemperature = value; }
        }

        public double temperature
        {
            get { return _temperature; }
            set { _temperature = value; }
        }

        /// <summary>
        /// False by default, so a temperature prints with "F" unless a subclass sets this.
        /// </summary>
        public bool isCelsius
        {
            get { return _isCelsius; }
            set { _isCelsius = value; }
        }

        public bool hasStart
        {
            get { return _hasStart; }
            set { _hasStart = value; }
        }

        public bool hasStop
        {
            get { return _hasStop; }
            set { _hasStop = value; }
        }

        public bool canStart
        {
            get { return _canStart; }
            set { _canStart = value; }
        }

        public bool canStop
        {
            get { return _canStop; }
            set { _canStop = value; }
        }

        public bool canControl
        {
            get { return _canControl; }
            set { _canControl = value; }
        }

        /// <summary>
        /// Neither lastAlert nor lastAlertTime is updated when this list changes; each has to be
        /// set separately.
        /// </summary>
        public List<string> alerts
        {
            get { return _alerts; }
            set { _alerts = value; }
        }

        public string lastAlert
        {
            get { return _lastAlert; }
            set { _lastAlert = value; }
        }

        public DateTime lastAlertTime
        {
            get { return _lastAlertTime; }
            set { _lastAlertTime = value; }
        }

        public List<SOLNOTECApplianceSetting> settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public List<string> programs
        {
            get { return _programs; }
            set { _programs = value; }
        }

        public List<SOLNOTECApplianceMode> modes
        {
            get { return _modes; }
            set { _modes = value; }
        }

        public string program
        {
            get { return _program; }
            set { _program = value; }
        }

        public List<SOLNOTECApplianceCommand> commands
        {
            get { return _commands; }
            set { _commands = value; }
        }

        public List<string> details
        {
            get { return _details; }
            set { _details = value; }
        }

        public DateTime lastSeen
        {
            get { return _lastSeen; }
            set { _lastSeen = value; }
        }

        /// <summary>
        /// Subclasses override this to send the real command. This base version only writes a "###"
        /// message, and does nothing at all if onConsole is null.
        /// </summary>
        public virtual void setStart()
        {
            if (onConsole != null) onConsole("### setStart unknown for device " + Name);
        }

        public virtual void setStop()
        {
            if (onConsole != null) onConsole("### setStop unknown for device " + Name);
        }

        /// <summary>
        /// For switch settings (isBooleanSwitch). Numeric settings go through setSettingValue.
        /// </summary>
        public virtual void setSetting(string id, bool on)
        {
            if (onConsole != null) onConsole(string.Format("### setSetting unknown for device {0} with setting id {1} with on {2}", Name, id, on));
        }

        public virtual void setSettingValue(string id, double value)
        {
            if (onConsole != null) onConsole(string.Format("### setSettingValue unknown for device {0} with setting id {1} with value {2}", Name, id, value));
        }
        /// <summary>
        /// Looks up the first setting whose name equals name (case-sensitive) and passes its id. If
        /// none matches, Find returns null, ?. yields null and ?? falls back to the name itself.
        /// Example: with {id "t1", name "Temp"}, setValue("Temp", 40) calls setSettingValue("t1",
        /// 40), and setValue("Fan", 2) calls setSettingValue("Fan", 2).
        /// </summary>
        public void setValue(string name, double value) { setSettingValue(settings.Find(s => s.name == name)?.id ?? name, value); }

        public virtual void setProgram(string name)
        {
            if (onConsole != null) onConsole("### setProgram unknown for device " + Name + " with program name " + name);
        }

        public virtual void setCommand(string id)
        {
            if (onConsole != null) onConsole("### setCommand unknown for device " + Name + " with command id " + id);
        }

        /// <summary>
        /// choice is passed through as given; this base does not check it against the mode's
        /// choices list.
        /// </summary>
        public virtual void setMode(string id, string choice)
        {
            if (onConsole != null) onConsole("### setMode unknown for device " + Name + " with mode id " + id + " with choice " + choice);
        }

        /// <summary>
        /// Each optional part prints "N/A" when its flag is false. Example: hasTemperature true,
        /// temperature 21.5, isCelsius true and isAvailable true give "temp 21.5 C Avail True".
        /// Numbers are formatted in the current culture.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ID {0} Name {1} applianceType {2} status {3} statusText {4} cycle {5}",
                ID,
                Name,
                applianceType,
                status,
                statusText,
                hasCycle ? cycle : "N/A") +
                " stage " + (hasStage ? stage : "N/A") +
                " sec " + (hasTimer ? string.Format("{0}", secondsRemaining) : "N/A") +
                " door " + (hasDoor ? string.Format("{0}", isDoorOpen) : "N/A") +
                " temp " + string.Format("{0} Avail {1}",
                    (hasTemperature ? string.Format("{0} {1}", temperature, (isCelsius ? "C" : "F")) : "N/A"), isAvailable);
        }
    }

    /// <summary>
    /// Describes one selectable mode: an id to send back in setMode, a display name, the allowed
    /// choices and the current value.
    /// </summary>
    public class SOLNOTECApplianceMode
    {
        private string _id = string.Empty;
        private string _name = string.Empty;
        private List<string> _choices = new List<string>();
        private string _value = string.Empty;
        private bool _enabled = true;

        public SOLNOTECApplianceMode() { }

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public List<string> choices
        {
            get { return _choices; }
            set { _choices = value; }
        }

        public string value
        {
            get { return _value; }
            set { _value = value; }
        }

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        /// <summary>
        /// Defaults to true, like enabled.
        /// </summary>
        public bool uiPreference { get; set; } = true;

        public override string ToString()
        {
            // Joins name and value with a space, e.g. name "Wash" and value "Eco" give "Wash Eco".
            return name + " " + value;
        }
    }

    /// <summary>
    /// isNumber chooses the kind of setting. A switch uses isOn; a number uses value, min, max,
    /// step and units. The range defaults to 0 to 100 in steps of 1, but the setters do not enforce
    /// it.
    /// </summary>
    public class SOLNOTECApplianceSetting
    {
        private bool _isOn;
        private bool _isNumber;
        private double _value;
        private double _min;
        private string _id = string.Empty;
        private string _name = string.Empty;
        private double _max = 100;
        private double _step = 1;
        private string _units = string.Empty;
        private bool _enabled = true;

        public SOLNOTECApplianceSetting() { }

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool isOn
        {
            get { return _isOn; }
            set { _isOn = value; }
        }

        public bool isNumber
        {
            get { return _isNumber; }
            set { _isNumber = value; }
        }
        /// <summary>
        /// Read-only aliases computed from isNumber, so they can never disagree with it or with
        /// each other.
        /// </summary>
        public bool isNumeric { get { return isNumber; } }
        public bool isBooleanSwitch { get { return !isNumber; } }

        public double value
        {
            get { return _value; }
            set { _value = value; }
        }

        public double min
        {
            get { return _min; }
            set { _min = value; }
        }

        public double max
        {
            get { return _max; }
            set { _max = value; }
        }

        public double step
        {
            get { return _step; }
            set { _step = value; }
        }

        public string units
        {
            get { return _units; }
            set { _units = value; }
        }

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public override string ToString()
        {
            // A switch prints as "Light ON"; a number prints as "Temp 40 C". If units is empty,
            // the result ends with a trailing space.
            if (!isNumber) return name + " " + (isOn ? "ON" : "OFF");
            return string.Format("{0} {1} {2}", name, value, units);
        }
    }
}
