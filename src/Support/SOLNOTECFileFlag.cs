using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///     Watches whether one file exists. A relative folder is taken below the working area,
    ///     <see cref="SOLNOTECFile.getSOLNOTECDirectory"/>. onChanged is called each time the file appears or goes.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private readonly object _sync = new object();
        private readonly string _folder;
        private readonly string _name;
        private SOLNOTECFileWatcher _watcher;
        private bool _isSet;

        public SOLNOTECFileFlag(string folder, string name)
        {
            // A relative folder is placed under SOLNOTECFile.getSOLNOTECDirectory; a rooted path
            // is used as given.
            _folder = Path.IsPathRooted(folder) ? folder : Path.Combine(SOLNOTECFile.getSOLNOTECDirectory, folder);
            _name = name;
        }

        /// <summary>True while the file exists.</summary>
        public bool isSet { get { lock (_sync) { return _isSet; } } }

        /// <summary>Starts watching the file; onChanged(true) comes at once when it is already there.</summary>
        public void Start()
        {
            onConsole?.Invoke("SOLNOTECFileFlag::Start " + _folder + "/" + _name);
            // The file name is the watcher's filter and the watch is not recursive, so only this
            // one name in this one folder raises events.
            SOLNOTECFileWatcher watcher = new SOLNOTECFileWatcher(_folder, _name, false);
            watcher.onConsole = onConsole;
            watcher.onException = onException;
            watcher.onEvent = e => check();
            // After a watch error the state is read again, because events may have been missed.
            watcher.onLost = check;
            _watcher = watcher;
            watcher.Start();
            // This check runs after Start so that a file already present, or one created before
            // the watch went live, is still reported.
            check();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileFlag::Dispose " + _folder + "/" + _name);
            _watcher?.Dispose();
            _watcher = null;
        }

        private void check()
        {
            bool set;
            lock (_sync)
            {
                set = SOLNOTECFile.Exists(_folder, _name);
                // onChanged fires only when the state really changes; repeated Changed events for
                // a file that stays present are dropped here.
                if (set == _isSet) return;
                _isSet = set;
            }
            // The console message and the callback run outside the lock, so a slow handler does
            // not hold up checks on other threads.
            onConsole?.Invoke("SOLNOTECFileFlag::changed " + _name + " " + set);
            try { onChanged?.Invoke(set); }
            catch (Exception e) { onException?.Invoke("SOLNOTECFileFlag::onChanged", e); }
        }
    }
}
