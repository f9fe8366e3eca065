using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Tests
{
    /// <summary>Runs the Tailwind controller stand-in (stubs/TailwindDevice) and reads the lines it prints.</summary>
    sealed class TailwindDeviceProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public TailwindDeviceProcess(string arguments)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "TailwindDevice.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // This handler runs on the reader thread, so every access to the list takes its lock.
            // A null Data marks the end of the stream and is not kept.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // If "ready" does not appear within 10 seconds, the lines printed so far go into the
            // exception.
            if (!WaitFor("ready")) throw new InvalidOperationException("the Tailwind stand-in did not start: " + string.Join(" | ", Lines));
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the reader thread keeps adding lines.
        /// </summary>
        public List<string> Lines { get { lock (lines) return lines.ToList(); } }

        /// <summary>True once a printed line starts with <paramref name="start"/>.</summary>
        public bool WaitFor(string start, double seconds = 10)
        {
            return Wait.Until(() => Lines.Any(l => l.StartsWith(start, StringComparison.Ordinal)), seconds);
        }

        /// <summary>Types a command on the controller's console (open N, close N, mute, nopush, ...).</summary>
        public void Type(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Kill can throw if the process has already exited. That is ignored so the handle is
            // still disposed.
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
            process.Dispose();
        }
    }
}
