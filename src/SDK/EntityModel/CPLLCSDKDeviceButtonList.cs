using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

// the namespaces CPLLCSDKDeviceListInterlock imports (nothing of them is used)
namespace SOLNOTEC.SDK.EntityModel { }
namespace SOLNOTEC.SDK.Interface { }

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A device's named buttons (SOLNOTECListButtonsDevice.buttons) shown as a list of buttons; a press (from the UI or a
  /// sequence, by name) presses the device's button by its index.
  /// </summary>
  public class CPLLCSDKDeviceButtonList : CPLLCSDKDeviceUI
  {
    public SOLNOTECListButtonsDevice Device { get; }

    protected readonly CPLLCSDKExtensionUIButtonList _list;

    public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = CPLLCSDKExtensionUIButtonList.cMaximum) : base(owner, device)
    {
      Device = device;
      // newList is virtual and runs inside this constructor, so an override runs before the
      // subclass's own constructor body and must not rely on fields that body sets.
      _list = newList(item, number);
      _list.setNames(device.buttons);
      _list.onButtonPressed = buttonPressed;
      controls.Add(_list);
    }

    /// <summary>The list widget (a model may show another kind of list).</summary>
    protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
    {
      return new CPLLCSDKExtensionUIButtonList(Owner, Config.coverType, 100, item, number);
    }

    protected override void showDevice() { }

    private void buttonPressed(int index)
    {
      onConsole?.Invoke(name + ".buttonPressed(" + index + ",isDevice=" + Config.isDevice + ")");
      pressed();
      // pressed() has already run, so a press is logged and reported even when Config.isDevice is
      // false; only the device's own press is skipped.
      if (!Config.isDevice) { return; }
      Device.setPress(index);
    }
  }
}
