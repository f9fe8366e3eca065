/*
 * Builds, parses and manages the flag files whose names encode license entries. It also reads
 * build settings from an assembly resource and checks marker files. An entry name is
 * key~sku~id~version~bundle with trailing empty fields dropped. composeName assembles it from
 * values normalized by fileKey, fileId and fileVersion, and parse splits it back into a SkuKey.
 * File access goes through SOLNOTECFile, and failures are passed to onException rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
  public static class SOLNOTECLicenseFiles {
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;

    public static void ensureDirs() {
      onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
      try {
        SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cFree);
        SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cForce);
        SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", e);
      }
    }

    public static void clearFolder(string folder) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder " + folder);
      try {
        // Each deletion goes through delete, which reports its own failure, so one undeletable
        // file does not stop the rest.
        foreach(var name in SOLNOTECFile.List(folder, "*"))
          delete(folder, name);
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", e);
      }
    }

    public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "") {
      onConsole?.Invoke("SOLNOTECLicenseFiles.entryName " + sku + ", " + id + ", " + version + ", " + bundle);
      // The key is normalized first, so bad or empty keys are stored as INVALID-KEY or NO-KEY.
      return composeName(fileKey(key), sku, id, version, bundle);
    }

    static string composeName(string key, string sku, string id, string version, string bundle) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.entryName2 " + sku + ", " + id + ", " + version + ", " + bundle);
      string t = string.Format("{0}{1}{2}", key, SOLNOTECLicensePaths.cSep, sku);
      string fid = fileId(id);
      string fver = fileVersion(version);
      string fbun = isBundle(bundle) ? bundle : string.Empty;
      // Empty middle fields are kept as placeholders so parse still finds each field by position.
      // For example, key K, SKU S and bundle Toolkit with no ID or version give "K~S~~~Toolkit".
      if(fbun != string.Empty)
        return string.Format("{0}{1}{2}{1}{3}{1}{4}", t, SOLNOTECLicensePaths.cSep, fid, fver, fbun);
      if(fver != string.Empty)
        return string.Format("{0}{1}{2}{1}{3}", t, SOLNOTECLicensePaths.cSep, fid, fver);
      if(fid != string.Empty)
        return string.Format("{0}{1}{2}", t, SOLNOTECLicensePaths.cSep, fid);
      return t;
    }

    public static string fileVersion(string version) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
      var t = string.Empty;
      var v = (version ?? string.Empty).Trim();
      // Keeps only digits and dots, capped at 16 characters, so "v1.2.3-beta" becomes "1.2.3";
      // null becomes empty.
      for(int i = 0; i < v.Length; i++) {
        var c = v[i];
        if(t.Length == 16)
          break;
        if(c == '.' || (c >= '0' && c <= '9'))
          t += c.ToString();
      }
      return t;
    }

    public static string fileId(string id) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
      var t = string.Empty;
      var i = (id ?? string.Empty).Trim();
      // Keeps only ASCII letters and digits, capped at 32, so "Room 12-A" becomes "Room12A"; none
      // of these outputs contain the separator.
      for(var j = 0; j < i.Length; j++) {
        var c = i[j];
        if(t.Length == 32)
          break;
        if((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
          t += c.ToString();
      }
      return t;
    }

    public static string fileKey(string key) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
      // Uppercased, then "abcd-12ef" passes as "ABCD-12EF"; empty gives NO-KEY, and over 64
      // characters or any character other than a hex digit or dash gives INVALID-KEY.
      var t = (key ?? string.Empty).Trim().ToUpper();
      if(t == string.Empty)
        return SOLNOTECLicensePaths.cNoKey;
      if(t.Length > 64)
        return SOLNOTECLicensePaths.cBadKey;
      foreach(var c in t)
        if(c != '-')
          if(c < '0' || c > '9')
            if(c < 'A' || c > 'F')
              return SOLNOTECLicensePaths.cBadKey;
      return t;
    }



    public static string freeName(string sku, string id = "", string version = "") {
      onConsole?.Invoke("SOLNOTECLicenseFiles.freeName " + sku + ", " + id + ", " + version);
      return composeName(SOLNOTECLicensePaths.cFreeKey, sku, id, version, string.Empty);
    }

    public static bool isFree(SkuKey sk) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.isFree " + sk.sku);
      // Only an entry-shaped name whose key field is exactly FREE counts; the comparison is
      // ordinal.
      return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey);
    }

    public static string siteName(string key) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
      return entryName(SOLNOTECLicensePaths.cSiteSku, key, string.Empty, string.Empty, string.Empty);
    }

    public static bool isBundle(string bundle) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle " + bundle);
      return !String.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
    }

    public static string bundleSku(string bundle) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku " + bundle);
      // For example, "Toolkit" gives "SOLNOTEC.SOLNOTEC.Toolkit"; unknown bundles give an empty
      // SKU.
      return isBundle(bundle) ? (SOLNOTECLicensePaths.cBundlePrefix + bundle) : string.Empty;
    }

    public static string bundleOfSku(string sku) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSKu " + sku);
      // The inverse of bundleSku; an unrecognized SKU returns empty.
      foreach(var b in SOLNOTECLicensePaths.cBundles)
        if(String.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + b))
          return b;
      return string.Empty;
    }

    public static string bundleName(string bundle, string key) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName " + bundle);
      return entryName(bundleSku(bundle), key);
    }

    public static void writeFlag(string folder, string name) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag " + folder + ", " + name);
      writeFlagFile(folder, name);
    }

    static void writeFlagFile(string folder, string name) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag2 " + folder + ", " + name);
      try {
        // An existing file is left untouched; otherwise an empty file is written through
        // WriteAtomic.
        if(SOLNOTECFile.Exists(folder, name))
          return;
        SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.writeFlag", e);
      }
    }

    public static void delete(string folder, string name) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.delete " + folder + ", " + name);
      try {
        SOLNOTECFile.Delete(folder, name);
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.delete", e);
      }
    }

    public static SkuKey parse(string name) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.parse " + name);
      var ps = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
      // Two to five parts make an entry; anything else keeps the whole name as the SKU with the
      // other fields empty. For example, "NO-KEY~Foo~r1" gives key "", SKU Foo and ID r1.
      var it = ps.Length >= 2 && ps.Length <= 5;
      SkuKey sk = default(SkuKey);
      sk.sku = it ? ps[1] : (name ?? string.Empty);
      sk.key = (it && ps[0] != SOLNOTECLicensePaths.cNoKey) ? ps[0] : string.Empty;
      sk.id = (it && ps.Length >= 3) ? ps[2] : string.Empty;
      sk.version = (it && ps.Length >= 4) ? ps[3] : string.Empty;
      sk.bundle = (it && ps.Length == 5) ? ps[4] : string.Empty;
      sk.isEntry = it;
      return sk;
    }

    public static List<SkuKey> list(string folder) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.list " + folder);
      var skuKeys = new List<SkuKey>();
      try {
        foreach(var name in SOLNOTECFile.List(folder, "*"))
          skuKeys.Add(parse(name));
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.list", e);
      }
      return skuKeys;
    }

    public static string driverVersion(Assembly assembly) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
      // Without the Multiline option, ^ and $ apply to the whole resource text, so this matches
      // only when the text is this single assignment; the lazy group plus the trailing \s* trim
      // the captured value.
      var m = Regex.Match(getRS(assembly), @"^\$version\s*=\s*(.*?)\s*$");
      if(!m.Success)
        return string.Empty;
      return m.Groups[1].Value;
    }

    public static bool? licenseRequired(Assembly assembly) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");
      var m = Regex.Match(getRS(assembly), @"^\$license\s*=\s*(.*?)\s*$", RegexOptions.IgnoreCase);
      // Null when the setting is absent; true only for "Yes" in any case, false for any other
      // value.
      return m.Success ? string.Equals(m.Groups[1].Value, "Yes", StringComparison.OrdinalIgnoreCase) : ((bool?)null);
    }

    static string getRS(Assembly b) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.getRS");
      try {
        // The first manifest resource whose name ends with "<assembly name>.$rs", compared
        // case-insensitively, is read in full; with none found the result is empty.
        var rs = b.GetName().Name + ".$rs";
        foreach(var res in b.GetManifestResourceNames())
          if(res.EndsWith(rs, StringComparison.OrdinalIgnoreCase))
            using(var k = b.GetManifestResourceStream(res))
            using(var t = new System.IO.StreamReader(k))
              return t.ReadToEnd();
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.getRS", e);
      }
      return string.Empty;
    }

    public static bool isDevelopment() {
      onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
      try {
        if(SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment))
          return true;
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", e);
      }
      return false;
    }

    public static bool flagExists(string folder, string sku) {
      onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists " + folder + " " + sku);
      try {
        // A file named ALL in the folder acts as a flag for every SKU.
        if(SOLNOTECFile.Exists(folder, sku))
          return true;
        if(SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll))
          return true;
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseFiles.flagExists", e);
      }
      return false;
    }
  }

}
