using Crestron.SimplSharp;				// For Basic SIMPL# Classes
using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public const string cEnableFlag = "EnableLogging.flag";

        public Action<string> displayMessage;

        /// <summary>
        /// If the flag file already exists at construction, a log file is selected right away.
        /// </summary>
        public SOLNOTECLogger()
        {
            Reset();
        }

        private readonly object         _sync = new object();
        private PCQueue<string>         _logQueue;
        private SOLNOTECFileFlag           _fileFlag;
        private volatile System.IO.FileInfo _fileInfo; // null = console-only, e.g. while over the size cap
        private long                    _fileBytes;

        /// <summary>
        /// This is static, so the cap and the file count apply to every logger instance.
        /// </summary>
        public static long maxFileBytes = 10 * 1024 * 1024; // Per-file cap, checked when each line is written
        /// <summary>
        /// Example: with keepFiles = 3, Reset keeps the two newest old files and then opens a
        /// third. A value of 1 or less deletes every old file.
        /// </summary>
        public static int keepFiles = 3;                    // Files kept per app name, including the current one

        public void Log(string message)
        {
            // Messages logged before Start or after Stop are dropped, because the queue is null
            // then.
            _logQueue?.TryEnqueue(message);
        }

        /// <summary>
        /// Starts the file-logging queue and watches the EnableLogging.flag file.
        /// Safe to call multiple times.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_logQueue != null)
                {
                    return;
                }
                PCQueue<string> q = new PCQueue<string>("filelog", ThreadPriority.Lowest, 100);
                q.onDequeued += WriteToFile;
                _logQueue = q;
                _fileFlag = new SOLNOTECFileFlag("/user", cEnableFlag);
                // Enabling opens a fresh file. Disabling makes Reset clear _fileInfo, so output
                // goes only to displayMessage.
                _fileFlag.onChanged = OnFlagChanged; // Start a new log file on each transition
                _fileFlag.Start();
            }
        }

        /// <summary>Stops the file-logging queue and the flag watcher.</summary>
        public void Stop()
        {
            lock (_sync)
            {
                PCQueue<string> q = _logQueue;
                _logQueue = null;
                if (q != null)
				{
					q.Dispose();
				}
                _fileFlag?.Dispose();
                _fileFlag = null;
                _fileInfo = null;
            }
        }

        /// <summary>
        /// Starts a new timestamped log file under /user/logs and prunes older ones.
        /// Silently a no-op while file logging is disabled.
        /// </summary>
        public void Reset()
        {
            try
            {
                if (!isFileLogging)
                {
                    _fileInfo = null;
                    return;
                }
                System.IO.Directory.CreateDirectory(@"/user/logs");
                string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                PruneOldFiles(AssemblyName);
                _fileBytes = 0;
                // The name has minute resolution, so a second Reset within the same minute appends
                // to the same file while _fileBytes restarts at 0.
                _fileInfo = new System.IO.FileInfo($@"{@"/user/logs"}/{AssemblyName}.{DateTime.Now:yyyyMMdd.HHmm}.log");
            }
            catch (Exception)
            {
                _fileInfo = null;
            }
        }

        /// <summary>
        /// True while the enable flag file exists.
        /// </summary>
        public static bool isFileLogging
        {
            get
            {
                try
                {
                    return System.IO.File.Exists($@"{@"/user"}/{cEnableFlag}");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static bool setFileLogging(bool on)
        {
            try { SOLNOTECFile.SetFlag("/user", cEnableFlag, on); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>Timestamp since when file logging has been enabled, or null when disabled.
        /// The flag file's write time doubles as the start time - no state file required.</summary>
        public static DateTime? fileLoggingSince
        {
            get
            {
                try
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo($@"{@"/user"}/{cEnableFlag}");
                    if (!fi.Exists) return null;
                    return fi.LastWriteTime;
                }
                catch (Exception) { return null; }
            }
        }

        private static void PruneOldFiles(string name)
        {
            try
            {
                // The zero-padded, year-first timestamp makes descending name order newest first.
                foreach (System.IO.FileInfo fi in new System.IO.DirectoryInfo($@"{@"/user/logs"}").GetFiles(name + ".*.log").OrderByDescending(f => f.Name).Skip(Math.Max(keepFiles - 1, 0)))
                {
                    fi.Delete();
                }
            }
            catch (Exception) { }
        }

        private void WriteToFile(string message)
        {
            System.IO.FileInfo fi = _fileInfo;
            if (fi != null)
            {
                try
                {
                    // This counts characters plus 2 for the line break, not encoded bytes. The
                    // line that reaches the cap is still written with a note, and file output
                    // stops after it.
                    bool rollover = _fileBytes + message.Length + 2 >= maxFileBytes;
                    using (System.IO.StreamWriter sw = fi.AppendText())
                    {
                        sw.WriteLine(rollover ? message + " [Filelog size limit reached: " + maxFileBytes + " bytes, rolling to a new file]" : message);
                    }
                    _fileBytes += message.Length + 2;
                    if (rollover) _fileInfo = null; // Console-only until the next Reset() cycle.
                }
                catch (Exception)
                {
                }
            }
            // The console copy goes out whether or not the file write happened, and it never
            // carries the size note.
            displayMessage?.Invoke(message);
        }

        private void OnFlagChanged(bool on)
        {
            Reset();
        }
    }
}
