using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace SOLNOTEC.Tests
{
    /// <summary>
    ///     Runs a test's multicast part on a thread of its own inside a new, private network namespace (as
    ///     `unshare -n`), where only loopback exists, with multicast routed to it. Nothing it sends leaves that
    ///     namespace. Sockets made on that thread, and threads it starts, stay in it.
    /// </summary>
    static class NetNamespace
    {
        /// <summary>
        /// Linux's unshare flag for a new network namespace.
        /// </summary>
        const int CLONE_NEWNET = 0x40000000;

        [DllImport("libc", SetLastError = true)]
        static extern int unshare(int flags);

        public static void Run(Action action)
        {
            Exception error = null;
            // unshare moves only the calling thread, so a fresh thread is used and the test
            // runner's thread keeps its own network.
            Thread thread = new Thread(() =>
            {
                try
                {
                    if (unshare(CLONE_NEWNET) != 0)
                        throw new InvalidOperationException("This test makes its own network namespace (unshare -n) and could not (errno " + Marshal.GetLastWin32Error() + "; it needs root). It sends nothing elsewhere instead.");
                    // Loopback starts down in a new namespace.
                    ip("link set lo up");
                    ip("link set lo multicast on");
                    // The whole multicast range goes to lo, the only interface, so joins and
                    // multicast sends have a route.
                    ip("route add 224.0.0.0/4 dev lo");
                    action();
                }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            // Rethrows on the caller's thread with the original stack trace, so xUnit reports the
            // real failure.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // The child process is forked from this thread, so it acts on this thread's namespace.
        static void ip(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("ip", arguments) { RedirectStandardError = true }))
            {
                // stderr is drained before WaitForExit, so a full pipe cannot block the child.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("ip " + arguments + ": " + err);
            }
        }
    }
}
