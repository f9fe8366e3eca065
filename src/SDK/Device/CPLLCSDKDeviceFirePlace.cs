/*
 * Connects a fireplace device object to the controller's driver framework by building one UI
 * extension per feature the device reports. The features are power, flame, fan and fan speed,
 * three lights, pilot, thermostat with setpoint, sleep timer and a status text line, plus screen,
 * PIN code and an optional enable/disable extension. Extensions for absent features stay null, so
 * most fan-out calls are null-conditional. The establish methods register each extension's
 * attributes, properties, actions and events with the owner. Link wires callbacks and seeds
 * initial values, update pushes device state outward and raises error events, and UI callbacks
 * become device commands only when settings.isDevice is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using static Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  public class CPLLCSDKDeviceFirePlace : ICPLLCDevice, ICPLLCDeviceExtension
  {
    /// <summary>
    /// Backing delegate for console logging. Link hands this raw value to every extension,
    /// bypassing the testing gate in the getter below.
    /// </summary>
    private Action<string> _onConsole;

    public Action<string> onConsole
    {
      // Logging is exposed only while the owner reports isTesting. If no controller is set yet,
      // the ?? true makes the delegate available anyway.
      get { return ((_controller?.isTesting ?? true) ? _onConsole : null); }
      set { _onConsole = value; }
    }

    /// <summary>
    /// Receives a context message plus the caught exception from every try/catch block in this
    /// class. Subscribers are also added to each extension's own onException during Link.
    /// </summary>
    public Action<string, Exception> onException;
    /// <summary>
    /// Optional hook run inside establishAttributes after all extensions have added theirs and
    /// before controller.endExtension commits them.
    /// </summary>
    public Action addAttributes;

    private CPLLCSDKExtensionUIEnableDisable _uiEnableDisable;

    private CPLLCSDKExtensionUIEnableDisable uiEnableDisable
    { set { _uiEnableDisable = value; { } } get { return _uiEnableDisable; } }

    private CPLLCSDKExtensionUIScreen _uiScreen;

    private CPLLCSDKExtensionUIScreen uiScreen
    {
      set { _uiScreen = value; }
      get { return _uiScreen; }
    }

    private CPLLCSDKExtensionUIPinCode _uiPinCode;

    private CPLLCSDKExtensionUIPinCode uiPinCode
    {
      set { _uiPinCode = value; }
      get { return _uiPinCode; }
    }

    private CPLLCSDKExtensionUIToggle _uiToggle;

    private CPLLCSDKExtensionUIToggle uiToggle
    {
      set { _uiToggle = value; }
      get { return _uiToggle; }
    }

    private CPLLCSDKExtensionUISlider<long> _uiFlame;

    private CPLLCSDKExtensionUISlider<long> uiFlame
    {
      set { _uiFlame = value; }
      get { return _uiFlame; }
    }

    private CPLLCSDKExtensionUIRelay _uiFan;

    private CPLLCSDKExtensionUIRelay uiFan
    {
      set { _uiFan = value; }
      get { return _uiFan; }
    }

    private CPLLCSDKExtensionUISlider<long> _uiFanSpeed;

    private CPLLCSDKExtensionUISlider<long> uiFanSpeed
    {
      set { _uiFanSpeed = value; }
      get { return _uiFanSpeed; }
    }

    private CPLLCSDKExtensionUIToggleSlider<long> _uiLight;

    private CPLLCSDKExtensionUIToggleSlider<long> uiLight
    {
      set { _uiLight = value; }
      get { return _uiLight; }
    }

    private CPLLCSDKExtensionUIToggleSwitch _uiLightBinary;

    private CPLLCSDKExtensionUIToggleSwitch uiLightBinary
    {
      set { _uiLightBinary = value; }
      get { return _uiLightBinary; }
    }

    private CPLLCSDKExtensionUIToggleSlider<long> _uiUpLight;

    private CPLLCSDKExtensionUIToggleSlider<long> uiUpLight
    {
      set { _uiUpLight = value; }
      get { return _uiUpLight; }
    }

    private CPLLCSDKExtensionUIToggleSwitch _uiUpLightBinary;

    private CPLLCSDKExtensionUIToggleSwitch uiUpLightBinary
    {
      set { _uiUpLightBinary = value; }
      get { return _uiUpLightBinary; }
    }

    private CPLLCSDKExtensionUIToggleSlider<long> _uiDownLight;

    private CPLLCSDKExtensionUIToggleSlider<long> uiDownLight
    {
      set { _uiDownLight = value; }
      get { return _uiDownLight; }
    }

    private CPLLCSDKExtensionUIToggleSwitch _uiDownLightBinary;

    private CPLLCSDKExtensionUIToggleSwitch uiDownLightBinary
    {
      set { _uiDownLightBinary = value; }
      get { return _uiDownLightBinary; }
    }

    private CPLLCSDKExtensionUIToggleSwitch _uiPilot;

    private CPLLCSDKExtensionUIToggleSwitch uiPilot
    {
      set { _uiPilot = value; }
      get { return _uiPilot; }
    }

    private CPLLCSDKExtensionUIToggleSwitch _uiThermostat;

    private CPLLCSDKExtensionUIToggleSwitch uiThermostat
    {
      set { _uiThermostat = value; }
      get { return _uiThermostat; }
    }

    private CPLLCSDKExtensionUISlider<long> _uiSetpoint;

    private CPLLCSDKExtensionUISlider<long> uiSetpoint
    {
      set { _uiSetpoint = value; }
      get { return _uiSetpoint; }
    }

    private CPLLCSDKExtensionUIDropDown _uiSleepTimer;

    private CPLLCSDKExtensionUIDropDown uiSleepTimer
    {
      set { _uiSleepTimer = value; }
      get { return _uiSleepTimer; }
    }

    private CPLLCSDKExtensionUITextDisplay _uiTextDisplay;

    private CPLLCSDKExtensionUITextDisplay uiTextDisplay
    {
      set { _uiTextDisplay = value; }
      get { return _uiTextDisplay; }
    }

    /// <summary>
    /// Key and raised-event name for the aggregate event fired when the error list goes from empty
    /// to non-empty.
    /// </summary>
    public const string ceError = "ceError";
    /// <summary>
    /// Key for the aggregate event fired when the error list goes from non-empty back to empty.
    /// </summary>
    public const string ceCleared = "ceErrorsCleared";

    /// <summary>
    /// Names of the events this instance registered in establishEvents. They are kept so a later
    /// call can remove them before recreating, and no stale event survives a reconfiguration.
    /// </summary>
    private readonly List<string> eventsCreated = new List<string>();
    /// <summary>
    /// Error list captured on the previous uiErrors call. It stays null until the first call, which
    /// only records a baseline and raises no events.
    /// </summary>
    private List<string> liveErrors;

    private SOLNOTECFirePlaceDevice _device;

    private SOLNOTECFirePlaceDevice device
    { set { _device = value; { } } get { return _device; } }

    private ICPLLCOwner _controller;

    private ICPLLCOwner controller
    { set { _controller = value; { } } get { return _controller; } }

    private CPLLCSDKDeviceSettings _settings;

    private CPLLCSDKDeviceSettings settings
    { set { _settings = value; { } } get { return _settings; } }

    /// <summary>
    /// Maps sleep timer labels to durations in seconds. It is used both ways: labels to seconds
    /// when the user picks a value, and seconds back to labels when showing device state.
    /// </summary>
    private static readonly Dictionary<string, long> timerDict = new Dictionary<string, long>()
    {
      {"Off", 0},
      {"15 Min", 900},
      {"30 Min", 1800},
      {"1 Hour", 3600},
      {"2 Hour", 7200},
      {"3 Hour", 10800},
      {"4 Hour", 14400},
      {"8 Hour", 28800}
    };

    /// <summary>
    /// Decides which extensions exist, based on the owner's settings and the device's capability
    /// flags. Every later method relies on these null/non-null choices: a feature with no extension
    /// is skipped everywhere else.
    /// </summary>
    public CPLLCSDKDeviceFirePlace(ICPLLCOwner owner, SOLNOTECFirePlaceDevice device)
    {
      try
      {
        this.device = device;
        controller = owner;
        settings = owner.Settings;

        // The enable/disable extension is optional. When it is absent, Link shows the full device
        // UI unconditionally instead.
        if (settings.hasEnableDisable) { uiEnableDisable = new CPLLCSDKExtensionUIEnableDisable(controller, "Enable_Disable", 0); }

        uiScreen = new CPLLCSDKExtensionUIScreen(controller, this.device, this.settings, 10);
        uiPinCode = new CPLLCSDKExtensionUIPinCode(controller, this.device, this.settings, 20);
        uiToggle = new CPLLCSDKExtensionUIToggle(controller, this.device, this.settings, 30, CPLLCSDKUIX.closeButton(this.settings), CPLLCSDKUIX.openButton(this.settings), false);
        // Only devices that can set the flame get a flame slider. It is segmented and not grouped.
        if (this.device.hasSetFlame) { uiFlame = new CPLLCSDKExtensionUISlider<long>(controller, "Flame", 35, string.Empty) { useSegmented = true, useGroup = false }; }
        // The fan is a relay extension with its own buttons, built from a fresh relay device and
        // its own settings object rather than the fireplace's settings. showsTile is false.
        if (this.device.hasFan)
        {
          CPLLCSDKUIXButton fanCloseButton = CPLLCSDKUIX.closeButton(settings);
          fanCloseButton.icon = "FAN_OFF";
          fanCloseButton.text = "Fan Off";
          fanCloseButton.uiText = "Fan Off";
          fanCloseButton.active = true;
          fanCloseButton.hasAction = true;
          CPLLCSDKUIXButton fanOpenButton = CPLLCSDKUIX.openButton(settings);
          fanOpenButton.icon = "FAN";
          fanOpenButton.text = "Fan On";
          fanOpenButton.active = true;
          fanOpenButton.hasAction = true;
          fanOpenButton.uiText = "Fan On";
          CPLLCSDKDeviceSettings fanSettings = new CPLLCSDKDeviceSettings { coverType = "default", uiTitle = "default", hasActions = true, promptFields = false };

          uiFan = new CPLLCSDKExtensionUIRelay(controller, new SOLNOTECRelayDevice(), fanSettings, 40, fanCloseButton, fanOpenButton, false, false) { showsTile = false };
          // A fan speed slider exists only together with the fan relay, because the check sits
          // inside the hasFan branch.
          if (this.device.hasSetFan)
          {
            uiFanSpeed = new CPLLCSDKExtensionUISlider<long>(controller, "Fan_Speed", 45, string.Empty) { useGroup = false };
          }
        }
        // Each light gets exactly one widget: a toggle-slider when it supports levels, otherwise
        // an on/off switch. Every later method touches whichever of the pair is non-null.
        if (this.device.light.isPresent) 
        { 
          if (this.device.light.hasLevel) { uiLight = new CPLLCSDKExtensionUIToggleSlider<long>(controller, "Light", 70, "Light_Level") { hasSequence = true }; } 
          else { uiLightBinary = new CPLLCSDKExtensionUIToggleSwitch(controller, "Light", 75, "On", "Off") { hasSequence = true }; }
        }
        if (this.device.upLight.isPresent) 
        { 
          if (this.device.upLight.hasLevel) { uiUpLight = new CPLLCSDKExtensionUIToggleSlider<long>(controller, "Up_Light", 80, "Light_Level") { hasSequence = true }; } 
          else { uiUpLightBinary = new CPLLCSDKExtensionUIToggleSwitch(controller, "Up_Light", 85, "On", "Off") { hasSequence = true }; }
        }
        if (this.device.downLight.isPresent) 
        {
          if (this.device.downLight.hasLevel) { uiDownLight = new CPLLCSDKExtensionUIToggleSlider<long>(controller, "Down_Light", 90, "Light_Level") { hasSequence = true }; }
          else { uiDownLightBinary = new CPLLCSDKExtensionUIToggleSwitch(controller, "Down_Light", 95, "On", "Off") { hasSequence = true }; }
        }
        if (this.device.hasPilot) { uiPilot = new CPLLCSDKExtensionUIToggleSwitch(controller, "Pilot", 50, "On", "Off") { hasSequence = true, hasSave = false }; }
        // The thermostat switch and setpoint slider are always created together, so later code
        // that checks uiThermostat != null may use uiSetpoint without its own check.
        if (this.device.hasThermostat) 
        {
          uiThermostat = new CPLLCSDKExtensionUIToggleSwitch(controller, "Thermostat", 55, "On", "Off") { hasSequence = true, hasSave = false };
          uiSetpoint = new CPLLCSDKExtensionUISlider<long>(controller, "Temp_Control", 56, string.Empty) { useGroup = false, hasSave = false };
          uiSetpoint.Label = "Temp_Control";
          // The unit suffix is fixed at construction. For example, a display unit of Fahrenheit
          // gives a format of °F.
          uiSetpoint.Format = "\u00B0" + TemperatureUnits();
        }
        if (this.device.hasSleepTimer) { uiSleepTimer = new CPLLCSDKExtensionUIDropDown(controller, "Sleep_Timer", 60, this.settings) { SequenceName = "Set_Sleep_Timer", hasSave = false }; }
        // The status line is needed whenever any of its three possible contents can appear: room
        // temperature, remaining sleep time or error text.
        if (this.device.hasRoomTemp || this.device.hasSleepTimer || this.device.errorNames.Count > 0) { uiTextDisplay = new CPLLCSDKExtensionUITextDisplay(controller, "Status_Line", 65, 3); }
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + this.device.Name + "')#(SOLNOTECPortalRemote)" + " >> " + "Internal Error No Device Built - Exception (SOLNOTEC.SDK.Tailwind)!", x); }
    }

    /// <summary>
    /// Stops polling before releasing extensions, so no device update arrives while they are being
    /// disposed. Null-conditional calls skip features that were never built.
    /// </summary>
    public void Dispose()
    {
      controller.stopPolling();
      uiEnableDisable?.Dispose();
      uiScreen?.Dispose();
      uiPinCode?.Dispose();
      uiToggle?.Dispose();
      uiFan?.Dispose();
      uiFanSpeed?.Dispose();
      uiLight?.Dispose();
      uiLightBinary?.Dispose();
      uiUpLight?.Dispose();
      uiUpLightBinary?.Dispose();
      uiDownLight?.Dispose();
      uiDownLightBinary?.Dispose();
      uiPilot?.Dispose();
      uiThermostat?.Dispose();
      uiSetpoint?.Dispose();
      uiSleepTimer?.Dispose();
      uiTextDisplay?.Dispose();
    }

    /// <summary>
    /// Wires every existing extension to this class's logging, exception and change handlers. It
    /// then seeds each widget with the device's current value, and finally initializes and
    /// refreshes the UI.
    /// </summary>
    public void Link()
    {
      try
      {
        onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#(SOLNOTECPortalRemote final code=" + "C)#Link)");

        if (uiEnableDisable != null)
        {
          uiEnableDisable.onConsole = _onConsole;
          uiEnableDisable.onException += onException;
          uiEnableDisable.onValueChanged += enableDisableUIChanged;
        }
        else { enableDisableUI(true); }  //do this so it always gets called on linkup

        uiScreen.onConsole = _onConsole;
        uiScreen.onException += onException;

        uiPinCode.onConsole = _onConsole;
        uiPinCode.onException += onException;
        // The PIN code extension is linked before its lock and unlock handlers are subscribed.
        uiPinCode.Link(settings.isTesting);
        uiPinCode.onPinLocked += onPinLocked;
        uiPinCode.onPinUnLocked += onPinUnLocked;

        uiToggle.onConsole = _onConsole;
        uiToggle.onException += onException;
        uiToggle.onButtonPressed += uiTimerExtend;
        uiToggle.onStateChanged += uiStateChanged;
        uiToggle.onValueChanged += uiToggleChanged;
        // The toggle is linked after its three handlers are attached, then set to the device's
        // current on state.
        uiToggle.Link(settings.isTesting);
        uiToggle.setValue(device.isOn);
        
        if (device.hasSetFlame)
        {
          uiFlame.onConsole = _onConsole;
          uiFlame.onException += onException;
          uiFlame.onValueChanged += uiFlameChanged;
          uiFlame.setValue(device.flame.value);
        }
        if (device.hasFan)
        {
          uiFan.onConsole = _onConsole;
          uiFan.onException += onException;
          uiFan.onValueChanged += uiFanChanged;
          // The fan relay is linked using the controller's isTesting flag, while the PIN and
          // toggle extensions use settings.isTesting.
          uiFan.Link(controller.isTesting);
          uiFan.setValue(device.fanIsOn);
          if (device.hasSetFan)
          {
            uiFanSpeed.onConsole = _onConsole;
            uiFanSpeed.onException += onException;
            uiFanSpeed.onValueChanged += uiFanSpeedChanged;
            uiFanSpeed.setValue(device.fanSpeed.value);
          }
        }
        if (device.light.isPresent)
        {
          if (device.light.hasLevel)
          {
            uiLight.onConsole = _onConsole;
            uiLight.onException += onException;
            uiLight.onValueChanged += uiLightChanged;
            // A level-capable main light is seeded only when on, and then at 100. Its real level
            // arrives on the next update call.
            if (device.light.isOn) uiLight.setValue(100);
          }
          else
          {
            uiLightBinary.onConsole = _onConsole;
            uiLightBinary.onException += onException;
            uiLightBinary.onValueChanged += uiLightBinaryChanged;
            uiLightBinary.setValue(device.light.isOn);
          }
        }
        if (device.upLight.isPresent)
        {
          if (device.upLight.hasLevel)
          {
            uiUpLight.onConsole = _onConsole;
            uiUpLight.onException += onException;
            uiUpLight.onValueChanged += uiUpLightChanged;
            // Device levels are fractions, and the slider works in percent. For example, 0.456 ×
            // 100 rounds to 46.
            uiUpLight.setValue(((long)Math.Round(device.upLight.level * 100)));
          }
          else
          {
            uiUpLightBinary.onConsole = _onConsole;
            uiUpLightBinary.onException += onException;
            uiUpLightBinary.onValueChanged += uiUpLightBinaryChanged;
            uiUpLightBinary.setValue(device.upLight.isOn);
          }
        }
        if (device.downLight.isPresent)
        {
          if (device.downLight.hasLevel)
          {
            uiDownLight.onConsole = _onConsole;
            uiDownLight.onException += onException;
            uiDownLight.onValueChanged += uiDownLightChanged;
            if (device.downLight.isOn) uiDownLight.setValue(100);
          }
          else
          {
            uiDownLightBinary.onConsole = _onConsole;
            uiDownLightBinary.onException += onException;
            uiDownLightBinary.onValueChanged += uiDownLightBinaryChanged;
            uiDownLightBinary.setValue(device.downLight.isOn);
          }
        }
        if (uiPilot != null)
        {
          uiPilot.onConsole = _onConsole;
          uiPilot.onException += onException;
          uiPilot.onValueChanged += uiPilotChanged;
          uiPilot.setValue(device.pilot);
        }
        if (uiThermostat != null)
        {
          uiThermostat.onConsole = _onConsole;
          uiThermostat.onException += onException;
          uiThermostat.onValueChanged += uiThermostatChanged;
          uiThermostat.setValue(device.thermostatOn);
          
          uiSetpoint.onConsole = _onConsole; 
          uiSetpoint.onException += onException;
          uiSetpoint.onValueChanged += uiSetpointChanged; //FB
          // The setpoint is converted to the display unit and rounded. For example, a device
          // setpoint of 21 °C shown in Fahrenheit becomes 69.8, which is displayed as 70.
          uiSetpoint.setValue(((long)Math.Round(convertToDisplay(device.setpoint.value)))); //INITIAL from device
        }
        if (uiSleepTimer != null)
        {
          uiSleepTimer.onConsole = _onConsole;
          // The sleep timer handlers are assigned with = rather than +=, so this replaces any
          // handler already attached to that extension.
          uiSleepTimer.onException = onException;
          uiSleepTimer.onValueChanged = uiSleepTimerChanged;
          // The device's seconds value is turned into a dropdown label through sleepTimeDisplay.
          uiSleepTimer.setValue(sleepTimeDisplay(device.sleepTimer));
        }
        if (uiTextDisplay != null)
        {
          uiTextDisplay.onConsole = _onConsole;
          uiTextDisplay.onException += onException;
        }

        // Initialization runs before updateUI. updateUIInitialize sets controller.isInitialized,
        // so updateUI does not initialize a second time.
        updateUIInitialize();
        updateUI();
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#(SOLNOTECPortalRemote final code=" + "C)#Link)" + " >> " + "Internal Error No Device Stuff Built - Exception (SOLNOTEC.SDK.Tailwind)!", x); }
    }

    /// <summary>
    /// Called when licensing changes. It recomputes the portal availability property from the new
    /// license state.
    /// </summary>
    public void licenseStateChanged(bool state)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').licenseStateChanged(licensed={2})", "CPLLCSDKDeviceFirePlace", device.Name, state));
      updateLicenseProperties(state);
    }

    /// <summary>
    /// Publishes availability as licensed AND device available. Until establishProperties has
    /// created the property, the early return makes this a no-op.
    /// </summary>
    private void updateLicenseProperties(bool state)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').updateLicenseProperties(licensed={2},entityAvailable={3})", "CPLLCSDKDeviceFirePlace", device.Name, state, device.isAvailable));
      if (!controller.Properties.ContainsKey(SOLNOTECProperty.property_available)) { return; }

      SOLNOTECProperty<bool> portalReady = (SOLNOTECProperty<bool>)controller.Properties[SOLNOTECProperty.property_available]; 
      bool newValue = (state && device.isAvailable);

      portalReady.Value = newValue;
    }

    #region ICPLLCDevice methods

    /// <summary>
    /// Builds property attributes
    /// </summary>
    /// <param name="func">Callback to core in Crestron Library Subset for this method</param>
    public void establishAttributes(ApplyConfigurationItemValuesFunc func)
    {
      try
      {
        onConsole?.Invoke(string.Format("{0}('{1}').establishAttributes(testing={2},model={3},id={4},controller({5})", "CPLLCSDKDeviceFirePlace", device.Name, controller.isTesting, device.Model, device.ID, controller));
        // Attribute registration is bracketed by beginExtension and endExtension. Everything the
        // extensions add in between is applied through the supplied func in one step.
        controller.beginExtension(true, false);
        uiScreen?.establishAttributes();
        uiPinCode?.establishAttributes();
        uiToggle?.establishAttributes();
        uiEnableDisable?.establishAttributes();
        // Sliders receive their minimum here. The setpoint minimum is already converted into the
        // display unit.
        uiFlame?.establishAttributes(device.flame.min);
        uiFan?.establishAttributes();
        uiFanSpeed?.establishAttributes(device.fanSpeed.min);
        uiLight?.establishAttributes();
        uiLightBinary?.establishAttributes();
        uiUpLight?.establishAttributes();
        uiUpLightBinary?.establishAttributes();
        uiDownLight?.establishAttributes();
        uiDownLightBinary?.establishAttributes();
        uiPilot?.establishAttributes();
        uiThermostat?.establishAttributes();
        uiSetpoint?.establishAttributes(setpointRangeMin());
        uiSleepTimer?.establishAttributes();
        addAttributes?.Invoke();
        controller.endExtension(func);
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#Internal Error No EstablishAttributes - Exception (SOLNOTEC.SDK.Tailwind)!", x); }
    }

    /// <summary>
    /// Retrieve property attributes
    /// </summary>
    public void RetrieveAttributes()
    {
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#RetrieveAttributes - No Exception (SOLNOTEC.SDK.Tailwind)");
      // The PIN code is read first, so settings.hasPin reflects the stored PIN before the other
      // extensions and the enable/disable UI are restored. Without a PIN extension, hasPin falls
      // back to false.
      uiPinCode?.retrieveAttributes();
      settings.hasPin = uiPinCode?.hasPinCode ?? false;
      uiScreen?.retrieveAttributes();
      uiToggle.retrieveAttributes();
      uiFlame?.retrieveAttributes();
      uiFan?.retrieveAttributes();
      uiFanSpeed?.retrieveAttributes();
      uiEnableDisable?.retrieveAttributes();
      // The UI is re-rendered according to the restored enable/disable state. When the extension
      // is absent, Link has already shown the full UI.
      if (uiEnableDisable != null)
      {
        enableDisableUI(uiEnableDisable.State);
      }
      uiLight?.retrieveAttributes();
      uiLightBinary?.retrieveAttributes();
      uiUpLight?.retrieveAttributes();
      uiUpLightBinary?.retrieveAttributes();
      uiDownLight?.retrieveAttributes();
      uiDownLightBinary?.retrieveAttributes();
      uiPilot?.retrieveAttributes();
      uiThermostat?.retrieveAttributes();
      uiSetpoint?.retrieveAttributes();
      // The sleep timer receives the current device value as a label so it can restore its
      // selection.
      uiSleepTimer?.retrieveAttributes(sleepTimeDisplay(device.sleepTimer));
    }

    /// <summary>
    /// builds subscribed properties
    /// </summary>
    public void establishProperties()
    {
      try
      {
        onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#establishProperties - No Exception (SOLNOTEC.SDK.Tailwind)");
        // The base UI and main properties are created before property_available. The availability
        // property starts true, and updateLicenseProperties later overwrites it.
        controller.Base.establishPropertiesUI();
        controller.Base.establishPropertiesMain();
        controller.Properties[SOLNOTECProperty.property_available] = new SOLNOTECProperty<bool>(controller, SOLNOTECProperty.property_available, null, null, null, null, false, true, false, null, null, null, null, null) { Value = true };
        uiEnableDisable?.establishProperties();
        uiPinCode?.establishProperties();
        uiToggle?.establishProperties();
        // Each slider's range is set before its properties are established. Flame and fan speed
        // take their range from the device, and the lights use 0 to 100 percent in steps of 1.
        uiFlame?.setRange(device.flame.min, device.flame.max, device.flame.step);
        uiFlame?.establishProperties();
        uiFan?.establishProperties();
        uiFanSpeed?.setRange(device.fanSpeed.min, device.fanSpeed.max, device.fanSpeed.step);
        uiFanSpeed?.establishProperties();
        uiLight?.setRange(0, 100, 1);
        uiLight?.establishProperties();
        uiLightBinary?.establishProperties();
        uiUpLight?.setRange(0, 100, 1);
        uiUpLight?.establishProperties();
        uiUpLightBinary?.establishProperties();
        uiDownLight?.setRange(0, 100, 1);
        uiDownLight?.establishProperties();
        uiDownLightBinary?.establishProperties();
        uiPilot?.establishProperties();
        uiThermostat?.establishProperties();
        // The setpoint range is expressed in display units, with its ends rounded inward by
        // setpointRangeMin and setpointRangeMax.
        uiSetpoint?.setRange(setpointRangeMin(), setpointRangeMax(), 1);
        uiSetpoint?.establishProperties();
        // Only the timer labels allowed by the device's maximum are offered.
        uiSleepTimer?.setAvailable(sleepTimeValues());
        uiSleepTimer?.establishProperties();
        uiTextDisplay?.establishProperties();
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#Internal Error No EstablishProperties - No Exception (SOLNOTEC.SDK.Tailwind)!", x); }
    }

    /// <summary>
    /// Builds subscribed actions
    /// </summary>
    public void establishActions()
    {
      try
      {
        onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#establishActions - No Exception (SOLNOTEC.SDK.Tailwind)");
        controller.beginActions("");
        {
          uiEnableDisable?.establishActions();
          uiPinCode?.establishActions();
          uiToggle?.establishActions();
          uiFlame?.establishActions();
          uiFan?.establishActions();
          uiFanSpeed?.establishActions();
          uiLight?.establishActions();
          uiLightBinary?.establishActions();
          uiUpLight?.establishActions();
          uiUpLightBinary?.establishActions();
          uiDownLight?.establishActions();
          uiDownLightBinary?.establishActions();
          uiPilot?.establishActions();
          uiThermostat?.establishActions();
          uiSetpoint?.establishActions();
          uiSleepTimer?.establishActions();
        }
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#Internal Error No EstablishActions - No Exception (SOLNOTEC.SDK.Tailwind)!", x); }
    }

    /// <summary>
    /// Registers each extension's events, then rebuilds the per-error events. Events left from a
    /// previous call are removed first, so calling this again replaces rather than duplicates them.
    /// </summary>
    public void establishEvents()
    {
      try
      {
        onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#establishEvents - No Exception (SOLNOTEC.SDK.Tailwind)");
        controller.beginEvents("");
        {
          uiEnableDisable?.establishEvents();
          uiPinCode?.establishEvents();
          uiToggle.establishEvents();
          uiFlame?.establishEvents();
          uiFan?.establishEvents();
          uiFanSpeed?.establishEvents();
          uiLight?.establishEvents();
          uiLightBinary?.establishEvents();
          uiUpLight?.establishEvents();
          uiUpLightBinary?.establishEvents();
          uiDownLight?.establishEvents();
          uiDownLightBinary?.establishEvents();
          uiPilot?.establishEvents();
          uiThermostat?.establishEvents();
          uiSetpoint?.establishEvents();
          uiSleepTimer?.establishEvents();
        }
        foreach (string eventName in eventsCreated)
        {
          SOLNOTECEvent.Remove(controller, eventName);
        }
        eventsCreated.Clear();

        // Error events exist only when events are enabled in settings and the device declares
        // error names. Otherwise the aggregate error and cleared events are not created either.
        if (settings.hasEvents && device.errorNames.Count > 0)
        {
          // Names differing only in case are merged. For example, Low_Fuel and low_fuel produce
          // one event.
          List<string> uniqueEvents = device.errorNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

          foreach (string eventSuffix in uniqueEvents)
          {
            string eventName = sanitizeEventBaseName(eventSuffix);
            // Different raw names can sanitize to the same event name. For example, "Low Fuel" and
            // "LowFuel" both give PFB_LowFuel, so only the first is registered.
            if (!eventsCreated.Contains(eventName))
            {
              // The event is keyed by the sanitized name, and the raw name is passed as the second
              // argument.
              controller.Events[eventName] = new SOLNOTECEvent(controller, eventName, eventSuffix, true);
              eventsCreated.Add(eventName);
            }
          }

          controller.Events[ceError] = new SOLNOTECEvent(controller, ceError, "On_Error", true);
          eventsCreated.Add(ceError);

          controller.Events[ceCleared] = new SOLNOTECEvent(controller, ceCleared, "On_Errors_Cleared", true);
          eventsCreated.Add(ceCleared);
        }
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#Internal Error No EstablishEvents - No Exception (SOLNOTEC.SDK.Tailwind)!", x); }
    }

    public void handleInitialization()
    {
      try
      {
        onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#(final code=C)#handleInitialization)");
        // State is refreshed once before polling starts, so the first poll begins from current
        // values.
        controller.updateState();
        controller.startPolling();
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#(final code=C)#handleInitialization)", x); }
    }
    #endregion

    #region private functions

    /// <summary>
    /// Switches the device page between the full control markup and an empty page. When disabled it
    /// also sends a go-to-screen-1 command and sets the action feedback to No_Action. All four
    /// properties change in one batch.
    /// </summary>
    public void enableDisableUI(bool state)
    {
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "').settings()");
      string ui = state ? xuiDevice() : xuiNotAvailable();
      string uiGosub = state ? string.Empty : "uiGoToScreen1();";
      // When enabled, the feedback comes from the toggle's current label, so the tile matches the
      // device state straight away.
      string uiFeedback = (state ? uiToggle.getFB() : "No_Action");
      using (controller.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        ((SOLNOTECProperty<string>)controller.Properties["iosUI"]).Value = ui;
        ((SOLNOTECProperty<string>)controller.Properties["iosUICmd"]).Value = uiGosub;
        ((SOLNOTECProperty<string>)controller.Properties["iosUIAState"]).Value = uiFeedback;
        ((SOLNOTECProperty<string>)controller.Properties["iosUIAAction"]).Value = uiFeedback;
      }
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace(iosUI=" + ui + ")");
    }

    /// <summary>
    /// returns the xui markup instructions to draw the ui within an ios app
    /// </summary>
    private string xuiDevice()
    {
      onConsole?.Invoke(string.Format("{0}('{1}').xuiDevice(settings.isHome={2},settings.isRoom={3},settings.isClick={4},settings.isTileOnly={5},settings.hasPin={6},)", "CPLLCSDKDeviceFirePlace", device.Name, settings.hasHome, settings.hasRoom, settings.hasClick, settings.hasTileOnly, settings.hasPin));
      // Null-conditional createUI calls yield null for absent features, and string concatenation
      // treats null as empty. Missing widgets therefore add nothing to the markup.
      return
        CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, settings.hasClick, settings.hasTileOnly, settings.hasPin) +
        CPLLCSDKUIX.uiPageBegin("Control", true) +
          uiPinCode?.createUI(15) +
          CPLLCSDKUIX.uiControlGroupBegin("item-list", 12) +
            uiToggle?.createUI(15) +
            uiFlame?.createUI(12) +
            uiFan?.createUI(15) +
            uiFanSpeed?.createUI(12) +
            uiLight?.createUI(12) +
            uiLightBinary?.createUI(12) +
            uiUpLight?.createUI(12) +
            uiUpLightBinary?.createUI(12) +
            uiDownLight?.createUI(12) +
            uiDownLightBinary?.createUI(12) +
            uiPilot?.createUI(12) +
            uiThermostat?.createUI(12) +
            uiSetpoint?.createUI(12) +
            uiSleepTimer?.createUI(12) +
            uiTextDisplay?.createUI(12) +
          CPLLCSDKUIX.uiControlGroupEnd(12) +
        CPLLCSDKUIX.uiPageEnd() +
        CPLLCSDKUIX.uiFooter();
    }

    /// <summary>
    /// Markup for the disabled state: a header and an empty control page with no widgets.
    /// </summary>
    private string xuiNotAvailable()
    {
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#xuiNotAvailable - No Exception (SOLNOTEC.SDK.Tailwind)");
      return
        CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom) +
        CPLLCSDKUIX.uiPageBegin("Control", true) +
        CPLLCSDKUIX.uiPageEnd() +
        CPLLCSDKUIX.uiFooter();
    }

    /// <summary>
    /// The display unit comes from settings, given the device's native unit as input.
    /// </summary>
    private bool useCelsius()
    {
      return settings.isCelsius(device.isCelsius);
    }

    private string TemperatureUnits()
    {
      return useCelsius() ? "C" : "F";
    }

    /// <summary>
    /// Converts from the device's native unit to the display unit. For example, a Celsius device
    /// shown in Fahrenheit gives 20 × 9/5 + 32 = 68, and a Fahrenheit device shown in Celsius gives
    /// (68 − 32) × 5/9 = 20.
    /// </summary>
    private double convertToDisplay(double temperature)
    {
      if (useCelsius() == device.isCelsius) return temperature; // same unit 
      if (!useCelsius()) return (temperature * 9.0 / 5.0) + 32.0; //C -> F
      return (temperature - 32.0) * 5.0 / 9.0; // F -> C
    }

    /// <summary>
    /// The inverse of convertToDisplay. For example, a user choosing 70 °F for a Celsius device
    /// gives (70 − 32) × 5/9 ≈ 21.11, which uiSetpointChanged rounds to 21.1.
    /// </summary>
    private double convertFromDisplay(double temperature)
    {
      if (useCelsius() == device.isCelsius) return temperature;
      if (!useCelsius()) return (temperature - 32.0) * 5.0 / 9.0; // F -> C
      return (temperature * 9.0 / 5.0) + 32.0; // C -> F
    }

    /// <summary>
    /// Rounded up, so the lowest selectable display value never falls below the device minimum. For
    /// example, 15.5 °C is 59.9 °F, which becomes 60.
    /// </summary>
    private long setpointRangeMin()
    {
      return (long)Math.Ceiling(convertToDisplay(device.setpoint.min));
    }

    /// <summary>
    /// Rounded down, so the highest selectable value never exceeds the device maximum.
    /// </summary>
    private long setpointRangeMax()
    {
      return (long)Math.Floor(convertToDisplay(device.setpoint.max));
    }

    private List<string> sleepTimeValues()
    {
      // Keeps the labels whose duration fits the device's maximum, in the dictionary's enumeration
      // order. For example, a maximum of 3600 gives Off, 15 Min, 30 Min and 1 Hour. A maximum of 0
      // or less keeps all labels.
      return timerDict.Where(kvp => sleepTimeMax(kvp)).Select(kvp => kvp.Key).ToList();
    }

    /// <summary>
    /// Turns a device duration into a dropdown label. An exact table match returns its label, and
    /// any other positive value falls back to the last allowed label. For example, 2700 s with a
    /// 3600 maximum shows 1 Hour.
    /// </summary>
    private string sleepTimeDisplay(long seconds)
    {
      if (seconds <= 0) return "Off";

      // This list is never empty: Off (0 s) passes sleepTimeMax for any positive maximum, and a
      // maximum of 0 or less admits every entry.
      List<string> available = sleepTimeValues();

      return timerDict.Where(kvp => kvp.Value == seconds)
                      .Select(kvp => kvp.Key)
                      .FirstOrDefault()
            ?? available.Last();
    }

    /// <summary>
    /// Builds an event name from the PFB_ prefix plus only the letters and digits of the raw name.
    /// For example, "Low Fuel!" becomes PFB_LowFuel, and null or empty input yields just the
    /// prefix.
    /// </summary>
    private static string sanitizeEventBaseName(string aRaw)
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder("PFB_");
      string s = aRaw ?? string.Empty;
      for (int i = 0; i < s.Length; i++)
      {
        char ch = s[i];
        if (char.IsLetterOrDigit(ch)) sb.Append(ch);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Pushes pilot, thermostat, setpoint, sleep timer and status text to their widgets. It then
    /// compares the device's error list with the previous snapshot to raise the per-error, error
    /// and cleared events.
    /// </summary>
    private void uiErrors()
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiErrors(pilot={2},thermostat={3},setpt={4},sleep={5},errors={6})", "CPLLCSDKDeviceFirePlace", device.Name, device.pilot, device.thermostatOn, device.setpoint.value, device.sleepTimer, device.errors.Count));

      uiPilot?.setValue(device.pilot);
      uiThermostat?.setValue(device.thermostatOn);
      // The converted setpoint is clamped into the slider's display range. For example, if the
      // range is 60 to 86 °F, a device value that converts to 88 is shown as 86.
      uiSetpoint?.setValue(Math.Max(setpointRangeMin(), Math.Min(setpointRangeMax(), (long)Math.Round(convertToDisplay(device.setpoint.value)))));
      uiSleepTimer?.setValue(sleepTimeDisplay(device.sleepTimer));

      if (uiTextDisplay != null)
      {
        List<string> lines = new List<string>();
        if (device.hasRoomTemp)
        {
          // Room temperature is converted to the display unit but not rounded before being
          // appended.
          lines.Add("Room_Temp: " + convertToDisplay(device.roomTemp) + TemperatureUnits());
        }
        if (device.hasSleepTimer && device.sleepTimer > 0)
        {
          // Remaining seconds are rounded up to whole minutes. For example, 61 s gives (61 + 59) /
          // 60 = 2 Min, and 60 s gives 1 Min.
          lines.Add("Timer: " + (device.sleepTimer + 59) / 60 + " Min");
        }
        if (device.errors.Count > 0)
        {
          lines.Add(string.Join(" ", device.errors));
        }
        // The display always takes exactly three lines, so unused lines are padded with empty
        // strings.
        while (lines.Count < 3) { lines.Add(string.Empty); }
        uiTextDisplay.setText("Status_Line", lines[0], lines[1], lines[2]);
      }

      // The snapshot is stored before the guard below. Errors that appear while events are
      // suppressed become the new baseline and will not fire later.
      List<string> snapshot = device.errors.ToList();
      List<string> previous = liveErrors;
      liveErrors = snapshot;

      // No events fire on the first call, or while the driver is unlicensed, disabled, or switched
      // off through the enable/disable extension. Without that extension, the ?? true treats it as
      // enabled.
      if (previous == null || !controller.isLicensed || !controller.isEnabled || !(uiEnableDisable?.State ?? true))
      {
        return;
      }

      // Only errors that are new since the last snapshot fire their own event. The Contains check
      // is exact and case-sensitive, and names with no registered event are skipped.
      foreach (string eventName in snapshot.Where(e => !previous.Contains(e)))
      {
        string sanitized = sanitizeEventBaseName(eventName);
        if (controller.Events.ContainsKey(sanitized)) controller.Events[sanitized].Trigger();
      }

      // The aggregate events fire only on a transition. For example, going from [] to [A] raises
      // ceError once, [A] to [A,B] raises nothing aggregate, and [A,B] to [] raises ceCleared.
      if (previous.Count == 0 && snapshot.Count > 0 && controller.Events.ContainsKey(ceError))
      {
        controller.Events[ceError].Trigger();
      }

      if (previous.Count > 0 && snapshot.Count == 0 && controller.Events.ContainsKey(ceCleared))
      {
        controller.Events[ceCleared].Trigger();
      }
    }

    /// <summary>
    /// Entry point for device feedback. It refreshes availability outside the try block, copies
    /// each device value into its widget, and then runs error handling and the UI refresh.
    /// </summary>
    public void update()
    {
      updateLicenseProperties(controller.isLicensed);
      try
      {
        onConsole?.Invoke(string.Format("{0}('{1}').update(device.isOn={2}", "CPLLCSDKDeviceFirePlace", device.Name, device.isOn));
        uiToggle?.setValue(device.isOn);
        uiFlame?.setValue(device.flame.value);
        uiFan?.setValue(device.fanIsOn);
        uiFanSpeed?.setValue(device.fanSpeed.value);
        // Levels are scaled from a fraction to percent. For example, 0.5 becomes 50.
        uiLight?.setValue((long)Math.Round(device.light.level * 100));
        uiLightBinary?.setValue(device.light.isOn);
        uiUpLight?.setValue((long)Math.Round(device.upLight.level * 100));
        uiUpLightBinary?.setValue(device.upLight.isOn);
        uiDownLight?.setValue((long)Math.Round(device.downLight.level * 100));
        uiDownLightBinary?.setValue(device.downLight.isOn);
        uiErrors();

        updateUI();
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#update - No Exception (SOLNOTEC.SDK.Tailwind)", x); }
    }

    /// <summary>
    /// Sets the cover type and each extension's initial UI, and evaluates errors once inside a
    /// single batched property update. It then marks the controller as initialized, which stops
    /// updateUI from calling it again.
    /// </summary>
    public void updateUIInitialize()
    {
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "').updateUIInitialize() - Initialization of UI Elements ref Json..." + " -> " + "settings.iconClose=" + settings.iconClose + "|settings.uiClose=" + settings.uiClose);
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "').updateUIInitialize() - Initialization of UI Elements ref Json..." + " -> " + "settings.iconOpen=" + settings.iconOpen + "|settings.uiOpen=" + settings.uiOpen);
      using (controller.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        ((SOLNOTECProperty<string>)controller.Properties["coverType"]).Value = settings.coverType;
        uiEnableDisable?.initializeUI();
        uiPinCode?.initializeUI();
        uiToggle?.initializeUI();
        uiFlame?.initializeUI("Flame");
        uiFan?.initializeUI();
        uiFanSpeed?.initializeUI("Fan_Speed");
        uiLight?.initializeUI("Light");
        uiLightBinary?.initializeUI("Light");
        uiUpLight?.initializeUI("Up_Light");
        uiUpLightBinary?.initializeUI("Up_Light");
        uiDownLight?.initializeUI("Down_Light");
        uiDownLightBinary?.initializeUI("Down_Light");
        uiPilot?.initializeUI("Pilot");
        uiThermostat?.initializeUI("Thermostat");
        uiSetpoint?.initializeUI("Temp_Control");
        uiSleepTimer?.initializeUI("Sleep_Timer");
        uiTextDisplay?.initializeUI();
        uiErrors();  
      }
      controller.isInitialized = true;
    }

    /// <summary>
    /// send updates to the UI
    /// </summary>
    public void updateUI()
    {
      // Availability is refreshed even when the guard below returns early.
      updateLicenseProperties(controller.isLicensed);
      try
      {
        onConsole?.Invoke(string.Format("{0}('{1}').updateUI() - Parallel feedback to update UI  ->  Testing = {2}|Initializing = {3}|Licensed = {4}|IsEnabled = {5}|Device_isOn = {6}|", "CPLLCSDKDeviceFirePlace", device.Name, controller.Base._hasError, controller.initializing, controller.isLicensed, controller.isEnabled, device.isOn));
        // Nothing is pushed while the base reports an error, while initializing, or while
        // unlicensed.
        if (controller.Base._hasError || controller.initializing || !controller.isLicensed) { return; }
        // Lazy first-time initialization covers the case where updateUI runs before Link has
        // initialized the UI.
        if (!controller.isInitialized) { updateUIInitialize(); }

        onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#(" + " >> " + "#updateUI - No Exception (SOLNOTEC.SDK.Tailwind)" + " -> " + "iSetting.iconCloseFb=" + settings.uiCloseFeedback + " onAction " + settings.uiOpenFeedback);
        // The whole refresh is batched, so the extensions' property changes go out together.
        using (controller.Base.PropertyChangeTracker.StartBatchedUpdate(false))
        {
          uiPinCode?.updateUI();
          uiToggle?.updateUI();
          uiFlame?.updateUI();
          uiFan?.updateUI();
          uiFanSpeed?.updateUI();
          uiLight?.updateUI();
          uiLightBinary?.updateUI();
          uiUpLight?.updateUI();
          uiUpLightBinary?.updateUI();
          uiDownLight?.updateUI();
          uiDownLightBinary?.updateUI();
          uiPilot?.updateUI();
          uiThermostat?.updateUI();
          uiSetpoint?.updateUI();
          uiSleepTimer?.updateUI();
        }
      }
      catch (Exception x) { onException?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#updateUI - No Exception (SOLNOTEC.SDK.Tailwind)", x); }
    }

    #endregion private functions
    #region event handlers

    private void enableDisableUIChanged(bool state)
    {
      onConsole?.Invoke(string.Format("\r\n{0}('{1}').enableDisableUIChanged(settings.isDevice={2})", "CPLLCSDKDeviceFirePlace", device.Name, state));
      enableDisableUI(state);
    }

    /// <summary>
    /// Re-reads whether a PIN exists. When the toggle has neither close nor open enabled, it is
    /// forced to true while locked; then the toggle UI is reset.
    /// </summary>
    private void onPinLocked()
    {
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#(" + " >> " + "#onPinLocked - No Exception (SOLNOTEC.SDK.Tailwind)");
      settings.hasPin = uiPinCode.hasPinCode;
      if (!settings.hasClose && !settings.hasOpen) { uiToggle.Value = true; }
      uiToggle?.resetUi();
    }

    /// <summary>
    /// Publishes the toggle's label as the action feedback and re-reads the PIN flag. With neither
    /// close nor open enabled, it sets the toggle to false before resetting the toggle UI.
    /// </summary>
    private void onPinUnLocked()
    {
      onConsole?.Invoke("CPLLCSDKDeviceFirePlace('" + device.Name + "')#" + " >> " + "#onPinUnLocked - No Exception (SOLNOTEC.SDK.Tailwind)");
      ((SOLNOTECProperty<string>)controller.Properties["iosUIAAction"]).Value = uiToggle.getLabel();
      settings.hasPin = uiPinCode.hasPinCode;
      if (!settings.hasClose && !settings.hasOpen) { uiToggle.Value = false; }
      uiToggle.resetUi();
    }

    /// <summary>
    /// Any toggle button press extends the PIN code timer.
    /// </summary>
    private void uiTimerExtend()
    {
      uiPinCode?.timerExtend();
    }

    /// <summary>
    /// Copies the toggle's state text into iosUIState, and its action text into both iosUIAState
    /// and iosUIAAction, in one batch.
    /// </summary>
    private void uiStateChanged(string stateFB, string stateAction)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiStateChanged('{2}','{3}')", "CPLLCSDKDeviceFirePlace", device.Name, settings.isDevice, uiToggle.Value));
      using (controller.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        ((SOLNOTECProperty<string>)controller.Properties["iosUIState"]).Value = stateFB;
        ((SOLNOTECProperty<string>)controller.Properties["iosUIAState"]).Value = stateAction;
        ((SOLNOTECProperty<string>)controller.Properties["iosUIAAction"]).Value = stateAction;
      }
    }

    private void uiToggleChanged(bool value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiToggleChanged('{2}','{3}')", "CPLLCSDKDeviceFirePlace", device.Name, value, settings.isDevice));
      // Like every handler below, the device is commanded only when settings.isDevice is true.
      // Otherwise the UI change is not sent to the device.
      if (!settings.isDevice) { return; }

      if (value) { device.setOn(); }
      else { device.setOff(); }
    }

    private void uiFlameChanged(long value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiFlameChanged('{2}','{3}')", "CPLLCSDKDeviceFirePlace", device.Name, value, settings.isDevice));
      if (!settings.isDevice) { return; }
      device.setFlame(value);
    }

    private void uiFanChanged(bool value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiFanChanged('{2}','{3}')", "CPLLCSDKDeviceFirePlace", device.Name, value, settings.isDevice));
      if (!settings.isDevice) { return; }
      if (value) { device.setFanOn(); }
      else { device.setFanOff(); }
    }

    private void uiFanSpeedChanged(long value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiFanSpeedChanged('{2}','{3}')", "CPLLCSDKDeviceFirePlace", device.Name, value, settings.isDevice));
      if (!settings.isDevice) { return; }
      device.setFanSpeed(value);
    }

    /// <summary>
    /// Sends on or off first, then the level. For example, a slider value of 0 gives off and level
    /// 0.0, while 45 gives on and level 0.45.
    /// </summary>
    private void uiLightChanged(long value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiLightChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      if (value != 0) { device.setLightOn(device.light); }
      else { device.setLightOff(device.light); }
      device.setLightLevel(device.light, (double)value / 100);
    }

    private void uiLightBinaryChanged(bool value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiLightBinaryChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      if (value) { device.setLightOn(device.light); }
      else { device.setLightOff(device.light); };
    }

    private void uiUpLightChanged(long value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiUpLightChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      if (value != 0) { device.setLightOn(device.upLight); }
      else { device.setLightOff(device.upLight); }
      device.setLightLevel(device.upLight, (double)value / 100);
    }

    private void uiUpLightBinaryChanged(bool value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiUpLightBinaryChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      if (value) { device.setLightOn(device.upLight); }
      else { device.setLightOff(device.upLight); }
    }

    private void uiDownLightChanged(long value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiDownLightChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      if (value != 0) { device.setLightOn(device.downLight); }
      else { device.setLightOff(device.downLight); }
      device.setLightLevel(device.downLight, (double)value / 100);
    }

    private void uiDownLightBinaryChanged(bool value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiDownLightBinaryChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      if (value) { device.setLightOn(device.downLight); }
      else { device.setLightOff(device.downLight); }
    }

    private void uiPilotChanged(bool value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiPilotChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      device.setPilot(value);
    }

    private void uiThermostatChanged(bool value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiThermostatChanged('{2}')", "CPLLCSDKDeviceFirePlace", device.Name, value));
      if (!settings.isDevice) { return; }
      device.setThermostat(value);
    }

    /// <summary>
    /// Converts the displayed value back to the device unit and rounds it to one decimal before
    /// sending it.
    /// </summary>
    private void uiSetpointChanged(long value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiSetpointChanged(value={2},isDevice={3}", "CPLLCSDKDeviceFirePlace", device.Name, value, settings.isDevice));
      if (!settings.isDevice) { return; }
      device.setSetpoint(Math.Round(convertFromDisplay(value), 1));
    }

    private void uiSleepTimerChanged(string value)
    {
      onConsole?.Invoke(string.Format("{0}('{1}').uiSleepTimerChanged(isDevice={2},value='{3}')", "CPLLCSDKDeviceFirePlace", device.Name, settings.isDevice, value));
      if (!settings.isDevice) { return; }
      // Unknown or null labels fall back to 0 seconds, the same value as Off.
      device.setSleepTimer(timerDict.TryGetValue(value ?? string.Empty, out long seconds) ? seconds : 0);
    }

    /// <summary>
    /// A maximum of 0 or less means no limit, so every timer entry is allowed.
    /// </summary>
    private bool sleepTimeMax(KeyValuePair<string, long> kvp)
    {
      return device.sleepTimerMax <= 0 || kvp.Value <= device.sleepTimerMax; //sleepTimerMax bounds which sleep timer values we show
    }

    #endregion event handlers
  }
}
