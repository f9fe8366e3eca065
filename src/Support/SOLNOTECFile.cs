using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///     Files under the working area of the processor, /user/Data/ThirdParty/SOLNOTEC/. An atomic write
    ///     goes to a temporary name of its own and is moved over the target rather than written in place.
    /// </summary>
    public class SOLNOTECFile
    {
        /// <summary>The working area; a program keeps its own data in a sub directory below this one.</summary>
        public const string getSOLNOTECDirectory = "/user/Data/ThirdParty/SOLNOTEC/";

        /// <summary>The sub directory for diagnostics files.</summary>
        public const string getSOLNOTECLogger = "/user/Data/ThirdParty/SOLNOTEC/logs/";

        /// <summary>Added to an atomically written file's name while the data is being put down before the move that replaces the one readers see.</summary>
        public const string tempExtension = ".tmp";

        public static Action<string> onConsole;

        /// <summary>A temporary file older than this is presumed to be left behind by a failed write.</summary>
        public const int staleTempSeconds = 60;

        /// <summary>
        ///     Creates the working area and its logs directory when the working area is missing.
        /// </summary>
        public static void checkDirectory()
        {
            onConsole?.Invoke("SOLNOTECFile::checkDirectory() #");
            DirectoryInfo mainDirectory = new DirectoryInfo(getSOLNOTECDirectory);
            // Creation happens only when the working area is missing. When it exists, the logs
            // directory is not checked here.
            if (mainDirectory.Exists) return;
            DirectoryInfo upperDirectory = new DirectoryInfo(getSOLNOTECLogger);
            // Creating the logs directory also creates the working area above it.
            if (!upperDirectory.Exists) upperDirectory.Create();
            if (!mainDirectory.Exists) mainDirectory.Create();
        }

        /// <summary>Creates the working area and the given directory when they are missing.</summary>
        public static void EnsureDirectory(string directory)
        {
            onConsole?.Invoke("SOLNOTECFile::EnsureDirectory(...) directory=" + directory);
            checkDirectory();
            // CreateDirectory also creates any missing parents of the given directory.
            if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
        }


        /// <summary>
        ///     Stages the data in a temporary name of its own and moves it over the target, so the named file
        ///     is never missing or truncated. The temporary is removed when the write or the move fails.
        /// </summary>
        public static void WriteAtomic(string directory, string fileName, string contents)
        {
            onConsole?.Invoke("SOLNOTECFile::WriteAtomic(...) directory=" + directory + fileName);
            EnsureDirectory(directory);
            // A fresh GUID per write keeps concurrent writers off each other's staging file. For
            // "state.json" the name is "state.json.", then 32 hex digits, then ".tmp", 47
            // characters in all.
            string staging = Path.Combine(directory, string.Format("{0}.{1:N}{2}", fileName, Guid.NewGuid(), tempExtension));
            string destination = Path.Combine(directory, fileName);
            // The sweep runs before this write's own staging file exists, and it only removes
            // files older than a minute.
            clearStaleTemps(directory, fileName);
            try
            {
                File.WriteAllText(staging, contents);
                if (File.Exists(destination))
                {
                    // File.Replace puts the staged file in place without the target ever being
                    // absent. The null backup name means no copy is kept.
                    try { File.Replace(staging, destination, null); return; }
                    catch (FileNotFoundException) { }   // destination gone between the check and the replace
                }
                // File.Move throws if the destination appeared since the check. The catch then
                // removes the staging file.
                File.Move(staging, destination);
            }
            catch (Exception)
            {
                // A failure of this cleanup is swallowed, so the original exception is the one
                // rethrown.
                try { File.Delete(staging); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>
        ///     Deletes staging files of <paramref name="fileName"/> older than <see cref="staleTempSeconds"/>,
        ///     left behind by writes that failed part way. The age is the file's last-write time.
        /// </summary>
        private static void clearStaleTemps(string directory, string fileName)
        {
            onConsole?.Invoke("SOLNOTECFile::clearStaleTemps(...) directory=" + directory + fileName);
            try
            {
                // The cutoff is compared with GetLastWriteTimeUtc, so both sides are UTC.
                DateTime cutoff = DateTime.UtcNow.AddSeconds(-SOLNOTECFile.staleTempSeconds);
                // The wildcard also matches other names, such as staging files of "state.json.bak"
                // when fileName is "state.json". The next check keeps only this file's exact
                // staging shape.
                foreach (string candidate in System.IO.Directory.GetFiles(directory, fileName + ".*" + SOLNOTECFile.tempExtension))
                {
                    string name = Path.GetFileName(candidate);
                    Guid token;
                    // The exact shape is the name, a dot, 32 hex digits in GUID "N" form, then the
                    // extension. The 33 is the dot plus the digits.
                    if (name.Length != fileName.Length + 33 + SOLNOTECFile.tempExtension.Length || !name.StartsWith(fileName + ".", StringComparison.Ordinal) || !Guid.TryParseExact(name.Substring(fileName.Length + 1, 32), "N", out token)) continue;
                    try { if (File.GetLastWriteTimeUtc(candidate) < cutoff) File.Delete(candidate); }
                    catch (Exception) { }   // still open by the writer that owns it
                }
            }
            catch (Exception) { }           // the sweep never fails the write that triggered it
        }

        /// <summary>Removes one file from the directory; one already absent is left so.</summary>
        public static void Delete(string directory, string fileName)
        {
            onConsole?.Invoke("SOLNOTECFile::Delete(...) directory=" + directory + fileName);
            string path = Path.Combine(directory, fileName);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }


        /// <summary>True when <paramref name="fileName"/> is present in the directory.</summary>
        public static bool Exists(string directory, string fileName)
        {
            onConsole?.Invoke("SOLNOTECFile::Exists(...) directory=" + directory + fileName);
            return System.IO.File.Exists(Path.Combine(directory, fileName));
        }

        /// <summary>
        ///     Creates or removes a file whose presence is the whole of what it records. A file that is
        ///     already present is left as it is.
        /// </summary>
        /// <param name="directory">The directory to keep the flag in.</param>
        /// <param name="fileName">The flag's own name.</param>
        /// <param name="on">True to have the file present, false to have it absent.</param>
        public static void SetFlag(string directory, string fileName, bool on)
        {
            onConsole?.Invoke(string.Format("SOLNOTECFile::SetFlag(...) directory={0}{1} on={2}", directory, fileName, on));
            // An existing flag is not rewritten, so its text keeps the time it was first set.
            // Presence alone is what it records.
            if (on) { if (!Exists(directory, fileName)) WriteAtomic(directory, fileName, string.Format("{0:ddd MMM d yyyy hh:mm:ss tt \"CST\"}", System.DateTime.Now)); }
            else Delete(directory, fileName);
        }

        /// <summary>
        ///     The files in a directory as bare names, ordered by Ordinal. It excludes staging files.
        /// </summary>
        /// <param name="directory">The directory to look in.</param>
        /// <param name="filter">The wildcard to match the names against.</param>
        public static string[] List(string directory, string filter = "*")
        {
            onConsole?.Invoke("SOLNOTECFile::List(String, String) #directory=" + directory + filter);
            // A missing directory yields an empty list rather than an exception.
            if (!System.IO.Directory.Exists(directory)) return new string[0];
            string[] paths = System.IO.Directory.GetFiles(directory, filter);
            int count = 0;
            string[] names = new string[paths.Length];
            foreach (string path in paths)
            {
                // Any name ending in .tmp, in any letter case, is left out, not only this class's
                // staging names.
                if (path.EndsWith(tempExtension, StringComparison.OrdinalIgnoreCase)) continue;
                names[count++] = Path.GetFileName(path);
            }
            Array.Resize(ref names, count);
            // Ordinal order does not depend on culture, and GetFiles itself promises no order.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
