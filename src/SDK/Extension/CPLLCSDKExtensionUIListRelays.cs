using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension {
  public partial class CPLLCSDKExtensionUIListRelays: CPLLCSDKExtensionUIBase { // a list of named simple relays
    //
    // A simple list of named On/Off relays - ideal for lighting fixtures, sound masking speakers, etc.
    //
    #region Constants...
    //
    // Constants...
    //
    public const int cMaximum = 48; // default number of relays in the list (Int, default 48)
    /// <summary>
    /// The control ids depend on this value. Relay toggles take id+0..id+49 and timer toggles
    /// id+50..id+99, which leaves id+100 and id+101 for the all buttons. Sub-item toggles also step
    /// by cLimit per relay, so changing it shifts every id.
    /// </summary>
    public const int cLimit = 50; // hard limit for the number of relays (0..49)
    public const string cmdOn = "on"; // turn item on
    public const string cmdOff = "off"; // turn item off
    public const string cmdToggle = "toggle"; // toggle item on/off
    public const string cmdCycle = "cycle"; // turn item off before on if on
    #endregion

    #region Delegates...
    //
    // Delegates...
    //
    public Action<int, string> onCommand; // client handler called from command(index, cmd) - assigned by client
    public Action<int, int, string> onSubCommand; // client handler called for a sub-item - (itemIndex, subIndex, cmd)
    #endregion

    #region Attributes...
    //
    // Attributes that can be set by client if needed...
    //
    private string itemName;
    public string Item { get => itemName; }
    private void setItem(string name) { itemName = name; }
    /// <summary>
    /// Counts named relays only, not getMaximum().
    /// </summary>
    public int Count => namedIndices.Count;
    /// <summary>
    /// Also part of the saved countdown key; null uses itemKey.
    /// </summary>
    string idStem = null; // A string prefix for ID's (string, null=Control Name)
    public string IdStem { get => idStem; set => idStem = value; }
    bool withCycle = true; // true if the list has a cycle command (Bool, default true)
    public bool hasCycle { get => withCycle; set => withCycle = value; }
    //
    // These attributes must be set before Initialize is called by the client program:
    //
    bool namesFromDevice = false; // True to supply the relay names from the device (Bool, default false)
    public bool fromDevice { get => namesFromDevice; set => namesFromDevice = value; }
    bool withAll = false; // true to show the "all on" / "all off" buttons (Bool, default false)
    public bool hasAll { get => withAll; set => withAll = value; }
    bool withTimer = false; // whether to show an optional timer control for each item (Bool, default false)
    public bool hasTimer { get => withTimer; set => withTimer = value; }
    /// <summary>
    /// Also caps the minutes passed to On actions.
    /// </summary>
    long timerMax = 120; // maximum number of timer minutes if there is a timer control for each item (I8, 120)
    public long TimerMax { get => timerMax; set => timerMax = value; }
    long timerDefault = 5; // default number of timer minutes if there is a timer control for each item (I8, 5)
    public long TimerDefault { get => timerDefault; set => timerDefault = value; }
    string commandOn = "on"; // the caption of the command used to turn an item on (String)
    public string CommandOn { get => commandOn; set => commandOn = value; }
    string commandOff = "off"; // the caption of the command used to turn an item off (String)
    public string CommandOff { get => commandOff; set => commandOff = value; }
    string stateOn = "on"; // the caption when an item is On (String)
    public string StateOn { get => stateOn; set => stateOn = value; }
    string stateOff = "off"; // the caption when an item is Off (String)
    public string StateOff { get => stateOff; set => stateOff = value; }
    string eventOn = "is on"; // the Event caption when an item comes On (String)
    public string EventOn { get => eventOn; set => eventOn = value; }
    string eventOff = "is off"; // the Event caption when an item goes Off (String)
    public string EventOff { get => eventOff; set => eventOff = value; }
    string tileOn = "on"; // the secondary caption of the sub-item summary (String)
    public string TileOn { get => tileOn; set => tileOn = value; }
    #endregion

    #region Sub-item attributes...
    //
    // Optional per-item sub-list: each list item can carry a list of named sub-items (set with setSubItems)
    // plus an All On / All Off pair of buttons above the sub-toggles. Sub-item state is pushed with setSubState.
    //
    bool withSubItems = false; // true if each list item has an optional sub-list (Bool, false)
    public bool hasSubItems { get => withSubItems; set => withSubItems = value; }
    /// <summary>
    /// Capped at cLimit when applied.
    /// </summary>
    int subMax = 30; // maximum number of sub-items per list item (Int, default 30)
    public int SubMax { get => subMax; set => subMax = value; }
    string subAllOn = "All On"; // caption of the per-item "all sub-items on" button (String)
    public string SubAllOn { get => subAllOn; set => subAllOn = value; }
    string subAllOff = "All Off"; // caption of the per-item "all sub-items off" button (String)
    public string SubAllOff { get => subAllOff; set => subAllOff = value; }
    string subIconOn = "flip-switch:on"; // icon of the per-item "all sub-items on" button (String)
    public string SubIconOn { get => subIconOn; set => subIconOn = value; }
    string subIconOff = "flip-switch:off"; // icon of the per-item "all sub-items off" button (String)
    public string SubIconOff { get => subIconOff; set => subIconOff = value; }
    #endregion

    #region Internal models by index...
    //
    // Internal models by index...
    //
    readonly List<CPLLCSDKExtensionUIToggleSwitch> relaySwitches = new List<CPLLCSDKExtensionUIToggleSwitch>();
    /// <summary>
    /// Addressed by relay index, unlike relaySwitches, and includes unnamed indices.
    /// </summary>
    readonly List<CPLLCSDKExtensionUIToggleSwitch> timerSwitches = new List<CPLLCSDKExtensionUIToggleSwitch>();
    readonly List<CPLLCSDKExtensionUISlider<long>> timerSliders = new List<CPLLCSDKExtensionUISlider<long>>();
    CPLLCSDKExtensionUIButton allOnButton, allOffButton; // the flat all-relays buttons (one of each)
    #endregion

    #region Parallel arrays by index...
    //
    // Parallel arrays by index...
    //
    readonly List<string> relayNames = new List<string>(); // the name of each relay index ("" when unnamed)
    /// <summary>
    /// Ascending relay indices. The position of an index here is its row, and relaySwitches is
    /// addressed by that row, not by the relay index.
    /// </summary>
    readonly List<int> namedIndices = new List<int>(); // the named relay indices
    readonly Dictionary<int, string> defaultNames = new Dictionary<int, string>(); // per-index default names (Int => String)
    /// <summary>
    /// Sized to getMaximum() and indexed by relay index; Unknown until the first setState that
    /// reports a state.
    /// </summary>
    bool?[] relayStates; // the model...On=true; Off=false; Unknown=null
    bool[] relayAvailable; // true if the relay is available
    #endregion

    #region Countdown tracking...
    //
    // Countdown tracking (only when hasTimer) - an independent countdown per index, persisted across restart.
    //
    readonly object timerLock = new object();
    SOLNOTECTimer[] timers; // SOLNOTECTimer per index, null=none
    long[] runMinutes; // the minutes the latest run of each index was scheduled for
    Dictionary<int, long> liveRuns = new Dictionary<int, long>(); // the live countdowns - index => UTC ticks when the index turns off
    /// <summary>
    /// Null until the saved attribute is loaded. While null, clears are queued in pendingClears and
    /// persistRuns writes nothing.
    /// </summary>
    Dictionary<int, long> savedRuns; // the restored countdowns - index => UTC ticks, null until restored
    /// <summary>
    /// A run started or cancelled before the saved attribute loads is recorded here, so the old
    /// saved value cannot bring it back.
    /// </summary>
    readonly HashSet<int> pendingClears = new HashSet<int>(); // indices whose persisted run must be dropped once restored
    #endregion

    #region Sub-item state...
    //
    // Sub-item state...
    //
    readonly Dictionary<int, SubList> subLists = new Dictionary<int, SubList>(); // the sub-list by parent index, under the subLock
    readonly object subLock = new object();
    #endregion

    #region Startup/Link state...
    //
    // Startup/Link state...
    //
    bool linked; // true after Link
    bool testing; // the isTesting value passed to Link
    bool propertiesEstablished; // true after establishProperties
    bool actionsEstablished; // true after establishActions
    string itemId; // the Item without spaces
    string itemKey; // the Item without spaces, first letter lower case
    #endregion

    #region Extension constructor...
    //
    // Extension constructor...
    //
    public CPLLCSDKExtensionUIListRelays(ICPLLCOwner owner, string type, int id, string item, int number = cMaximum) { // number of available relays...
      if (string.IsNullOrWhiteSpace(item)) throw new ArgumentException("UiListRelays: Item invalid or missing", "item");
      establishConfiguration(owner);
      establishConfiguration(owner?.Settings);
      establishConfiguration(type);
      establishConfiguration(id);
      // Clamps to 0..cLimit, so 60 gives 50 and -3 gives 0. Every per-index array below is sized
      // from this.
      setMaximum(Math.Max(0, Math.Min(number, cLimit))); // the number of relays for this List, up to cLimit
      setItem(item.Trim());
      itemId = CPLLCSDKUIX.uiRemoveSpaces(this.Item);
      // An itemId of "CeilingLights" gives "ceilingLights".
      itemKey = string.Format("{0}{1}", char.ToLowerInvariant(itemId[0]), itemId.Substring(1));
      Prefix = "UiListRelays"; // for Console, Database, Debug, etc.
      hasVisible = false;
      hasEnable = false;
      relayStates = new bool?[getMaximum()];
      relayAvailable = Enumerable.ToArray(Enumerable.Repeat(true, getMaximum()));
      timers = new SOLNOTECTimer[getMaximum()];
      runMinutes = new long[getMaximum()];
      for (var i = 0; i < getMaximum(); i++) {
        // Relay toggles use ids id+i and timer toggles id+cLimit+i.
        relaySwitches.Add(new CPLLCSDKExtensionUIToggleSwitch(owner, this.Item, id + i, StateOn, StateOff) { hasSequence = false, hasSave = false });
        timerSwitches.Add(new CPLLCSDKExtensionUIToggleSwitch(owner, this.Item, id + cLimit + i, StateOn, StateOff) { hasSequence = false, hasSave = false });
        timerSliders.Add(new CPLLCSDKExtensionUISlider<long>(owner, ioLabel(i), id + i, "Minutes") { hasSequence = false, useGroup = false });
      }
      // id+100 is just past the timer-toggle block, whose last id is id+cLimit+49 = id+99.
      allOnButton = new CPLLCSDKExtensionUIButton(owner, this.Item, id + 100, new CPLLCSDKUIXButton { icon = "flip-switch:on", text = "All On", uiText = "All On" }) { hasSequence=false, hasEvent=false};
      allOffButton = new CPLLCSDKExtensionUIButton(owner, this.Item, id + 100 + 1, new CPLLCSDKUIXButton { icon = "flip-switch:off", text = "All Off", uiText = "All Off" }) { hasSequence=false, hasEvent=false};
    }
    #endregion

    #region Commands...
    //
    // The per-relay commands...
    //
    static readonly string[] commands = new string[] { "on", "off", "toggle", "cycle" };
    #endregion

    #region Naming helpers...
    //
    // Naming helpers...
    //
    public string ioText(int index) => string.Format("{0}-{1}", IdStem ?? itemKey, index + 1); // the Id of the relay name attribute
    public string ioLabel(int index) => string.Format("{0} {1}", Item, index + 1); // the relay label
    public string prValues => itemKey + "Values"; // the property with the available relay names
    public string prMinutes => itemKey + "Minutes"; // the property with the minutes range
    /// <summary>
    /// "toggle" gives "ceilingLightsToggle".
    /// </summary>
    public string caCommand(string command) => string.Format("{0}{1}{2}", itemKey, char.ToUpperInvariant(command[0]), command.Substring(1)); // per-relay actions
    public string caName(string command) => Item + " " + displayCommand(command);
    /// <summary>
    /// "on" gives "ceilingLightsAllOn".
    /// </summary>
    public string caAll(string command) => string.Format("{0}All{1}{2}", itemKey, char.ToUpperInvariant(command[0]), command.Substring(1)); // the all-relays actions
    public string uiPage(int index) => string.Format("{0}-{1}", itemId, index + 1); // the Page Id of an index
    bool usesPages() => hasTimer || hasSubItems; // whether each relay has its own page
    string pageTitleProperty(int index) => string.Format("{0} {1} {2}", Prefix, getVar(), index + 1); // the property holding the Page title of a relay
    static string eventOnKey(int index) => string.Format("{0} on", index + 1); // the Event key when a relay turns on
    static string eventOffKey(int index) => string.Format("{0} off", index + 1); // the Event key when a relay turns off
    /// <summary>
    /// On and Off use the configured captions; other commands are capitalized, so "cycle" gives
    /// "Cycle".
    /// </summary>
    string displayCommand(string cmd) => cmd == cmdOn ? CommandOn : cmd == cmdOff ? CommandOff : string.Format("{0}{1}", char.ToUpperInvariant(cmd[0]), cmd.Substring(1)); // the display form of a command
    #endregion

    #region Extension lifecycle...
    //
    // Dispose of this extension (timers off, and the control objects)...
    //
    public override void Dispose() {
      onConsole?.Invoke(Id + ", " + getName() + " - Dispose()");
      // disposing=true stops each timer but leaves liveRuns and the saved attribute untouched, so
      // running countdowns can be restored after a restart.
      for (int i = 0; i < getMaximum(); i++) cancelTimer(i, true, true);
      foreach (CPLLCSDKExtensionUIToggleSwitch toggle in relaySwitches) toggle.Dispose();
      foreach (CPLLCSDKExtensionUIToggleSwitch toggle in timerSwitches) toggle.Dispose();
      foreach (CPLLCSDKExtensionUISlider<long> slider in timerSliders) slider.Dispose();
      allOnButton.Dispose();
      allOffButton.Dispose();
      lock (subLock) foreach (var subList in subLists.Values) {
        foreach (CPLLCSDKExtensionUIToggleSwitch toggle in subList.Switches) toggle.Dispose();
        subList.AllOnButton.Dispose();
        subList.AllOffButton.Dispose();
      }
    }
    //
    // Link this extension to the bus...
    //
    public override void Link(bool isTesting = false) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - Link({isTesting})");
      base.Link(isTesting);
      for (int i = 0; i < getMaximum(); i++) {
        // A copy of the loop variable so each closure sees its own value: a row for the relay
        // toggle, a relay index for the timer toggle.
        int index = i;
        var toggle = relaySwitches[i];
        toggle.onConsole = _onConsole; toggle.onException = onException;
        toggle.onValueChanged = b => relayToggled(index, b);
        toggle.OnText = StateOn; toggle.OffText = StateOff;
        toggle.Link(isTesting);
        toggle = timerSwitches[i];
        toggle.onConsole = _onConsole; toggle.onException = onException;
        // The page toggle commands the relay directly. Minutes default to -1, so turning on runs
        // for the slider's minutes.
        toggle.onValueChanged = b => command(index, b ? cmdOn : cmdOff);
        toggle.OnText = StateOn; toggle.OffText = StateOff;
        toggle.Link(isTesting);
        var slider = timerSliders[i];
        slider.onConsole = _onConsole; slider.onException = onException;
        slider.Link(isTesting);
      }
      allOnButton.onConsole = _onConsole; allOnButton.onException = onException;
      allOnButton.onButtonPressed = onAllOnPressed;
      allOnButton.Link(isTesting);
      allOffButton.onConsole = _onConsole; allOffButton.onException = onException;
      allOffButton.onButtonPressed = onAllOffPressed;
      allOffButton.Link(isTesting);
      // Set before linking the existing sub-lists; setSubItems reads linked and testing to link
      // sub-lists created after this point.
      testing = isTesting;
      linked = true;
      lock (subLock) foreach (var item in subLists) linkSubList(item.Key, item.Value, 0, true);
    }
    //
    // Link a sub-list's buttons and the sub-toggles from a position on...
    //
    void linkSubList(int index, SubList subList, int from, bool withButtons) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - sub-item [{index}], linkSubList({from}) for {subList.Switches.Count}");
      // Buttons are linked only once, when the whole sub-list is linked. Later growth links only
      // the new toggles from "from" on.
      if (from == 0 && withButtons) {
        subList.AllOnButton.onConsole = _onConsole; subList.AllOnButton.onException = onException; subList.AllOnButton.onButtonPressed = () => command(index, cmdOn); subList.AllOnButton.Link(testing);
        subList.AllOffButton.onConsole = _onConsole; subList.AllOffButton.onException = onException; subList.AllOffButton.onButtonPressed = () => command(index, cmdOff); subList.AllOffButton.Link(testing);
      }
      for (int i = from; i < subList.Switches.Count; i++) {
        var toggle = subList.Switches[i];
        // A copy of the loop variable so each closure keeps its own position.
        int position = i;
        toggle.onConsole = _onConsole; toggle.onException = onException;
        toggle.onValueChanged = k => subToggled(index, position, k);
        toggle.OnText = StateOn; toggle.OffText = StateOff;
        toggle.Link(testing);
      }
    }
    #endregion

    #region Public API - lookup, state and configuration...
    //
    // The index of a named relay (-1 when not found)...
    //
    public int find(string name) {
      if (string.IsNullOrWhiteSpace(name)) return -1;
      // Case-insensitive match on the trimmed name, searching named indices only; with duplicate
      // names the lowest index wins.
      foreach (int index in namedIndices) if (string.Equals(relayNames[index], name.Trim(), StringComparison.OrdinalIgnoreCase)) return index;
      return -1;
    }
    // True when the index has a valid name...
    //
    public bool isNamed(int index) => index >= 0 && index < relayNames.Count && relayNames[index] != string.Empty;
    // The index name ("" when out of range or unnamed)...
    //
    public string getName(int index) => index < 0 || index >= relayNames.Count ? string.Empty : relayNames[index];
    // The index state (false when Unknown or out of range)...
    //
    public bool isOn(int index) => index >= 0 && index < getMaximum() && relayStates[index].GetValueOrDefault();
    public long getMinutes(int index) => index < 0 || index >= getMaximum() ? 0 : timerSliders[index].Value; // the minutes currently set for the index
    public long getRunMinutes(int index) => index < 0 || index >= getMaximum() ? 0 : runMinutes[index]; // the minutes the latest run of the index was scheduled for
    /// <summary>
    /// Takes effect at the next retrieveAttributes. Out-of-range indices and blank names are
    /// ignored.
    /// </summary>
    public void setDefaultName(int index, string name) { // pre-name an index; the Relay Name attribute overrides this (blank = use the default)
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - setDefaultName({index}, {name})");
      if (index < 0 || index >= getMaximum() || string.IsNullOrWhiteSpace(name)) return;
      defaultNames[index] = name.Trim();
    }
    public void clearDefaultNames() { // discard every default name set by setDefaultName(...)
      onConsole?.Invoke(Id + ", " + getName() + " - clearDefaultNames()");
      defaultNames.Clear();
    }
    // The count of named, on, and available relays...
    //
    public int countOn() => Enumerable.Count(namedIndices, isOnAndAvailable);
    // Set the sub-list of an index (one name per sub-item, in order; null/empty = none)...
    //
    // Parameters...
    //
    // index (Int, 0-based): The relay index...
    // names (String[], null/empty=none): The names of the sub-items...
    // returns (bool): true when the sub-list changed.
    //
    public bool setSubItems(int index, IList<string> names) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - setSubItems({index}, {names?.Count} names)");
      // Returns false without change when sub-items are off or the index is out of range.
      if (!hasSubItems || index < 0 || index >= getMaximum()) return false;
      // Capped at cLimit because sub-toggle ids step by cLimit per relay. SubMax 30 gives 30, 80
      // gives 50, and a negative value gives 0.
      var limit = Math.Max(0, Math.Min(SubMax, cLimit));
      // A copy of the first limit names, untrimmed; null gives an empty list.
      var list = Enumerable.ToList(Enumerable.Select(Enumerable.Take(names ?? new List<string>(), limit), a => a));
      lock (subLock) {
        if (!subLists.TryGetValue(index, out var subList)) { // create the sub-list on demand
          // Two button ids per relay: index 0 uses getVar()+4000 and +4001, index 49 uses +4098
          // and +4099.
          int buttonId = getVar() + 4000 + (index * 2);
          subList = new SubList {
            AllOnButton = new CPLLCSDKExtensionUIButton(getOwner(), Item, buttonId, new CPLLCSDKUIXButton { icon = SubIconOn, text = "All " + CommandOn, uiText = SubAllOn }) { hasSequence=false, hasEvent=false },
            AllOffButton = new CPLLCSDKExtensionUIButton(getOwner(), Item, buttonId + 1, new CPLLCSDKUIXButton { icon = SubIconOff, text = "All " + CommandOff, uiText = SubAllOff }) { hasSequence=false, hasEvent=false }
          };
          subLists[index] = subList;
          // A sub-list created late catches up with whichever of Link, establishProperties and
          // establishActions have already run.
          if (linked) linkSubList(index, subList, 0, true);
          if (propertiesEstablished) establishSubProperties(subList, 0, true);
          if (actionsEstablished) establishSubActions(subList, 0, true);
        }
        // Order-sensitive compare. An empty list on a new sub-list returns false here, yet the
        // sub-list and its buttons stay created.
        if (subList.Names.SequenceEqual(list)) return false; // no change
        // Toggles only grow. Each id is getVar()+1000+index*cLimit+position, so index 2, position
        // 3 gives getVar()+1103. A shorter list leaves the surplus toggles in place, unused.
        int oldCount = subList.Switches.Count;
        while (subList.Switches.Count < list.Count) subList.Switches.Add(new CPLLCSDKExtensionUIToggleSwitch(getOwner(), Item, getVar() + 1000 + (index * cLimit) + subList.Switches.Count, "on", "off") { hasSequence=false, hasSave=false });
        // Only the new toggles, from oldCount on, are linked and established.
        if (subList.Switches.Count > oldCount) {
          if (linked) linkSubList(index, subList, oldCount, false);
          if (propertiesEstablished) establishSubProperties(subList, oldCount, false);
          if (actionsEstablished) establishSubActions(subList, oldCount, false);
        }
        // States and Available are padded or trimmed to the name count below. Positions that
        // remain keep their old state even when their name changed.
        subList.Names.Clear();
        subList.Names.AddRange(list);
        while (subList.States.Count < list.Count) subList.States.Add(null); // keep the sub array lengths in step (state is pushed separately with setSubState)
        while (subList.Available.Count < list.Count) subList.Available.Add(true);
        if (subList.States.Count > list.Count) subList.States.RemoveRange(list.Count, subList.States.Count - list.Count);
        if (subList.Available.Count > list.Count) subList.Available.RemoveRange(list.Count, subList.Available.Count - list.Count);
      }
      // Called outside the lock; refreshSubList takes subLock itself.
      if (getOwner().isInitialized) refreshSubList(index);
      return true;
    }
    //
    // This index's sub-item count (0 => no sub-list)...
    //
    public int subCount(int index) {
      lock (subLock) { return subLists.TryGetValue(index, out var subList) ? subList.count() : 0; }
    }
    // Push one sub-item's state (and availability)...
    //
    public void setSubState(int index, int sub, bool on, bool available = true) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - setSubState({index}, {sub}, {on}, {available})");
      lock (subLock) {
        // Ignores an unknown relay or a sub position beyond the names in use.
        if (!subLists.TryGetValue(index, out var subList) || sub < 0 || sub >= subList.count()) return;
        subList.States[sub] = on;
        subList.Available[sub] = available;
        applySubState(subList, sub);
      }
      // Outside subLock; the page subtitle uses the sub-list summary, which locks again.
      if (isNamed(index)) {
        refreshPage(index);
      }
    }
    void establishSubActions(SubList subList, int from, bool withButtons) { // the sub-list's actions from a position on...
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - sub-item establishActions({from}) for {subList.Switches.Count}");
      if (from == 0 && withButtons) { subList.AllOnButton.establishActions(); subList.AllOffButton.establishActions(); }
      for (int i = from; i < subList.Switches.Count; i++) subList.Switches[i].establishActions();
    }
    // Send the sub command of a sub-toggle...
    //
    void subToggled(int index, int sub, bool on) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - subToggled({index}, {sub}, {on}) IsActive={isActive}");
      // Re-checks the position because the sub-list may have shrunk since the toggle was linked.
      if (!isActive || !isNamed(index) || sub < 0 || sub >= subCount(index)) return;
      onSubCommand?.Invoke(index, sub, on ? cmdOn : cmdOff);
    }
    //
    // Refresh a sub-list's UI...
    //
    void refreshSubList(int index) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - refreshSubList({index})");
      // Loops to count(), so surplus toggles left by a shrunk list are not initialized.
      lock (subLock) { if (!subLists.TryGetValue(index, out var subList)) return; for (int i = 0; i < subList.count(); i++) { subList.Switches[i].initializeUI(subList.Names[i]); applySubState(subList, i); } subList.AllOnButton.initializeUI(); subList.AllOffButton.initializeUI(); }
    }
    //
    // Apply one sub-item's last-known state/availability to its sub-toggle...
    //
    static void applySubState(SubList subList, int sub) {
      // Unavailable wins and shows "unavailable". An Unknown state clears the secondary text, and
      // a known available state leaves it as it is.
      var toggle = subList.Switches[sub];
      toggle.setLabel(subList.Names[sub]);
      toggle.setValue(subList.States[sub].GetValueOrDefault());
      if (!subList.Available[sub]) { toggle.setSecondary("unavailable"); return; }
      if (!subList.States[sub].HasValue) toggle.setSecondary(string.Empty);
    }
    // Generate one index's sub-list ui source...
    //
    // Parameters...
    //
    // index (Int, 0-based): The relay index...
    // indent (Int, spaces): The indentation
    // returns (String): The ui source (empty, when there is no sub-list)
    private string createSubListUI(int index, int indent) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - createSubItemsUI({index})");
      // Empty when there is no sub-list or it has no names. A single sub-item is rendered without
      // a control group; the All On/Off buttons always sit in a button group.
      lock (subLock) { if (!subLists.TryGetValue(index, out var subList) || subList.count() == 0) return string.Empty; var ui = CPLLCSDKUIX.uiButtonGroupBegin(indent) + subList.AllOnButton.createUI(indent + 3) + subList.AllOffButton.createUI(indent + 3) + CPLLCSDKUIX.uiButtonGroupEnd(indent); if (subList.count() == 1) return ui + subList.Switches[0].createUI(indent); ui += CPLLCSDKUIX.uiControlGroupBegin(indent); for (int j = 0; j < subList.count(); j++) ui += subList.Switches[j].createUI(indent + 3); return ui + CPLLCSDKUIX.uiControlGroupEnd(indent); }
    }
    // The "X of Y On" summary of a sub-list (null = no sub-list)...
    string subSummary(int index) { lock (subLock) { if (!subLists.TryGetValue(index, out var subList) || subList.count() == 0) return null; return $"{Enumerable.Count(subList.States, a => a == true)} of {subList.count()} {TileOn}"; } }
    #endregion

    #region Extension base overrides (attributes, properties and actions)...
    //
    // Extension base overrides...
    //
    public override void establishAttributes() {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - establishAttributes({getMaximum()}, Timer={hasTimer})");
      // With fromDevice, no name attributes exist, and retrieveAttributes takes names only from
      // setDefaultName.
      if (!fromDevice) { for (var i = 0; i < getMaximum(); i++) getOwner().nd.addString(ioText(i), ioLabel(i), "Relay Name", string.Empty, false, false); }
      if (hasTimer) { // the running countdowns are persisted in a saved attribute
        // The saved attribute exists only with a timer, and ensureRestored never loads without
        // one.
        getOwner().nd.addSaved<string>(timerStoreKey(), string.Empty);
        foreach (var j in timerSliders) {
          j.Label = "Minutes";
          j.setRange(0, TimerMax, 1);
          // The default is clamped to 0..TimerMax: 5 with a max of 120 stays 5, and 200 gives 120.
          j.establishAttributes(Math.Max(0, Math.Min(TimerDefault, TimerMax)));
        }
      }
    }
    public override void retrieveAttributes() {
      onConsole?.Invoke(Id + ", " + getName() + " - retrieveAttributes()");
      // Rebuilt from scratch on every retrieve, so renaming or blanking a relay changes the rows.
      relayNames.Clear();
      namedIndices.Clear();
      var values = new List<DriverEntityAvailableValue>();
      for (int i = 0; i < getMaximum(); i++) {
        string name = fromDevice ? string.Empty : getOwner().nd.getString(ioText(i))?.Trim() ?? string.Empty;
        // The attribute wins; a default name is used only when the attribute is blank.
        if (name == string.Empty && defaultNames.TryGetValue(i, out string defaultName)) name = defaultName;
        relayNames.Add(name);
        if (hasTimer) timerSliders[i].retrieveAttributes();
        // An unnamed index loses its live countdown but keeps any persisted run.
        if (name == string.Empty) cancelTimer(i, false, false); else { namedIndices.Add(i); values.Add(CPLLCIO.CreateAvailableValue(name, name)); }
      }
      // Rows beyond the named count get no navigation. With pages, each row navigates to the page
      // of its relay index.
      for (var i = 0; i < relaySwitches.Count; i++) relaySwitches[i].Navigation = usesPages() && i < namedIndices.Count ? uiPage(namedIndices[i]) : null;
      // Removed first so the property is replaced with the current names on each retrieve.
      removeProperty(prValues);
      base.addProperty<IEnumerable<DriverEntityAvailableValue>>(prValues, null, null, false, null).Value = values;
      initializeUI();
      // Only relays already known to be on are re-armed here; the others are re-armed when
      // setState first reports them on.
      if (hasTimer && ensureRestored()) foreach (var j in namedIndices.ToList()) if (relayStates[j].GetValueOrDefault()) restoreRun(j); // re-arm each restored countdown
    }
    public override void establishProperties() {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - establishProperties, Timer={hasTimer}, All={hasAll}, Sub={hasSubItems}");
      foreach (var toggle in relaySwitches) toggle.establishProperties();
      if (hasTimer) {
        base.addProperty<DriverEntityValueRange>(prMinutes, null, null, false, null).Value = new DriverEntityValueRange(0d, (double)TimerMax, 1d);
        for (int j = 0; j < getMaximum(); j++) {
          timerSwitches[j].establishProperties();
          timerSliders[j].establishProperties();
        }
      }
      // Page properties exist for every index, named or not, so a relay named later already has
      // them.
      if (usesPages()) for (int j = 0; j < getMaximum(); j++) { base.addProperty<string>(pageTitleProperty(j), null, null, false, null); base.addProperty<string>(CPLLCSDKUIX.uiPageSubTitle(uiPage(j)), null, null, false, null); }
      if (hasAll) { allOnButton.establishProperties(); allOffButton.establishProperties(); }
      // Set before the existing sub-lists are done; setSubItems reads it for sub-lists created
      // later.
      propertiesEstablished = true;
      lock (subLock) foreach (var subList in subLists.Values) establishSubProperties(subList, 0, true);
    }
    void establishSubProperties(SubList subList, int from, bool withButtons) { // the sub-list's properties from a position on...
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - sub-item establishProperties({from}) for {subList.Switches.Count}");
      if (from == 0 && withButtons) { subList.AllOnButton.establishProperties(); subList.AllOffButton.establishProperties(); }
      for (int i = from; i < subList.Switches.Count; i++) subList.Switches[i].establishProperties();
    }
    public override void establishActions() {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - establishActions({Count})");
      foreach (var toggle in relaySwitches) toggle.establishActions();
      if (hasTimer) for (int i = 0; i < getMaximum(); i++) { timerSwitches[i].establishActions(); timerSliders[i].establishActions(); }
      if (hasAll) { allOnButton.establishActions(); allOffButton.establishActions(); }
      actionsEstablished = true;
      lock (subLock) foreach (var item in subLists.Values) establishSubActions(item, 0, true);
      foreach (string cmd in commands) {
        // Removed before adding so repeated calls do not duplicate. Nothing is added while no
        // relay is named, and Cycle is added only with hasCycle.
        removeAction(caCommand(cmd));
        if (this.Count != 0 && (cmd != cmdCycle || this.hasCycle)) {
          // With a timer, On takes minutes; the -1 default means the slider's minutes.
          if (cmd == cmdOn && hasTimer) this.addSequenceAction<string, long>(caCommand(cmd), caName(cmd), itemKey, "minutes", (name, minutes) => commandByName(cmd, name, minutes), -1L, prValues, prMinutes);
          else this.addSequenceAction<string>(caCommand(cmd), caName(cmd), itemKey, name => commandByName(cmd, name, -1), null, null, prValues);
        }
      }
      removeAction(caAll(cmdOn));
      removeAction(caAll(cmdOff));
      if (hasAll && Count > 0) { addSequenceAction(caAll(cmdOn), Item + " All " + CommandOn, onAllOnAction); addSequenceAction(caAll(cmdOff), Item + " All " + CommandOff, onAllOffAction); }
    }
    #endregion

    #region Commands and countdowns...
    //
    // A relay toggle was switched (by its position in the named list)...
    //
    void relayToggled(int row, bool on) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - Toggle({row}, {on}) IsActive={isActive}");
      // The row is a position in the named list, mapped to its relay index.
      if (row < 0 || row >= namedIndices.Count) return;
      command(namedIndices[row], on ? cmdOn : cmdOff, -1);
    }
    void commandByName(string cmd, string name, long minutes) { // a per-relay action by relay name, with optional minutes when turning on
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - Command({cmd}, {name}, {minutes})");
      int index = find(name);
      // Zero or negative minutes become -1, so 0 from an action means the slider's minutes, not no
      // countdown.
      if (index >= 0) command(index, cmd, minutes > 0 ? minutes : -1);
    }
    //
    // Apply a command (on, off, toggle, cycle) to every named relay...
    //
    public void commandAll(string cmd) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - commandAll({cmd}) IsActive={isActive}");
      foreach (int i in namedIndices.ToList()) command(i, cmd, -1);
    }
    //
    // Apply a command (on, off, toggle, cycle) to one named relay...
    //
    public void command(int index, string cmd, long minutes = -1) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - command({index}, {cmd}, {minutes}) IsActive={isActive}");
      // Nothing happens, not even onCommand, while inactive or for an unnamed index.
      if (!isActive || !isNamed(index)) return;
      if (hasTimer) {
        // && binds before ||, so On, or Toggle while Off or Unknown, starts a run. Off, and Toggle
        // while On, cancel the countdown and its saved run. Cycle leaves the countdown running.
        if (cmd == cmdOn || cmd == cmdToggle && !relayStates[index].GetValueOrDefault()) {
          // Negative minutes mean the slider's value, capped at TimerMax: 200 with a max of 120
          // gives 120. A value of 0 cancels without starting a new countdown.
          runMinutes[index] = Math.Min(minutes < 0 ? getMinutes(index) : minutes, TimerMax); // record the scheduled run
          startRun(index, runMinutes[index]);
        } else if (cmd != cmdCycle) cancelTimer(index, false, true);
      }
      // The state model changes only when the client reports back with setState.
      onCommand?.Invoke(index, cmd);
    }
    //
    // Start (or restart) one index's run for a number of minutes (0 = no countdown)...
    //
    void startRun(int index, long minutes) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - startTimed({index}, {minutes})");
      // Cancels first, so a 0-minute run still clears a previous countdown; 5 minutes gives a
      // 300-second countdown.
      cancelTimer(index, false, true);
      if (minutes <= 0) return;
      startCountdown(index, (double)(Math.Min(minutes, TimerMax) * 60));
    }
    /// <summary>
    /// Changing IdStem changes this key, so runs saved under the old key are not found.
    /// </summary>
    string timerStoreKey() => $"{IdStem ?? itemKey}Timer"; // the saved attribute with the running countdowns
    //
    // Start (or restart) one index's countdown in seconds and persist it...
    //
    void startCountdown(int index, double seconds) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - startCountdown({index}, {seconds})");
      lock (timerLock) {
        timers[index]?.Dispose();
        timers[index] = new SOLNOTECTimer(() => turnOffElapsed(index), seconds, false, false);
        liveRuns[index] = DateTime.UtcNow.AddSeconds(seconds).Ticks;
        // A live run supersedes the saved one. Before the load, the index is queued instead, so
        // its stale saved entry is dropped when loaded.
        if (savedRuns != null) savedRuns.Remove(index);
        else pendingClears.Add(index);
      }
      // Outside timerLock, and a no-op until the saved attribute is loaded.
      persistRuns();
    }
    // Persist the running countdowns (wall-clock ends, one "index:ticks" pair each)...
    //
    void persistRuns() {
      // Writing before the load would overwrite saved runs that have not been read yet.
      if (!ensureRestored()) return;
      string runs;
      // Live runs plus loaded runs not yet re-armed, each index once, e.g. "2:<ticks>;5:<ticks>".
      lock (timerLock) runs = string.Join(";", Enumerable.Select(Enumerable.Concat(liveRuns, Enumerable.Where(savedRuns, isNotLive)), a => $"{a.Key}:{a.Value}"));
      onConsole?.Invoke(Id + ", " + getName() + " - persist(" + runs + ")");
      // A failed store is reported and not rethrown.
      try { this.storeSaved<string>(timerStoreKey(), runs); } catch (Exception e) { onException?.Invoke(Id + ", " + getName() + " - persist timers exception:", e); }
    }
    // Restore an index's persisted countdown (or turn it off when it already elapsed)...
    //
    void restoreRun(int index) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - Off({index})");
      try {
        if (!isNamed(index)) return;
        if (!this.ensureRestored()) return;
        double seconds;
        long ticks;
        lock (timerLock) {
          // Removed under the lock so each saved run is consumed once; startCountdown records it
          // again as live.
          if (!savedRuns.TryGetValue(index, out ticks)) return;
          savedRuns.Remove(index);
        }
        // Remaining wall-clock time: an end 90 seconds away gives a 90-second countdown.
        seconds = (new DateTime(ticks, DateTimeKind.Utc) - DateTime.UtcNow).TotalSeconds;
        // With a second or less left, or already past, the removal is persisted and the relay is
        // turned off now.
        if (seconds > 1) startCountdown(index, seconds); else { persistRuns(); turnOffElapsed(index); }
      } catch (Exception e) {
        onException?.Invoke(Id + ", " + getName() + " - Off exception:", e);
      }
    }
    // Load the persisted countdowns once the saved attributes are restored (true when loaded)...
    //
    bool ensureRestored() {
      if (savedRuns != null) return true;
      // Never loads while testing, so testing never reads or writes the saved runs.
      if (!hasTimer || getIsTesting()) return false;
      if (getOwner()?.nd?.isRestored != true) return false;
      var restored = new Dictionary<int, long>();
      // Malformed pairs and indices outside 0..getMaximum()-1 are skipped. A repeated index keeps
      // the last pair.
      foreach (var pair in (base.getSaved<string>(timerStoreKey(), string.Empty) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) { // index:ticks pairs
        var parts = pair.Split(new[] { ':' });
        if (parts.Length == 2 && int.TryParse(parts[0], out int index) && long.TryParse(parts[1], out long ticks) && index >= 0 && index < getMaximum()) restored[index] = ticks;
      }
      bool changed;
      lock (timerLock) {
        // Parsing runs outside the lock, so another thread may have loaded in the meantime; its
        // result is kept.
        if (savedRuns != null) return true;
        // Rewrites when runs started before the load were never written, or when a queued clear
        // removed a loaded entry.
        changed = liveRuns.Count > 0;
        foreach (int cleared in pendingClears) changed |= restored.Remove(cleared);
        pendingClears.Clear();
        savedRuns = restored;
      }
      if (changed) persistRuns();
      return true;
    }
    // Clear a persisted countdown...
    //
    void clearSavedRun(int index) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - clearTimer({index})");
      if (!hasTimer) return;
      try {
        // The load is attempted first; if it is not yet possible, the clear is queued for the
        // load.
        bool restored = ensureRestored(), removed;
        lock (timerLock) {
          removed = savedRuns != null && savedRuns.Remove(index);
          if (savedRuns == null) pendingClears.Add(index);
        }
        if (removed && restored) persistRuns();
      } catch (Exception e) {
        onException?.Invoke(Id + ", " + getName() + " - clearTimer exception:", e);
      }
    }
    //
    // True while a persisted countdown exists for the index...
    //
    public bool hasSavedRun(int index) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - isRestoreWindow({index})");
      try {
        if (!ensureRestored()) return false;
        lock (timerLock) return savedRuns.ContainsKey(index);
      } catch (Exception e) { onException?.Invoke(Id + ", " + getName() + " - isRestoreWindow exception:", e); return false; }
    }
    // Cancel an index's countdown and optionally clear the persisted run...
    //
    void cancelTimer(int index, bool disposing, bool clearSaved) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - cancelTimer({index}, {disposing}, {clearSaved})");
      bool changed;
      lock (timerLock) {
        timers[index]?.Dispose();
        timers[index] = null;
        // Dispose keeps liveRuns and the saved runs, so the saved attribute still holds the
        // running end times.
        changed = !disposing && liveRuns.Remove(index);
        if (!disposing && clearSaved && hasTimer) {
          if (savedRuns == null) pendingClears.Add(index);
          else if (savedRuns.Remove(index)) changed = true;
        }
      }
      if (changed) persistRuns();
    }
    //
    // Turn an index off when its countdown elapses...
    //
    void turnOffElapsed(int index) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - elapsed({index}) IsActive={isActive}");
      try {
        // Clears the live and saved run before reporting off. onCommand is called directly,
        // without command's isActive check.
        cancelTimer(index, false, true);
        if (isNamed(index)) onCommand?.Invoke(index, cmdOff);
      } catch (Exception e) {
        onException?.Invoke(Id + ", " + getName() + " - elapsed exception:", e);
      }
    }
    #endregion

    #region Events and UI generation...
    //
    // The Event caption of a relay...
    //
    string eventCaption(int index, string state) {
      string caption = relayNames[index] + " " + state;
      if (getSettings() == null || !getSettings().eventItem) return caption;
      // With eventItem on, the caption is passed through friendlyName with the Item.
      return CPLLCSDKExtensionUIBase.friendlyName(Item, caption);
    }
    //
    // The activity events - one per relay per state...
    //
    public override void establishEvents() {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - establishEvents({Count})");
      for (int i = 0; i < getMaximum(); i++) {
        // Every index is removed and only named ones re-added, so renamed or blanked relays drop
        // stale events. Keys are 1-based: index 0 gives "1 on".
        removeEvent(eventOnKey(i)); removeEvent(eventOffKey(i));
        if (isNamed(i)) { addEvent(eventOnKey(i), eventCaption(i, EventOn)); addEvent(eventOffKey(i), eventCaption(i, EventOff)); }
      }
    }
    //
    public override string createUI(int indent = 12) { // UI generation...
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - createUI({indent}), Count={Count}");
      string allButtons = hasAll && Count > 0 ? CPLLCSDKUIX.uiButtonGroupBegin(indent) + allOnButton.createUI(indent + 3) + allOffButton.createUI(indent + 3) + CPLLCSDKUIX.uiButtonGroupEnd(indent) : string.Empty; // the flat all-relays buttons above the toggles
      // No named relays gives nothing, since the all buttons also need Count > 0. One relay gives
      // a single toggle without a control group.
      if (Count < 2) return allButtons + (Count == 1 ? relaySwitches[0].createUI(indent) : string.Empty);
      string toggles = string.Empty;
      for (int j = 0; j < Count; j++) toggles += relaySwitches[j].createUI(indent + 3);
      return allButtons + CPLLCSDKUIX.uiControlGroupBegin(indent) + toggles + CPLLCSDKUIX.uiControlGroupEnd(indent);
    }
    //
    // Generate the UI pages (when hasTimer or when there are sub items)...
    //
    public string createPages() {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - createPages() Timer={hasTimer} Sub={hasSubItems} Count={Count}");
      if (!usesPages()) return string.Empty;
      string pages = string.Empty;
      foreach (int i in namedIndices) {
        // The title is bound to the page-title property, which initializeUI sets.
        pages += CPLLCSDKUIX.uiPageBegin(uiPage(i), "{" + pageTitleProperty(i) + "}", null);
        // Timer controls are addressed by relay index, not row.
        if (hasTimer) pages += CPLLCSDKUIX.uiControlGroupBegin(12) + timerSwitches[i].createUI(15) + timerSliders[i].createUI(15) + CPLLCSDKUIX.uiControlGroupEnd(12);
        if (hasSubItems) pages += createSubListUI(i, 12);
        pages += CPLLCSDKUIX.uiPageEnd();
      }
      return pages;
    }
    public string createAlerts(int indent = 6) { // UiListRelays has no alerts
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - createAlerts({indent}) [UiListRelays has no alerts]");
      return string.Empty;
    }
    public override void initializeUI() {
      onConsole?.Invoke(Id + ", " + getName() + " - initializeUI()");
      // i is the row here; the name comes from its relay index.
      for (int i = 0; i < namedIndices.Count; i++) { // Every named index...
        relaySwitches[i].initializeUI(relayNames[namedIndices[i]]);
        refreshRow(i);
      }
      if (usesPages()) { // Page title, optional timer, and optional sub-list per named index...
        foreach (int i in namedIndices) {
          // i is the relay index here.
          if (hasTimer) { timerSwitches[i].initializeUI(relayNames[i]); timerSliders[i].initializeUI(); }
          if (hasSubItems) refreshSubList(i);
          this.setProperty<string>(pageTitleProperty(i), relayNames[i]);
          refreshPage(i);
        }
      }
      if (hasAll) { allOnButton.initializeUI(); allOffButton.initializeUI(); }
    }
    #endregion

    #region Public API - state model...
    //
    // Push one relay's state (and availability) - raises the Event on a reported transition only...
    //
    public void setState(int index, bool on, bool available = true) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - setState({index}, {on}, {available})");
      if (index < 0 || index >= getMaximum()) return;
      bool? previous = relayStates[index];
      relayAvailable[index] = available;
      // The state stays Unknown, so the next available report still counts as the first: no Event,
      // and a saved run can be restored.
      if (!previous.HasValue && !available) { // unavailable before the first state: show it unavailable, store no state
        int unavailableRow = namedIndices.IndexOf(index);
        if (unavailableRow >= 0) refreshRow(unavailableRow);
        if (usesPages() && isNamed(index)) refreshPage(index);
        return;
      }
      relayStates[index] = on;
      // On to Off cancels the countdown and its saved run. A first report of Off drops only the
      // saved run.
      if (!on && previous.GetValueOrDefault()) cancelTimer(index, false, true); else if (!on && !previous.HasValue) clearSavedRun(index);
      // The first report of On re-arms a persisted countdown, if any.
      if (!previous.HasValue && on && hasTimer) restoreRun(index);
      int row = namedIndices.IndexOf(index);
      if (row >= 0) refreshRow(row);
      if (usesPages() && isNamed(index)) refreshPage(index);
      // No Event on the first report, while unavailable, or for an unnamed index.
      if (previous.HasValue && previous.Value != on && available && isNamed(index)) raiseEvent(on ? eventOnKey(index) : eventOffKey(index));
    }
    void refreshRow(int row) { // a relay toggle by its position in the named list...
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - refreshRow({row})");
      int index = namedIndices[row];
      var toggle = relaySwitches[row];
      toggle.setLabel(relayNames[index]);
      toggle.setValue(relayStates[index].GetValueOrDefault());
      // Same display rule as applySubState.
      if (!relayAvailable[index]) { toggle.setSecondary("unavailable"); return; }
      if (!relayStates[index].HasValue) toggle.setSecondary(string.Empty);
    }
    // Refresh one index's page (timer toggle and page subtitle)...
    //
    void refreshPage(int index) {
      onConsole?.Invoke($"UiListRelays.({Id}, {getName()}) - UIPageSubTitleRefresh({index})");
      if (hasTimer) {
        var toggle = timerSwitches[index];
        toggle.setLabel(relayNames[index]);
        toggle.setValue(relayStates[index].GetValueOrDefault());
        if (!relayAvailable[index]) toggle.setSecondary("unavailable");
      }
      // Priority is "unavailable", then empty for Unknown, then the On or Off caption.
      string subtitle = !relayAvailable[index] ? "unavailable" : !relayStates[index].HasValue ? string.Empty : relayStates[index].GetValueOrDefault() ? StateOn : StateOff;
      // The summary replaces the state when available and the sub-list has names, e.g. "2 of 5
      // on".
      if (hasSubItems && relayAvailable[index]) subtitle = subSummary(index) ?? subtitle;
      this.setProperty<string>(CPLLCSDKUIX.uiPageSubTitle(uiPage(index)), subtitle);
    }
    #endregion

    #region Extension-private handlers and predicates...
    //
    // Extension-private handlers and predicates...
    //
    void onAllOnPressed() => commandAll(cmdOn);
    void onAllOffPressed() => commandAll(cmdOff);
    bool isOnAndAvailable(int index) => relayStates[index].GetValueOrDefault() && relayAvailable[index];
    void onAllOnAction() => commandAll(cmdOn);
    void onAllOffAction() => commandAll(cmdOff);
    /// <summary>
    /// Reads liveRuns without locking; it is called only from persistRuns under timerLock.
    /// </summary>
    bool isNotLive(KeyValuePair<int, long> run) => !liveRuns.ContainsKey(run.Key);
    #endregion

    #region Sub-list model...
    //
    // One sub-list per parent item...
    //
    private sealed partial class SubList {
      public CPLLCSDKExtensionUIButton AllOnButton;
      public CPLLCSDKExtensionUIButton AllOffButton;
      public readonly List<CPLLCSDKExtensionUIToggleSwitch> Switches = new List<CPLLCSDKExtensionUIToggleSwitch>();
      public readonly List<string> Names = new List<string>();
      public readonly List<bool?> States = new List<bool?>();
      public readonly List<bool> Available = new List<bool>();
    }
    #endregion
  }
}
