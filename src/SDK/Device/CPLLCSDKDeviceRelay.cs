using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// An on/off (relay) device: an on button (the settings' open icon and texts) and an off button (the close ones);
  /// presses turn the device on or off when the settings say it is a device. The shower, snow melt and fan add to it.
  /// </summary>
  public class CPLLCSDKDeviceRelay : CPLLCSDKDeviceUI
  {
    private readonly SOLNOTECRelayDevice device;
    private readonly CPLLCSDKExtensionUIToggle uiToggle;

    /// <summary>
    /// The on and off buttons come from the owner's settings as the open and close buttons.
    /// </summary>
    public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device) : this(owner, device, CPLLCSDKUIX.openButton(owner.Settings), CPLLCSDKUIX.closeButton(owner.Settings)) { }

    /// <summary>A relay with the model's own on and off buttons (where the settings name none).</summary>
    protected CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off) : base(owner, device)
    {
      this.device = device;
      // The toggle reads the same Config as this class, so the isDevice check below and the toggle
      // see one setting.
      uiToggle = new CPLLCSDKExtensionUIToggle(owner, device, Config, 30, on, off);
      uiToggle.onValueChanged = uiToggleChanged;
      uiToggle.onButtonPressed = pressed;
      controls.Add(uiToggle);
    }

    /// <summary>A shown button with an icon and a text.</summary>
    protected static CPLLCSDKUIXButton button(string icon, string text)
    {
      return new CPLLCSDKUIXButton { icon = icon, text = text, uiText = text, uiFeedback = text, uiMoving = text, active = true };
    }

    protected override void showDevice()
    {
      // Shows the device's current on state on the toggle, so the toggle can differ from what was
      // last pressed.
      uiToggle.setValue(device.isOn);
    }

    private void uiToggleChanged(bool value)
    {
      onConsole?.Invoke(name + ".uiToggleChanged(" + value + ",isDevice=" + Config.isDevice + ")");
      // When the settings do not mark this as a device, a toggle change is only logged and the
      // device is left as it is.
      if (!Config.isDevice) { return; }
      if (value) { device.setOn(); }
      else { device.setOff(); }
    }
  }
}
