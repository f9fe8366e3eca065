/*
 * Tests the Socket.IO client against a live Node server. The constructor runs again for each test,
 * so each test gets its own server process. That process prints the port it listens on as its
 * first line, and the client's callbacks are wired to lists the tests poll. Dispose closes the
 * client before killing Node, and a failed kill is ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// SOLNOTECSocketIO against the real Socket.IO server (npm socket.io, tests/socketio/server.js) run by Node on
    /// 127.0.0.1, with pingInterval and pingTimeout of 300 ms each.
    /// </summary>
    public class SocketIOTests : IDisposable
    {
        const string Token = "t0ken";
        readonly Process node;
        readonly string url;
        readonly SOLNOTECSocketIO io = new SOLNOTECSocketIO();
        readonly List<string> events = new List<string>();
        readonly List<string> closed = new List<string>();
        /// <summary>
        /// Counts onReady calls. It is incremented atomically because the callback and the test's
        /// polling can run on different threads.
        /// </summary>
        int ready;

        public SocketIOTests()
        {
            // AppContext.BaseDirectory is normally the bin/<configuration>/<framework> folder, so
            // three levels up is the test project, where the socketio folder sits.
            string folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../socketio"));
            node = Process.Start(new ProcessStartInfo("node", "server.js " + Token)
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // The server's first line must be "port N". The ?? turns a dead process into a failed
            // assertion, and Substring(5) strips "port ".
            string first = node.StandardOutput.ReadLine() ?? "";
            Assert.StartsWith("port ", first);
            url = "http://127.0.0.1:" + first.Substring(5);
            io.onReady = () => Interlocked.Increment(ref ready);
            // Each event is logged as its name followed by its arguments as compact JSON, for
            // example hello["world",1].
            io.onEvent = (name, args) => { lock (events) events.Add(name + args.ToString(Newtonsoft.Json.Formatting.None)); };
            io.onClosed = why => { lock (closed) closed.Add(why); };
        }

        public void Dispose()
        {
            io.Dispose();
            try { node.Kill(); node.WaitForExit(5000); } catch (Exception) { }
            node.Dispose();
        }

        [Fact]
        public void ReadyEventsBothWaysPingsAnsweredAndASilentServerIsClosedByTheLivenessCheck()
        {
            io.Link(url, Token);
            io.Open();
            // Exactly one ready callback is expected; a second would mean the connection was set
            // up twice.
            Assert.True(Wait.Until(() => ready == 1 && io.isReady));
            Assert.True(Wait.Until(() => { lock (events) return events.Contains("hello[\"world\",1]"); }));

            // Well past pingInterval + pingTimeout: the pings are answered on both sides.
            Thread.Sleep(2000);
            lock (closed) Assert.Empty(closed);
            Assert.True(io.Emit("echo", "back", 2));
            Assert.True(Wait.Until(() => { lock (events) return events.Contains("echoed[\"back\",2]"); }));

            // The server stops for 3 s: no more pings.
            Assert.True(io.Emit("silence", 3000));
            Assert.True(Wait.Until(() => { lock (closed) return closed.Count == 1; }, 2));
            Assert.StartsWith("timed out", closed[0]);
            Assert.False(io.isReady);
        }

        [Fact]
        public void AWrongTokenIsRefused()
        {
            string refused = null;
            io.onRefused = why => refused = why;
            io.Link(url, "wrong");
            io.Open();
            // A refused token ends the session: onRefused gets the server's reason, onClosed gets
            // it with the prefix "server refused: ", and onReady is never called.
            Assert.True(Wait.Until(() => { lock (closed) return closed.Count == 1; }));
            Assert.Equal("bad token", refused);
            Assert.Equal("server refused: bad token", closed[0]);
            Assert.Equal(0, ready);
        }
    }
}
