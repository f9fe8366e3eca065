namespace SOLNOTEC.SDK.Extension {
  public class CPLLCSDKExtensionUIListInterlock: CPLLCSDKExtensionUIButtonList { // a list of named buttons, one of them current
    //
    // An interlocked list: the pressed (or reported) button is the current one, shown selected and kept as a state.
    //
    int current = -1; // the current index, -1 = none
    public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string type, int id, string item, int number = cMaximum) : base(owner, type, id, item, number) {
      Prefix = "UiListInterlock"; // for Console, Database, Debug, etc.
    }
    /// <summary>
    /// An index that falls outside the names after setNames shrinks them reads as "".
    /// </summary>
    public string Current => current >= 0 && current < Count ? names[current] : string.Empty; // the current name ("" when none)
    public string prCurrent => CPLLCSDKUIX.uiRemoveSpaces(Item) + "Current"; // the state with the current name
    //
    // The current mode as the device reports it (no callback)...
    //
    public void setMode(string mode) {
      onConsole?.Invoke($"UiListInterlock.({Id}, {getName()}) - setMode({mode})");
      // An unknown mode gives -1, which clears the current button; no handler or event runs.
      setCurrent(find(mode));
    }
    protected override void handlePress(int index) {
      // current is set before the base press, so the handler and event already see the new
      // Current.
      setCurrent(index);
      base.handlePress(index);
    }
    void setCurrent(int index) {
      current = index;
      setState<string>(prCurrent, Current);
      updateUI(true, true);
    }
    public override void establishProperties() {
      base.establishProperties();
      // The state's choices are the button names from prValues.
      addState<string>(prCurrent, friendlyName(Item, "Current"), Current, prValues);
    }
    public override void updateUI(bool visible = true, bool enabled = true) { // the current button shown selected and not pressable
      onConsole?.Invoke($"UiListInterlock.({Id}, {getName()}) - updateUI({visible}, {enabled}) Current={Current}");
      // The current button is shown active and disabled, so it cannot be pressed again.
      for (int i = 0; i < Count; i++) buttons[i].updateUI(names[i], i == current ? CPLLCSDKUIX.scTransActive : CPLLCSDKUIX.scTransInactive, visible, enabled && i != current);
    }
  }
}
