using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A fan shown with its own UI (the native one is CPLLCSDKDeviceFanModel): on/off as a relay, the speed on a slider
  /// and the direction on a switch, where the fan has them. Its on button is the settings' close one, as the fireplace's.
  /// </summary>
  public class CPLLCSDKDeviceFan : CPLLCSDKDeviceRelay
  {
    private readonly SOLNOTECFanDevice device;
    private readonly CPLLCSDKExtensionUISlider<long> uiSpeed;
    private readonly CPLLCSDKExtensionUIToggleSwitch uiReverse;

    public CPLLCSDKDeviceFan(ICPLLCOwner owner, SOLNOTECFanDevice device)
      : base(owner, device, CPLLCSDKUIX.closeButton(owner.Settings), CPLLCSDKUIX.openButton(owner.Settings))
    {
      this.device = device;
      if (device.hasSetSpeed && device.showSpeed)
      {
        // The slider saves nothing itself; showDevice sets it from the device's speed each time it
        // is shown.
        uiSpeed = new CPLLCSDKExtensionUISlider<long>(owner, "Fan_Speed", 40, string.Empty) { useGroup = false, hasSave = false };
        // A step of zero or less would leave the slider without usable steps, so 1 is used, as in
        // the model's speedCount.
        uiSpeed.setRange(device.speed.min, device.speed.max, device.speed.step > 0 ? device.speed.step : 1);
        uiSpeed.onValueChanged = uiSpeedChanged;
        controls.Add(uiSpeed);
      }
      if (device.hasDirection && device.showDirection)
      {
        uiReverse = new CPLLCSDKExtensionUIToggleSwitch(owner, "Reverse", 45, "On", "Off") { hasSave = false };
        uiReverse.onValueChanged = uiReverseChanged;
        controls.Add(uiReverse);
      }
    }

    protected override void showDevice()
    {
      base.showDevice();
      // The controls exist only when the device has and shows the feature, hence the null checks.
      uiSpeed?.setValue(device.speed.value);
      uiReverse?.setValue(device.isReverse);
    }

    private void uiSpeedChanged(long value)
    {
      onConsole?.Invoke(name + ".uiSpeedChanged(" + value + ",isDevice=" + Config.isDevice + ")");
      // Outside a device the change is only logged; nothing is sent and the device state stays as
      // it was.
      if (!Config.isDevice) { return; }
      device.setFanSpeed(value);
    }

    private void uiReverseChanged(bool value)
    {
      onConsole?.Invoke(name + ".uiReverseChanged(" + value + ",isDevice=" + Config.isDevice + ")");
      if (!Config.isDevice) { return; }
      device.setFanDirection(value);
    }
  }
}
