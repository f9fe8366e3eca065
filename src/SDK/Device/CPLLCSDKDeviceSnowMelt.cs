using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A snow melt system: on/off as a relay and its mode (off, idle, melting) on a status line.
  /// </summary>
  public class CPLLCSDKDeviceSnowMelt : CPLLCSDKDeviceRelay
  {
    private readonly SOLNOTECSnowMeltDevice device;
    private readonly CPLLCSDKExtensionUITextDisplay uiStatus;

    public CPLLCSDKDeviceSnowMelt(ICPLLCOwner owner, SOLNOTECSnowMeltDevice device)
      : base(owner, device, button(owner.Settings.iconOpen, "On"), button(owner.Settings.iconClose, "Off"))
    {
      this.device = device;
      uiStatus = new CPLLCSDKExtensionUITextDisplay(owner, "Status_Line", 40, 1);
      controls.Add(uiStatus);
    }

    protected override void showDevice()
    {
      base.showDevice();
      // The mode line is set after the relay state. Its mode is shown as lower-case words, split
      // where a lower-case letter meets an upper-case one.
      uiStatus.setText("Status_Line", "Mode: " + words(device.mode));
    }
  }
}
