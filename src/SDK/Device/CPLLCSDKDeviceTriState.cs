/*
 * Drives an open/close/stop cover from its buttons and, when the device reports a position, from a
 * 0-100 % slider. The device's state is shown back on those controls and on the tile.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// An open/close/stop device (shade, drape) shown with its own UI: open, stop and close buttons and, where the device
  /// has one, its position (0-100 %) on a slider. The device's isOn means closed, as for the buttons.
  /// </summary>
  public class CPLLCSDKDeviceTriState : CPLLCSDKDeviceUI
  {
    private readonly SOLNOTECTriStateDevice device;
    private readonly CPLLCSDKExtensionUIOCS uiCover;
    private readonly CPLLCSDKExtensionUISlider<long> uiPosition;

    public CPLLCSDKDeviceTriState(ICPLLCOwner owner, SOLNOTECTriStateDevice device) : base(owner, device)
    {
      this.device = device;
      uiCover = new CPLLCSDKExtensionUIOCS(owner, device, Config, 30, CPLLCSDKUIX.closeButton(Config), CPLLCSDKUIX.openButton(Config), CPLLCSDKUIX.stopButton(device, Config));
      uiCover.onValueChanged = uiCoverChanged;
      uiCover.onStopPressed = uiStopPressed;
      uiCover.onButtonPressed = pressed;
      // The cover control sends its state changes straight to the tile through showTile.
      uiCover.onStateChanged = showTile;
      controls.Add(uiCover);
      if (device.hasPosition)
      {
        uiPosition = new CPLLCSDKExtensionUISlider<long>(owner, "Position", 40, "%") { useGroup = false, hasSave = false };
        uiPosition.setRange(0, 100, 1);
        uiPosition.onValueChanged = uiPositionChanged;
        controls.Add(uiPosition);
      }
    }

    protected override void showDevice()
    {
      // While the device moves, the open/close value is left as it is, so the buttons keep their
      // last state; the position and the tile still update.
      if (!device.isMoving) { uiCover.setValue(device.isOn); }
      // uiPosition is null when the device has no position. A position of 0.375 becomes 37.5,
      // which rounds to 38.
      uiPosition?.setValue((long)Math.Round(device.position * 100));
      showTile(uiCover.getIcon(), uiCover.getFB());
    }

    private void uiCoverChanged(bool closed)
    {
      onConsole?.Invoke(name + ".uiCoverChanged(closed=" + closed + ",isDevice=" + Config.isDevice + ")");
      if (!Config.isDevice) { return; }
      if (closed) { device.setClose(); }
      else { device.setOpen(); }
    }

    private void uiStopPressed()
    {
      onConsole?.Invoke(name + ".uiStopPressed(isDevice=" + Config.isDevice + ")");
      if (!Config.isDevice) { return; }
      device.setStop();
    }

    private void uiPositionChanged(long value)
    {
      onConsole?.Invoke(name + ".uiPositionChanged(" + value + ",isDevice=" + Config.isDevice + ")");
      if (!Config.isDevice) { return; }
      // The slider's percent goes back as a 0..1 fraction, e.g. 40 becomes 0.4.
      device.setPosition(value / 100.0);
    }
  }
}
