/*
 * Runs SOLNOTECHttp against an HttpListener that this class starts on a free loopback port, so
 * each test talks to a real server in the same process. The constructor picks the port and starts
 * the listener and a background accept thread. Serve hands each request to the thread pool, where
 * Answer chooses a reply by path. Tests build clients with Client, which links to the listener
 * root, and then check the body, status and outcome the client exposes after each call. The
 * slowCalls counter and the streaming flag are shared between server threads and tests, and
 * Dispose clears streaming before closing the listener so a held event stream can end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>SOLNOTECHttp against a local HttpListener on 127.0.0.1.</summary>
    public class HttpTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        /// <summary>
        /// Counts /slow requests across all pool threads, so only the first one is delayed and a
        /// retry after a timeout is answered at once.
        /// </summary>
        int slowCalls;
        /// <summary>
        /// Holds an /sse response open; volatile so the pool thread waiting on it sees the false
        /// written by Dispose.
        /// </summary>
        volatile bool streaming = true;

        public HttpTests()
        {
            int port = FreePort();
            root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(root);
            listener.Start();
            // Background so a thread blocked in GetContext cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Cleared first so a streaming Answer leaves its wait loop and closes its response;
            // closing the listener then makes GetContext throw, which ends Serve.
            streaming = false;
            listener.Close();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port, which is read back and released; the
        /// no-answer case uses it to get a port with nothing listening.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once the listener is closed, and returning ends the accept
                // loop.
                try { c = listener.GetContext(); } catch { return; }
                // Answering on the pool keeps a slow or streaming request from blocking the next
                // accept; c is a new local on each pass, so each lambda gets its own context.
                ThreadPool.QueueUserWorkItem(_ => Answer(c));
            }
        }

        // /echo answers what it was sent; /status/N answers N; /slow answers after 3 s the first time; /sse streams one event.
        void Answer(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath;
                // The body is read for every path, so the request stream is drained before any
                // reply.
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                string reply;
                // Substring(8) skips the eight characters of /status/, so /status/401 answers
                // status 401 with a {} body.
                if (path.StartsWith("/status/")) { c.Response.StatusCode = int.Parse(path.Substring(8)); reply = "{}"; }
                else if (path == "/slow") { if (Interlocked.Increment(ref slowCalls) == 1) Thread.Sleep(3000); reply = "{\"late\":true}"; }
                else if (path == "/sse")
                {
                    c.Response.ContentType = "text/event-stream";
                    c.Response.SendChunked = true;
                    // One event block: a comment line the reader must skip, then event, data and
                    // id fields, then the blank line that ends the event; the stream test expects
                    // door=open#7 from it.
                    byte[] e = Encoding.UTF8.GetBytes(": heartbeat\nevent: door\ndata: open\nid: 7\n\n");
                    c.Response.OutputStream.Write(e, 0, e.Length);
                    // Flushed so the event reaches the client while the response stays open.
                    c.Response.OutputStream.Flush();
                    while (streaming) Thread.Sleep(50);
                    // Reached only after Dispose clears streaming; the return skips the JSON reply
                    // below.
                    c.Response.Close();
                    return;
                }
                else
                {
                    // Every other path echoes the method, the TOKEN header, the content type and
                    // the raw body, which the verb test inspects.
                    reply = new JObject
                    {
                        ["method"] = c.Request.HttpMethod,
                        ["token"] = c.Request.Headers["TOKEN"],
                        ["type"] = c.Request.ContentType,
                        ["body"] = body
                    }.ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a client linked to the listener root with the given timeout in seconds; a false
        /// from Link fails the calling test here.
        /// </summary>
        SOLNOTECHttp Client(int seconds = 5)
        {
            SOLNOTECHttp http = new SOLNOTECHttp();
            Assert.True(http.Link(root, seconds));
            return http;
        }

        [Fact]
        public void EachVerbCarriesItsHeadersAndBodyAndReadsTheAnswer()
        {
            using (SOLNOTECHttp http = Client())
            {
                // Default headers go on every later request, so each echo below reports token
                // 123456 unless a call passes its own.
                http.AddDefaultHeader("TOKEN", "123456");

                JObject get = JObject.Parse(http.getString("echo"));
                Assert.Equal("GET", (string)get["method"]);
                Assert.Equal("123456", (string)get["token"]);
                Assert.Equal(HttpOutcome.Ok, http.Outcome);
                Assert.Equal(200, http.Status);

                // An anonymous object is sent as a JSON body, which the echo hands back as a
                // string to parse again.
                JObject post = http.postJSON<JObject>("echo", new { door_idx = 0, cmd = "open" });
                Assert.Equal("POST", (string)post["method"]);
                Assert.StartsWith("application/json", (string)post["type"]);
                Assert.Equal("open", (string)JObject.Parse((string)post["body"])["cmd"]);

                // A dictionary is sent form-encoded: the space becomes + and the ampersand %26,
                // giving a=1+2&b=x%26y.
                JObject form = http.postJSON<JObject>("echo", new Dictionary<string, string> { { "a", "1 2" }, { "b", "x&y" } });
                Assert.StartsWith("application/x-www-form-urlencoded", (string)form["type"]);
                Assert.Equal("a=1+2&b=x%26y", (string)form["body"]);

                JObject put = http.putJSON<JObject>("echo", new { level = 3 });
                Assert.Equal("PUT", (string)put["method"]);

                // deleteNoResponse returns nothing, but the answer is kept and read back through
                // getContentString.
                http.deleteNoResponse("echo");
                Assert.Equal("DELETE", (string)JObject.Parse(http.getContentString())["method"]);

                // Headers passed with the call replace the default TOKEN for this request only.
                byte[] answer = http.postBytes("echo", new byte[] { 1, 2, 3 }, new Dictionary<string, string> { { "TOKEN", "654321" } });
                JObject bytes = JObject.Parse(Encoding.UTF8.GetString(answer));
                Assert.Equal("654321", (string)bytes["token"]);
                Assert.Equal("application/octet-stream", (string)bytes["type"]);

                // An absolute URL is used as given instead of being joined to the root.
                Assert.Equal("POST", (string)JObject.Parse(http.postString(root + "echo", "{}"))["method"]);
                Assert.True(http.Succeeded);
            }
        }

        [Fact]
        public void TheOutcomeTellsARefusalALaterAndNoAnswerApart()
        {
            // With a one-second timeout the three-second delay on the first /slow call makes it
            // time out.
            using (SOLNOTECHttp http = Client(1))
            {
                int timeouts = 0;
                http.onTimeout = () => timeouts++;

                // 401 maps to Refused, 503 to Later and 404 to Failed; each still counts as
                // answered with a status, unlike the two cases below.
                http.getString("status/401");
                Assert.True(http.Answered);
                Assert.Equal(401, http.Status);
                Assert.False(http.Succeeded);
                Assert.Equal(HttpOutcome.Refused, http.Outcome);

                http.getString("status/503");
                Assert.Equal(HttpOutcome.Later, http.Outcome);

                http.getString("status/404");
                Assert.Equal(HttpOutcome.Failed, http.Outcome);

                // FreePort gives a port with no listener, so the connection is refused and Status
                // stays 0.
                http.getString("http://127.0.0.1:" + FreePort() + "/json");
                Assert.False(http.Answered);
                Assert.Equal(0, http.Status);
                Assert.Equal(HttpOutcome.NoAnswer, http.Outcome);
                Assert.Contains("refused", http.NoAnswerReason);

                // This is the first /slow request in this test's instance, so the server sleeps 3
                // s, the 1 s timeout fires, and onTimeout runs once.
                http.getString("slow");
                Assert.Equal(HttpOutcome.NoAnswer, http.Outcome);
                Assert.Contains("timed out", http.NoAnswerReason);
                Assert.Equal(1, timeouts);
            }
        }

        [Fact]
        public void ARetryFollowsATimeout()
        {
            using (SOLNOTECHttp http = Client(1))
            {
                // Passing 2 lets the call try twice: the first request times out after 1 s, the
                // second finds slowCalls already at 1 and is answered at once, so slowCalls ends
                // at 2.
                Assert.Equal("{\"late\":true}", http.getString("slow", 2));
                Assert.Equal(HttpOutcome.Ok, http.Outcome);
                Assert.Equal(2, slowCalls);
            }
        }

        [Fact]
        public void TheStreamReaderDeliversEventsUntilClosed()
        {
            using (SOLNOTECHttp http = Client())
            {
                List<string> events = new List<string>();
                // The event handler runs on the client's reader thread, hence the lock.
                Assert.True(http.openStream("sse", (name, data, id) => { lock (events) events.Add(name + "=" + data + "#" + id); }, reason => { }));
                Assert.True(http.isStreaming);
                Assert.True(Wait.Until(() => { lock (events) return events.Count == 1; }));
                Assert.Equal("door=open#7", events[0]);
                // The server still holds its response open until Dispose, so isStreaming turning
                // false comes from closeStream alone.
                http.closeStream();
                Assert.False(http.isStreaming);

                // Opening on a refused status returns false and sets Outcome as a plain request
                // would.
                Assert.False(http.openStream("status/401", (n, d, i) => { }, r => { }));
                Assert.Equal(HttpOutcome.Refused, http.Outcome);
            }
        }
    }
}
