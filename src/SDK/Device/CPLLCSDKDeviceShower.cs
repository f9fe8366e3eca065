/*
 * Adds a water temperature setpoint slider and a status line (mode and water temperature) to a
 * relay's on/off buttons. Values are converted between the device's scale and the one the settings
 * choose for display.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A shower: on/off as a relay, the water temperature setpoint on a slider and a status line (mode, water temperature),
  /// shown in the settings' temperature scale.
  /// </summary>
  public class CPLLCSDKDeviceShower : CPLLCSDKDeviceRelay
  {
    private readonly SOLNOTECShowerDevice device;
    private readonly CPLLCSDKExtensionUISlider<long> uiSetpoint;
    private readonly CPLLCSDKExtensionUITextDisplay uiStatus;

    public CPLLCSDKDeviceShower(ICPLLCOwner owner, SOLNOTECShowerDevice device)
      : base(owner, device, button(owner.Settings.iconOpen, "On"), button(owner.Settings.iconClose, "Off"))
    {
      this.device = device;
      uiSetpoint = new CPLLCSDKExtensionUISlider<long>(owner, "Temp_Control", 40, "\u00B0" + units()) { useGroup = false, hasSave = false };
      uiSetpoint.setRange(setpointMin(), setpointMax(), 1);
      uiSetpoint.onValueChanged = uiSetpointChanged;
      uiStatus = new CPLLCSDKExtensionUITextDisplay(owner, "Status_Line", 45, 2);
      controls.Add(uiSetpoint);
      controls.Add(uiStatus);
    }

    protected override void showDevice()
    {
      base.showDevice();
      // The shown setpoint is rounded and clamped, so it never falls outside the slider's range.
      uiSetpoint.setValue(Math.Max(setpointMin(), Math.Min(setpointMax(), (long)Math.Round(toDisplay(device.setpoint.value)))));
      uiStatus.setText("Status_Line", "Mode: " + words(device.mode), "Water: " + Math.Round(toDisplay(device.temperature)) + "\u00B0" + units());
    }

    private void uiSetpointChanged(long value)
    {
      onConsole?.Invoke(name + ".uiSetpointChanged(" + value + ",isDevice=" + Config.isDevice + ")");
      if (!Config.isDevice) { return; }
      // A slider value goes back in the device's scale, rounded to one decimal; e.g. 40 °C for a
      // Fahrenheit device becomes 104.
      device.setSetpoint(Math.Round(fromDisplay(value), 1));
    }

    private bool celsius() { return Config.isCelsius(device.isCelsius); }

    private string units() { return celsius() ? "C" : "F"; }

    private double toDisplay(double temperature)
    {
      if (celsius() == device.isCelsius) return temperature;
      // Converts only when the display scale differs from the device's: 104 °F shows as (104 - 32)
      // * 5 / 9 = 40 °C.
      return celsius() ? (temperature - 32.0) * 5.0 / 9.0 : temperature * 9.0 / 5.0 + 32.0;
    }

    private double fromDisplay(double temperature)
    {
      if (celsius() == device.isCelsius) return temperature;
      return celsius() ? temperature * 9.0 / 5.0 + 32.0 : (temperature - 32.0) * 5.0 / 9.0;
    }

    /// <summary>
    /// Ceiling for the minimum and Floor for the maximum keep whole display values within the
    /// device limits: a 96 °F minimum is 35.56 °C, shown as 36.
    /// </summary>
    private long setpointMin() { return (long)Math.Ceiling(toDisplay(device.setpoint.min)); }

    private long setpointMax() { return (long)Math.Floor(toDisplay(device.setpoint.max)); }
  }
}
