/*
 * Wraps a FileSystemWatcher on one folder and filter. Start subscribes the four change kinds to
 * raise, which turns each into a SOLNOTECFileEvent with paths relative to the folder and hands it
 * to onEvent. A failing watch is reported through onException and then onLost, so the caller can
 * look again. The callbacks are read when each event fires.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///     Reports the changes to the files in one directory, and below it when recursive, as
    ///     <see cref="SOLNOTECFileEvent"/>s. onLost is called when the watch itself failed and changes may have been missed.
    /// </summary>
    public class SOLNOTECFileWatcher : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECFileEvent> onEvent;
        public Action onLost;

        private readonly string _folder;
        private readonly string _filter;
        private readonly bool _recursive;
        private FileSystemWatcher _watcher;

        public SOLNOTECFileWatcher(string folder, string filter, bool recursive)
        {
            _folder = folder;
            // A null or empty filter becomes "*", so every file in the folder matches.
            _filter = string.IsNullOrEmpty(filter) ? "*" : filter;
            _recursive = recursive;
        }

        /// <summary>Starts watching; the directory is created when it is missing.</summary>
        public void Start()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher::Start " + _folder + " " + _filter);
            try
            {
                // FileSystemWatcher throws for a directory that doesn't exist, so the directory is
                // created first; nothing happens when it is already there.
                Directory.CreateDirectory(_folder);
                FileSystemWatcher watcher = new FileSystemWatcher(_folder, _filter) { IncludeSubdirectories = _recursive };
                watcher.Created += (s, e) => raise(SOLNOTECFileChange.Created, e.FullPath, null);
                watcher.Changed += (s, e) => raise(SOLNOTECFileChange.Changed, e.FullPath, null);
                watcher.Deleted += (s, e) => raise(SOLNOTECFileChange.Deleted, e.FullPath, null);
                watcher.Renamed += (s, e) => raise(SOLNOTECFileChange.Renamed, e.FullPath, e.OldFullPath);
                // The Error event means the watch itself broke, for example when its buffer
                // overflowed, so events may be lost and onLost asks the owner to check again.
                watcher.Error += (s, e) => { onException?.Invoke("SOLNOTECFileWatcher::lost " + _folder, e.GetException()); onLost?.Invoke(); };
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
            }
            catch (Exception e)
            {
                // On failure _watcher stays null, no events come, and Dispose only logs.
                onException?.Invoke("SOLNOTECFileWatcher::Start " + _folder, e);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher::Dispose " + _folder);
            // The field is cleared before disposing, so later use finds null rather than a
            // disposed watcher.
            FileSystemWatcher watcher = _watcher;
            _watcher = null;
            watcher?.Dispose();
        }

        private void raise(SOLNOTECFileChange change, string fullPath, string oldFullPath)
        {
            try
            {
                // For example, folder "/data" and fullPath "/data/a/b.txt" give relativePath
                // "a/b.txt", folder "a" and name "b.txt". isDirectory is read from the disk now,
                // so it is false for a deleted directory.
                string relative = Path.GetRelativePath(_folder, fullPath);
                SOLNOTECFileEvent e = new SOLNOTECFileEvent
                {
                    change = change,
                    fullPath = fullPath,
                    relativePath = relative,
                    folder = Path.GetDirectoryName(relative) ?? string.Empty,
                    name = Path.GetFileName(fullPath),
                    isDirectory = Directory.Exists(fullPath)
                };
                if (oldFullPath != null)
                {
                    e.oldFullPath = oldFullPath;
                    e.oldRelativePath = Path.GetRelativePath(_folder, oldFullPath);
                    e.oldName = Path.GetFileName(oldFullPath);
                }
                onConsole?.Invoke("SOLNOTECFileWatcher::event " + e);
                onEvent?.Invoke(e);
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by onEvent, so a failing handler can't break
                // the watcher's event thread.
                onException?.Invoke("SOLNOTECFileWatcher::event " + fullPath, ex);
            }
        }
    }
}
