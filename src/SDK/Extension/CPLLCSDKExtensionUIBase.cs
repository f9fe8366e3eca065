using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Extension
    {
    /// <summary>
    /// The CPLLCSDKExtensionUIBase
    /// </summary>
    public class CPLLCSDKExtensionUIBase: IDisposable
        {
        /// <summary>
        /// Suffix USED for  Label
        /// </summary>
        public const string sfLabel = "L";
        /// <summary>
        /// Suffix USED for  Secondary Text
        /// </summary>
        public const string sfSecondary = "S";
        /// <summary>
        /// Suffix USED for  Status Icon
        /// </summary>
        public const string sfStatusIcon = "SI";
        /// <summary>
        /// Suffix USED for  Icon
        /// </summary>
        public const string sfIcon = "I";
        /// <summary>
        /// Suffix USED for  Value
        /// </summary>
        public const string sfValue = "N";
        /// <summary>
        /// Suffix USED for  Toggle
        /// </summary>
        public const string sfToggle = "T";
        /// <summary>
        /// Suffix USED for  Range
        /// </summary>
        public const string sfRange = "R";
        /// <summary>
        /// Suffix USED for  Available Value List
        /// </summary>
        public const string sfAvailable = "A";
        /// <summary>
        /// Suffix USED for  Button Label
        /// </summary>
        public const string sfButtonLabel = "BL";
        /// <summary>
        /// Suffix USED for  Format string
        /// </summary>
        public const string sfFormat = "F";
        /// <summary>
        /// Suffix USED for  Error indicator
        /// </summary>
        public const string sfError = "ER";
        /// <summary>
        /// Suffix USED for  Color
        /// </summary>
        public const string sfColor = "C";
        /// <summary>
        /// Suffix USED for  Line 1
        /// </summary>
        public const string sfLine1 = "1";
        /// <summary>
        /// Suffix USED for  Line 2
        /// </summary>
        public const string sfLine2 = "2";
        /// <summary>
        /// Suffix USED for  Line 3
        /// </summary>
        public const string sfLine3 = "3";
        /// <summary>
        /// Suffix USED for Visible
        /// </summary>
        public const string sfVisible = "V";
        /// <summary>
        /// Suffix USED for Enable
        /// </summary>
        public const string sfEnable = "E";
        /// <summary>
        /// Action Parameter Name for String Array
        /// CP4Web UI needs string array
        /// </summary>
        public const string cArgs = "args";
        /// <summary>
        /// The onConsole
        /// </summary>
        internal Action<string> _onConsole;
        /// <summary>
        /// Gets or sets the on console.
        /// </summary>
        /// <value>
        /// The on console.
        /// </value>
        public Action<string> onConsole
            {
            // Logging goes through only while the owner reports testing, or while no owner is set
            // yet. Once an owner with isTesting false is attached, every onConsole?.Invoke in this
            // class does nothing. This getter reads the owner's flag, not the local _isTesting
            // field.
            get  => (this.getOwner()?.isTesting ?? true) ? this._onConsole : null; 
            set => this._onConsole = value;
            }
        /// <summary>
        /// The on exception
        /// </summary>
        private Action<string, Exception> _onException;
        /// <summary>
        /// Gets or sets the on exception.
        /// </summary>
        /// <value>
        /// The on exception.
        /// </value>
        public Action<string, Exception> onException
            {
            get => this._onException;
            set => this._onException = value;
            }
        /// <summary>
        /// The owner
        /// </summary>
        private ICPLLCOwner owner;
        /// <summary>
        /// The device
        /// </summary>
        private SOLNOTEC.BaseClass.SOLNOTECBaseDevice _device;
        /// <summary>
        /// The settings
        /// </summary>
        private CPLLCSDKDeviceSettings _settings;
        /// <summary>
        /// The unique variable within device
        /// </summary>
        private int var;
        /// <summary>
        /// The name
        /// </summary>
        private string name;
        /// <summary>
        /// Option flag.
        /// </summary>
        private bool _option1;
        /// <summary>
        /// The port
        /// </summary>
        private int port;
        /// <summary>
        /// The is testing
        /// </summary>
        private bool _isTesting;
        /// <summary>
        /// The server
        /// </summary>
        private bool server;
        /// <summary>
        /// Option flag.
        /// </summary>
        private bool _option2;
        /// <summary>
        /// Option flag.
        /// </summary>
        private bool _option3;
        /// <summary>
        /// Option flag.
        /// </summary>
        private bool _option4;
        /// <summary>
        /// Friendly Name of Type
        /// </summary>
        private string _Prefix = "SOLNOTEC.UI";
        /// <summary>
        /// The has visible
        /// </summary>
        private bool _hasVisible = true;
        /// <summary>
        /// The has enable
        /// </summary>
        private bool _hasEnable = true;
        /// <summary>
        /// Returns the owner.
        /// </summary>
        /// <returns></returns>
        internal ICPLLCOwner getOwner() => this.owner;
        /// <summary>
        /// Sets the owner.
        /// </summary>
        /// <param name="owner">The owner.</param>
        internal void setOwner(ICPLLCOwner owner) => this.owner = owner;
        /// <summary>
        /// Returns the device.
        /// </summary>
        /// <returns></returns>
        internal SOLNOTEC.BaseClass.SOLNOTECBaseDevice getDevice() => this._device;
        /// <summary>
        /// Sets the device.
        /// </summary>
        /// <param name="device">The device.</param>
        internal void setDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device) => this._device = device;
        /// <summary>
        /// Returns the settings.
        /// </summary>
        /// <returns></returns>
        internal CPLLCSDKDeviceSettings getSettings() => this._settings;
        /// <summary>
        /// Sets the settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        internal void setSettings(CPLLCSDKDeviceSettings settings) => this._settings = settings;
        /// <summary>
        /// Returns the var.
        /// </summary>
        /// <returns></returns>
        internal int getVar() => this.var;
        /// <summary>
        /// Sets the var.
        /// </summary>
        /// <param name="var">The var.</param>
        internal void setVar(int var) => this.var = var;
        /// <summary>
        /// Returns the name.
        /// </summary>
        /// <returns></returns>
        internal string getName() => this.name;
        /// <summary>
        /// Sets the name.
        /// </summary>
        /// <param name="name">The name.</param>
        internal void setName(string name) => this.name = name;
        /// <summary>
        /// Returns the first option flag.
        /// </summary>
        /// <returns></returns>
        internal bool getOption1() => this._option1;
        /// <summary>
        /// Sets the first option flag.
        /// </summary>
        /// <param name="option">The flag value.</param>
        internal void setOption1(bool option) => this._option1 = option;
        /// <summary>
        /// Returns the port.
        /// </summary>
        /// <returns></returns>
        internal int getPort() => this.port;
        /// <summary>
        /// Sets the port.
        /// </summary>
        /// <param name="port">The port.</param>
        internal void setPort(int port) => this.port = port;
        /// <summary>
        /// Returns the is testing.
        /// </summary>
        /// <returns></returns>
        internal bool getIsTesting() => this._isTesting;
        /// <summary>
        /// Sets the is testing.
        /// </summary>
        /// <param name="isTesting">If set to <c>true</c> [is testing].</param>
        internal void setIsTesting(bool isTesting) => this._isTesting = isTesting;
        /// <summary>
        /// Returns the server.
        /// </summary>
        /// <returns></returns>
        internal bool getServer() => this.server;
        /// <summary>
        /// Sets the server.
        /// </summary>
        /// <param name="server">If set to <c>true</c> [server].</param>
        internal void setServer(bool server) => this.server = server;
        /// <summary>
        /// Returns the second option flag.
        /// </summary>
        /// <returns></returns>
        internal bool getOption2() => this._option2;
        /// <summary>
        /// Sets the second option flag.
        /// </summary>
        /// <param name="option">The flag value.</param>
        internal void setOption2(bool option) => this._option2 = option;
        /// <summary>
        /// Returns the third option flag.
        /// </summary>
        /// <returns></returns>
        internal bool getOption3() => this._option3;
        /// <summary>
        /// Sets the third option flag.
        /// </summary>
        /// <param name="option">The flag value.</param>
        internal void setOption3(bool option) => this._option3 = option;
        /// <summary>
        /// Returns the fourth option flag.
        /// </summary>
        /// <returns></returns>
        internal bool getOption4() => this._option4;
        /// <summary>
        /// Sets the fourth option flag.
        /// </summary>
        /// <param name="option">The flag value.</param>
        internal void setOption4(bool option) => this._option4 = option;
        /// <summary>
        /// Determines whether this instance is in overview.
        /// </summary>
        /// <returns><c>true</c> if this instance is in overview; otherwise, <c>false</c>.</returns>
        internal bool isInOverview() => this.getSettings()?.inOverview ?? false;
        /// <summary>
        /// The overload is picked from the static type of the argument. A bool sets the first
        /// option flag, an int sets var, a string sets name, and the other types set owner, device
        /// or settings. An int literal meant as a port still lands in var.
        /// </summary>
        internal void establishConfiguration(bool b) => this.setOption1(b);
        internal void establishConfiguration(ICPLLCOwner b) => this.setOwner(b);
        internal void establishConfiguration(SOLNOTEC.BaseClass.SOLNOTECBaseDevice b) => this.setDevice(b);
        internal void establishConfiguration(CPLLCSDKDeviceSettings b) => this.setSettings(b);
        internal void establishConfiguration(string b) => this.setName(b);
        internal void establishConfiguration(int b) => this.setVar(b);
        /// <summary>
        /// These aliases share backing fields with other members. Owner and Key return the name,
        /// not the owner. setHasEvent and setEventsReady both write option 2. setMaximum writes
        /// port. setCoverType writes the same name as Name.
        /// </summary>
        internal string Owner => this.getName();
        internal int id() => this.getVar();
        internal CPLLCSDKDeviceSettings settings() => this.getSettings();
        internal string property(string suffix) => this.pr(suffix);
        /// <summary>
        /// This throws InvalidCastException when the owner is some other ICPLLCOwner, and returns
        /// null when no owner is set.
        /// </summary>
        internal CPLLCSDKExtensionBase extension() => (CPLLCSDKExtensionBase)this.getOwner();
        internal string Key => this.getName();
        internal bool getIsList() => this.getOption1();
        internal string getFieldPrefix() => this.Id;
        internal void setHasEvent(bool b) => this.setOption2(b);
        internal bool getHasEvent() => this.getOption2();
        internal void setHasSequence(bool b) => this.setOption4(b);
        internal bool getHasSequence() => this.getOption4();
        internal void setMaximum(int b) => this.setPort(b);
        internal int getMaximum() => this.getPort();
        // The Thermostat's names for them.
        internal void setCoverType(string b) => this.setName(b);
        internal void setId(int b) => this.setVar(b);
        /// <summary>
        /// This writes the same flag as setHasEvent, so setting one changes what getHasEvent and
        /// eventsReady both report.
        /// </summary>
        internal void setEventsReady(bool b) => this.setOption2(b);
        internal bool eventsReady() => this.getOption2();
        internal void initializeUICompleted(bool b) => this.setOption3(b);
        internal bool isInitializeUICompleted() => this.getOption3();
        /// <summary>
        /// Gets or sets the prefix.
        /// </summary>
        /// <value>
        /// The prefix.
        /// </value>
        public string Prefix
            {
            get => this._Prefix;
            // Id and every pr() name are built from Prefix. Changing it after properties, actions
            // or events are registered means later lookups use new names, and the entries stored
            // under the old names are no longer found.
            protected set =>
                this._Prefix = value; // Name as Used in Reg
            }
        /// <summary>
        /// Gets or sets a value indicating whether [has visible].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [has visible]; otherwise, <c>false</c>.
        /// </value>
        public bool hasVisible
            {
            get => this._hasVisible;
            set => this._hasVisible = value;
            }
        /// <summary>
        /// Gets or sets a value indicating whether [has enable].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [has enable]; otherwise, <c>false</c>.
        /// </value>
        public bool hasEnable
            {
            get => this._hasEnable;
            set => this._hasEnable = value;
            }
        /// <summary>
        /// Gets the identifier prefix.
        /// </summary>
        /// <value>
        /// The identifier prefix.
        /// </value>
        public string Id => string.Format("{0}{1}", this.Prefix, this.getVar());
        /// <summary>
        /// UI Property Visible Value String
        /// </summary>
        public string prVisible => this.pr("V");
        /// <summary>
        /// UI Property Enabled Value String
        /// </summary>
        public string prEnable => this.pr("E");
        /// <summary>
        /// Perform operations after done loading the definition and before Crestron Runtime Starts
        /// </summary>
        /// <param name="isTesting">True, if the device is running in testing mode.</param>
        public virtual void Link(bool isTesting = false)
            {
            
            // This logs before the local testing flag is stored, but onConsole depends on the
            // owner's flag, so the order does not affect whether the line is shown.
            this.onConsole?.Invoke($"Linking {this.Id} {this.getName()}:isTesting={isTesting}");
            this.setIsTesting(isTesting);
            }
        /// <summary>
        /// Name of the SDK extension.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public virtual string Name
            {
            get => this.getName();
            set => this.setName(value);
            }
        /// <summary>
        /// Uninitializes the SDK extension.
        /// </summary>
        public virtual void Dispose()
            {
            }
        /// <summary>
        /// This is an empty hook for subclasses; the base does nothing.
        /// </summary>
        public virtual void establishAttributes()
            {
            }
        /// <summary>
        /// Retrieves the attributes saved for this UI.
        /// </summary>
        public virtual void retrieveAttributes()
            {
            }
        /// <summary>
        /// Add UI actions for this instance.
        /// </summary>
        public virtual void establishActions()
            {
            }
        /// <summary>
        /// Add UI Events for this device instance.
        /// </summary>
        public virtual void establishEvents()
            {
            }
        /// <summary>
        /// Initializes the instance.
        /// </summary>
        public virtual void initializeUI()
            {
            }
        /// <summary>
        /// Updates the device values.
        /// </summary>
        /// <returns></returns>
        public virtual void updateDeviceValues()
            {
            }
        /// <summary>
        /// Composes property name
        /// </summary>
        /// <param name="suffix">String appended to Id</param>
        /// <returns>Composed name</returns>
        public string pr(string suffix) {return this.Id + suffix;}
        /// <summary>
        /// Friendlies the name.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string friendlyName(string type, string text)
            {
            // Null inputs are treated as empty and surrounding spaces are trimmed. With both
            // empty, the result is an empty string.
            type = type?.Trim() ?? string.Empty;
            text = text?.Trim() ?? string.Empty;
            if (type.Length == 0)
                {
                return text;
                }

            // When the two are equal ignoring case, the type's casing is the one returned.
            if (text.Length == 0 || string.Equals(type, text, StringComparison.OrdinalIgnoreCase))
                {
                return type;
                }

            // Text already starting with the type followed by a space is returned as is, so the
            // type is never repeated. For example, type "Space Control" with text "space control
            // lights" returns "space control lights".
            if (text.StartsWith(type + " ", StringComparison.OrdinalIgnoreCase))
                {
                return text;
                }

            // Example: type "SOLNOTEC Space Control" and text "Meeting Control"
            // produce "SOLNOTEC Space Control Meeting Control".
            return type + " " + text;
            }
        /// <summary>
        /// Sets the command.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <returns></returns>
        public static string setCommand(string property)
            {
            // Null or empty input is returned unchanged. Otherwise the first letter is upper-cased
            // with the current culture and "Set" is put in front, so "level" becomes "SetLevel".
            return string.IsNullOrEmpty(property) ? property : string.Format("Set{0}{1}", char.ToUpper(property[0]), property.Substring(1));
            }
        /// <summary>
        /// Returns whether active.
        /// </summary>
        /// <returns><c>true</c> if active; otherwise, <c>false</c>.</returns>
        protected bool isActive => this.getOwner() != null && this.getOwner().isLicensed && this.getOwner().isEnabled;
        /// <summary>
        /// Adds the property.
        /// </summary>
        /// <typeparam name="T">The type</typeparam>
        /// <param name="name">The name.</param>
        /// <param name="range">The range.</param>
        /// <param name="avail">The available values.</param>
        /// <param name="prog">If set to <c>true</c> [program is].</param>
        /// <param name="friendly">The visible name.</param>
        /// <returns>
        /// The property object.
        /// </returns>
        protected SOLNOTECProperty<T> addProperty<T>(string name, string range = null, string avail = null, bool prog = false, string friendly = null)
            {
            this.onConsole?.Invoke(string.Format("{0} {1} addProperty {2} {3}", this.Id, this.getName(), name, prog));
            SOLNOTECProperty<T> result =
                new SOLNOTECProperty<T>(this.getOwner(), name, range, avail, null, null, prog, true, false, null, null, null, null, prog ? friendly : null);
            // An entry already stored under the name is overwritten without being removed first.
            // This needs an owner; with none, accessing Properties throws NullReferenceException.
            this.getOwner().Properties[name] = result;
            return result;
            }
        /// <summary>Adds a bool property (called without a type argument).</summary>
        protected SOLNOTECProperty<bool> addProperty(string name, string range, string avail, bool prog, string friendly) => this.addProperty<bool>(name, range, avail, prog, friendly);
        /// <summary>
        /// Sets the property.
        /// </summary>
        /// <typeparam name="T">The value</typeparam>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        protected void setProperty<T>(string name, T value)
            {
            this.onConsole?.Invoke(string.Format("{0} {1} setProperty {2} {3}", this.Id, this.getName(), name, value));
            // Names that were never added are ignored. A name added with a different T makes the
            // cast throw InvalidCastException.
            if (this.getOwner().Properties.ContainsKey(name))
                {
                ((SOLNOTECProperty<T>)this.getOwner().Properties[name]).Value = value;
                }
            }
        /// <summary>
        /// Adds a state
        /// </summary>
        /// <typeparam name="T">Type of Value</typeparam>
        /// <param name="name">The Entity Name</param>
        /// <param name="friendly">The Friendly Name</param>
        /// <param name="value">The value</param>
        /// <param name="avail">The available values.</param>
        protected void addState<T>(string name, string friendly, T value, string avail = null)
            {
            this.onConsole?.Invoke(string.Format("{0} {1} addState {2} ({3}) {4}", this.Id, this.getName(), name, friendly, value));
            // An existing entry is never replaced. The first call's value and friendly name stay
            // in place, and later calls only log.
            if(!this.getOwner().Properties.ContainsKey(name))
                {
                this.getOwner().Properties[name] = new SOLNOTECProperty<T>(this.getOwner(), name, null, avail, null, null, true, false, false, null, null, null, null, friendly)
                    {
                    Value = value
                    };
                }
            }
        /// <summary>
        /// Sets a state ONLY if changed
        /// </summary>
        /// <typeparam name="T">Type of Value</typeparam>
        /// <param name="name">The Entity Name</param>
        /// <param name="value">The value</param>
        protected void setState<T>(string name, T value)
            {
            this.onConsole?.Invoke(string.Format("{0} {1} setState {2} {3}", this.Id, this.getName(), name, value));
            // Unlike setProperty, this tolerates a missing owner or property table and silently
            // does nothing.
            if(this.getOwner()?.Properties != null && this.getOwner().Properties.ContainsKey(name))
                {
                SOLNOTECProperty<T> property = (SOLNOTECProperty<T>)this.getOwner().Properties[name];
                // The value is only assigned when it differs under the default equality for T.
                // Repeating the same value therefore never reaches the property's setter.
                // setProperty assigns unconditionally.
                if(!EqualityComparer<T>.Default.Equals(property.Value, value))
                    {
                    property.Value = value;
                    }
                }
            }
        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <typeparam name="T">The property</typeparam>
        /// <param name="name">The name.</param>
        /// <returns>The value</returns>
        protected T getProperty<T>(string name)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " getProperty " + name);
            // A missing property and a property holding default(T) both return the same value. For
            // example, a bool returns false in both cases.
            return this.getOwner().Properties.ContainsKey(name) ?
                ((SOLNOTECProperty<T>)this.getOwner().Properties[name]).Value :
                default(T);
            }
        /// <summary>
        /// Adds the user interface action.
        /// </summary>
        /// <param name="name">The name of action.</param>
        /// <param name="handler">The handler.</param>
        /// <returns></returns>
        protected SOLNOTECAction addUIAction(string name, Action handler)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " addUIAction " + name);
            // Any action already registered under this name is removed before the new one is
            // created. This keeps repeated calls from adding a second handler to the earlier
            // action.
            SOLNOTECAction.Remove(this.getOwner(), name);
            SOLNOTECAction action = SOLNOTECAction.UI(this.getOwner(), name);
            action.onExecuted += (s, e) =>
                {
                this.onConsole?.Invoke($"{this.Id} {this.getName()} actionExecuted {name}");
                handler?.Invoke();
                };
            return action;
            }
        /// <summary>
        /// Adds the action which has a string array parameter.
        /// </summary>
        /// <param name="name">The name of action.</param>
        /// <param name="handler">The handler.</param>
        /// <returns></returns>
        protected SOLNOTECAction addUIArgsAction(string name, Action<List<string>> handler)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " addArgsAction " + name);
            SOLNOTECAction.Remove(this.getOwner(), name);
            this.getOwner().Actions[name] = new SOLNOTECAction(this.getOwner(), name, name);
            // The parameter name must equal cArgs, because getArgs reads the arguments under that
            // key. If either string changes, the handler always receives an empty list.
            this.getOwner().Actions[name].AddParameter<string[]>("args", null, null, null, false, false, null, null, null, null, default(DriverEntityValueType));
            this.getOwner().Actions[name].Create(false, false);
            this.getOwner().Actions[name].onExecuted += (s, e) =>
                {
                this.onConsole?.Invoke($"{this.Id} {this.getName()} actionExecuted {name}");
                // The handler always receives a list, which is empty when no usable args are
                // present.
                handler?.Invoke(getArgs(e));
                };
            return this.getOwner().Actions[name];
            }
        /// <summary>
        /// Builds menu action were primary parameter is the new property value.
        /// The code automatically builds the Set method name based on property name.
        /// </summary>
        /// <typeparam name="T">Type of Property</typeparam>
        /// <param name="property">The name of property product on service node for device.</param>
        /// <param name="handler">The handler.</param>
        /// <returns></returns>
        protected SOLNOTECAction addSetAction<T>(string property, Action<T> handler)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} addSetAction {property}");
            // The registered action name is derived from the property, so "level" becomes
            // "SetLevel". removeAction must be given the derived name, not the property name.
            string name = setCommand(property);
            SOLNOTECAction.Remove(this.getOwner(), name);
            SOLNOTECAction action = SOLNOTECAction.set<T>(this.getOwner(), name);
            action.onExecuted += (s, e) =>
                {
                try
                    {
                    // The value is read under CPLLCSDKUIX.pValue. A missing key, a failed
                    // conversion, or an exception thrown by the handler all end up in the catch.
                    // When onException is unset, they are dropped without any report.
                    T val = e[CPLLCSDKUIX.pValue].GetValue<T>();
                    this.onConsole?.Invoke($"{this.Id} {this.getName()} actionExecuted{name}:{val}");
                    handler?.Invoke(val);
                    }
                catch (Exception ex)
                    {
                    this.onException?.Invoke($"{this.Id} {this.getName()} actionExceution {name}", ex);
                    }
                };
            return action;
            }

        /// <summary>
        /// Adds a sequence action without any arguments and queues the work.
        /// </summary>
        /// <param name="name">The action name.</param>
        /// <param name="friendly">The UI visible friendly name.</param>
        /// <param name="handler">The handler.</param>
        /// <returns>The action.</returns>
        protected SOLNOTECAction addSequenceAction(string name, string friendly, Action handler)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} addActionSequence {name}:{friendly}");
            // In overview, no action is created and null is returned. Callers must check for null
            // before using the result. The log line above is still written.
            if (this.isInOverview())
                {
                return null;
                }
            SOLNOTECAction.Remove(this.getOwner(), name);
            // The friendly name is passed only to the action; the registered key stays the name.
            SOLNOTECAction action = SOLNOTECAction.SQ(this.getOwner(), name, friendly);
            action.onExecuted += (s, e) =>
                {
                this.onConsole?.Invoke($"{this.Id} {this.getName()} actionExecuted {name}");
                handler?.Invoke();
                };
            return action;
            }
        /// <summary>
        /// Adds a sequence action with a required parameter and queues the work.
        /// </summary>
        /// <typeparam name="T">The argument type.</typeparam>
        /// <param name="name">The action name.</param>
        /// <param name="friendly">The UI visible friendly name.</param>
        /// <param name="parameter">The argument name.</param>
        /// <param name="handler">The handler.</param>
        /// <param name="units">Optional units.</param>
        /// <param name="range">Optional range metadata.</param>
        /// <param name="available">Optional available values.</param>
        /// <returns>The action.</returns>
        protected SOLNOTECAction addSequenceAction<T>(string name, string friendly, string parameter, Action<T> handler, string units = null, string range = null, string available = null)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} addActionSequence {name}:{friendly}:{parameter}");
            if (this.isInOverview())
                {
                return null;
                }
            SOLNOTECAction.Remove(this.getOwner(), name);
            // Units, range and available values are handed to the action as given; null means
            // none.
            SOLNOTECAction action = SOLNOTECAction.get<T>(this.getOwner(), name, friendly, parameter, units, range, available);
            action.onExecuted += (s, e) =>
                {
                try
                    {
                    // A missing parameter or a failed conversion is caught here and reported
                    // through onException; the handler is not called.
                    T value = e[parameter].GetValue<T>();
                    this.onConsole?.Invoke($"{this.Id} {this.getName()} actionExecuted {name} {value}");
                    handler?.Invoke(value);
                    }
                catch (Exception ex)
                    {
                    this.onException?.Invoke($"{this.Id} {this.getName()} actionExecution {name}", ex);
                    }
                };
            return action;
            }

        /// <summary>
        /// Adds a two parameter sequence action and queues the work.
        /// </summary>
        /// <typeparam name="T1">The first argument type.</typeparam>
        /// <typeparam name="T2">The second argument type.</typeparam>
        /// <param name="name">The action name.</param>
        /// <param name="friendly">The UI visible friendly name.</param>
        /// <param name="parameter1">The first argument name.</param>
        /// <param name="parameter2">The second argument name.</param>
        /// <param name="handler">The handler.</param>
        /// <param name="missing">Value to use when the second argument is omitted.</param>
        /// <param name="available1">Optional available values for the first argument.</param>
        /// <param name="range2">Optional range metadata for the second argument.</param>
        /// <returns>The action.</returns>
        protected SOLNOTECAction addSequenceAction<T1, T2>(string name, string friendly, string parameter1, string parameter2, Action<T1, T2> handler, T2 missing, string available1 = null, string range2 = null)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} addActionSequence {name}:{friendly}:{parameter1}:{parameter2}");
            if (this.isInOverview())
                {
                return null;
                }
            SOLNOTECAction.Remove(this.getOwner(), name);
            SOLNOTECAction result = new SOLNOTECAction(this.getOwner(), name, friendly);
            // The action is stored in Actions before its parameters are added and before Create
            // runs, so the owner already holds it under this name while it is being built.
            this.getOwner().Actions[name] = result;
            result.AddParameter<T1>(parameter1, null, null, available1, false, false, null, null, null, null, default(DriverEntityValueType));
            result.AddParameter<T2>(parameter2, range2, null, null, false, true, null, null, null, null, default(DriverEntityValueType));
            result.Create(true, false);
            result.onExecuted += (s, e) =>
            {
                try
                    {
                    T1 value1 = e[parameter1].GetValue<T1>();
                    // Only the second argument may be omitted, and then the supplied missing value
                    // is used. An absent first argument throws and is reported through
                    // onException.
                    T2 value2 = e.ContainsKey(parameter2) ? e[parameter2].GetValue<T2>() : missing;
                    this.onConsole?.Invoke($"{this.Id} {this.getName()} actionExecuted {name}:{value1}:{value2}");
                    handler?.Invoke(value1, value2);
                    }
                catch (Exception ex)
                    {
                    this.onException?.Invoke($"{this.Id} {this.getName()} actionExecution {name}", ex);
                    }
                };
            return result;
            }

        /// <summary>
        /// Removes the action.
        /// </summary>
        /// <param name="name">The name of the action</param>
        protected void removeAction(string name)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " removeAction " + name);
            SOLNOTECAction.Remove(this.getOwner(), name);
            }
        /// <summary>
        /// Removes the property.
        /// </summary>
        /// <param name="name">The name.</param>
        protected void removeProperty(string name)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " removeProperty " + name);
            if (this.getOwner().Properties.ContainsKey(name))
                {
                // The entity's own Remove is called while it is still reachable through the
                // dictionary; the dictionary entry is dropped afterwards. Unknown names are
                // ignored.
                this.getOwner().Properties[name].Remove();
                this.getOwner().Properties.Remove(name);
                }
            }
        /// <summary>
        /// Adds the event.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="friendly">The friendly.</param>
        /// <returns></returns>
        protected SOLNOTECEvent addEvent(string name, string friendly)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " addEvent " + name + " " + friendly);
            // In overview, no event is created and null is returned.
            if (this.isInOverview()) return null;
            SOLNOTECEvent.Remove(this.getOwner(), name);
            this.getOwner().Events[name] = new SOLNOTECEvent(this.getOwner(), name, friendly, true);
            return this.getOwner().Events[name];
            }
        /// <summary>
        /// Removes the event.
        /// </summary>
        /// <param name="name">The name.</param>
        protected void removeEvent(string name)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " removeEvent " + name);
            SOLNOTECEvent.Remove(this.getOwner(), name);
            }
        /// <summary>
        /// Raises the event.
        /// </summary>
        /// <param name="name">The name.</param>
        protected void raiseEvent(string name)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " raiseEvent " + name);
            // Raising an event that was never added, or that was skipped in overview, does
            // nothing.
            if (this.getOwner().Events.ContainsKey(name))
                {
                this.getOwner().Events[name].Trigger();
                }
            }
        /// <summary>
        /// Adds the saved property if necessary
        /// </summary>
        /// <typeparam name="T">Type of Value</typeparam>
        /// <param name="name">The Entity Name</param>
        /// <param name="start">The starting value.</param>
        protected void addSaved<T>(string name, T start)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} addSaved {name} {start}");
            // In overview, nothing is added to the saved store.
            if(this.isInOverview()) return;
            this.getOwner().nd.addSaved<T>(name, start);
            }
        /// <summary>
        /// Returns the value
        /// </summary>
        /// <typeparam name="T">The Entity Type</typeparam>
        /// <param name="name">The Entity Name</param>
        /// <param name="value">The default value</param>
        /// <returns></returns>
        protected T getSaved<T>(string name, T value)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " getSaved " + name);
            // In overview, the caller's default is returned without reading the saved store.
            return this.isInOverview() ? value : this.getOwner().nd.getSaved<T>(name, value);
            }
        /// <summary>
        /// Stores the saved property
        /// </summary>
        /// <typeparam name="T">The Entity Type</typeparam>
        /// <param name="name">The Entity Name</param>
        /// <param name="value">The value</param>
        protected void storeSaved<T>(string name, T value)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} storeSaved {name} {value}");
            if(this.isInOverview()) return;
            // The owner's own configuration controller is preferred, with Base's as the fallback.
            // If both are missing, null is passed on.
            this.getOwner().nd.storeSaved<T>(name, value, this.getOwner().ConfigurationController ?? this.getOwner().Base?.ConfigurationController);
            }
        /// <summary>
        /// Adds the parameters.
        /// </summary>
        /// <param name="id">The Save Id</param>
        /// <param name="title">The Page Title</param>
        /// <param name="names">The names.</param>
        /// <param name="example">The example.</param>
        /// <param name="value">The current value.</param>
        /// <param name="required">If set to <c>true</c> [required].</param>
        protected void addParameters(string id, string title, string[] names, string example, string value = "", bool required = false)
            {
            this.onConsole?.Invoke(this.Id + " " + this.getName() + " addParameters " + id);
            // Unlike the saved-value helpers, this has no overview check.
            this.getOwner().nd.addParameters(id, title, names, example, value, required);
            }
        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <param name="id">The Save Id</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        protected string[] getParameters(string id, int count)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} getParameters {id} {count}");
            return this.getOwner().nd.getParameters(id, count);
            }
        /// <summary>
        /// Gets the arguments.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns></returns>
        public static List<string> getArgs(IDictionary<string, DriverEntityValue> args)
            {
            List<string> result = new List<string>();
            if (args == null || !args.ContainsKey(CPLLCSDKExtensionUIBase.cArgs)) return result;
            // The checks run in a fixed order: a list of strings, then a list of longs, then a
            // single string, then a single long, then ToString(). For example, a list of 3 and 7
            // yields "3" and "7", and a single value 42 yields "42". Null args, or args without
            // the "args" key, yield an empty list.
            if (args[CPLLCSDKExtensionUIBase.cArgs].TryGetValueAsList<string>(out List<string> strings) && strings != null)
                {
                return strings;
                }
            if (args[CPLLCSDKExtensionUIBase.cArgs].TryGetValueAsList<long>(out List<long> numbers) && numbers != null)
                {
                foreach (long number in numbers)
                    {
                    // Each number is formatted with string.Format, in the order given.
                    result.Add(string.Format("{0}", number));
                    }
                return result;
                }
            if (args[CPLLCSDKExtensionUIBase.cArgs].TryGetValue<string>(out string s) && s != null)
                {
                result.Add(s);
                return result;
                }
            if (args[CPLLCSDKExtensionUIBase.cArgs].TryGetValue<long>(out long value))
                {
                result.Add(string.Format("{0}", value ));
                return result;
                }
            // The last fallback always returns one element, the value's ToString().
            result.Add(args[CPLLCSDKExtensionUIBase.cArgs].ToString());
            return result;
            }
        /// <summary>
        /// Common UI elements for all UI.
        /// </summary>
        /// <returns></returns>
        protected string uiCommon()
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} uiCommon {this.hasVisible}:{this.hasEnable}");
            // Each fragment is emitted only when its flag is set. The flags must match what
            // establishProperties created, or the UI would refer to properties that do not exist.
            return (this.hasVisible ? CPLLCSDKUIX.uiVisible(this.prVisible) : string.Empty) +
                (this.hasEnable ? CPLLCSDKUIX.uiEnabled(this.prEnable) : string.Empty);
            }
        /// <summary>
        /// Establishes your SDK properties.
        /// </summary>
        public virtual void establishProperties()
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} Adding visible {this.hasVisible} and enable {this.hasEnable} properties for this UI");
            // Both properties start true, so the UI is visible and enabled until updateUI says
            // otherwise. hasVisible and hasEnable must be final before this runs.
            if (this.hasVisible) this.addProperty<bool>(this.prVisible)
                .Value = true;
            if (this.hasEnable)this.addProperty<bool>(this.prEnable)
                .Value = true;
            }
        /// <summary>
        /// Create your SDK UI.
        /// </summary>
        /// <param name="indent"></param>
        /// <returns>A value representing the result of the operation.</returns>
        public virtual string createUI(int indent)
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} createUI {indent}");
            return string.Empty;
            }
        /// <summary>The UI fragment, indented as a button group member (device models call it uiString).</summary>
        public string uiString() => this.createUI(18);
        /// <summary>
        /// Updates the user interface.
        /// </summary>
        public virtual void updateUI(bool visible=true, bool enabled=true )
            {
            this.onConsole?.Invoke($"{this.Id} {this.getName()} updateUI {visible}:{enabled}");
            // Properties turned off by hasVisible or hasEnable are skipped. If establishProperties
            // has not run, setProperty ignores the names.
            if (hasVisible) this.setProperty<bool>(this.prVisible, visible);
            if (hasEnable) this.setProperty<bool>(this.prEnable, enabled);
            }
        }
    }
