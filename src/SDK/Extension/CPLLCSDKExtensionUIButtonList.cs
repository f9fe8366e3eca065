using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Extension {
  public class CPLLCSDKExtensionUIButtonList: CPLLCSDKExtensionUIBase { // a list of named buttons
    //
    // A list of named buttons - pressed from the UI, or by name from a sequence; each press raises its button's event.
    //
    public const int cMaximum = 10; // default number of buttons in the list
    public Action<int> onButtonPressed; // client handler called with the index of the pressed button
    private readonly string itemName;
    public string Item { get => itemName; }
    public int Count => names.Count; // the buttons in use
    protected readonly List<CPLLCSDKExtensionUIButton> buttons = new List<CPLLCSDKExtensionUIButton>(); // the buttons by index
    protected readonly List<string> names = new List<string>(); // the names in use, by index
    readonly string itemKey; // the Item without spaces, first letter lower case
    //
    // Extension constructor...
    //
    public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string type, int id, string item, int number = cMaximum) { // number of available buttons...
      // itemKey below reads the first character of the item, so a blank item is refused before
      // anything is built.
      if (string.IsNullOrWhiteSpace(item)) throw new ArgumentException("UiButtonList: Item invalid or missing", "item");
      establishConfiguration(owner);
      establishConfiguration(owner?.Settings);
      establishConfiguration(type);
      establishConfiguration(id);
      // A negative number is clamped to zero, which gives a list with no buttons at all.
      setMaximum(Math.Max(0, number)); // the number of buttons for this List
      itemName = item.Trim();
      var itemId = CPLLCSDKUIX.uiRemoveSpaces(this.Item);
      // Example: item "Scene List" gives key "sceneList", so prValues is "sceneListValues" and
      // caPress is "sceneListPress".
      itemKey = string.Format("{0}{1}", char.ToLowerInvariant(itemId[0]), itemId.Substring(1));
      Prefix = "UiButtonList"; // for Console, Database, Debug, etc.
      hasVisible = false;
      hasEnable = false;
      // Buttons are built for the full maximum and take ids id to id + number - 1; only the first
      // Count of them carry names. The list raises each button's event itself in handlePress.
      for (var i = 0; i < getMaximum(); i++) buttons.Add(new CPLLCSDKExtensionUIButton(owner, this.Item, id + i, new CPLLCSDKUIXButton { index = i }) { hasSequence = false, triggerOnPress = false, useText = true });
    }
    //
    // Naming helpers...
    //
    public string prValues => itemKey + "Values"; // the property with the button names
    public string caPress => itemKey + "Press"; // the press-by-name action
    //
    // Public API...
    //
    public int find(string name) { // the index of a named button (-1 when not found)
      if (string.IsNullOrWhiteSpace(name)) return -1;
      // Trimmed and case-insensitive; with duplicate names the first one wins.
      return names.FindIndex(a => string.Equals(a, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    public void setNames(IList<string> list) { // the button names, in order (up to the number of buttons)
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - setNames({list?.Count})");
      names.Clear();
      // A null list clears all names, names past the maximum are dropped, and null entries become
      // empty strings.
      names.AddRange(Enumerable.Take(list ?? new List<string>(), getMaximum()).Select(a => a?.Trim() ?? string.Empty));
      // Only the first Count buttons get new text; buttons past Count keep whatever text they had.
      for (int i = 0; i < Count; i++) { buttons[i].Value.text = names[i]; buttons[i].Value.uiText = names[i]; }
    }
    public void press(int index) { // press a button as the UI does
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - press({index}) IsActive={isActive}");
      // Presses while inactive are ignored, as is any index out of range, including the -1 that
      // find gives for an unknown name.
      if (!isActive || index < 0 || index >= Count) return;
      handlePress(index);
    }
    protected virtual void handlePress(int index) {
      // The client handler runs before the button's own event.
      onButtonPressed?.Invoke(index);
      buttons[index].triggerEvent();
    }
    //
    // Extension lifecycle...
    //
    public override void Dispose() {
      onConsole?.Invoke(Id + ", " + getName() + " - Dispose()");
      foreach (var button in buttons) button.Dispose();
    }
    public override void Link(bool isTesting = false) {
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - Link({isTesting})");
      base.Link(isTesting);
      // All buttons up to the maximum are linked, not just Count, so names set later already have
      // linked buttons. j is a per-pass copy, so each lambda presses its own index.
      for (int i = 0; i < getMaximum(); i++) {
        int j = i;
        buttons[i].onConsole = _onConsole; buttons[i].onException = onException;
        buttons[i].onButtonPressed = () => handlePress(j);
        buttons[i].Link(isTesting);
      }
    }
    public override void establishProperties() {
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - establishProperties({Count})");
      foreach (var button in buttons) button.establishProperties();
      // Removed first so that a repeated call replaces the list of names instead of adding it
      // twice.
      removeProperty(prValues);
      base.addProperty<IEnumerable<DriverEntityAvailableValue>>(prValues, null, null, false, null).Value = names.Select(a => CPLLCIO.CreateAvailableValue(a, a)).ToList();
    }
    public override void establishActions() {
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - establishActions({Count})");
      for (int i = 0; i < Count; i++) buttons[i].establishActions();
      removeAction(caPress);
      // The press-by-name action exists only when there are names; its choices come from the names
      // property.
      if (Count > 0) this.addSequenceAction<string>(caPress, Item + " " + CPLLCSDKExtensionUIButton.pfPressAction, itemKey, name => press(find(name)), null, null, prValues);
    }
    public override void establishEvents() {
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - establishEvents({Count})");
      // Every button establishes its events, but only those within Count have one.
      for (int i = 0; i < getMaximum(); i++) { buttons[i].hasEvent = i < Count; buttons[i].establishEvents(); }
    }
    //
    public override string createUI(int indent = 12) { // UI generation...
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - createUI({indent}), Count={Count}");
      string ui = string.Empty;
      for (int i = 0; i < Count; i++) ui += buttons[i].createUI(indent + 3);
      // With no names there is no button group at all, not even an empty one.
      return Count == 0 ? string.Empty : CPLLCSDKUIX.uiButtonGroupBegin(indent) + ui + CPLLCSDKUIX.uiButtonGroupEnd(indent);
    }
    public override void initializeUI() {
      onConsole?.Invoke(Id + ", " + getName() + " - initializeUI()");
      for (int i = 0; i < Count; i++) buttons[i].initializeUI();
    }
    public override void updateUI(bool visible = true, bool enabled = true) {
      onConsole?.Invoke($"UiButtonList.({Id}, {getName()}) - updateUI({visible}, {enabled})");
      for (int i = 0; i < Count; i++) buttons[i].updateUI(visible, enabled);
    }
  }
}
