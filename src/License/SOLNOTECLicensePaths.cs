/*
 * Holds the folder paths, file-name markers and SKU names shared by the license classes; each
 * folder path is built from cRoot.
 */
namespace SOLNOTEC.License {
  public static class SOLNOTECLicensePaths {
    public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
    public const string cToolkit = "Toolkit";
    public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
    public const string cFree = cRoot + "/free";
    public const string cExtensions = cRoot + "/extensions";
    public const string cForce = cRoot + "/force";
    public const string cDebug = cRoot + "/debug";
    public const string cDevelopment = "SOLNOTEC.Development.flag";
    public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";
    public const string cAll = "ALL";
    /// <summary>
    /// Separates the fields of an entry file name; the normalized ID, version and key never contain
    /// it.
    /// </summary>
    public const char cSep = '~';
    public const string cBadKey = "INVALID-KEY";
    public const string cNoKey = "NO-KEY";
    public const string cFreeKey = "FREE";

    /// <summary>
    /// The bundle names isBundle accepts; setBundle stores any other name as empty.
    /// </summary>
    public static readonly string[] cBundles = new string[] {
      "Toolkit",
    };
  }
}
