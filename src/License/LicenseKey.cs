/*
 * Tracks whether one driver assembly may run. It recalculates the licensed and debugging state
 * whenever a key, ID or bundle is set, a watched path under the license root changes, or the grace
 * timer fires. Every trigger goes through change: change2 computes the state under _thisLock, then
 * notifySubscribers raises onDebugging and onLicensed only for values that flipped. A key counts
 * as valid when it equals a MAC-derived key for the DLL, site or bundle SKU, either supplied
 * directly or found as an entry file in the free folder. The instance also publishes its own entry
 * file there and deletes it on Dispose.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
  public class LicenseKey : IDisposable {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action onLicensed;
    public Action onDebugging;
    public Action<string> onCommand;
    public Action onDispose;

    /// <summary>
    /// Starts true so the driver runs during the grace period; when no valid key is found, change2
    /// keeps it true only until _noCredentials is set.
    /// </summary>
    bool _isLicensed = true;
    public bool isLicensed { set { _isLicensed = value; } get { return _isLicensed; } }

    bool _IsDebugging;
    public bool isDebugging { set { _IsDebugging = value; } get { return _IsDebugging; } }

    bool _IsTesting;
    public bool isTesting { set { _IsTesting = value; } get { return _IsTesting; } }

    bool _NoLicense;
    public bool noLicense { set { _NoLicense = value; } get { return _NoLicense; } }

    bool _disposed;
    readonly object _thisLock = new object();

    readonly string _DllName;
    SOLNOTECFileWatcher _fileWatcher;
    /// <summary>
    /// Watches the &lt;dll&gt;.zero.flag file in the license root; changedTest copies its presence
    /// into isTesting.
    /// </summary>
    SOLNOTECFileFlag _zeroFileFlag;
    SOLNOTECTimer _graceTimer;
    /// <summary>
    /// Set only by ignoreLicense; once set, change2 just republishes a free entry and leaves
    /// isLicensed alone.
    /// </summary>
    bool _isFree;
    bool _noCredentials;
    /// <summary>
    /// Set by gradeUp and never cleared in this class, so an accepted key keeps the instance
    /// licensed for its lifetime.
    /// </summary>
    bool _hasLicense;
    bool _macError;
    bool _debugging;
    /// <summary>
    /// Null when the embedded resource declares no $license setting, which disables the
    /// prompt-mismatch warning.
    /// </summary>
    readonly bool? _licenseValue;
    bool _licenseWarned;
    /// <summary>
    /// Pending-notification flags set by change2 or changeLicensed and consumed by
    /// notifySubscribers, so each flip is raised once, outside _thisLock.
    /// </summary>
    bool _driverLicensed;
    bool _driverDebugging;
    /// <summary>
    /// Always taken before _thisLock, both here in Dispose and in notifySubscribers, which keeps
    /// the lock order consistent.
    /// </summary>
    readonly object _driverLock2 = new object();
    string _userKey = string.Empty;
    string _userMac = string.Empty;
    string _userDriverVersion = string.Empty;
    string _userId = string.Empty;
    string _userBundle = string.Empty;

    #region Constructor
    /// <summary>
    /// The default grace is 2 * 60 * 60 = 7200 seconds, which is two hours before an instance
    /// without a key turns unlicensed.
    /// </summary>
    public LicenseKey(Assembly sender, int graceSeconds = (2 * 60 * 60)) {
      try {
        _DllName = sender.GetName().Name;
        _userDriverVersion = SOLNOTECLicenseFiles.driverVersion(sender);
        _licenseValue = SOLNOTECLicenseFiles.licenseRequired(sender);
        _userMac = SOLNOTECLicenseKey.MAC();
        SOLNOTECLicenseFiles.ensureDirs();

        _zeroFileFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cRoot, _DllName + ".zero.flag");
        _zeroFileFlag.onConsole = writeConsole;
        _zeroFileFlag.onException = writeException;
        _zeroFileFlag.onChanged = changedTest;
        _zeroFileFlag.Start();

        // Recursive watch over the whole license root; stateChanged filters out events that cannot
        // affect this instance.
        _fileWatcher = new SOLNOTECFileWatcher(SOLNOTECLicensePaths.cRoot, "*", true);
        _fileWatcher.onConsole = change;
        _fileWatcher.onException = change;
        _fileWatcher.onEvent = stateChanged;
        _fileWatcher.onLost = change;
        _fileWatcher.Start();

        // A grace of zero or less means no grace: without a key already valid at the first
        // change(), isLicensed drops to false.
        _noCredentials = (graceSeconds <= 0);
        // When this timer fires it calls noCredentials; gradeUp and ignoreLicense dispose it once
        // a license or free mode makes it moot.
        _graceTimer = new SOLNOTECTimer(noCredentials, graceSeconds, false, false);
        change();
      } catch(Exception e) {
        onException?.Invoke("LicenseKey", e);
      }
    }
    #endregion
    #region Health
    public void Dispose() {
      onConsole?.Invoke("LicenseKey.Dispose " + _DllName);
      // Setting _disposed under both locks lets any notifySubscribers already running finish
      // first, and later calls return without firing.
      lock(_driverLock2) {
        lock(_thisLock) {
          if(_disposed)
            return;
          _disposed = true;
        }
      }
      try {
        onDispose?.Invoke();
        _fileWatcher?.Dispose();
        _zeroFileFlag?.Dispose();
        _graceTimer?.Dispose();
        // Removes this instance's published entry so it does not outlive the object.
        if(_licenseFileName != string.Empty)
          SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cFree, _licenseFileName);
      } catch(Exception e) {
        onException?.Invoke("LicenseKey.Dispose", e);
      }
    }
    #endregion

    #region Key Management
    public void setID(string id) {
      onConsole?.Invoke("LicenseKey.setID " + id + " for " + _DllName);
      lock(_thisLock) {
        // Normalizes the ID first, so "Room 1-A" and "Room1A" count as the same value and cause no
        // recalculation.
        var fid = SOLNOTECLicenseFiles.fileId(id);
        if(fid == _userId)
          return;
        _userId = fid;
      }
      change();
    }

    public void setBundle(string bundle) {
      onConsole?.Invoke("LicenseKey.setBundle " + bundle + " for " + _DllName);
      lock(_thisLock) {
        // Names not in cBundles are stored as empty, which turns bundle-key checks off.
        var fb = SOLNOTECLicenseFiles.isBundle(bundle) ? bundle : string.Empty;
        if(fb == _userBundle)
          return;
        _userBundle = fb;
      }
      change();
    }

    public void Changed(string key) {
      onConsole?.Invoke("LicenseKey.Changed for " + _DllName);
      lock(_thisLock)
        _userKey = (key ?? string.Empty).Trim();
      change();
    }

    public void ignoreLicense() {
      onConsole?.Invoke("LicenseKey.ignoreLicense for " + _DllName);
      lock(_thisLock) {
        _isFree = true;
        // Free mode is one-way: nothing in this class clears _isFree.
        noLicense = true;
        _graceTimer?.Dispose();
        writeLicenseEntry(true, string.Empty, true);
        changeLicensed(true);
      }
      // Called after releasing _thisLock, because notifySubscribers takes _driverLock2 first and
      // taking it inside _thisLock would invert the lock order.
      notifySubscribers();
    }

    public void applyKey(bool hasPrompt, bool changed, string key) {
      onConsole?.Invoke("LicenseKey.applyKey for " + _DllName + ", LP? " + hasPrompt + ", changed? " + changed);
      // The mismatch warning is checked before either branch, so it is logged whether or not the
      // prompt is present.
      writeLicenseEntry(hasPrompt);
      if(!hasPrompt) {
        ignoreLicense();
        return;
      }
      // With a prompt and an unchanged key, nothing is recalculated.
      if(changed)
        Changed(key);
    }
    #endregion

    string _licenseFileName = string.Empty;

    void writeLicenseEntry(bool hasprompt) {
      onConsole?.Invoke("LicenseKey.writeLicenseEntry " + _DllName + ", LP? " + hasprompt + ", LV? " + _licenseValue);
      if(!_licenseValue.HasValue)
        return;
      // Warns only when the presence of a prompt contradicts the declared setting, and only once
      // per instance.
      if(_licenseValue.Value == hasprompt)
        return;
      if(_licenseWarned)
        return;
      _licenseWarned = true;
      // For example, $license = Yes with no prompt logs "<dll> requires a PortalLicensePrompt."
      var s = _licenseValue.Value ? (_DllName + " requires a PortalLicensePrompt.") : (_DllName + " won't run with a PortalLicensePrompt.");
      ErrorLog.Error(s);
      onConsole?.Invoke(s);
    }

    void writeLicenseEntry(bool hasPrompt, string key, bool isFree) {
      onConsole?.Invoke("LicenseKey.writeLicenseEntry " + _DllName + ", LP? " + hasPrompt + ", F? " + isFree);
      // The name is empty when there is no prompt or the instance is disposed. Otherwise it is a
      // FREE entry for free mode, or an entry carrying the given key, ID, version and bundle.
      var ln = (!hasPrompt || _disposed) ? string.Empty : (isFree ? SOLNOTECLicenseFiles.freeName(_DllName, _userId, _userDriverVersion) : SOLNOTECLicenseFiles.entryName(_DllName, key, _userId, _userDriverVersion, _userBundle));
      // An unchanged name is skipped unless its file has vanished, in which case it is written
      // again.
      if(ln == _licenseFileName) {
        if(ln == string.Empty)
          return;
        if(SOLNOTECFile.Exists(SOLNOTECLicensePaths.cFree, ln))
          return;
      }
      // The previous entry is deleted before the new name is recorded, so at most one entry per
      // instance stays in the free folder.
      if(!string.IsNullOrEmpty(_licenseFileName) && _licenseFileName != ln)
        SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cFree, _licenseFileName);
      _licenseFileName = ln;
      if(ln == string.Empty)
        return;
      SOLNOTECLicenseFiles.ensureDirs();
      SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cFree, _licenseFileName);
    }

    #region Events
    void stateChanged(SOLNOTECFileEvent args) {
      onConsole?.Invoke("LicenseKey.stateChanged " + args);
      // Events in the free and extensions folders are ignored, since this class writes entries
      // into the free folder itself and reacting would trigger another change.
      if(args.folder == SOLNOTECLicensePaths.cFree || (args.folder ?? string.Empty).StartsWith(SOLNOTECLicensePaths.cExtensions, StringComparison.Ordinal))
        return;
      // Plain files in the root matter only when their name has entry shape; <dll>.zero.flag has
      // no separator and is ignored, while directories and files in force or debug always
      // recalculate.
      if(!args.isDirectory && args.folder == SOLNOTECLicensePaths.cRoot && !isSkuKeyFile(args.name) && !isSkuKeyFile(args.oldName))
        return;
      change();
    }

    bool isSkuKeyFile(string name) {
      onConsole?.Invoke("LicenseKey.isSkuKeyFile " + name);
      // A name counts as an entry when it splits into two to five separator-delimited parts.
      return !string.IsNullOrEmpty(name) && SOLNOTECLicenseFiles.parse(name).isEntry;
    }

    void noCredentials() {
      onConsole?.Invoke("LicenseKey.noCredentials for " + _DllName);
      lock(_thisLock)
        _noCredentials = true;
      change();
      lock(_thisLock) {
        // Re-arms a 30-second retry only while the MAC is still unknown and the instance is not
        // disposed, free or already licensed.
        if(_disposed || _isFree || _hasLicense || _userMac != string.Empty)
          return;
        _graceTimer?.Dispose();
        _graceTimer = new SOLNOTECTimer(noCredentials, 30, false, false);
      }
    }
    #endregion
    #region License Calculation
    void change() {
      onConsole?.Invoke("LicenseKey.change for " + _DllName);
      change2();
      notifySubscribers();
    }

    void notifySubscribers() {
      onConsole?.Invoke("LicenseKey.notifySubscribers for " + _DllName);
      // Consumes the pending flags even when disposed, then fires debugging before licensed;
      // exceptions from either callback are reported, not thrown.
      lock(_driverLock2) {
        bool licfired, debfired;
        lock(_thisLock) {
          licfired = _driverLicensed;
          debfired = _driverDebugging;
          _driverLicensed = _driverDebugging = false;
          if(_disposed)
            return;
        }
        try {
          if(debfired)
            onDebugging?.Invoke();
          if(licfired)
            onLicensed?.Invoke();
        } catch(Exception e) {
          onException?.Invoke("LicenseKey.notifySubscribers", e);
        }
      }
    }

    void change2() {
      onConsole?.Invoke("LicenseKey.change2");
      lock(_thisLock) {
        if(_disposed)
          return;
        try {
          // Debugging is on when the debug folder holds a flag named after this DLL or the
          // catch-all ALL flag.
          var deb = SOLNOTECLicenseFiles.flagExists(SOLNOTECLicensePaths.cDebug, _DllName);
          if(deb != _debugging) {
            _debugging = deb;
            isDebugging = deb;
            _driverDebugging = true;
          }
          if(_isFree) {
            writeLicenseEntry(true, string.Empty, true);
            return;
          }
          // In development mode, a force flag publishes a NO-KEY entry and forces the unlicensed
          // state, overriding any key.
          if(SOLNOTECLicenseFiles.isDevelopment() && SOLNOTECLicenseFiles.flagExists(SOLNOTECLicensePaths.cForce, _DllName)) {
            writeLicenseEntry(true, string.Empty, false);
            changeLicensed(false);
            return;
          }
          if(!checkMAC()) {
            // Without a MAC no key can be derived, so only an earlier license or an unexpired
            // grace keeps the instance running.
            changeLicensed(_hasLicense || !_noCredentials);
            return;
          }
          // A directly supplied valid key wins; otherwise the free folder is searched for a site
          // or bundle entry.
          var key = checkkey() ? _userKey : checkList();
          // The published key is the found key; with no match, an empty user key yields NO-KEY
          // through fileKey and a wrong one yields INVALID-KEY.
          writeLicenseEntry(true, string.IsNullOrEmpty(key) ? (string.IsNullOrEmpty(_userKey) ? string.Empty : SOLNOTECLicensePaths.cBadKey) : key, false);
          if(!string.IsNullOrEmpty(key)) {
            gradeUp();
            return;
          }
          changeLicensed(_hasLicense || !_noCredentials);
        } catch(Exception e) {
          onException?.Invoke("LicenseKey.change2", e);
          return;
        }
      }
    }

    bool checkMAC() {
      onConsole?.Invoke("LicenseKey.checkMAC " + _DllName + ", have MAC? " + _userMac);
      // The MAC is fetched again on each check until it succeeds, which the 30-second
      // noCredentials retry relies on.
      if(_userMac == string.Empty)
        _userMac = SOLNOTECLicenseKey.MAC() ?? string.Empty;
      if(_userMac != string.Empty)
        return true;
      if(!_macError) {
        _macError = true;
        ErrorLog.Warn(_DllName + " couldn't get its MAC address");
      }
      return false;
    }

    bool checkkey() {
      onConsole?.Invoke("LicenseKey.checkkey " + _DllName);
      if(string.IsNullOrEmpty(_userKey))
        return false;
      // Tried in order against keys derived for this DLL, then the site SKU, then the bundle SKU
      // if one is set; case is ignored.
      if(string.Equals(SOLNOTECLicenseKey.getKey(_DllName, _userMac), _userKey, StringComparison.OrdinalIgnoreCase))
        return true;
      if(string.Equals(SOLNOTECLicenseKey.getKey(SOLNOTECLicensePaths.cSiteSku, _userMac), _userKey, StringComparison.OrdinalIgnoreCase))
        return true;
      return _userBundle != string.Empty && string.Equals(SOLNOTECLicenseKey.getKey(SOLNOTECLicenseFiles.bundleSku(_userBundle), _userMac), _userKey, StringComparison.OrdinalIgnoreCase);
    }

    string checkList() {
      onConsole?.Invoke("LicenseKey.checkList " + _DllName);
      var frees = SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cFree);
      var key = checkfiles(frees, SOLNOTECLicensePaths.cSiteSku);
      // The site SKU is searched first; the bundle SKU is searched only when a bundle is set.
      if(key != string.Empty || _userBundle == string.Empty)
        return key;
      return checkfiles(frees, SOLNOTECLicenseFiles.bundleSku(_userBundle));
    }

    string checkfiles(System.Collections.Generic.List<SkuKey> skuKeys, string sku) {
      onConsole?.Invoke("LicenseKey.checkfiles " + sku);
      // The expected key is derived once; an entry matches only with exactly this SKU and a key
      // equal to it regardless of case.
      var key = SOLNOTECLicenseKey.getKey(sku, _userMac);
      foreach(var sk in skuKeys)
        if(sk.isEntry && string.Equals(sk.sku, sku, StringComparison.Ordinal) && string.Equals(sk.key, key, StringComparison.OrdinalIgnoreCase))
          return key;
      return string.Empty;
    }

    void gradeUp() {
      onConsole?.Invoke("LicenseKey.gradeUp for " + _DllName);
      _hasLicense = true;
      _graceTimer?.Dispose();
      changeLicensed(true);
    }

    void changeLicensed(bool licensed) {
      onConsole?.Invoke("LicenseKey.changeLicensed " + _DllName + ", to " + licensed);
      // Only a real transition sets _driverLicensed, so repeated recalculations do not re-raise
      // onLicensed.
      if(isLicensed == licensed)
        return;
      isLicensed = licensed;
      _driverLicensed = true;
    }
    #endregion

    #region Shims
    #region SOLNOTECFileWatcher callbacks
    void writeConsole(string s) { onConsole?.Invoke(s); }
    void writeException(string s, Exception e) { onException?.Invoke(s, e); }
    /// <summary>
    /// Presence of the zero flag file becomes isTesting.
    /// </summary>
    void changedTest(bool c) { isTesting = c; }
    /// <summary>
    /// Despite the shared name, these overloads only forward watcher messages and do not
    /// recalculate the license.
    /// </summary>
    void change(string s) { onConsole?.Invoke(s); }
    void change(string s, Exception e) { onException?.Invoke(s, e); }
    #endregion
    #endregion
  }

}
