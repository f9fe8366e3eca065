using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// Relays by index shown as one list of named on/off switches (with their on/off events). A relay is named by the
  /// configuration, or else by the name the driver gives it (setDeviceName, shown after refreshNames).
  /// </summary>
  public class CPLLCSDKDeviceListRelays : CPLLCSDKDeviceUI
  {
    /// <summary>
    /// Used only under lock (relays). Readers copy or look up under the lock and call the relays
    /// after releasing it.
    /// </summary>
    private readonly Dictionary<int, SOLNOTECRelayDevice> relays = new Dictionary<int, SOLNOTECRelayDevice>();
    /// <summary>
    /// Holds trimmed names by index. It is not locked.
    /// </summary>
    private readonly Dictionary<int, string> names = new Dictionary<int, string>();
    private readonly CPLLCSDKExtensionUIListRelays uiList;

    public CPLLCSDKDeviceListRelays(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item = "Relay", int number = CPLLCSDKExtensionUIListRelays.cMaximum) : base(owner, device)
    {
      // The command handler is set before the list joins the controls.
      uiList = new CPLLCSDKExtensionUIListRelays(owner, Config.coverType, 100, item, number);
      uiList.onCommand = command;
      controls.Add(uiList);
    }

    /// <summary>Sets (or with null, clears) the relay at an index.</summary>
    public void setRelay(int index, SOLNOTECRelayDevice relay)
    {
      onConsole?.Invoke(name + ".setRelay(" + index + ",'" + relay?.Name + "')");
      lock (relays)
      {
        if (relay == null) { relays.Remove(index); }
        else { relays[index] = relay; }
      }
      // Only a set relay pushes its state to the list. Clearing one leaves the list as it was.
      if (relay != null) { uiList.setState(index, relay.isOn, relay.isAvailable); }
    }

    /// <summary>Names the relay at an index (the configuration's name comes first); true when the name changed.</summary>
    public bool setDeviceName(int index, string name)
    {
      onConsole?.Invoke(this.name + ".setDeviceName(" + index + ",'" + name + "')");
      if (index < 0 || string.IsNullOrWhiteSpace(name)) { return false; }
      // Compared after trimming, so " Hall " given after "Hall" reports no change.
      bool changed = !names.TryGetValue(index, out string old) || old != name.Trim();
      names[index] = name.Trim();
      uiList.setDefaultName(index, name);
      return changed;
    }

    /// <summary>Shows the names given since: the list, its actions, events and UI are made again.</summary>
    public void refreshNames()
    {
      onConsole?.Invoke(name + ".refreshNames()");
      // Attributes are read back first. Actions, events and UI are then rebuilt, and update runs
      // last.
      uiList.retrieveAttributes();
      establishActions();
      establishEvents();
      enableDisableUI(true);
      update();
    }

    protected override void showDevice()
    {
      List<KeyValuePair<int, SOLNOTECRelayDevice>> list;
      // Snapshot under the lock, so setState runs without holding it.
      lock (relays) { list = relays.ToList(); }
      foreach (KeyValuePair<int, SOLNOTECRelayDevice> r in list) { uiList.setState(r.Key, r.Value.isOn, r.Value.isAvailable); }
      // Tile text, e.g. 2 of 5 relays on gives "2 of 5 " followed by uiList.StateOn.
      showTile(Config.iconClose, uiList.countOn() + " of " + uiList.Count + " " + uiList.StateOn);
    }

    protected override string xuiPages() { return uiList.createPages(); }

    private void command(int index, string cmd)
    {
      SOLNOTECRelayDevice relay;
      lock (relays) { relays.TryGetValue(index, out relay); }
      onConsole?.Invoke(name + ".command(" + index + "," + cmd + ",'" + relay?.Name + "',isDevice=" + Config.isDevice + ")");
      // Ignored when no relay is set at the index or the configuration is not a device.
      if (relay == null || !Config.isDevice) { return; }
      // On and cycle switch on. Toggle flips the current state. Any other command switches off.
      bool on = cmd == CPLLCSDKExtensionUIListRelays.cmdOn || cmd == CPLLCSDKExtensionUIListRelays.cmdCycle || (cmd == CPLLCSDKExtensionUIListRelays.cmdToggle && !relay.isOn);
      // Cycle on a relay that is on switches it off and then on again. On a relay that is off it
      // only switches on.
      if (cmd == CPLLCSDKExtensionUIListRelays.cmdCycle && relay.isOn) { relay.setOff(); }
      if (on) { relay.setOn(); }
      else { relay.setOff(); }
    }
  }
}
