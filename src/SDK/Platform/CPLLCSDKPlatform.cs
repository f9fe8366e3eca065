using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Attributes;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Bootstrap;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Options;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Events;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace SOLNOTEC.SDK.Platform
  {
  /// <summary>
    /// CPLLCSDKPlatform: Base Driver entity for implementing the SDK in simpl+ and cpz.
    /// <para>This driver shim will also need a similarly named simpl+ symbol.</para>
    /// </summary>
    /// <id>CPLLCSDKPlatform</id>
    public partial class CPLLCSDKPlatform: ReflectedAttributeDriverEntity ,IPlatform, ICPLLCConfigurable
    {
      #region Public Fields

      public event sendBool onPlatformLicense;                                                                                  // Inform any paired extensions that the license state changed
      public event sendBool onPlatformDebug;                                                                                    // Inform any paired extensions they may need to check there debugging settings
      public event sendNothing onPlatformDisconnect;                                                                            // Time to disconnect          
      #endregion
      #region Private Fields

      internal LicenseKey license { get; set; } = new LicenseKey(System.Reflection.Assembly.GetExecutingAssembly(), 7200);      // License object for checking at build time
      internal SOLNOTECDebugSwitch DebugSwitch { get; set; }                                                                    // Debug switch and log sink for this module
      internal bool isDebugging { get; set; }                                                                                   // Current debugging state
      internal List<ConfigurableDriverEntity> subEntities { get; set; } = new List<ConfigurableDriverEntity>();                 // Collection of paired devices
      internal List<string> removedSubControllers { get; set; } = new List<string>();                                           // Collection of devices removed since the last publish
      internal Dictionary<string, IPlatformExtension> pairedList { get; set; } = new Dictionary<string, IPlatformExtension>();   // Collection of objects bridging device models to ux
      Dictionary<string, ConfigurableDriverEntity> knownSubControllers = new Dictionary<string, ConfigurableDriverEntity>();     // Collection of configurable objects that should be cleaned up externally
      Dictionary<string, DeviceUxCategory> knownSubEntities = new Dictionary<string, DeviceUxCategory>();                        // Collection of known device ids and their ux category
      /// <summary>
      /// Ids are added under lockSubEntities before linking and removed once pairedList holds the
      /// extension or pairing fails.
      /// </summary>
      HashSet<string> pairingDevices = new HashSet<string>();                                                                   // Track in progress pairings.  Multiple events may fire at the same time
      /// <summary>
      /// Filled by unpair and released in the finally blocks of repairRelay and rebuildPairs.
      /// </summary>
      HashSet<string> blockedIds = new HashSet<string>();                                                                       // Track not added duplicates so we can allow events again later
      Dictionary<string, string> hvacNames = new Dictionary<string, string>();                                                  // Device name overrides sent before the hvac overview existed
      readonly object lockToPair = new object();                                                                                // Mutual exclusion primitive for re-pairing
      readonly object hvacOverviewLock = new object();                                                                          // Mutual exclusion primitive for first time creation of the hvac overview
      readonly object lockPublish = new object();                                                                               // Mutual exclusion primitive for publishing
      readonly object lockSubEntities = new object();                                                                           // Mutual exclusion primitive for the paired list
      readonly object lockManagedList = new object();                                                                           // Mutual exclusion primitive for sub entities and managed keys collection
      bool hvacOverviewAttempted = false;                                                                                       // True once creating the hvac overview failed, so it is not tried again
      #endregion
      #region Protected Fields
      internal string moduleName { get; set; }                                                                                  // Module name handed in by the shell
      internal string licenseID { get; set; }                                                                                   // Product id used by the license object
      internal string HATMaskPanels { get; set; }                                                                               // Home switch key handed to the license object
      internal Dictionary<string, ICPLLCAttribute> configurablesAttributeMap { get; set; } = new Dictionary<string, ICPLLCAttribute>();   // Get and cache attribute information for configurable entities
      internal DriverControllerCreationArgs args { get; set; }                                                                  // main ctor parameters.  mainly filename and path
      internal DriverImplementationResources resources { get; set; }                                                            // main ctor parameters.  for instance serial layer
      internal DataDrivenConfigurationControllerArgs configurationArgs { get; set; }                                            // Wrapper class for an easy way to access the above
      internal CPLLCIO config { get; set; }                                                                                     // Wrapper class with registers for storing some simple data
      internal Dictionary<string, string> propertyErrors { get; set; } = new Dictionary<string, string>();                      // Collection of errors for user
      private string serialChannel = string.Empty;                                                                              // track the serial channel, so we dont create more that speced by user
      string _Directory;
      DriverEntityTransportTxChannel transport;
      string _tempScale = string.Empty;
      bool _useNativeShades = false;                                                                                            // for paired shades
      bool _useNativeFans = false;                                                                                              // for paired fans
      bool hadShadeWindowKey = false;                                                                                           // remember if the value has been determined yet
      bool hadFanWindowKey = false;                                                                                             // remember if the value has been determined yet
      bool _useHVACOverview = false;                                                                                            // paired with an hvac overview
      string hvacPairedName = HVAC_OVERVIEW_NAME;                                                                               // name of the hvac overview
      /// <summary>
      /// Ordinal comparison. This set is also the lock guarding keyedRelayTimer.
      /// </summary>
      HashSet<string> keyRelayIDs = new HashSet<string>(StringComparer.Ordinal);                                                // ids of keyed relays that should be paired as lights
      bool keyRelayIDsLoaded = false;                                                                                           // keyed relay ids were read from the saved configuration
      Dictionary<string, Func<bool, IPlatformExtension>> originalRemakes = new Dictionary<string, Func<bool, IPlatformExtension>>();// how to rebuild the original extension of a keyed relay
      CPLLCSDKPairedHVACOverview hvacPaired = null;                                                                             // the paired hvac overview, if any
      IDictionary<string, PlatformManagedDevice> managedDevices = new Dictionary<string, PlatformManagedDevice>();              // automatically updated when extensions are paired or removed
      readonly object lockReset = new object();                                                                                 // Mutual exclusion when resetting polling for an error reason
      SOLNOTECTimer resendOnlineTimer = null;                                                                                   // Periodically asks paired extensions to resend their online state
      SOLNOTECPolling polling = null;                                                                                              // If communication errors out, keep trying to re establish it
      /// <summary>
      /// Generation counter incremented by close. Reset callbacks carry the generation they were
      /// queued with.
      /// </summary>
      int backoffIndex = 0;
      bool init = true;                                                                                                         // Used once
      bool firstLoad;                                                                                                           // True while applying the first load of the configuration
      /// <summary>
      /// Thread running a link from reset, and the generation it started with. Both are used by
      /// linkAgain.
      /// </summary>
      Thread linkThread;
      int linkDepth;
      /// <summary>
      /// Set only by close(true), from Dispose. Read outside locks, hence volatile.
      /// </summary>
      volatile bool dead;
      HashSet<string> deviceErrorsToAppear = new HashSet<string>();                                                             // New errors
      bool usedNativeShades = false;                                                                                            // native shade state the paired shades were built with
      bool usedNativeFans = false;                                                                                              // native fan state the paired fans were built with
      int shadeWindowKeyInProgress = 0;                                                                                         // Atomic Interlocked guard that allows only one shade pair/unpair job to run concurrently.
      int fanWindowKeyInProgress = 0;                                                                                           // Atomic Interlocked guard that allows only one fan pair/unpair job to run concurrently.
      SOLNOTECTimer keyedRelayTimer = null;                                                                                     // Delays re-applying keyed relay pairings
      Action<string> logWriter;                                                                                                 // Console writer
      #endregion
      #region Interactive Initializers

      /// <summary>
      /// IPlatform install dev.  Called from the shell.
      /// </summary>
      /// <id>CPLLCSDKPlatform-CPLLCSDKPlatform</id>
      /// <param name="args">Static file parameters required for configuration.</param>
      /// <param name="resources">Communication layers.</param>
      /// <param name="device">Implemented device class that is to be bridged</param>
      /// <param name="module">Module name.</param>
      /// <param name="licenseID">Product id used for licensing.</param>
      public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string licenseID) : base(CPLLCSDKPlatform.PropertyId) {
        SOLNOTECPolling.ambient = this;

        this.args = args;
        this.resources = resources;
        Device = device;
        moduleName = module;
        this.licenseID = licenseID;

        DebugSwitch = new SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());
        logWriter = new Action<string>(writeLog);
        isDebugging = DebugSwitch.isOn;
        onConsole?.Invoke($"onDebugging {isDebugging}");

        establishLicense();
        establishDebugging();
        configurationArgs = DataDrivenConfigurationControllerArgs.FromResources(this.args, this.resources, ControllerId);

        Directory = args.DriverDataDirectoryPath;
        resendOnlineTimer = new SOLNOTECTimer(onResendOnlineTimer, 60.0, true, false);
        }

      #endregion
      #region Public Properties

      /// <id>IPlatform</id>
      /// <remarks>ConfigurationController</remarks>
      public DataDrivenConfigurationController ConfigurationController { get; set; }

      internal SOLNOTECLogger Logger
        {
        get { return DebugSwitch.Logger; }
        }

      private void writeLog(string message)
        {
        DebugSwitch.Log(message);
        }

      /// <remarks>Device</remarks>
      public SOLNOTECBaseDevice Device { get; set; }
      /// <remarks> Path to the active config files for the platform/extension.</remarks>
      public string Directory
        {
        get { return _Directory; }
        set { _Directory = value; }
        }
      public DriverEntityTransportTxChannel Transport
        { get { return transport; }
        private set { transport = value; } }

      /// <id>CPLLCSDKPlatform-TempScale</id>
      public string tempScale
        {
        get { return _tempScale; }
        private set { _tempScale = value; }
        }
      /// <remarks>UseNativeShadeKeys</remarks>
      public bool useNativeShades
        {
        get { return _useNativeShades; }
        private set { _useNativeShades = value; }
        }

      /// <remarks>UseNativeFanKeys</remarks>
      public bool useNativeFans
        {
        get { return _useNativeFans; }
        private set { _useNativeFans = value; }
        }
      protected bool useHVACOverview
        {
        get { return _useHVACOverview; }
        set { _useHVACOverview = value; }
        }                                                                            // Use paired HVAC Overview
      /// <id>CPLLCSDKPlatform-HvacOverviewName</id>
      protected string hvacOverviewName
        {
        get { return hvacPairedName; }
        set { hvacPairedName = value; }
        }
      /// <remarks> HomeID </remarks>
      internal bool isKeyedToHome
        {
        get { return configurablesAttributeMap.ContainsKey(OPTION_HOME_IDS); }
        }                                                                               // Option asked for keyed relays
      /// <summary>
      /// Reference to the paired device that may be used for HVAC UX.
      /// </summary>
      protected CPLLCSDKPairedHVACOverview hvacOverview
        { get { return hvacPaired; }
        private set { hvacPaired = value; } }
      /// <summary>
      /// Paired devices as initialized by the platform.
      /// </summary>
      [EntityProperty(Id = "platform:managedDevices")]
      public IDictionary<string, PlatformManagedDevice> ManagedDevices
        {
        get { return managedDevices; }
        set { managedDevices = value; }
        }
      #endregion
      #region Protected Methods

      private void onResendOnlineTimer()
        {
        try {
          List<IPlatformExtension> all;
          // Snapshot under the lock, so resendOnline runs without holding lockSubEntities.
          // Extensions not derived from CPLLCSDKExtensionBase are skipped.
          lock (lockSubEntities) { all = pairedList.Values.ToList(); }
          foreach (IPlatformExtension extension in all)
            { (extension as CPLLCSDKExtensionBase)?.resendOnline(); }
          }
        catch (Exception e) { onException("onSOLNOTECMonthTimer", e); }
        }
      /// <summary>
      /// Method that sets up the debug switch object and calls the background process.
      /// </summary>
      /// <id>CPLLCSDKPlatform-establishDebugging</id>
      protected void establishDebugging()
      {
        onConsole?.Invoke($"useDebugging");
        DebugSwitch.onException = new Action<string, Exception>(onException);
        DebugSwitch.onConsole = isDebugging ? toConsole : null;
        DebugSwitch.onChanged = new Action<bool>(onDebugger);
        DebugSwitch.Start();
        }
        /// <summary>
        /// Method that updates activities when the debugging setting changes.
        /// </summary>
        /// <id>CPLLCSDKPlatform-handleDebug</id>
        protected virtual void handleDebug()
        {
        bool wasDebugging = DebugSwitch.isOn;
        // Nothing is done when the cached state already matches, so onPlatformDebug fires once per
        // change.
        if (wasDebugging == isDebugging) { return; }
        isDebugging = wasDebugging;
        DebugSwitch.onConsole = wasDebugging ? toConsole : null;
        onConsole?.Invoke($"handleDebug {wasDebugging}");
        if (config != null)
            { config.onConsole = wasDebugging ? toConsole : null; }
        onPlatformDebug?.Invoke(wasDebugging);
        }
      /// <summary>
      /// Method for the connected device to get the hint that its gone.
      /// </summary>
      /// <id>CPLLCSDKPlatform-handleDisconnect</id>
      protected virtual void handleDisconnect()
        {
        onConsole?.Invoke($"handleDisconnect");
        onPlatformDisconnect?.Invoke();
        }
      #region Core Lifecycle Management

      /// <summary>
      /// Disposes timers, polling, licensing and paired extensions.
      /// </summary>
      public override void Dispose()
        {
        onConsole?.Invoke("Dispose");

        // Removing a new delegate instance works because delegate equality compares target and
        // method.
        if (Transport != null)
          { Transport.DataReceived -= new EventHandler<GenericEventArgs<string>>(serialReceived); }

        resendOnlineTimer?.Dispose();
        // Same lock setKeyedRelay uses when replacing the timer.
        lock (keyRelayIDs)
          { keyedRelayTimer?.Dispose(); }
        license?.Dispose();
        DebugSwitch?.Dispose();
        // Sets dead before extensions are disposed. A pairing still in progress then disposes its
        // own extension instead of storing it.
        close(true);

        List<IPlatformExtension> pairedSnapshot;
        lock (lockSubEntities)
          { pairedSnapshot = pairedList.Values.ToList(); }

        foreach (var ext in pairedSnapshot)
          { disposeExtension(ext); }

        SOLNOTECPolling.release(this);
        base.Dispose();
        }

      /// <summary>
      /// Notes we are going for a retry and queues it on the polling backoff.
      /// </summary>
      protected void linkAgain(Action link)
        {
        onConsole?.Invoke("linkAgain");
        lock (lockReset)
          {
          if (dead) { return; }
          // A link started by reset may queue another retry only while its generation is still
          // current. If another thread ran close meanwhile, backoffIndex moved past linkDepth and
          // the request is dropped. A close on this same thread moves linkDepth with it, so such a
          // request is still accepted.
          if (linkThread == Thread.CurrentThread && linkDepth != backoffIndex)
            {
            onConsole?.Invoke("linkAgain Bail out as we are already trying to link again");
            return;
            }
          int generation = backoffIndex;
          // One polling object serves a whole run of retries. It is created and started only when
          // none exists, and every call reports one more failure.
          bool spawn = polling == null;
          if (spawn)
            {
            polling = new SOLNOTECPolling();
            polling.scope = this;
            polling.onException = new Action<string, Exception>(onException);
            polling.backoffMaximum = 900;
            }
          // The callback is replaced on every call, so only the latest link action and its
          // generation fire when polling times out.
          polling.onTimedout = () => { reset(link, generation); };
          if (spawn) { polling.Start(60); }
          polling.Failed();
          }
        }
      /// <summary>
      /// Call back out of Polling down the pipeline.
      /// </summary>
      private void reset(Action link, int generation)
        {
        onConsole?.Invoke($"reset {generation}");
        lock (lockReset)
          {
          // Each close increments backoffIndex, so a callback queued before it carries an old
          // generation and does nothing.
          if (dead || generation != backoffIndex) { return; }          // Stale request from an earlier link attempt
          linkThread = Thread.CurrentThread;
          linkDepth = generation;                                 // Store the state when we called reset
          }
        try
          {
          if (link == null) { return; }
          link.Invoke();
          }
        finally
          {
          // Clearing linkThread in finally keeps a throwing link from leaving this thread marked
          // as the one mid-link.
          lock (lockReset) { linkThread = null; }
          }
        }
      /// <summary>
      /// Used by extensions after they try to linkAgain and signal a close
      /// </summary>
      protected void linkDone()
        {
        onConsole?.Invoke("linkDone");
        close(false);
        }
      private void close(bool removeFromReconnect)
        {
        onConsole?.Invoke($"close {removeFromReconnect}");
        SOLNOTECPolling oldPolling;
        lock (lockReset)
          {
          if (removeFromReconnect) { dead = true; }
          // Bumping the generation invalidates every queued reset. After Dispose, dead also stops
          // later retries and pairings.
          backoffIndex++;
          if (linkThread == Thread.CurrentThread) { linkDepth = backoffIndex; }
          oldPolling = polling;
          polling = null;
          }
        // The old polling object is disposed after lockReset is released.
        oldPolling?.Dispose();
        }
      #endregion
      #region SOLNOTEC Options

      /// <summary>
      /// Method that sets up the license object.
      /// </summary>
      /// <id>CPLLCSDKPlatform-establishLicense</id>
      /// <remarks>  Called from ctor.</remarks>
      protected void establishLicense()
      {
        onConsole?.Invoke($"establishLicense {license.isLicensed}");
        license.setID(licenseID);
        license.onLicensed = new Action(onLicensed);
        }
      #region SOLNOTEC Config

      #region IPlatform Implementations

      /// <id>IPlatformExtensionInfo-1</id>
      /// <summary>
      /// Wrappper for translating values downwards.
      /// </summary>
      /// <param name="action">On start or on subsequent events.</param>
      /// <param name="stepId">First, serial and http.  Followed by individual features.</param>
      /// <param name="values">Current Key - Value representation of the UI selections.</param>
      /// <returns>If any errors are encountered, the configuration results ui will show an exclaimation point</returns>
      protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
        onConsole?.Invoke($"ApplyConfigurationItems ::{stepId}::{action}");
        SOLNOTECPolling.ambient = this;
        propertyErrors = new Dictionary<string, string>();
        deviceErrorsToAppear = new HashSet<string>();
        // True only for an OnLoad while init is still set.
        firstLoad = init && action == DataDrivenConfigurationController.ApplyConfigurationAction.OnLoad;

        // The serial step and HTTP requests do not consume init, so a later OnLoad can still count
        // as the first load.
        if (action != DataDrivenConfigurationController.ApplyConfigurationAction.HttpRequest && stepId != STEP_KEY_SERIAL)
          { init = false; }
        // These return before config.Update, so their values are not stored.
        if (stepId == STEP_KEY_SERIAL) { return null; }
        if (action == DataDrivenConfigurationController.ApplyConfigurationAction.HttpRequest) { return null; }
        config.Update(values);
        if (configurablesAttributeMap.ContainsKey(OPTION_TEMP_SCALE))
          { tempScale = config.getString(OPTION_TEMP_SCALE); }
        if (isKeyedToHome)
          { applyKeyedAccess(); }
        if (configurablesAttributeMap.ContainsKey(OPTION_SWITCH_NATIVE_SHADES_KEY))                                // Are we conveying to the common ux that we want the native shade keys expicitly
          { applyServiceHomeShade(); }
        if (configurablesAttributeMap.ContainsKey(OPTION_SWITCH_NATIVE_FANS_KEY))                                // Are we conveying to the common ux that we want the native fan keys expicitly
          { applyServiceHomeFan(); }
        bool applySwitch = configurablesAttributeMap.ContainsKey(OPTION_HOME_SWITCH_KEY);
        bool changedSwitch = applySwitch && configurablesAttributeMap[OPTION_HOME_SWITCH_KEY].Changed;          // Did someone change the switch since last time?
        if (changedSwitch)
            { HATMaskPanels = config.getString(OPTION_HOME_SWITCH_KEY); }
        // Called on every pass, even without the option. HATMaskPanels keeps the last value that
        // changed.
        license.applyKey(applySwitch, changedSwitch, HATMaskPanels);
        return null;
        }
      #endregion
      #region SOLNOTEC Export

      #region Import SOLNOTEC Extensions
      /// <summary>
      /// Checks if the device is already paired to this driver instance.
      /// </summary>
      /// <param name="device">Device to search for.</param>
      /// <returns>True to avoid pairing the device.</returns>
      protected bool filterPairedDevice(SOLNOTECBaseDevice device)
          {
          onConsole?.Invoke("filterPairedDevice " + device.ID);
          lock (lockSubEntities)
              { return pairedList.ContainsKey(device.ID) || pairingDevices.Contains(device.ID) || blockedIds.Contains(device.ID); }
          }

      protected IPlatformExtension pairedDevice(SOLNOTECBaseDevice device)
          {
          onConsole?.Invoke("pairedDevice " + device?.ID);
          if (device == null) { return null; }
          IPlatformExtension paired;
          lock (lockSubEntities) { pairedList.TryGetValue(device.ID, out paired); }
          return paired;
          }

      /// <summary>
      /// Lets subclasses perform actions after a device is paired again.
      /// </summary>
      /// <param name='old'>Extension instance being replaced.</param>
      /// <param name='fresh'>Newly paired extension instance.</param>
      /// <param name='device'>Device associated with the new pairing.</param>
      protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
          {
          onConsole?.Invoke("onPairedAgain " + device?.ID);
          }

      /// <summary>
      /// Binds a device to some platform extension bridge implementation.
      /// </summary>
      /// <param name="paired">Extension to associate with the device.</param>
      /// <param name="device">Device implementation to bridge.</param>
      /// <param name="ux">Ux category of the paired device.</param>
      /// <remarks>
      /// <para> Using this method, you will automatically add the device to the paired list of devices in this platform.</para>
      /// </remarks>
      protected void establishPairedDevice(IPlatformExtension paired, SOLNOTECBaseDevice device, DeviceUxCategory ux)
          {
          onConsole?.Invoke($"establishPairedDevice {device.ID}::{ux}");
          establishPairedDevice(paired, device, ux, false);
          }

      private void establishPairedDevice(IPlatformExtension paired, SOLNOTECBaseDevice device, DeviceUxCategory ux, bool wasRebuild) {
        onConsole?.Invoke($"establishPairedDevice {device.ID}::{ux}::{wasRebuild}");
        bool duplicate;
        IPlatformExtension old;
        lock (lockSubEntities)
          {
          duplicate = pairedList.TryGetValue(device.ID, out old);
          // A pairing is rejected if the id is already paired, is being paired, or the platform is
          // dead. A blocked id is also rejected unless this is a rebuild, whose caller unpaired
          // and blocked that id itself.
          duplicate = duplicate || dead || pairingDevices.Contains(device.ID) || !wasRebuild && blockedIds.Contains(device.ID);
          if (!duplicate)
              { pairingDevices.Add(device.ID); }
          }
        if (duplicate)
          {
          onConsole?.Invoke($"establishPairedDevice DUPLICATE PAIRING ATTEMPT {device.ID} {device.Name}");
          // The incoming extension is disposed unless it is the very instance already held in
          // pairedList.
          if (paired != old)
            {
            disposeExtension(paired);
            }
          return;
          }
        bool isLinked = false;
        ConfigurableDriverEntity subEntry = null;
        string paired_id = null;
        try
        {
          SOLNOTECRelayDevice relay = device as SOLNOTECRelayDevice;
          // Only outlets and plain switches whose relay id is keyed are swapped. The light takes
          // the original's place, ux becomes Light, and the original is disposed after its remake
          // is stored.
          if (isKeyableRelay(paired) && relay != null && isKeyedRelay(relay))
            {
            IPlatformExtension original = paired;
            rememberOriginal(relay, original);                                                // Remember how to rebuild the original extension
            SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(relay);
            paired = pairAsLight(light);                                                      // Keyed relays are paired as lights
            ux = DeviceUxCategory.Light;
            disposeExtension(original);
            }
          CPLLCHVACDevice hvac = device as CPLLCHVACDevice;
          if (useHVACOverview && hvac != null)
            {
            lock (hvacOverviewLock)
              {
              // The overview is tried once under hvacOverviewLock. establishHVACOverview pairs it
              // through this same method. If no overview exists afterwards, hvacOverviewAttempted
              // stops further tries.
              if (hvacOverview == null && !hvacOverviewAttempted)
                {
                try { establishHVACOverview(); }
                catch (Exception e) { onException("establishHVACOverview", e); }
                if (hvacOverview == null)
                  { hvacOverviewAttempted = true; }
                }
              }
            }
          onPlatformLicense += new sendBool(paired.onLicenseStateChanged);
          onPlatformDebug += new sendBool(paired.onDebuggingStateChange);
          onPlatformDisconnect += new sendNothing(paired.onPlatformDisconnect);
          // From here on the catch block must undo these three subscriptions.
          isLinked = true;
          // These casts throw for an extension of another type. The catch rolls back and rethrows.
          ReflectedAttributeDriverEntity pairedAsDriverEntity = (ReflectedAttributeDriverEntity)paired;
          IPlatformDevice pairedAsDevice = (IPlatformDevice)paired;
          subEntry = new ConfigurableDriverEntity(pairedAsDriverEntity.ControllerId, pairedAsDriverEntity, pairedAsDevice.ConfigurationController);
          paired_id = pairedAsDriverEntity.ControllerId;
          lock (lockManagedList)
            {
            subEntities.Add(subEntry);
            knownSubControllers[paired_id] = subEntry;
            knownSubEntities[device.ID] = ux;
            setManagedDevice(paired_id, new PlatformManagedDevice(ux, device.Name, device.Manufacturer, device.Model, device.SerialNumber));
            }
          paired.onExtensionConsole += new sendString(onExtensionMessage);
          paired.onExtensionException += new sendException(onException);
          paired.isTesting = isDebugging;
          // The licensed flag is set before Link. An unlicensed state is pushed again after Link.
          paired.isLicensed = license.isLicensed;
          paired.Link();
          if (!license.isLicensed)
            { paired.onLicenseStateChanged(false); }
          CPLLCSDKPairedHVACOverview overview = paired as CPLLCSDKPairedHVACOverview;
          List<CPLLCHVACDevice> hvacPaireds = new List<CPLLCHVACDevice>();
          Dictionary<string, string> namesToApply = new Dictionary<string, string>();
          bool closed = false;
          CPLLCSDKPairedHVACOverview current;
          lock (lockSubEntities)
              {
              pairingDevices.Remove(device.ID);
              // The extension enters pairedList only after Link and only if Dispose has not run
              // meanwhile. Otherwise it is disposed below.
              closed = dead;
              if (!closed)
                  { pairedList[device.ID] = paired; }
              // When the overview itself is being paired, the hvac devices already paired and the
              // names pushed earlier are collected under the lock. They are applied below, outside
              // it.
              if (overview != null && !closed)
                  {
                  hvacOverview = overview;
                  foreach (IPlatformExtension ext in pairedList.Values)
                      {
                      CPLLCHVACDevice extensionDevice = (ext as CPLLCSDKPlatformExtension)?.Device as CPLLCHVACDevice;
                      if (extensionDevice != null)
                          { hvacPaireds.Add(extensionDevice); }
                      }
                  foreach (KeyValuePair<string, string> name in this.hvacNames)       // names pushed before the overview existed
                      { namesToApply[name.Key] = name.Value; }
                  }
              current = hvacOverview;
              }
          if (closed)
            {
            disposeExtension(paired);
            return;
            }
          foreach (CPLLCHVACDevice hvacDevice in hvacPaireds)
              {
              overview.addDevice(hvacDevice);
              string name;
              if (namesToApply.TryGetValue(hvacDevice.ID, out name))
                  { overview.setName(hvacDevice, name); }
              }
          // An hvac device paired after the overview is added to it here.
          if (hvac != null) { current?.addDevice(hvac); }
          }
        catch (Exception)
          {
          lock (lockSubEntities)
            {
            pairingDevices.Remove(device.ID);
            if (pairedList.TryGetValue(device.ID, out old) && old == paired)
              {
              pairedList.Remove(device.ID);
              }
            }
          if (isLinked)
            {
            onPlatformLicense -= new sendBool(paired.onLicenseStateChanged);
            onPlatformDebug -= new sendBool(paired.onDebuggingStateChange);
            onPlatformDisconnect -= new sendNothing(paired.onPlatformDisconnect);
            }
          if (paired_id != null)
            {
            lock (lockManagedList)
              {
              // If onEnd already published the entry, it is no longer in subEntities. It is then
              // recorded as removed so the next onEnd takes it off the host.
              if (!subEntities.Remove(subEntry))
                { removedSubControllers.Add(paired_id); }
              knownSubControllers.Remove(paired_id);
              setManagedDevice(paired_id, null);
              }
            }
          disposeExtension(paired);
          throw;
        }
      }
      private void setManagedDevice(string key, PlatformManagedDevice managedDevice)
        {
        onConsole?.Invoke($"{key} {managedDevice != null}");
        // The dictionary is replaced, not mutated, so a reader holding the previous ManagedDevices
        // instance is not changed under it.
        Dictionary<string, PlatformManagedDevice> clone = new Dictionary<string, PlatformManagedDevice>(ManagedDevices);
        if (managedDevice == null) { clone.Remove(key); }
        else { clone[key] = managedDevice; }
        ManagedDevices = clone;
        }
      /// <summary>
      /// Disposes an extension.
      /// </summary>
      private void disposeExtension(IPlatformExtension ext)
          {
          onConsole?.Invoke($"onError {ext}");
          try
            {
            if (ext == null) { return; }
            ext.Dispose();
            }
          catch (Exception e) { onException("PlatformExtensionStart_CATCH", e); }
          }
      #endregion
      #region Import Delayed Feedbacks

      private void applyServiceHomeShade()
        {
        bool shade = config.getBool(OPTION_SWITCH_NATIVE_SHADES_KEY);
        bool ambientlyNative = shade && SOLNOTECHomeVersion.atLeast(4, 13, false);
        // A change counts only from the second pass on. The first pass records the load-time state
        // as used, so nothing is rebuilt at load.
        bool changed = hadShadeWindowKey && ambientlyNative != useNativeShades;
        onConsole?.Invoke($"applyServiceHomeShade {shade} {ambientlyNative} {changed}");
        if (!hadShadeWindowKey) { usedNativeShades = ambientlyNative; }      // First time we set used to whatever it is at load and let it naturally fall into changed below
        useNativeShades = ambientlyNative;                                   // Set or update
        hadShadeWindowKey = true;
        // Interlocked.Exchange returns the previous value, so only the call that turns 0 into 1
        // queues a job. The job clears the flag before reading the wanted state, so a later change
        // queues another job.
        if (changed && Interlocked.Exchange(ref shadeWindowKeyInProgress, 1) == 0)
          { ThreadPool.QueueUserWorkItem(onPairedShadeWindow); }
        }

      private void applyServiceHomeFan()
        {
        bool fan = config.getBool(OPTION_SWITCH_NATIVE_FANS_KEY);
        bool changed = hadFanWindowKey && fan != useNativeFans;
        onConsole?.Invoke($"applyServiceHomeFan {fan} {changed}");
        if (!hadFanWindowKey) { usedNativeFans = fan; }      // First time we set used to whatever it is at load and let it naturally fall into changed below
        useNativeFans = fan;                                   // Set or update
        hadFanWindowKey = true;
        // Only the call that turns the flag from 0 to 1 queues a job. The job clears the flag
        // before comparing states.
        if (changed && Interlocked.Exchange(ref fanWindowKeyInProgress, 1) == 0)
          { ThreadPool.QueueUserWorkItem(onPairedFanWindow); }
        }

      /// <summary>
      /// Rebuilds paired shades or fans after the native setting changed.
      /// </summary>
      /// <param name="shades">True for shades and covers, false for fans.</param>
      private void onPairedWindow(bool shades)
        {
        onConsole?.Invoke($"onPairedWindow {shades}");
        try
          {
          lock (lockToPair)
            {
            // The flag is cleared before useNativeShades or useNativeFans is read. A change
            // arriving after this point therefore queues a fresh job, which waits on lockToPair.
            if (shades) { Interlocked.Exchange(ref shadeWindowKeyInProgress, 0); }
            else { Interlocked.Exchange(ref fanWindowKeyInProgress, 0); }
            if (dead) { return; }
            bool wanted = shades ? useNativeShades : useNativeFans;
            // If the setting went back to the state the pairs were built with, nothing is rebuilt.
            if (wanted == (shades ? usedNativeShades : usedNativeFans)) { return; }
            if (shades) { usedNativeShades = wanted; }
            else { usedNativeFans = wanted; }
            List<pendingPair> pending = new List<pendingPair>();
            List<KeyValuePair<string, IPlatformExtension>> extensions;
            lock (lockSubEntities)
              {
              extensions = pairedList.ToList();
              }
            foreach (KeyValuePair<string, IPlatformExtension> old in extensions)
              {
              CPLLCSDKPlatformExtension paired = old.Value as CPLLCSDKPlatformExtension;
              if (paired == null || paired.Device == null) { continue; }
              // Shade changes rebuild shade and cover extensions; fan changes rebuild fan
              // extensions.
              if (shades ? paired is CPLLCSDKPairedShade || paired is CPLLCSDKPairedCover : paired is CPLLCSDKPairedFan)
                {
                // When pairAgain returns null, the old extension stays paired.
                IPlatformExtension replacement = pairAgain(paired, paired.Device);
                onConsole?.Invoke("onPairedWindow " + paired.ControllerId + ":" + (replacement != null ? "rebuilt" : "skipped"));
                if (replacement != null)
                  { pending.Add(new pendingPair { id = old.Key, old = paired, fresh = replacement }); }
                }
              }
            rebuildPairs(pending);
            }
          }
        catch (Exception e) { onException("onPairedWindow", e); }
        }

      private void onPairedShadeWindow(object pointer)
        {
        onPairedWindow(true);
        }

      private void onPairedFanWindow(object pointer)
        {
        onPairedWindow(false);
        }

      private static bool isKeyableRelay(IPlatformExtension paired)
        {
        // && binds tighter than ||, so outlets always qualify and switches only when isPlain.
        return paired is CPLLCSDKPairedOutlet || paired is CPLLCSDKPairedSwitch switched && switched.isPlain;      // Elemental pairs only, not checking just switches here
        }
      /// <summary>
      /// Remember how to rebuild the extension that held this relay before it was keyed.
      /// </summary>
      /// <param name="relay">Core object from the paired extension</param>
      /// <param name="old">extension holding the core.</param>
      private void rememberOriginal(SOLNOTECRelayDevice relay, IPlatformExtension old)
        {
        onConsole?.Invoke($"rebuildPair {relay.ID} {old}");
        // Falls back to an outlet when the old extension has no remake delegate.
        Func<bool, IPlatformExtension> remake = (old as CPLLCSDKPlatformExtension)?.remake;
        if (remake == null)
          { remake = debugging => new CPLLCSDKPairedOutlet(this, relay, debugging); }
        lock (originalRemakes) { originalRemakes[relay.ID] = remake; }
        }
      private CPLLCSDKPairedLight pairAsLight(SOLNOTECRelayAsLight light)
        {
        onConsole?.Invoke($"rebuildPair {light.ID}");
        return new CPLLCSDKPairedLight(this, light, isDebugging, localSender => { }) { onApplied = localSender => { } };
        }
      private void applyKeyedAccess() {
        onConsole?.Invoke($"applyKeyedAccess");
        bool hasKeys = false;
        lock (keyRelayIDs)
          {
          // Saved ids are read once per instance; later changes come through setKeyedRelay. The
          // saved text is split on '|' and trimmed, and blank entries are dropped: " a|| b " gives
          // {a, b}.
          if (keyRelayIDsLoaded) { return; }
          keyRelayIDsLoaded = true;
          foreach (string id in (config.getSaved<string>(OPTION_HOME_IDS, string.Empty) ?? string.Empty).Split(new char[] { '|' }))
            {
            if (id.Trim().Length > 0)
              { keyRelayIDs.Add(id.Trim()); }
            }
          hasKeys = keyRelayIDs.Count > 0;
          }
        // Re-pairing sleeps and takes lockToPair, so it runs on the thread pool rather than the
        // configuration thread.
        if (hasKeys)
          { ThreadPool.QueueUserWorkItem(applyKeyedRelaysQueued); }
        }
      private bool isKeyedRelay(SOLNOTECRelayDevice relay)
        { lock (keyRelayIDs) { return keyRelayIDs.Contains(relay.ID ?? string.Empty); } }
      internal void setKeyedRelay(SOLNOTECRelayDevice relay, bool asLight)
        {
        onConsole?.Invoke($"addDuplicate {relay?.ID}::{asLight}");
        // Ignored for a null relay, an empty id, or when the home ids option is not configured.
        if (relay == null || string.IsNullOrEmpty(relay.ID) || !isKeyedToHome) { return; }
        try { lock (keyRelayIDs)
          {
            // HashSet Add and Remove return false when nothing changed, so nothing is saved and no
            // timer is started. Ids are saved sorted: {b, a} is stored as a, separator, b.
            if (!(asLight ? keyRelayIDs.Add(relay.ID) : keyRelayIDs.Remove(relay.ID)))
              { return; }
            config.storeSaved<string>(OPTION_HOME_IDS, string.Join(OPTION_HOME_IDS_SEPARATOR, keyRelayIDs.OrderBy(id => id)), null);
          }
        } catch (Exception e) { onException("addDuplicate", e); }
        lock (keyRelayIDs)
            {
            if (dead) { return; }
            // Each change replaces the pending timer, so a burst of changes is applied once, one
            // delay after the last.
            keyedRelayTimer?.Dispose();
            keyedRelayTimer = new SOLNOTECTimer(applyKeyedRelays, 5000.0, false, true);
            }
        }
      private void applyKeyedRelays()
        {
        onConsole?.Invoke("onDuplicateReset");
        try
          {
          lock (lockToPair)
            {
            List<KeyValuePair<string, IPlatformExtension>> pairings;
            lock (lockSubEntities) { pairings = pairedList.ToList(); }
            foreach (KeyValuePair<string, IPlatformExtension> pairing in pairings)
              {
              SOLNOTECBaseDevice pairedDevice = (pairing.Value as CPLLCSDKPlatformExtension)?.Device;
              var light = pairedDevice as SOLNOTECRelayAsLight;
              var relay = isKeyableRelay(pairing.Value) ? pairedDevice as SOLNOTECRelayDevice : null;
              // Lights whose relay is no longer keyed go back to their original extension. Keyable
              // relays that are now keyed become lights.
              if (light != null && !isKeyedRelay(light.Relay))
                { repairRelay(pairing.Key, light.Relay, false); }
              else if (relay != null && isKeyedRelay(relay))
                { repairRelay(pairing.Key, relay, true); }
              }
            }
          }
        catch (Exception e) { onException("onDuplicateReset", e); }
        }
      private void applyKeyedRelaysQueued(object state)
        {
        applyKeyedRelays();
        }
      /// <summary>
      /// Re-pairs a relay as a light when keyed, or back to its original extension when no longer keyed.
      /// </summary>
      /// <param name="id">Id of the paired extension</param>
      /// <param name="relay">Relay of the paired extension</param>
      /// <param name="asLight">True to pair as a light</param>
      private void repairRelay(string id, SOLNOTECRelayDevice relay, bool asLight)
        {
        onConsole?.Invoke($"onDuplicateClose {id}::{relay.Name}::{asLight}");
        IPlatformExtension pair;
        lock (lockSubEntities) { pairedList.TryGetValue(id, out pair); }
        if (pair == null || dead) { return; }
        // The remake is stored before unpairing, so the relay can later return to this extension.
        if (asLight) { rememberOriginal(relay, pair); }
        unpair(pair, id);
        // The removal is published and given 2000 ms before the new pairing is added. This thread
        // holds lockToPair throughout.
        onEnd();                                                                    // Publish the removal before pairing again
        Thread.Sleep(2000);
        try
          {
          if (dead) { return; }
          IPlatformExtension paired;
          SOLNOTECBaseDevice pairedDevice;
          DeviceUxCategory ux;
          if (asLight)
            { SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(relay);
            paired = pairAsLight(light);
            pairedDevice = light;
            ux = DeviceUxCategory.Light;
            }
          else
            {
            Func<bool, IPlatformExtension> extension;
            lock (originalRemakes) { originalRemakes.TryGetValue(id, out extension); }
            // An outlet is used when no remake was stored for this id.
            paired = extension == null ? new CPLLCSDKPairedOutlet(this, relay, isDebugging) : extension(isDebugging);
            pairedDevice = relay;
            ux = DeviceUxCategory.Outlet;
            }
          notifyPairedAgain(pair, paired, pairedDevice);
          disposeExtension(pair);
          // A rebuild bypasses blockedIds; the id stays blocked until the finally block below.
          establishPairedDevice(paired, pairedDevice, ux, true);
          }
        finally
          {
          // Releases the blocked id even when re-pairing throws or the platform died.
          lock (lockSubEntities) { blockedIds.Remove(id); }
          disposeExtension(pair);
          }
        onEnd();
        }
      private void establishHVACOverview()
        {
        onConsole?.Invoke("establishHVACOverview " + hvacOverviewName);
        // The overview always uses the fixed id "hvacOverview", so it can be paired only once.
        SOLNOTECBaseDevice overviewDevice = new SOLNOTECBaseDevice { ID = "hvacOverview", Name = hvacOverviewName, Manufacturer = Device?.Manufacturer ?? string.Empty, Model = "HVAC Overview" };
        establishPairedDevice(new CPLLCSDKPairedHVACOverview(this, overviewDevice, 20, isDebugging), overviewDevice, DeviceUxCategory.Hvac);
        }
      internal bool isUsingHVACOverview()
        {
        return useHVACOverview;
        }
      internal void setHVACName(SOLNOTECBaseDevice device, string name)
        {
        onConsole?.Invoke("setHVACName " + device?.ID + " " + name);
        CPLLCSDKPairedHVACOverview overview;
        lock (lockSubEntities)
          {
          if (device != null)
            { hvacNames[device.ID] = name ?? string.Empty; }
          overview = hvacOverview;
          }
        overview?.setName(device, name);
        }
      /// <summary>
      /// Publishes added and removed sub controllers and the managed devices.
      /// </summary>
      protected void onEnd()
        {
        onConsole?.Invoke("onEnd");
        List<ConfigurableDriverEntity> added;
        List<string> removed;
        lock (lockManagedList)
          {
          // Both lists are taken and cleared under lockManagedList, so pairings made during the
          // publish go to the next onEnd. After Dispose the taken lists are dropped unpublished.
          added = subEntities.ToList();
          removed = removedSubControllers.ToList();
          subEntities.Clear();
          removedSubControllers.Clear();
          }
        if (dead) { return; }
        UpdateSubControllers(added, removed);
        lock (lockPublish)
          {
          NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries<PlatformManagedDevice>(ManagedDevices));
          }
        }
      /// <summary>
      /// Creates a new extension of the same kind as the old one for the given device.
      /// </summary>
      protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
        {
        onConsole?.Invoke("pairAgain " + device?.ID);
        try
          {
          SOLNOTECTriStateDevice triState = device as SOLNOTECTriStateDevice;
          // Shades are rebuilt directly so the current native setting and position apply, ahead of
          // any remake delegate.
          if (old is CPLLCSDKPairedShade && triState != null)
            { return new CPLLCSDKPairedShade(this, triState, isDebugging, useNativeShades, triState.hasPosition); }
          CPLLCSDKPlatformExtension extension = old as CPLLCSDKPlatformExtension;
          if (extension != null && extension.remake != null)
            { return extension.remake(isDebugging); }
          // Reflection fallback: the first constructor shaped (platform, device, bool) is used.
          // For example, CPLLCSDKPairedSwitch(CPLLCSDKPlatform, SOLNOTECRelayDevice, bool)
          // matches. No match or an exception returns null.
          foreach (ConstructorInfo constructor in old.GetType().GetConstructors())
            {
            ParameterInfo[] parameters = constructor.GetParameters();
            if (parameters.Length == 3 && parameters[0].ParameterType.IsAssignableFrom(GetType()) && parameters[1].ParameterType.IsInstanceOfType(device) && parameters[2].ParameterType == typeof(bool))
              { return (IPlatformExtension)constructor.Invoke(new object[] { this, device, isDebugging }); }
            }
          }
        catch (Exception e) { onException("pairAgain", e); }
        return null;
        }
      private void rebuildPairs(List<pendingPair> pending)
        {
        onConsole?.Invoke($"rebuildPairs {pending.Count}");
        // An empty list skips the publish and the 2000 ms wait.
        if (pending.Count == 0) { return; }
        // All old extensions are unpaired first. Then one publish and one wait run, and each fresh
        // extension is paired in turn.
        foreach (pendingPair swap in pending)
          { unpair(swap.old, swap.id); }
        onEnd();
        Thread.Sleep(2000);
        foreach (pendingPair swap in pending)
          {
          try
            {
            // After Dispose the fresh extension is disposed instead of paired; the finally block
            // still releases its id.
            if (dead)
              {
              disposeExtension(swap.fresh);
              continue;
              }
            DeviceUxCategory ux;
            // The ux comes from knownSubEntities keyed by device id, or the enum default when it
            // is missing.
            lock (lockManagedList) { knownSubEntities.TryGetValue(swap.id, out ux); }
            notifyPairedAgain(swap.old, swap.fresh, swap.old.Device);
            disposeExtension(swap.old);
            establishPairedDevice(swap.fresh, swap.old.Device, ux, true);
            }
          catch (Exception e) { onException("rebuildPairs " + swap.old.ControllerId, e); }
          finally
            {
            lock (lockSubEntities) { blockedIds.Remove(swap.id); }
            disposeExtension(swap.old);
            }
          }
        onEnd();
        }
      private void notifyPairedAgain(IPlatformExtension old, IPlatformExtension extension, SOLNOTECBaseDevice device)
        {
        onConsole?.Invoke($"onDuplicatePair {device?.ID}");
        try
          { onPairedAgain(old, extension, device); }
        catch (Exception e) { onException($"onPairedAgain {device?.ID}", e); }
        }
      /// <summary>
      /// Unpairs an extension and blocks the id from pairing until it is released.
      /// </summary>
      /// <param name="old">Extension being removed.</param>
      /// <param name="id">Key of the extension in the paired list.</param>
      private void unpair(IPlatformExtension old, string id)
        {
        // Throws for an extension that is not a ReflectedAttributeDriverEntity.
        string old_id = ((ReflectedAttributeDriverEntity)old).ControllerId;
        onConsole?.Invoke($"onDuplicate {old_id}");
        onPlatformLicense -= new sendBool(old.onLicenseStateChanged);
        onPlatformDebug -= new sendBool(old.onDebuggingStateChange);
        onPlatformDisconnect -= new sendNothing(old.onPlatformDisconnect);
        // Called directly after unsubscribing, so only this extension gets the disconnect.
        old.onPlatformDisconnect();
        lock (lockManagedList)
          {
          ConfigurableDriverEntity paired;
          if (!knownSubControllers.TryGetValue(old_id, out paired) || !subEntities.Remove(paired))      // If we didnt remove it, then this paired item came from the host in a previous execution of this driver
            { removedSubControllers.Add(old_id); }
          knownSubControllers.Remove(old_id);
          setManagedDevice(old_id, null);
          }
        lock (lockSubEntities)
          {
          // Blocking and removal happen under one lock, so a discovery event between unpair and
          // re-pair is rejected by filterPairedDevice.
          blockedIds.Add(id);
          pairedList.Remove(id);
          }
        }
      private sealed class pendingPair
        {
        public string id;
        public CPLLCSDKPlatformExtension old;
        public IPlatformExtension fresh;
        }
      #endregion
      #endregion

      /// <id>IPlatformForDriverInfo-2</id>
        protected void onUpdate(SOLNOTECBaseDevice device)
          {
          try
            {
            onConsole?.Invoke($"onUpdate {license.isLicensed} {device.ID}");
            IPlatformExtension paired;
            lock (lockSubEntities) { pairedList.TryGetValue(device.ID, out paired); }
            // Updates reach extensions and the overview only while licensed.
            if (license.isLicensed && paired != null) { paired.Update(); }
            if (license.isLicensed && device is CPLLCHVACDevice)
              { hvacOverview?.update(device); }
            }
          catch (Exception e) { onException("onUpdate", e); }
          }
      #region Serial Header

      /// <remarks>DataTransportSetup</remarks>
      protected void establishSerial(long baud = 9600L, long databits = 8L, long stopbits = 1L, string parity = "None")
        {
        onConsole?.Invoke($"establishSerial(b={baud}, d={databits},s={stopbits},p={parity}");
        config.establishSerial(baud, databits, stopbits, parity);
        Transport = new DriverEntityTransportTxChannel();
        Transport.DataReceived += new EventHandler<GenericEventArgs<string>>(serialReceived);
        }
      protected virtual void serialReceived(object sender, GenericEventArgs<string> e)
        {
        onConsole?.Invoke($"serialReceived {SOLNOTECDump.Hex(string.Empty, e?.Data ?? string.Empty)}");
        }
        /// <id>CPLLCSDKPlatform-SetupDataDrivenStuff</id>
        protected void establishController()
        {
        onConsole?.Invoke($"useController serial? {Transport != null}");
        if (Transport != null)
          { ConfigurationController = new DelegateDataDrivenConfigurationController(config.Args, ApplyConfigurationItems, Transport.SetTransportImplementation, Transport.UnsetTransportImplementation); }
        else
          { ConfigurationController = new DelegateDataDrivenConfigurationController(config.Args, ApplyConfigurationItems, null, null); }
        config.ConfigurationController = ConfigurationController;
        }
        /// <summary>
        /// Test to see if we are on the first step, aka the platform level.
        /// </summary>
        /// <param name="action">Send back here to extension base for a change in state.</param>
        /// <param name="stepId">First, serial and http.  Followed by individual features.</param>
        protected bool isSerialStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
            {
            onConsole?.Invoke($"isSerialStepSerialStep {action}::{stepId}");
            // True for any OnLoad, or a user selection on the serial step.
            return action == DataDrivenConfigurationController.ApplyConfigurationAction.OnLoad ||
                action == DataDrivenConfigurationController.ApplyConfigurationAction.UserSelection && stepId == STEP_KEY_SERIAL;
            }

        /// <summary>
        /// Applies the configured serial channel to the transport.
        /// </summary>
        protected bool setSerialChannel()
            {
            string channel = (config.getString(OPTION_SERIAL_CHANNEL_KEY) ?? string.Empty).Trim();
            onConsole?.Invoke($"setSerialChannel {channel}::{serialChannel}");
            if (Transport == null || channel == string.Empty) { return false; }                                                 // Bad serial, bail
            // SetChannelId runs only when the trimmed channel changes. An empty channel returns
            // false.
            if (channel == serialChannel) { return true; }                                                                      // No changes
            Transport.SetChannelId(channel);
            serialChannel = channel;                                                                                            // Stash
            return true;
            }
        /// <summary>
        /// Takes an already created payload and forwards it to the connected serial device.
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        protected bool sendSerial(string payload)
            {
            onConsole?.Invoke($"sendSerial {SOLNOTECDump.Hex(string.Empty, payload)}");
            // Sending needs a channel already applied by setSerialChannel.
            if (Transport == null || serialChannel == string.Empty)
                {
                onConsole?.Invoke($"sendSerial unanped driver");
                return false;
                }
            try
                {
                Transport.Send(payload);
                return true;
                }
            catch (Exception e) { onException("serial call", e); }
            return false;
            }
        #endregion
        #region IP Header
        protected void invalidIPAddress()
            {
            onConsole?.Invoke($"invalidIPAddress");
            CPLLCIO.invalidIPAddress(propertyErrors, config);
            }
        protected void invalidUsernamePassword()
            {
            onConsole?.Invoke($"invalidUsernamePassword");
            CPLLCIO.invalidUsernamePassword(propertyErrors, config);      // send up the bad primitives option names to the browser selected option
            } 
        protected void invalidToken()
            {
            onConsole?.Invoke($"invalidToken");
            CPLLCIO.invalidToken(propertyErrors, config);      // send up the bad primitives option names to the browser selected option
            } 
        protected void invalidURL()
            {
            onConsole?.Invoke($"invalidURL");
            CPLLCIO.invalidURL(propertyErrors, config);      // send up the bad primitives option names to the browser selected option
        }
        /// <summary>
        /// Mark an option as failed so configuration validation can report the problem.
        /// </summary>
        /// <param name="id">Option key to mark invalid.</param>
        /// <param name="message">Validation failure message.</param>
        protected void invalidOption(string id, string message)
          {
          onConsole?.Invoke($"invalidOption {id} {message}");
          // Messages for one id are chained: a, then b, gives a, OPTION_FAILURE, b.
          propertyErrors[id] = propertyErrors.TryGetValue(id, out string was) ? was + OPTION_FAILURE + message : message;
          }
        /// <summary>
        /// noAnswer
        /// </summary>
        /// <id>IPlatformExtensionInfo-2</id>
        /// <remarks>
        /// Called when no response is returned for an option.
        /// </remarks>
        protected void noAnswer(string id, string message)
          {
          onConsole?.Invoke($"noAnswer {id} {message}");
          invalidOption(id, message);
          // Also marked transient, so onConfigurationSaved can drop it on the first load.
          deviceErrorsToAppear.Add(id);
          }

      #endregion
        /// <summary>
        /// Returns the collected configuration errors, if any.
        /// </summary>
        /// <returns>Errors keyed by property id, or null.</returns>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
            {
            onConsole?.Invoke($"handleApplyConfigurationItemsReturn {propertyErrors.Count}");
            // Runs first, since it may drop entries before they are counted.
            onConfigurationSaved();
            // The summary is the first value enumerated.
            return propertyErrors.Count > 0 ? new ConfigurationItemErrors(propertyErrors, propertyErrors.Values.ToList()[0]) : null;
            }
        /// <summary>
        /// On the first load while reconnecting, drops errors that are only transient.
        /// </summary>
        private void onConfigurationSaved()
        {
        onConsole?.Invoke($"onConfigurationSaved {firstLoad}");
        // Only on the first load and only while a reconnect polling object exists. Errors equal to
        // OPTION_SAFE_DEFAULT or raised by noAnswer are then dropped.
        if (!firstLoad) { return; }
        lock (lockReset)
          {
          if (polling == null) { return; }
          }
        List<string> removeable = (from attempt in propertyErrors where attempt.Value == OPTION_SAFE_DEFAULT || deviceErrorsToAppear.Contains(attempt.Key) select attempt.Key).ToList();
        foreach (string key in removeable) { propertyErrors.Remove(key); }
        if (removeable.Count > 0)
          { onConsole?.Invoke($"onConfigurationSaved removed {removeable.Count}"); }
        }
      #endregion
      #endregion
      #endregion

      #region Platform Logging
      protected Action<string> toConsole
        {
        get { return logWriter; }
        }
      protected Action<string> onConsole
        {
        // Null while not debugging; ?.Invoke then skips evaluating its argument, so messages are
        // not built.
        get { return isDebugging ? logWriter : null; }
        }
      /// <summary>
      /// Method to handle a forwarded exception from an implentation.
      /// </summary>
      /// <id>CPLLCSDKPlatform-LogException</id>
      protected void onException(string area, Exception ex)
      {
          onError($"{area}:{ex.Message}");
          // ErrorLog is always written; onError writes only while debugging.
          ErrorLog.Error($"{area}:{ex.Message}");
      }
      /// <id>CPLLCSDKPlatform-logError</id>
      protected void onError(string message)
      {
      onConsole?.Invoke($"{moduleName} ----");
      onConsole?.Invoke($"{moduleName}:{message}");
      onConsole?.Invoke($"{moduleName} ----");
      }
      private void onDebugger(bool isOn)
        {
        handleDebug();
        }
      /// <summary>
      /// A call back from the license object.
      /// </summary>
      /// <id>CPLLCSDKPlatform-OnLicense</id>
      private void onLicensed()
        {
        onConsole?.Invoke($"onLicensed {license.isLicensed}");
        // Raised for both states before the result is logged.
        onPlatformLicense?.Invoke(license.isLicensed);
        if (license.isLicensed)
          {
          onConsole?.Invoke($"{moduleName} licensed");
          return;
          }
        onError($"{moduleName} not licensed");
        }
      private void onExtensionMessage(string message)
        {
        onConsole?.Invoke(message);
        }
      #endregion
      }
  }
