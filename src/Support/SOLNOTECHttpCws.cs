using Crestron.SimplSharp;				// For Basic SIMPL# Classes
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support 
{
    /// <summary>
    /// Lightweight HTTP listener using HttpListener. Accepts any path and queues
    /// incoming bodies to a background worker via PCQueue&lt;string&gt;, separating
    /// the socket acceptance from the body-handling callback.
    /// </summary>
    public class SOLNOTECHttpCws : IDisposable
    {
        public Action<string>     onConsole;       // Replaces console
        public Action<string, Exception> onException; // Optional error surface
        public Action             onDuplicate;     // Prefix already bound by another instance

        /// <summary>
        /// Optional callback invoked for each received request body. The body is any
        /// text; when RemoveCRLF is true CR and LF are replaced with spaces. The callback
        /// runs on the queue's worker, separate from the listener thread.
        /// </summary>
        public Action<string>    onReceived;

        /// <summary>Optional callback invoked for each received request URL path. Exceptions thrown inside the callback are caught and reported via onException.</summary>
        public Action<string>    onUrl;

        private readonly object  _sync   = new object();
        private HttpListener     _listener;
        private PCQueue<string>  _queue;
        private Thread           _thread;
        private bool             _removeCRLF;
        private int              _readTimeout = 10;

        public bool IsSupported => HttpListener.IsSupported;
        public bool IsListening
        {
            get
            {
                HttpListener listener = _listener;
                try { return listener != null && listener.IsListening; }
                catch { return false; }
            }
        }

        /// <summary>When true (default false), CR/LF characters in the received body are replaced with spaces before dispatch.</summary>
        public bool RemoveCRLF { get => _removeCRLF; set => _removeCRLF = value; }

        /// <summary>Seconds allowed to read a request body (default 10). A timed-out request is aborted and dropped.</summary>
        public int ReadTimeout { get => _readTimeout; set => _readTimeout = value; }

        /// <summary>
        /// Binds an HTTP prefix (e.g. "http://+:8080/") and starts the body-handling worker.
        /// </summary>
        public bool Link(string url)
		{
            onConsole?.Invoke("CLI - link [" + url + "]");
            // Tears down any previous listener, queue and worker before the new prefix is bound.
            UnLink(); // Ensure any prior instance is down.
            HttpListener listener = null;
            PCQueue<string> queue = null;
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(url);
                listener.Start();								// can throw if URL already bound or access denied
                onConsole?.Invoke("CLI - Listening on " + url);
                // The queue is built only after Start succeeds, so a failed bind never spins up a
                // body-handling worker.
                queue = new PCQueue<string>("HttpCws", ThreadPriority.Normal, 100);
                queue.onDequeued  += HandleBody;
                queue.onException += (item, ex) => onException?.Invoke("HttpCws queue handler: " + item, ex);
                // The worker gets the listener and queue as arguments rather than reading the
                // fields, so UnLink nulling the fields does not pull them out from under a running
                // loop.
                Thread thread = new Thread(() => Worker(listener, queue)) { IsBackground = true, Name = "HttpCws " + url };
                // The fields are published before the thread starts, so an UnLink racing with the
                // start still finds them and stops them.
                lock (_sync)
                {
                    _listener = listener;
                    _queue    = queue;
                    _thread   = thread;
                }
                thread.Start();
                return true;
            }
            catch (HttpListenerException ex)
            {
                // Nothing has been published to the fields yet, so this partial setup has to be
                // torn down here or the prefix could stay bound.
                Abandon(listener, queue);
                // A taken prefix is reported through onConsole and onDuplicate rather than
                // onException.
                if (IsDuplicateBind(ex))
                {
                    onConsole?.Invoke($"CwsHttpDotNet: {url} already bound ({ex.ErrorCode} {ex.Message})");
                    onDuplicate?.Invoke();
                }
                else
                {
                    onException?.Invoke("CwsHttpDotNet bind", ex);
                }
            }
            catch (Exception ex)
            {
                Abandon(listener, queue);
                onException?.Invoke("CwsHttpDotNet bind", ex);
            }
            return false;
        }

        // Distinguishes "URL already taken by another process/instance" from real errors:
        // error codes 183 and 32, or a matching message, count as a duplicate.
        private static bool IsDuplicateBind(HttpListenerException ex)
        {
            if (ex.ErrorCode == 183 || ex.ErrorCode == 32) return true;
            string msg = ex.Message ?? string.Empty;
            // Matching is case-insensitive, and any one phrase is enough.
            return msg.IndexOf("already in use", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   msg.IndexOf("Currently in use", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   msg.IndexOf("ERROR_ALREADY_EXISTS", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each step has its own try, so one failing call does not skip the others.
        /// </summary>
        private static void Abandon(HttpListener listener, PCQueue<string> queue)
        {
            try { if (listener != null && listener.IsListening) listener.Stop(); } catch { }
            try { listener?.Close(); } catch { }
            try { queue?.Dispose(); } catch { }
        }
        public void Dispose() { UnLink(); }

        /// <summary>
        /// Stops the listener, the worker thread, and the body-handling queue.
        /// Safe to call multiple times.
        /// </summary>
        public void UnLink()
        {
            HttpListener listener;
            PCQueue<string> queue;
            Thread thread;
            // Swapping the fields out under the lock means only one of two concurrent UnLink calls
            // gets the objects. The other returns quietly.
            lock (_sync)
            {
                listener = _listener;
                queue    = _queue;
                thread   = _thread;
                _listener = null;
                _queue    = null;
                _thread   = null;
            }
            if (listener == null && queue == null && thread == null)
            {
                return; // Not linked; stay quiet.
            }
            try
            {
                onConsole?.Invoke("CwsHttpDotNet: unlinking");
                // Stopping the listener makes any pending GetContext() throw, which the
                // worker loop treats as the signal to exit.
                try { if (listener != null && listener.IsListening) listener.Stop(); } catch { }
                try { listener?.Close(); } catch { }
                // Skipped when UnLink runs on the worker itself, e.g. from onUrl, because a thread
                // can't wait for its own exit.
                if (thread != null && thread != Thread.CurrentThread)
                {
                    if (!thread.Join(TimeSpan.FromSeconds(3)))
                    {
                        onConsole?.Invoke("CwsHttpDotNet: worker did not exit within 3s");
                    }
                }
                // Disposed only after the worker has had up to 3 s to exit, so in the normal case
                // nothing is enqueued into a disposed queue.
                queue?.Dispose();
            }
            catch (Exception e)
            {
                onException?.Invoke("CwsHttpDotNet: unlinking", e);
            }
        }

        /// <summary>
        /// Runs on the queue's worker thread. Handler faults are reported here under this label.
        /// </summary>
        private void HandleBody(string body)
        {
            try
            {
                onReceived?.Invoke(body);
            }
            catch (Exception e)
            {
                onException?.Invoke("CwsHttpDotNet body handler", e);
            }
        }

        // Background thread: blocks in GetContext(); each request's path goes to onUrl,
        // its body is read and handed to the internal queue, and it is answered with 200.
        private void Worker(HttpListener listener, PCQueue<string> queue)
        {
			onConsole?.Invoke("CLI - HTTP server worker started");
            while (listener.IsListening)
            {
                HttpListenerContext ctx = null;
                try
                {
                    ctx = listener.GetContext();
                    // RawUrl keeps the query string, so "/power/on?x=1" reaches onUrl as
                    // "power/on?x=1". A bare "/" is not reported.
                    string path = ctx.Request.RawUrl ?? "/";
                    if (path != "/")
                    {
                        string urlPath = path.StartsWith("/") ? path.Substring(1) : path;
                        try
                        {
                            onUrl?.Invoke(urlPath);
                        }
                        catch (Exception e)
                        {
                            onException?.Invoke("CwsHttpDotNet body handler", e);
                        }
                    }
                    if (ctx.Request.HasEntityBody)
                    {
                        // A zero or negative ReadTimeout falls back to 10 s.
                        int timeout = ReadTimeout > 0 ? ReadTimeout : 10;
                        // Read the body asynchronously with a hard cap: ReadToEnd() can block
                        // forever when the client declares more bytes than it sends.
                        var reader = new System.IO.StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
                        var readTask = reader.ReadToEndAsync();
                        if (!readTask.Wait(TimeSpan.FromSeconds(timeout)))
                        {
                            onConsole?.Invoke($"CwsHttpDotNet: body read timed out after {timeout}s; dropping request");
                            // Observes any later fault of the abandoned read, so it is not left as
                            // an unobserved task exception.
                            readTask.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                            try { ctx.Response.Abort(); } catch { }
                            // Skips the 200 status. The finally still closes the context.
                            continue;
                        }
                        // GetResult rethrows the read's own exception rather than an
                        // AggregateException.
                        string body = readTask.GetAwaiter().GetResult();
                        reader.Dispose();

                        if (RemoveCRLF)
                        {
                            // Each character is replaced separately, so "a\r\nb" becomes "a  b"
                            // with two spaces.
                            body = body.Replace('\n', ' ').Replace('\r', ' ');
                        }
                        onConsole?.Invoke("CLI - HTTP rx " + body + " kick off...");
                        // Hand off to the queue; abandon rather than block GetContext if the queue is full.
                        if (!queue.TryEnqueue(body))
                        {
                            onConsole?.Invoke("CwsHttpDotNet: queue full, dropping request");
                        }
                    }
                    // The reply goes out at the Close in the finally, once the body is queued. It
                    // does not wait for onReceived to run.
                    ctx.Response.StatusCode = 200;
                    ctx.Response.StatusDescription = "OK";
                }
                catch (HttpListenerException) when (!listener.IsListening)
                {
                    break;   // Normal shutdown.
                }
                catch (InvalidOperationException) when (!listener.IsListening)
                {
                    break;
                }
                catch (ObjectDisposedException) when (!listener.IsListening)
                {
                    break;
                }
                catch (Exception e)
                {
                    onException?.Invoke("CwsHttpDotNet listen", e);
                    if (ctx == null) Thread.Sleep(250); // Avoid a hot loop if GetContext itself fails.
                    else
                    {
                        // This only takes effect if the response headers have not been sent yet. A
                        // failure here is ignored.
                        try { ctx.Response.StatusCode = 500; } catch { }
                    }
                }
                finally
                {
                    // Every accepted context is closed here, including the timed-out ones.
                    if (ctx != null)
                    {
                        try { ctx.Response.Close(); } catch { }
                    }
                }
            }
			onConsole?.Invoke("CLI - HTTP server worker stopped");
        }
    }
}
