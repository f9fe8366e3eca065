/*
 * Builds and drives a device's host-side UI: a screen control, an optional pin code control, then
 * the subclass's controls. Each control goes through the same attribute, property, action and
 * event setup. Link wires the logging and exception callbacks into the controls and draws the UI
 * once. Later, update and updateUI push the device's state through showDevice and each control's
 * updateUI. The host's available property follows the license and the device's availability, and
 * UI writes are grouped in batched property updates.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A device model shown with its own UI, as the FirePlace model is: the screen and pin code prompts, then the model's
  /// controls on the Control page. The device is available to the host while licensed and available.
  /// </summary>
  public abstract class CPLLCSDKDeviceUI : ICPLLCDevice, ICPLLCDeviceExtension
  {
    private Action<string> _onConsole;

    public Action<string> onConsole
    {
      // Logging is returned only while the owner is testing, or when there is no owner; Link hands
      // the controls the raw delegate instead.
      get { return ((Owner?.isTesting ?? true) ? _onConsole : null); }
      set { _onConsole = value; }
    }

    public Action<string, Exception> onException;
    public Action addAttributes;

    /// <summary>The driver or extension the model belongs to.</summary>
    public ICPLLCOwner Owner { get; }

    /// <summary>The owner's settings.</summary>
    public CPLLCSDKDeviceSettings Config { get; }

    /// <summary>The controls on the Control page, in order (added by the model's constructor).</summary>
    protected readonly List<CPLLCSDKExtensionUIBase> controls = new List<CPLLCSDKExtensionUIBase>();

    private readonly SOLNOTECBaseDevice unit;
    private readonly CPLLCSDKExtensionUIScreen uiScreen;
    private readonly CPLLCSDKExtensionUIPinCode uiPinCode;

    protected CPLLCSDKDeviceUI(ICPLLCOwner owner, SOLNOTECBaseDevice device)
    {
      Owner = owner;
      Config = owner.Settings;
      unit = device;
      uiScreen = new CPLLCSDKExtensionUIScreen(owner, device, Config, 10);
      // The pin code control exists only when the settings prompt for a pin, so every later use of
      // it checks for null.
      if (Config.promptPin) { uiPinCode = new CPLLCSDKExtensionUIPinCode(owner, device, Config, 20); }
    }

    protected string name => GetType().Name + "('" + unit.Name + "')";

    /// <summary>Shows the device's state on the controls.</summary>
    protected abstract void showDevice();

    /// <summary>The pages shown after the Control page.</summary>
    protected virtual string xuiPages() { return string.Empty; }

    public void Link()
    {
      try
      {
        onConsole?.Invoke(name + ".Link()");
        uiScreen.onConsole = _onConsole;
        uiScreen.onException = onException;
        if (uiPinCode != null)
        {
          uiPinCode.onConsole = _onConsole;
          uiPinCode.onException = onException;
          uiPinCode.Link(Owner.isTesting);
        }
        foreach (CPLLCSDKExtensionUIBase c in controls)
        {
          c.onConsole = _onConsole;
          c.onException = onException;
          c.Link(Owner.isTesting);
        }
        // The UI is initialized here even when unlicensed, because updateUI returns early in that
        // case.
        updateUIInitialize();
        updateUI();
      }
      catch (Exception x) { onException?.Invoke(name + ".Link()", x); }
    }

    public void licenseStateChanged(bool state)
    {
      onConsole?.Invoke(name + ".licenseStateChanged(" + state + ")");
      showAvailable(state);
    }

    private void showAvailable(bool licensed)
    {
      // Does nothing when the owner has no available property; otherwise the property is true only
      // while licensed and the device is available.
      if (Owner.Properties.TryGetValue(SOLNOTECProperty.property_available, out ICPLLCProperty p)) { ((SOLNOTECProperty<bool>)p).Value = licensed && unit.isAvailable; }
    }

    public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
    {
      try
      {
        onConsole?.Invoke(name + ".establishAttributes(model=" + unit.Model + ",id=" + unit.ID + ")");
        // All attributes are added between beginExtension and endExtension, which passes the
        // result to func; the optional prompts follow the controls, and addAttributes comes last.
        Owner.beginExtension(true, false);
        uiScreen.establishAttributes();
        uiPinCode?.establishAttributes();
        foreach (CPLLCSDKExtensionUIBase c in controls) { c.establishAttributes(); }
        if (Config.promptClick) { Owner.nd.addClick(Config.defClick); }
        if (Config.promptTileOnly) { Owner.nd.addTileOnly(Config.defTileOnly); }
        if (Config.promptPolling) { Owner.Base.pollingExtension(); }
        if (Config.promptTransition) { Owner.nd.addTransition(5, 5); }
        addAttributes?.Invoke();
        Owner.endExtension(func);
      }
      catch (Exception x) { onException?.Invoke(name + ".establishAttributes()", x); }
    }

    public void RetrieveAttributes()
    {
      onConsole?.Invoke(name + ".RetrieveAttributes()");
      uiPinCode?.retrieveAttributes();
      // Without a pin code control, hasPin is false. Click and tile-only are read from the
      // prompted values only when those prompts were offered, and otherwise come from the
      // defaults.
      Config.hasPin = uiPinCode?.hasPinCode ?? false;
      uiScreen.retrieveAttributes();
      Config.hasClick = Config.promptClick ? Owner.nd.getBool(ab.ka(843497972)) : Config.defClick;
      Config.hasTileOnly = Config.promptTileOnly ? Owner.nd.getBool(ab.ka(843499175)) : Config.defTileOnly;
      foreach (CPLLCSDKExtensionUIBase c in controls) { c.retrieveAttributes(); }
    }

    public void establishProperties()
    {
      try
      {
        onConsole?.Invoke(name + ".establishProperties()");
        Owner.Base.establishPropertiesUI();
        Owner.Base.establishPropertiesMain();
        uiPinCode?.establishProperties();
        foreach (CPLLCSDKExtensionUIBase c in controls) { c.establishProperties(); }
        // Availability is set once the properties exist.
        showAvailable(Owner.isLicensed);
      }
      catch (Exception x) { onException?.Invoke(name + ".establishProperties()", x); }
    }

    public void establishActions()
    {
      try
      {
        Owner.beginActions("");
        uiPinCode?.establishActions();
        foreach (CPLLCSDKExtensionUIBase c in controls) { c.establishActions(); }
      }
      catch (Exception x) { onException?.Invoke(name + ".establishActions()", x); }
    }

    public void establishEvents()
    {
      try
      {
        Owner.beginEvents("");
        // beginEvents runs even when events are off; in that case no control adds any.
        if (!Config.hasEvents) { return; }
        uiPinCode?.establishEvents();
        foreach (CPLLCSDKExtensionUIBase c in controls) { c.establishEvents(); }
      }
      catch (Exception x) { onException?.Invoke(name + ".establishEvents()", x); }
    }

    public void handleInitialization()
    {
      try
      {
        onConsole?.Invoke(name + ".handleInitialization()");
        Owner.updateState();
        Owner.startPolling();
      }
      catch (Exception x) { onException?.Invoke(name + ".handleInitialization()", x); }
    }

    public void enableDisableUI(bool state)
    {
      onConsole?.Invoke(name + ".enableDisableUI(" + state + ")");
      using (Owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        // When disabled, the UI is a header and an empty page, and the second property gets a
        // script string instead of an empty one.
        show(843490372, state ? xuiDevice() : xuiNotAvailable());
        show(843490427, state ? string.Empty : "uiGoToScreen1();");
      }
    }

    private string xuiDevice()
    {
      // A null pin code fragment concatenates as an empty string; each control adds its fragment
      // at indent 15 inside one control group, in the order of controls.
      string s =
        CPLLCSDKUIX.uiHeader(Config.hasHome, Config.hasRoom, Config.hasClick, Config.hasTileOnly, Config.hasPin) +
        CPLLCSDKUIX.uiPageBegin(CPLLCSDKExtensionUIScreen.mpcPageDefault, true) +
          uiPinCode?.createUI(15) +
          CPLLCSDKUIX.uiControlGroupBegin(12);
      foreach (CPLLCSDKExtensionUIBase c in controls) { s += c.createUI(15); }
      return s + CPLLCSDKUIX.uiControlGroupEnd(12) + CPLLCSDKUIX.uiPageEnd() + xuiPages() + CPLLCSDKUIX.uiFooter();
    }

    private string xuiNotAvailable()
    {
      return
        CPLLCSDKUIX.uiHeader(Config.hasHome, Config.hasRoom) +
        CPLLCSDKUIX.uiPageBegin(CPLLCSDKExtensionUIScreen.mpcPageDefault, true) +
        CPLLCSDKUIX.uiPageEnd() +
        CPLLCSDKUIX.uiFooter();
    }

    /// <summary>Shows the device's changes to the host.</summary>
    public void update()
    {
      // Availability is refreshed before the try, so it updates even if showDevice throws.
      showAvailable(Owner.isLicensed);
      try
      {
        onConsole?.Invoke(name + ".update(isOn=" + unit.isOn + ",isAvailable=" + unit.isAvailable + ")");
        showDevice();
        updateUI();
      }
      catch (Exception x) { onException?.Invoke(name + ".update()", x); }
    }

    public void updateUIInitialize()
    {
      onConsole?.Invoke(name + ".updateUIInitialize()");
      using (Owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        show(843490444, Config.coverType);
        enableDisableUI(true);
        uiPinCode?.initializeUI();
        showDevice();
        foreach (CPLLCSDKExtensionUIBase c in controls) { c.initializeUI(); }
      }
      // Set after the batch is written; from then on, updateUI skips this method.
      Owner.isInitialized = true;
    }

    /// <summary>Sends the controls' values to the UI.</summary>
    public void updateUI()
    {
      showAvailable(Owner.isLicensed);
      try
      {
        onConsole?.Invoke(name + ".updateUI(licensed=" + Owner.isLicensed + ",initializing=" + Owner.initializing + ")");
        // Nothing is sent while the base has an error, the owner is initializing or the license is
        // missing. The first call that gets past this initializes the UI if needed.
        if (Owner.Base._hasError || Owner.initializing || !Owner.isLicensed) { return; }
        if (!Owner.isInitialized) { updateUIInitialize(); }
        using (Owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
        {
          uiPinCode?.updateUI();
          foreach (CPLLCSDKExtensionUIBase c in controls) { c.updateUI(); }
        }
      }
      catch (Exception x) { onException?.Invoke(name + ".updateUI()", x); }
    }

    public void Dispose()
    {
      // Polling is stopped before the controls are disposed.
      Owner.stopPolling();
      uiScreen.Dispose();
      uiPinCode?.Dispose();
      foreach (CPLLCSDKExtensionUIBase c in controls) { c.Dispose(); }
    }

    /// <summary>A control was pressed: the pin code stays unlocked a while longer.</summary>
    protected void pressed()
    {
      uiPinCode?.timerExtend();
    }

    /// <summary>Shows the tile's icon and status.</summary>
    protected void showTile(string icon, string status)
    {
      show(843490463, icon);
      show(843490492, status);
      // The same status goes to two properties.
      show(843490479, status);
    }

    private void show(int id, string value)
    {
      // A missing property is skipped; a found one is treated as a string property.
      if (Owner.Properties.TryGetValue(ab.ka(id), out ICPLLCProperty p)) { ((SOLNOTECProperty<string>)p).Value = value; }
    }

    /// <summary>An enum value as words ("almostReady" -> "almost ready").</summary>
    protected static string words(Enum value)
    {
      // A space is inserted only between a lowercase and an uppercase letter, so "heatingUp" gives
      // "heating up", while a run such as "UV" is not split.
      return Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
    }
  }
}
