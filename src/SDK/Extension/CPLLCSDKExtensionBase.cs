#region

using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

#endregion

namespace SOLNOTEC.SDK.Extension {
    /// <summary>
    ///  Driver/extension base SDK including driver settings and prompt tools. Handles licensing, polling
    ///  and device and resource context. This should always be the base template for driver and extension
    ///  implementations.
    /// </summary>
    public class CPLLCSDKExtensionBase : ReflectedAttributeDriverEntity, ICPLLCOwner, ICPLLCConfigurable {
        /// <summary>
        ///  When <value>true</value>
        ///  the driver base has determined that the system is running in a test environment.
        /// </summary>
        public bool isTesting {
            get { return _isTesting; }
            set { _isTesting = value; }
        }

        private bool _isTesting;

        /// <summary>
        ///  Typically, this should always be <value>true</value>. When <value>false</value>
        ///  the driver or extension should stop all operations until the license key state is changed.
        /// </summary>
        /// <seealso cref="licenseStateChanged" />
        public bool isLicensed {
            get { return _isLicensed; }
            set { _isLicensed = value; }
        }

        /// <summary>
        /// Starts true, so nothing is blocked until a license check says otherwise.
        /// </summary>
        private bool _isLicensed = true;

        /// <summary>
        ///  The driver or extension will set this value based on whether the controller was able to
        ///  communicate successfully on the communication port.
        /// </summary>
        public bool isEnabled {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        private bool _isEnabled;

        /// <summary>
        ///  Use this property for testing whether it is safe to proceed to the next step of extension.
        /// </summary>
        public bool isInitialized {
            get { return _isInitialized; }
            set { _isInitialized = value; }
        }

        private bool _isInitialized;

        /// <summary>
        ///  Use this property for testing whether the driver or extension is in a static mode
        ///  otherwise it is already in an execution mode.
        /// </summary>
        public bool initializing {
            get { return _initializing; }
            set { _initializing = value; }
        }

        private bool _initializing;

        /// <summary>
        ///  Provides access to the {@link CPLLCIO} management routines for data-driven entities.
        /// </summary>
        public CPLLCIO io {
            get { return _io; }
            set { _io = value; }
        }

        private CPLLCIO _io;

        /// <summary>The configuration values: <see cref="io" />.</summary>
        public CPLLCIO nd => io;

        /// <summary>The configuration values: <see cref="io" />.</summary>
        public CPLLCIO fields => io;

        /// <summary>The driver or extension name.</summary>
        public string Name => _name;

        /// <summary>The host's way to the action named: null when there is none, or it is not created yet.</summary>
        private CommandHandler GetCommand(string name) {
            SOLNOTECAction action;
            // Returns null for a null name, an unknown name, a null entry or an action that is not
            // yet created. Only a found action counts as hearing from home.
            if (name == null || !Actions.TryGetValue(name, out action) || action == null || !action.isCreated)
                return null;
            // Marks contact when the action is looked up, before it executes.
            commandArrived();
            return action.Execute;
        }

        /// <summary>
        ///  Provides the incoming arguments for the driver or extension at the time of instantiation. This can be used to access the
        ///  macros and other information from the driver or extension host entity.
        /// </summary>
        public DriverControllerCreationArgs Args {
            get { return _args; }
            set { _args = value; }
        }

        private DriverControllerCreationArgs _args;

        /// <summary>
        ///  Provides access to Resources for resource set from the driver or extension host
        ///  entity.
        /// </summary>
        public DriverImplementationResources Resources {
            get { return _resources; }
            set { _resources = value; }
        }

        private DriverImplementationResources _resources;

        /// <summary>
        ///  Provides the current configuration controller for the driver or extension.
        /// </summary>
        public DataDrivenConfigurationController ConfigurationController {
            get { return _configurationController; }
            set { _configurationController = value; }
        }

        private DataDrivenConfigurationController _configurationController;

        /// <summary>
        ///  Provides the current configuration arguments for the driver or extension.
        /// </summary>
        public DataDrivenConfigurationControllerArgs cfgArgs {
            get { return _cfgArgs; }
            set { _cfgArgs = value; }
        }

        private DataDrivenConfigurationControllerArgs _cfgArgs;

        /// <summary>
        ///  Provides the current logger for the driver or extension.
        /// </summary>
        public IComponentLogger Logger {
            get { return _logger; }
            set { _logger = value; }
        }

        private IComponentLogger _logger;

        /// <summary>
        ///  Provides the current RS-232 transport for the driver or extension.
        /// </summary>
        public DriverEntityTransportTxChannel Transport {
            get { return _transport; }
            set { _transport = value; }
        }

        private DriverEntityTransportTxChannel _transport;

        /// <summary>
        ///  Provides access to the driver or extensionEntity context. You may use this to access the extension context you may have inherited or cascaded in the
        ///  driver or extension host entity.
        /// </summary>
        public ReflectedAttributeDriverEntity Entity {
            get { return _entity; }
            set { _entity = value; }
        }

        private ReflectedAttributeDriverEntity _entity;

        /// <summary>
        ///  When cascading drivers, this property is available as the base driver that initiated
        ///  this driver or extension. To use this feature, the driver or extension must support the
        ///  constructor attributes that provide a base driver or extension context.
        /// </summary>
        public CPLLCSDKExtensionBase Base {
            get { return _base; }
            set { _base = value; }
        }

        private CPLLCSDKExtensionBase _base;

        /// <summary>
        ///  Provides access to the device state that is either assigned to this driver or extension.
        /// </summary>
        public SOLNOTECBaseDevice Device {
            get { return _device; }
            set { _device = value; }
        }

        private SOLNOTECBaseDevice _device;

        /// <summary>
        ///  Provides the device settings provided to the driver or extension.
        /// </summary>
        public CPLLCSDKDeviceSettings Settings {
            get { return _settings; }
            set { _settings = value; }
        }

        private CPLLCSDKDeviceSettings _settings = new CPLLCSDKDeviceSettings();

        /// <summary>
        ///  Provides the inventory of attributes assigned to this driver or extension. These
        ///  attributes will be registered if they were included. To add new attributes you may
        ///  overwrite the {@link CPLLCSDKExtensionBase.insertAttributes() InsertAttributes} method.
        /// </summary>
        public Dictionary<string, ICPLLCAttribute> Attributes {
            get { return _attributes; }
            set { _attributes = value; }
        }

        private Dictionary<string, ICPLLCAttribute> _attributes = new Dictionary<string, ICPLLCAttribute>();

        /// <summary>
        ///  Maintains the inventory of properties that are available for the driver or extension.
        /// </summary>
        public Dictionary<string, ICPLLCProperty> Properties {
            get { return _properties; }
            set { _properties = value; }
        }

        private Dictionary<string, ICPLLCProperty> _properties = new Dictionary<string, ICPLLCProperty>();

        /// <summary>
        ///  Maintains the inventory of available types that are available for the driver or extension.
        /// </summary>
        public Dictionary<string, ICPLLCTypeDefinition> TypeDefinitions {
            get { return _typeDefinitions; }
            set { _typeDefinitions = value; }
        }

        private Dictionary<string, ICPLLCTypeDefinition> _typeDefinitions =
            new Dictionary<string, ICPLLCTypeDefinition>();

        /// <summary>
        ///  Maintains the inventory of available events for the driver or extension.
        /// </summary>
        public Dictionary<string, SOLNOTECEvent> Events {
            get { return _events; }
            set { _events = value; }
        }

        private Dictionary<string, SOLNOTECEvent> _events = new Dictionary<string, SOLNOTECEvent>();

        /// <summary>
        ///  Maintains the inventory of available actions for the driver or extension.
        /// </summary>
        public Dictionary<string, SOLNOTECAction> Actions {
            get { return _actions; }
            set { _actions = value; }
        }

        private Dictionary<string, SOLNOTECAction> _actions = new Dictionary<string, SOLNOTECAction>();

        /// <summary>
        ///  An error state dictionary built when value assignments sent from extension host.
        /// </summary>
        public Dictionary<string, string> eDict {
            get { return _eDict; }
            set { _eDict = value; }
        }

        private Dictionary<string, string> _eDict = new Dictionary<string, string>();

        /// <summary>
        ///  The module name to use in reporting any error conditions that should be sent to the user.
        /// </summary>
        public string _module {
            get { return __module; }
            set { __module = value; }
        }

        private string __module;

        /// <summary>
        ///  This method can be used to trigger updates when the license key state is changed.
        /// </summary>
        public virtual void licenseStateChanged(bool state) {
        }

        /// <summary>
        ///  Native license key to validate against.
        /// </summary>
        protected string _licenseKey {
            get { return __licenseKey; }
            set { __licenseKey = value; }
        }

        private string __licenseKey;

        /// <summary>
        ///  Default polling time in integral seconds.
        /// </summary>
        protected int _pollingSeconds {
            get { return __pollingSeconds; }
            set { __pollingSeconds = value; }
        }

        private int __pollingSeconds;

        /// <summary>
        ///  Sets the mode to time based or automatic mode based on the local polling schedule.
        /// </summary>
        protected bool _hasPolling {
            get { return __hasPolling; }
            set { __hasPolling = value; }
        }

        private bool __hasPolling;

        /// <summary>
        ///  Allows us to set the name for the driver or extension separately from the display name
        ///  <value>Support ephemeral drivers or extensions.</value>
        /// </summary>
        protected string _name {
            get { return __name; }
            set { __name = value; }
        }

        private string __name;

        private readonly object resyncPropertiesLock = new object();

        /// <summary>
        ///  This callback method may be used to establish a driver or extension link to other external resources.
        /// </summary>
        /// <seealso>Open, Close, Stop</seealso>
        public virtual void extensionLink() {
        }

        /// <summary>
        ///  Convert an expirable enum value to a double so that it does not need to be pre-converted.
        /// </summary>
        public static double ConvertToDouble<T>(T value) {
            // T is boxed. Enums convert through IConvertible to their numeric value, a type
            // without IConvertible throws InvalidCastException, and null gives 0.
            return Convert.ToDouble(value);
        }

        /// <summary>
        ///  This base constructor provides a default set of pre/post fetch operations
        ///  for use in various drivers and extensions. It is expected that additional controls will be added by the
        ///  driver or extension to support variable number sets that are unique to the device. This includes defining
        ///  parameters to support things like:
        ///  <ul>
        ///    <li>Default set of attributes, properties and methods</li>
        ///    <li>Establish commands for do-commands and set-property-values</li>
        ///    <li>Track driver definition settings (includes license state, initial setup, advanced settings)</li>
        ///  </ul>
        ///  <value>Our constructor method is expecting there to be configuration information provided in the incoming <value>args</value>
        ///  and <value>resources</value> arguments.</value>
        /// </summary>
        /// <param name="args">name="args" Provides access to the incoming arguments.</param>
        /// <param name="resources">name="resources" Provides access to the resource set for this driver.</param>
        /// <param name="id">name="id" Overrides the location to load the driver for entity set.</param>
        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources,
            string id) : base(id) {
            try {
                Args = args;
                Resources = resources;
                onConsole?.Invoke(string.Format(ab.ka(843458094), isTesting));

                // ControllerId comes from the base entity built with id.
                cfgArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);

                var exec =
                    new ExtensionDoCommandExecutor(GetCommand,
                        resources.Logger);
                AddCommand(this, ab.ka(843458276), exec);

                var setprp =
                    new ExtensionSetPropertyValueExecutor(GetCommand,
                        resources.Logger);
                AddCommand(this, ab.ka(843458206), setprp);
            }
            catch (Exception ex) {
                // onException is virtual and may run here before a subclass constructor body.
                // After a failure the object stays built, and cfgArgs or the commands may be
                // missing.
                onException(ab.ka(843458233), ex);
            }
        }

        /// <summary>
        ///  Handles validation and setup for IO related components and handshake.
        ///  In the event establish cloud protocol is enabled handle base validation connections.
        /// </summary>
        /// <param name="establishSOLNOTEC">
        ///  name="establishSOLNOTEC" Same as YES/NO to establish cloud base protocol.
        ///  <value>If extension is enabled it will establish negotiations with extension host for initialization.</value>
        /// </param>
        /// <param name="link">Which determines if the entity will be linked to the console/log debug information.</param>
        public void beginExtension(bool establishSOLNOTEC = false, bool link = true) {
            onConsole?.Invoke(string.Format(ab.ka(843458369), Settings.isExtension, isTesting));

            // Outside extension mode io is built from Device, so Device must be set before this
            // call.
            if (Settings.isExtension)
                io = new CPLLCIO(Attributes, cfgArgs);
            else
                io = new CPLLCIO(Attributes, Device.Model, Device.ID, Logger);

            // Each call subscribes onException to the newly created io.
            io.onException += onException;

            if (link) {
                // Checked once here; turning testing on later does not attach the console to io.
                if (isTesting) io.onConsole = toConsole;
            }

            // Without this flag io exists but has no transport, steps or LM.
            if (establishSOLNOTEC == false)
                return;

            //  Verify validation of IP for Cloud Protocol..
            if (Settings.isTcp && Settings.hasLogin)
                io.establishIP(Settings.defHost, Settings.defPort, Settings.defUsername, Settings.defPassword);
            else if (Settings.isTcp) io.establishIP(Settings.defHost, Settings.defPort);

            //  Verify validation of RS-232 for Cloud Protocol..
            if (Settings.isSerial) io.establishSerial(9600, 8, 1, ab.ka(843499647));

            //  Handles tasks pronounced at the beginning of rendering ExtensionUI.
            io.addStep(ab.ka(843496724));

            if (Settings.isExtension)
                io.addLM(Device.URL);
        }

        /// <summary>
        ///  Handles completion tasks for IO and Extension properties.
        /// </summary>
        public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {
            onConsole?.Invoke(string.Format(ab.ka(843458329), Settings.isExtension, Settings.isSerial));

            if (Settings.promptIcons)
                io.addCrestronIcons();

            // Filled in before the controller is built from io.Args.
            if (Settings.isExtension)
                CPLLCIO.fillIn(io.Args.Definition.Items);

            //  Handles physical transport for data exchange connectivity.
            if (Settings.isSerial) {
                Transport = new DriverEntityTransportTxChannel();
                ConfigurationController =
                    new DelegateDataDrivenConfigurationController(
                        io.Args,
                        ApplyConfigurationItems,
                        Transport.SetTransportImplementation,
                        Transport.UnsetTransportImplementation);
            }

            //  Establishes extension framework and configuration controllers.
            else
                ConfigurationController =
                    new DelegateDataDrivenConfigurationController(
                        io.Args,
                        (action, stepId, values) => applyConfigurationGuarded(func, action, stepId, values));

            // io and this entity share the one controller.
            io.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        ///  Handles retrieving and overriding settings from the incoming extension UI. Use this to
        ///  obtain the <value>Has Home</value> and <value>Has Room</value> settings.
        /// </summary>
        public void initializeUISettings() {
            onConsole?.Invoke(ab.ka(843458518));

            Settings.hasHome = io.getBool(ab.ka(843497484));
            Settings.hasRoom = io.getBool(ab.ka(843497728));
            Settings.hasClick = io.getBool(ab.ka(843497972));

            Settings.useOnlyFeedback = io.getBool(ab.ka(843498603));

            Settings.hasTileOnly = io.getBool(ab.ka(843499175));

            Settings.hasAuto = io.getBool(ab.ka(843498878));

            Settings.pinExpire = io.getLong(ab.ka(843491906));

            // Tri-state devices are skipped; forceStop makes hasStop true whatever the prompt
            // says.
            if (Device is SOLNOTECBaseDeviceOpenCloseStop &&
                !(Device is SOLNOTECTriStateDevice))
                (Device as SOLNOTECBaseDeviceOpenCloseStop).hasStop =
                    io.getBool(ab.ka(843504570)) || Settings.forceStop;

            // Clearing the flag makes the next onUpdate outside initialization call onInitialize.
            isInitialized = false;
        }

        /// <summary>
        ///  Manages getting the field settings or the icon, text and UI name field for the current device.
        ///  Text Label Settings:
        ///  <ul>
        ///    <li><value>Cover Type</value> or label: coverType, default: {@link DEFAULT_COVERTYPE Drape}</li>
        ///    <li><value>Open Icon</value> or label: iconOpen, default: {@link DEFAULT_ICON Open}</li>
        ///    <li><value>Open Text</value> or label: textOpen, default: {@link DEFAULT_TEXT OPEN}</li>
        ///    <li><value>Open UI</value> or label: uiOpen, default: {@link DEFAULT_UI UIOPEN}</li>
        ///    <li><value>Open UI Feedback</value> or label: uiOpenFeedback, default: {@link DEFAULT_UI UIOPEN}</li>
        ///    <li><value>Close Icon</value> or label iconClose, default: {@link DEFAULT_ICON Close}.</li>
        ///    <li><value>Close Text</value> or label: textClose, default: {@link DEFAULT_TEXT CLOSE}</li>
        ///    <li><value>Close UI</value> or label: uiClose, default: {@link DEFAULT_UI UICLOSE}</li>
        ///    <li><value>Close UI Feedback</value> or label: uiCloseFeedback, default: {@link DEFAULT_UI UICLOSE}</li>
        ///  </ul>
        /// </summary>
        public void initializeFields() {
            onConsole?.Invoke(ab.ka(843458529));

            // Fields are read only when prompted and only for open/close/stop devices.
            if (!Settings.promptFields)
                return;

            if (!(Device is SOLNOTECBaseDeviceOpenCloseStop))
                return;

            Settings.coverType = io.getString(ab.ka(843503633));

            Settings.iconClose = io.getString(ab.ka(843503908));
            Settings.uiClose = io.getString(ab.ka(843504086));
            Settings.uiCloseFeedback = io.getString(ab.ka(843504064));

            Settings.iconOpen = io.getString(ab.ka(843503810));
            Settings.uiOpen = io.getString(ab.ka(843503757));
            Settings.uiOpenFeedback = io.getString(ab.ka(843503985));

            isInitialized = false;
        }

        /// <summary>
        ///  Confirms that the device has auto settings available and exposed to
        ///  the user interface. But also attempts to get the LongRange unit settings for the device.
        ///  If the device is not a {@link SOLNOTECBaseDeviceOpenCloseStop} device then false is returned.
        /// </summary>
        /// <returns>Returns true or false based on prompt for auto setting.</returns>
        public bool initializeHasAuto() {
            onConsole?.Invoke(ab.ka(843458484));

            if (!(Device is SOLNOTECBaseDeviceOpenCloseStop))
                return false;

            Settings.hasAuto = io.getBool(ab.ka(843498878));
            Settings.units = io.getLong(ab.ka(843492101));

            return Settings.hasAuto;
        }

        /// <summary>
        ///  Manages the setting to use only feedback to the device or
        ///  to use both commands and feedback. The {@link Settings.forceFeedback}
        ///  setting will force this value to be true always.
        /// </summary>
        /// <returns>Returns a value of true if feedback only is turned on or false otherwise.</returns>
        public bool initializeFeedbackOnly() {
            onConsole?.Invoke(ab.ka(843457626));

            // forceFeedback makes this true whatever the prompt says.
            Settings.useOnlyFeedback = io.getBool(ab.ka(843498603)) || Settings.forceFeedback;
            return Settings.useOnlyFeedback;
        }

        /// <summary>
        ///  Updates the current state to use for the drivers intial
        ///  <value>isOn</value> value. This will query the save UI state
        ///  to get the last know state based on the save flag of the UI
        ///  only if the driver supports the save value.
        /// </summary>
        public void updateState() {
            onConsole?.Invoke(string.Format(ab.ka(843457559), Settings.useSaveState));

            // The current isOn is the default when nothing is saved.
            if (Settings.useSaveState)
                Device.isOn = io.getSaved(ab.ka(843492202), Device.isOn);
        }

        /// <summary>
        ///  Refreshes the cover type and the icon and UI field settings for
        ///  open/close/stop devices from the current values.
        /// </summary>
        public void updateFieldsSettings() {
            onConsole?.Invoke(ab.ka(843457595));

            if (!(Device is SOLNOTECBaseDeviceOpenCloseStop))
                return;

            Settings.coverType = io.getString(ab.ka(843503633));

            Settings.iconClose = io.getString(ab.ka(843503908));
            Settings.uiClose = io.getString(ab.ka(843504086));
            Settings.uiCloseFeedback = io.getString(ab.ka(843504064));

            Settings.iconOpen = io.getString(ab.ka(843503810));
            Settings.uiOpen = io.getString(ab.ka(843503757));
            Settings.uiOpenFeedback = io.getString(ab.ka(843503985));
        }

        /// <summary>
        ///  Handles setting up the correct transition time for automatic by time movement.
        ///  Also used for shade or drape settings depending if transition is used or broken into two.
        /// </summary>
        public void updateTransition() {
            onConsole?.Invoke(ab.ka(843457738));

            var dev = Device as SOLNOTECBaseDeviceOpenCloseStop;
            if (dev == null)
                return;

            // A single transition value sets both directions; 5 becomes 5000 for each.
            if (Attributes.ContainsKey(ab.ka(843504139))) {
                dev.transitionOpen =
                    io.getLong(ab.ka(843504139)) * 1000;
                dev.transitionClose = dev.transitionOpen;
            }

            else {
                // Separate open and close values, each times 1000: 3 and 7 give 3000 and 7000.
                dev.transitionOpen =
                    io.getLong(ab.ka(843498963)) * 1000;
                dev.transitionClose =
                    io.getLong(ab.ka(843504214)) * 1000;
            }
        }

        /// <summary>
        ///  By adding the standard prompt pieces in a single method this saves having to write
        ///  the same prompts over and over. Additionally, any value assignment method that requires
        ///  database assignment and sorting can use this method.
        /// </summary>
        public void standardPromptsExtension() {
            onConsole?.Invoke(string.Format(ab.ka(843457689), Settings.isExtension, Settings.hasUi));

            if (Settings.isExtension)
                io.addLM(Device.URL);

            if (Settings.hasUi) {
                if (Settings.promptScreen)
                    io.addScreen(Settings.defHome, Settings.defRoom, false);

                if (Settings.promptClick)
                    io.addClick(Settings.defClick);

                if (Settings.promptTileOnly)
                    io.addTileOnly(Settings.defTileOnly);

                if (Settings.promptAuto)
                    io.addAuto(Settings.defAuto, false);

                // No stop prompt when stop is forced or the device is tri-state.
                if (Settings.promptStop &&
                    !Settings.forceStop &&
                    !(Device is SOLNOTECTriStateDevice))
                    io.addStop(Settings.defStop);

                if (Settings.promptFeedback)
                    io.addFeedback(false);

                if (Settings.promptPin)
                    io.addPinCode(Settings.forcePin);
            }

            // Runs whether or not hasUi is set.
            io.addMissingUI(Settings.defHome, Settings.defRoom, Settings.defClick, Settings.defFeedback,
                Settings.defTileOnly);

            if (Settings.promptPolling)
                io.addPolling(Device, Settings.defPolling);

            // Shade time takes precedence; transition is prompted only without it.
            if (Settings.promptShadeTime)
                io.addShadeTransition(5);
            else if (Settings.promptTransition)
                io.addTransition(5, 5);

            if (Settings.promptDrapeType)
                io.addDrapeType(Settings.defDrapeType);

            if (Settings.promptShadeStop)
                io.addStop(Settings.defStop);

            if (Settings.promptFields) {
                io.addControlsTitle(Settings.uiTitle);

                io.addControlsClose(Settings.iconClose, Settings.textClose, Settings.uiClose, Settings.uiCloseFeedback);
                io.addControlsOpen(Settings.iconOpen, Settings.textOpen, Settings.uiOpen, Settings.uiOpenFeedback);
            }
        }

        /// <summary>
        ///  Once all the controls have been established in the driver context (for example,
        ///  updateTransition or updateState). We can use this method to fold in any global settings
        ///  - such as whether the device has polling and establish the pollingUpdate context.
        /// </summary>
        public void pollingExtension() {
            if (!Device.hasPolling)
                return;

            io.addPolling(Device, false);
        }

        /// <summary>
        /// Used as the polling scope and as SOLNOTECPolling.ambient during apply.
        /// </summary>
        public virtual object pollingScope {
            get { return this; }
        }

        private SOLNOTECPolling _SOLNOTECPolling;

        /// <summary>
        ///  Starts the polling cycle timer if base.hasPolling is set to true.
        ///  This should be separete method from the the updateDevice methods in extensions
        ///  that are driving the new settings. In all other cases it is recommended to use
        ///  base.enablePolling.
        /// </summary>
        public void startPolling() {
            onConsole?.Invoke(
                string.Format(ab.ka(843457882), _hasPolling, _pollingSeconds));

            // Shares the lock with the timers and Dispose.
            lock (resyncPropertiesLock) {
                _SOLNOTECPolling?.Dispose();
                _SOLNOTECPolling = null;

                // Checked inside the same lock Dispose uses to set the flag, so a start racing
                // Dispose cannot leave a live polling object behind.
                if (isDisposing())
                    return;

                // The previous polling is already disposed, so this call also works as a stop when
                // either flag is false, and as a restart otherwise.
                if (_hasPolling == false || Device.hasPolling == false)
                    return;

                var polling = new SOLNOTECPolling {
                    scope = pollingScope,
                    onException = onException,
                    onTimedout = Device.pollingUpdate
                };

                polling.Start(_pollingSeconds);
                // Stored only after Start returns; if Start throws, the field stays null.
                _SOLNOTECPolling = polling;
            }
        }

        /// <summary>
        ///  Stops the polling cycle timer.
        /// </summary>
        public void stopPolling() {
            onConsole?.Invoke(ab.ka(843457809));

            lock (resyncPropertiesLock) {
                _SOLNOTECPolling?.Dispose();
                _SOLNOTECPolling = null;
            }
        }

        /// <summary>
        ///  This method is reserved by the driver or extension to register a complete set of attributes in an
        ///  entity. This is usually done by the driver or extension per device model. To use this method, simply
        ///  overwrite the default empty method in your extension and do not call this base method.
        /// </summary>
        public virtual void insertAttributes() {
        }

        /// <summary>
        ///  Beginning of properties registration process. The order in which things are registered is
        ///  critical and the order is defined by SIMPL Windows and should not be changed.
        ///  SIMPL Windows establishes an ORDINAL for the signals that are established by the
        ///  default signals registered. Failing to follow the list documented below will result in
        ///  invalid signal index mapping. This can be corrected by editing the corresponding CPZ file
        ///  for the driver. It can also be corrected by editing the signal placement in the CPZ. In
        ///  any configuration it is best to follow the documented order.
        /// </summary>
        public void beginProperties(string item = "") {
            onConsole?.Invoke(
                string.Format(ab.ka(843457849), item, Device.Name, Settings.promptPin));

            // Main must be created before UI. onError checks only the UI key but indexes and casts
            // the Main string entries.
            establishPropertiesMain();
            establishPropertiesUI();
        }

        public void establishPropertiesUI() {
            Properties[ab.ka(843490372)] = new SOLNOTECProperty<string>(this, ab.ka(843490372)
                , null, null, null, null, false, true, false, null, null, null, null, null);
        }

        public void removePropertiesUI() {
            if (!Properties.ContainsKey(ab.ka(843490372)))
                return;

            // The property's own Remove runs before its dictionary entry is dropped.
            Properties[ab.ka(843490372)].Remove();
            Properties.Remove(ab.ka(843490372));
        }

        public void establishPropertiesMain() {
            Properties[ab.ka(843490463)] = new SOLNOTECProperty<string>(this, ab.ka(843490463), null, null, null, null
                , false, true, false, null, null, null, null, null);
            Properties[ab.ka(843490427)] = new SOLNOTECProperty<string>(this, ab.ka(843490427), null, null, null, null
                , false, true, false, null, null, null, null, null);
            Properties[ab.ka(843490444)] = new SOLNOTECProperty<string>(this, ab.ka(843490444), null, null, null, null
                , false, true, false, null, null, null, null, null);
            Properties[ab.ka(843490492)] = new SOLNOTECProperty<string>(this, ab.ka(843490492), null, null, null, null
                , false, true, false, null, null, null, null, null);
            Properties[ab.ka(843490479)] = new SOLNOTECProperty<string>(this, ab.ka(843490479), null, null, null, null
                , false, true, false, null, null, null, null, null);
            Properties[ab.ka(843490349)] = new SOLNOTECProperty<bool>(this, ab.ka(843490349), null, null, null, null
                , false, true, false, null, null, null, null, null);
        }

        public void beginActions(string item = "") {
            onConsole?.Invoke(string.Format(ab.ka(843457986), item, Device.Name, Settings.hasActions));
        }

        public void beginEvents(string item = "") {
            onConsole?.Invoke(string.Format(ab.ka(843458031), item, Device.Name, Settings.hasEvents));
        }

        /// <summary>
        ///  This method is the framework's main entry point into the configurable entity which includes all of its associated resources.
        ///  <value>Called anytime a value or set of values needs to be applied to the configuration controller</value>
        /// </summary>
        /// <param name="action">
        ///  name="action" Action code that was used to place driver or extension into
        ///  Initialization, Cancel or Apply source. Can be executed or ignored.
        /// </param>
        /// <param name="stepId">name="stepId" Action step the UI is located at.</param>
        /// <param name="values">name="values" Map of values used to provide external information to this driver or extension.</param>
        /// <returns>Configuration item error.</returns>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke(string.Format(ab.ka(843457929), action, stepId));

            // Set before the early returns, so ignored steps and Cancel also update the ambient
            // scope.
            SOLNOTECPolling.ambient = pollingScope;
            // A fresh dictionary on each apply, so the result reports only this pass's errors.
            eDict = new Dictionary<string, string>();

            // This step is acknowledged with no errors and nothing else is touched: timers, saved
            // values and io keep their state.
            if (stepId == ab.ka(843492144))
                return null;

            // Cancel returns before stopTimers and holdSaved, so running timers and saved values
            // stay as they are.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Cancel)
                return null;

            initializing = true;
            isInitialized = false;
            stopTimers();

            // Saved values stay held until resendProperties or the reset timer releases them.
            io?.holdSaved();

            try {
                io.Update(values);

                // Starts false so that a configuration without the period attribute leaves polling
                // off.
                _hasPolling = false;
                if (Attributes.ContainsKey(ab.ka(843505156))) {
                    bool pollingEnabled = (Attributes.ContainsKey(ab.ka(843504055)))
                        ? io.getBool(ab.ka(843504055))
                        : true;

                    _pollingSeconds = (int) io.getLong(ab.ka(843505156));
                    // Polling needs both the enable flag and a positive period. The flag counts as
                    // true when its attribute is absent, so a period of 0 turns polling off.
                    _hasPolling = pollingEnabled && (_pollingSeconds > 0);

                    // Clamps to [max(1, pollingMin), max(pollingMin, pollingMax)]. With pollingMin
                    // 5 and pollingMax 60, a value of 2 becomes 5 and 300 becomes 60. With
                    // pollingMin 0 the lower bound is 1.
                    if (_hasPolling)
                        _pollingSeconds = Math.Min(Math.Max(_pollingSeconds, Math.Max(1, Device.pollingMin)),
                            Math.Max(Device.pollingMin, Device.pollingMax));
                }

                initializeHasAuto();
                initializeFeedbackOnly();
                initializeFields();

                updateTransition();
                updateState();

                onConsole?.Invoke(string.Format(ab.ka(843463280), isEnabled));
                // initializing is left true on both return paths. Only onBegin and onEnd change it
                // in this file.
                return handleApplyConfigurationItemsReturn();
            }
            catch (Exception e) {
                onException(ab.ka(843463180), e);
            }

            // Reached only after an exception; errors already in eDict are still reported.
            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
            onConsole?.Invoke(string.Format(ab.ka(843463384), eDict.Count, _isConfiguring));

            // While a guarded apply is running (_isConfiguring true), the guard's finally picks
            // the timer, so it is not armed twice. The serial controller calls
            // ApplyConfigurationItems directly, outside the guard, so the timer is picked here.
            if (!_isConfiguring) {
                if (eDict.Count == 0)
                    initializeEnabler();
                else
                    resetProperties();
            }

            if (eDict.Count > 0)
                return new ConfigurationItemErrors(eDict, eDict.Values.ToList()[0]);

            return null;
        }

        private bool _isConfiguring;

        private ConfigurationItemErrors applyConfigurationGuarded(
            DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func,
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke(string.Format(ab.ka(843463317), action, stepId));

            ConfigurationItemErrors itemErrors = null;

            _isConfiguring = true;

            try {
                itemErrors = func(action, stepId, values);
            }
            finally {
                // This finally runs even when func throws, and then itemErrors is still null, so
                // initializeEnabler arms the resend timer before the exception leaves this method.
                _isConfiguring = false;

                if (itemErrors == null)
                    initializeEnabler();
                else
                    resetProperties();
            }

            return itemErrors;
        }

        private SOLNOTECTimer _pingTimer;
        private SOLNOTECTimer _enablerTimer;

        /// <summary>
        /// Used after an apply with errors. The reset timer only releases held saved values
        /// (onResetTimerExpired) and does not resend properties.
        /// </summary>
        private void resetProperties() {
            onConsole?.Invoke(ab.ka(843463354));

            lock (resyncPropertiesLock) {
                _pingTimer?.Dispose();
                _pingTimer = null;

                _enablerTimer?.Dispose();
                _enablerTimer = isDisposing()
                    ? null
                    : new SOLNOTECTimer(onResetTimerExpired, 5, false);
            }
        }

        private void stopTimers() {
            onConsole?.Invoke(ab.ka(843463490));

            lock (resyncPropertiesLock) {
                _pingTimer?.Dispose();
                _enablerTimer?.Dispose();

                _pingTimer = null;
                _enablerTimer = null;
            }
        }

        /// <summary>
        /// Arms the resend timer and drops the reset timer. The two timers are never armed
        /// together, and neither is armed once disposal has begun.
        /// </summary>
        private void initializeEnabler() {
            onConsole?.Invoke(ab.ka(843463531));

            lock (resyncPropertiesLock) {
                _enablerTimer?.Dispose();
                _enablerTimer = null;

                _pingTimer?.Dispose();
                _pingTimer = isDisposing()
                    ? null
                    : new SOLNOTECTimer(resendProperties, 5, false);
            }
        }

        private bool _isDisposing;
        private bool isDisposing() => _isDisposing;
        private void setDisposing(bool value) => _isDisposing = value;

        public override void Dispose() {
            onConsole?.Invoke(ab.ka(843463472));

            try {
                lock (resyncPropertiesLock) {
                    // Set under the lock that every timer and polling creator also takes, so none
                    // of them can arm anything after this point.
                    setDisposing(true);

                    _pingTimer?.Dispose();
                    _enablerTimer?.Dispose();

                    _pingTimer = null;
                    _enablerTimer = null;

                    _SOLNOTECPolling?.Dispose();
                    _SOLNOTECPolling = null;
                }

                // Saved values still held from an unfinished apply are released here, outside the
                // lock.
                if (io != null && io.isHolding)
                    io.releaseSaved();
            }
            catch (Exception e) {
                onException(ab.ka(843463472), e);
            }

            // Runs even if the cleanup above threw, since that exception is caught and logged.
            base.Dispose();
        }

        public bool heardFromHome {
            get { return _heardFromHome; }
        }

        private bool _heardFromHome;
        private void setHeardFromHome(bool heard) => _heardFromHome = heard;

        public void commandArrived() {
            setHeardFromHome(true);
        }

        public void resendOnline() {
            try {
                ICPLLCProperty available;

                if (!Properties.TryGetValue(ab.ka(843492821), out available) || available == null)
                    return;

                // A false or non-boolean availability value clears heardFromHome, so the next true
                // value is announced again.
                if (!((available as SOLNOTECProperty<bool>)?.Value ?? false)) {
                    setHeardFromHome(false);
                    return;
                }

                // Once any command has reached GetCommand, the availability value is no longer
                // rewritten.
                if (heardFromHome)
                    return;

                onConsole?.Invoke(ab.ka(843463644));

                if (available is SOLNOTECProperty<bool> availableFlag) {
                    // Written false then true, so the value ends true as before but is written
                    // twice rather than set to what it already holds.
                    availableFlag.Value = false;
                    availableFlag.Value = true;
                }
                else
                    available.Resend();
            }
            catch (Exception e) {
                onException(ab.ka(843463644), e);
            }
        }

        public void resendProperties() {
            onConsole?.Invoke(string.Format(ab.ka(843463655), Properties.Count));

            try {
                // Released before the resend so that the resent values include any held saved
                // state.
                io?.releaseSaved();

                // ToList takes a snapshot, so Properties can change during Resend without breaking
                // the loop. All resends go out in one batch.
                using (PropertyChangeTracker.StartBatchedUpdate()) {
                    foreach (var prop in Properties.Values.ToList())
                        prop?.Resend();
                }

                // Called only after every resend has succeeded, never after an exception.
                onResent?.Invoke();
            }
            catch (Exception e) {
                onException(ab.ka(843463606), e);
            }
        }

        public Action onResent;

        /// <summary>
        ///  Enables the default definition property to True. This means the driver or
        ///  extension will activate the user interface by default and expose the user
        ///  controls in the configure method for the driver or extension.
        /// </summary>
        public virtual void enableUIDefinition() {
            onConsole?.Invoke(string.Format(ab.ka(843462725), Properties.ContainsKey(ab.ka(843490372))));

            if (!Properties.ContainsKey(ab.ka(843490372)))
                return;

            // Re-reads both flags from io, overriding any values disableUIDefinition set.
            Settings.hasClick = io.getBool(ab.ka(843497972));
            Settings.hasTileOnly = io.getBool(ab.ka(843499175));
            updateUiDefinition();
        }

        /// <summary>
        ///  Disables the default definition property to False. This means the driver or
        ///  extension will deactivate the user interface by default and expose a disabled
        ///  message to the user. This is useful if a driver or extension has dependent modules
        ///  or configuration settings that fail.
        /// </summary>
        /// <param name="message">The message describing why the user interface is disabled.</param>
        /// <param name="click">Is set within the user interface value for hasClick to true/false (defaults to false).</param>
        /// <param name="tile">Is set within the user interface tileOnly to true/false (defaults to true).</param>
        public virtual void disableUIDefinition(string message = "", bool click = false, bool tile = true) {
            onConsole?.Invoke(string.Format(ab.ka(843462678), Properties.ContainsKey(ab.ka(843490372))));

            if (!Properties.ContainsKey(ab.ka(843490372)))
                return;

            Settings.hasClick = click;
            Settings.hasTileOnly = tile;

            updateUiDefinition();
        }

        /// <summary>
        ///  Updates the properties for the <value>UIDefinition.js</value>.
        ///  <p>Overrides</p>The user interface can be established in the driver extension
        ///  or host links. This property will override the extension host
        ///  when changes or alterations are being made.
        /// </summary>
        public virtual void updateUiDefinition() {
            onConsole?.Invoke(string.Format(ab.ka(843462690), Settings.hasClick, Settings.hasTileOnly,
                Settings.hasHome, Settings.hasRoom));
        }

        public virtual bool doNotUpdate() {
            onConsole?.Invoke(string.Format(ab.ka(843462805), _hasError, initializing, isLicensed));
            // Updates are held while an error is set, while initializing, or while unlicensed.
            return _hasError || initializing || !isLicensed;
        }

        private Action<string> _toConsole;

        public Action<string> toConsole {
            get { return _toConsole; }
        }

        public Action<string> onConsole {
            // Null unless testing, so every onConsole?.Invoke does nothing outside testing. The
            // setter still stores the sink, and toConsole returns it either way.
            get { return _isTesting ? _toConsole : null; }
            set { _toConsole = value; }
        }

        public virtual void onBegin() {
            onConsole?.Invoke(ab.ka(843462996));
            initializing = true;
            onError(ab.ka(843463002), ab.ka(843463031), false);
        }

        public virtual void onEnd() {
            onEnd(false);
        }

        public virtual void onEnd(bool reset) {
            onConsole?.Invoke(string.Format(ab.ka(843463015), reset));
            // Only onEnd(true) clears an error; onEnd() keeps it.
            if (reset)
                _hasError = false;

            initializing = false;
            isInitialized = false;
            // initializing and isInitialized were both just cleared, so onUpdate calls
            // onInitialize.
            onUpdate();
        }

        public virtual void onException(string area, Exception ex) {
            onErrorLog(area + ab.ka(843508567) + ex.Message);
            ErrorLog.Exception(area, ex);
        }

        public virtual void onIsLicensed() {
            enableUIDefinition();
            // The UI definition is enabled before the error is cleared and initialization
            // restarts.
            onEnd(true);
        }

        public virtual void onLicenseExpired() {
            onError(ab.ka(843462935), ab.ka(843462925));
        }

        public virtual void onInvalidLogin() {
            onError(ab.ka(843462968), ab.ka(843462925));
        }

        public virtual void onInvalidURL() {
            onError(ab.ka(843463124), ab.ka(843462925));
        }

        public virtual void onDuplicatePort() {
            onError(ab.ka(843463110), ab.ka(843462925));
        }

        private bool __hasError;

        public bool _hasError {
            get { return __hasError; }
            set { __hasError = value; }
        }

        public virtual void onError(string message, string icon = "icAlertRegular", bool hasError = true) {
            onConsole?.Invoke(string.Format(ab.ka(843463165), message, icon, hasError,
                Properties.ContainsKey(ab.ka(843490372))));

            // The first error wins: later errors are ignored until onEnd(true) clears _hasError.
            if (_hasError)
                return;

            // onBegin passes false, so its message is shown but a real error can still follow.
            _hasError = hasError;

            // The error flag is recorded even when no UI property exists.
            if (!Properties.ContainsKey(ab.ka(843490372)))
                return;

            // The four entries must exist as string properties; beginProperties creates them
            // together with the UI key.
            using (PropertyChangeTracker.StartBatchedUpdate()) {
                ((SOLNOTECProperty<string>) Properties[ab.ka(843490463)]).Value = icon;
                ((SOLNOTECProperty<string>) Properties[ab.ka(843490427)]).Value = string.Empty;
                ((SOLNOTECProperty<string>) Properties[ab.ka(843490492)]).Value = message;
                ((SOLNOTECProperty<string>) Properties[ab.ka(843490479)]).Value = message;
            }

            disableUIDefinition(message);
        }

        public void onErrorLog(string message) {
            ErrorLog.Error(ab.ka(843463048) + _module + ab.ka(843463103));
            ErrorLog.Error(ab.ka(843463048) + _module + ab.ka(843508567) + message);
            ErrorLog.Error(ab.ka(843463048) + _module + ab.ka(843463103));

            // onConsole is already null outside testing; this return also skips building the
            // strings.
            if (isTesting == false)
                return;

            onConsole?.Invoke(ab.ka(843463048) + _module + ab.ka(843464261));
            onConsole?.Invoke(ab.ka(843463048) + _module + ab.ka(843508567) + message);
            onConsole?.Invoke(ab.ka(843463048) + _module + ab.ka(843464261));
        }

        public virtual void onClear(string message) {
        }

        public virtual void onInitialize() {
        }

        public virtual void onUpdate() {
            onConsole?.Invoke(string.Format(ab.ka(843464291), isInitialized, initializing));

            if (initializing)
                return;

            if (!isInitialized)
                onInitialize();
        }

        public DriverEntityValue getDriverEntityObject(object value) {
            return CreateValueForObject(value);
        }

        public DriverEntityValue getDriverEntityObjects<T>(IEnumerable<T> value) {
            return CreateValueForObjects(value);
        }

        public DriverEntityValue getDriverEntity<T>(IEnumerable<KeyValuePair<string, T>> value) {
            return CreateValueForEntries(value);
        }

        public EntityTypeInstance getTypeInstance(string typeName) {
            return TypeLookup(typeName);
        }

        public void publishChildren(IEnumerable<ConfigurableDriverEntity> add, IEnumerable<string> remove) {
            onConsole?.Invoke(ab.ka(843464241));
            UpdateSubControllers(add, remove);
        }

        /// <summary>
        /// Releases held saved values without resending any property.
        /// </summary>
        private void onResetTimerExpired() => io?.releaseSaved();
    }
}
