namespace SOLNOTEC.SDK.Extension {
  public partial class CPLLCSDKExtensionUIListRelays {
    private sealed partial class SubList {
      /// <summary>
      /// Counts Names, not Switches. Switches are never removed when a sub-list shrinks, so
      /// Switches can be longer than the sub-items in use.
      /// </summary>
      public int count() => Names.Count; // the number of sub-items in use
    }
  }
}
