using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    //Session parameters are stored within the HttpClient, within its HttpClientHandler.
    //These are all set within the constructors and Link functions and will not persist outside of them.
      
    public class SOLNOTECHttp : IDisposable
    {
        #region html console printing
        /// <summary>
        /// Standard messaging for debugging console prints.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Standard messaging for debugging exceptions with base exceptions.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Message to host that the request timed out.
        /// </summary>
        public Action onTimeout;

        /// <summary>
        /// Message to host that the host cannot be found.
        /// </summary>
        public Action onInvalidConnection;
        
        /// <summary>
        /// Message to host that the uri is an invalid format.
        /// </summary>
        public Action onInvalidUri;
        #endregion

        #region cookie support
        /// <summary>
        /// If true, cookies will be used.  If false, cookies do not matter and will do nothing.
        /// If the object is being used for scraping and needs a session, set to TRUE.
        /// If RestAPI is being used and only the Base Parameters are used with nothing else, set to FALSE.
        /// </summary>
        bool _useCookies = false;
        #endregion

        #region  private variables

        /// <summary>
        /// Placeholder for the cookie container.
        /// </summary>
        CookieContainer _cookieContainer;

        /// <summary>
        /// Storage container for the unique Base URI for the stream.
        /// </summary>
        Uri _baseUri;
        
        /// <summary>
        /// Base URI of the service.
        /// </summary>
        public string BaseURL { get; set; }

        /// <summary>
        /// Makes the response available to outside resources to inspect cookies and headers
        /// for session management.
        /// </summary>
        public HttpResponseMessage Response { get; set; }

        /// <summary>
        /// Indicates whether we even received a response from the server.
        /// </summary>
        bool _answered = false;

        /// <summary>
        /// Answered is true only after a response with a status code came back. fresh and
        /// recordNoAnswer reset it before each call and after each failure.
        /// </summary>
        public bool Answered
        {
            get { return _answered; }
            private set { _answered = value; }
        }

        /// <summary>
        /// Integer for the response Status value. Will be 0 if had no response.
        /// </summary>
        int _status = 0;
        
        /// <summary>
        /// String for the descriptive reason why no response was heard.
        /// </summary>
        string _noAnswerReason = "Not called upon";
        
        /// <summary>
        /// String of why this had no answer.
        /// </summary>
        public string NoAnswerReason
        {
            get 
            { 
                // Once a response arrived, the reason is empty whatever text _noAnswerReason still
                // holds.
                if (!Answered)
                    return _noAnswerReason;
                return string.Empty;
            }
        }

        /// <summary>
        /// Status of the response.
        /// </summary>
        public int Status
        {
            get 
            { 
                // Status reads 0 whenever Answered is false, even if _status holds a value.
                if (!Answered)
                    return 0;
                else
                    return _status;
            }
        }

        /// <summary>
        /// Determined if the response succeeded.
        /// Within the 200 range, the "success" range.
        /// </summary>
        public bool Succeeded
        {
            get { return IsSuccessStatusCode(this.Status); }
        }

        /// <summary>
        /// Whether the call reached the server and what the server decided,
        /// or whether the transport never answered. Lets callers distinguish
        /// "the server refused the request" from "nothing answered at all".
        /// </summary>
        public HttpOutcome Outcome
        {
            get
            {
                if (!Answered)
                    return HttpOutcome.NoAnswer;

                // Classification example: 204 is Ok, 403 is Refused, 429 and 503 are Later, and
                // 404 or 302 is Failed.
                int code = _status;
                if (IsSuccessStatusCode(code))
                    return HttpOutcome.Ok;
                if (code == 401 || code == 403)
                    return HttpOutcome.Refused;
                if (code == 429 || (code >= 500 && code < 600))
                    return HttpOutcome.Later;
                return HttpOutcome.Failed;
            }
        }

        /// <summary>
        /// Removes the ascii line break characters.
        /// Use for web scraping purposes.
        /// Leave in for REST API calls.
        /// </summary>
        bool _removeCRLF;

        /// <summary>
        /// Removes the CRLF switch for this object.
        /// </summary>
        public bool RemoveCRLF
        {
            get { return _removeCRLF; }
            set { _removeCRLF = value; }
        }

        /// <summary>
        /// Time in seconds to wait before giving up.
        /// </summary>
        int _timeout = 30;

        /// <summary>
        /// Time in seconds to wait before giving up.
        /// </summary>
        public int TimeOut
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        /// <summary>
        /// Line break characters trimmed from the end of response bodies.
        /// </summary>
        readonly char[] _crlf = new char[] { '\n', '\r' };

        /// <summary>
        /// Tolerant settings used whenever a response body is parsed as JSON.
        /// </summary>
        readonly JsonSerializerSettings _jsonParsingParameters = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Guards the live stream and its epoch.
        /// </summary>
        readonly object _streamLock = new object();

        /// <summary>
        /// Cancels the live stream, if any.
        /// </summary>
        CancellationTokenSource _sseCts;

        /// <summary>
        /// The response holding the live stream open, if any.
        /// </summary>
        HttpResponseMessage _sseResponse;

        /// <summary>
        /// Increases each time a stream is opened or retired.
        /// </summary>
        int _sseEpoch;
        #endregion

        #region modern client / redirect policy

        /// <summary>
        /// The long-lived client. Owned and disposed by this object, unless a
        /// caller hands one in through Link(HttpClient, ...), in which case
        /// disposal is theirs.
        /// </summary>
        HttpClient _client;

        /// <summary>
        /// The handler underneath _client - held so the redirect policy can be
        /// read back without digging through HttpClient internals.
        /// </summary>
        HttpClientHandler _handler;

        /// <summary>
        /// True once this object is responsible for disposing _client.
        /// </summary>
        bool _ownsClient;

        /// <summary>
        /// Whether the default client follows 3xx responses on its own.
        /// </summary>
        bool _followRedirects = true;

        /// <summary>
        /// Whether the default client follows 3xx redirects on its own.
        /// Only meaningful for clients this object constructed itself;
        /// a caller supplying their own client owns that policy.
        /// </summary>
        public bool FollowRedirects
        {
            get { return _followRedirects; }
        }

        /// <summary>
        /// The most recent redirect target the server offered, if any.
        /// A 3xx is not an error - it is information the server handed back -
        /// so this stays available whether or not the call followed it.
        /// </summary>
        public Uri Location
        {
            get
            {
                var res = Response;
                // The Location header is only reported for a 3xx; on any other status it is
                // ignored.
                Uri target = res?.Headers?.Location;

                if (res == null || target == null)
                    return null;

                int code = (int)res.StatusCode;
                if (code < 300 || code > 399)
                    return null;

                if (target.IsAbsoluteUri)
                    return target;

                Uri requested = res.RequestMessage?.RequestUri;
                if (requested != null)
                    return new Uri(requested, target);

                return null;
            }
        }

        /// <summary>
        /// Creates a client with automatic decompression that accepts
        /// only server certificates that pass validation.
        /// </summary>
        public static HttpClient establishClient()
        {
            // This client belongs to the caller and keeps HttpClient's default Timeout, unlike the
            // client built by establishClientInternal.
            return new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip,
                ServerCertificateCustomValidationCallback =
                                (message, cert, chain, errors) => errors == SslPolicyErrors.None
            });
        }
       
        /// <summary>
        /// Builds the default client this object manages: cookies, compression,
        /// the certificate policy and the redirect decision.
        /// Disposes any client it had handed back to it.
        /// </summary>
        void establishClientInternal()
        {
            // AllowAutoRedirect is fixed when the handler is built, so a different redirect policy
            // needs a new handler and client.
            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip,
                AllowAutoRedirect = FollowRedirects
            };

            //standard validation by default; a caller that needs a different policy can supply their own client.
            handler.ServerCertificateCustomValidationCallback =
                (message, cert, chain, errors) => errors == SslPolicyErrors.None;

            // Each build makes a new, empty container. This is how ClearCookies empties an owned
            // client's cookies.
            if (_useCookies)
            {
                _cookieContainer = new CookieContainer();
                handler.CookieContainer = _cookieContainer;
                handler.UseCookies = true;
            }

            // The timeout is infinite because submit and openStream enforce TimeOut themselves by
            // waiting and then cancelling.
            HttpClient replacement = new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };

            // Only a client this object built is disposed or has its headers copied; a client
            // supplied through Link is left alone.
            HttpClient previous = _ownsClient ? _client : null;

            if (previous != null)
            {
                // Carry forward anything supplied afterwards via AddDefaultHeader,
                // so swapping the policy does not silently drop request defaults.
                foreach (var header in previous.DefaultRequestHeaders)
                    replacement.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }

            // The fields are replaced only after everything above succeeded, so an exception
            // during the build leaves the old client, handler and container in use.
            _handler = handler;
            _client = replacement;
            _ownsClient = true;

            // Only once the replacement is fully built - a failed build above
            // leaves the current client serviceable rather than half-disposed.
            try { previous?.Dispose(); } catch { }
        }
        #endregion

        #region constructor & destructor
        /// <summary>
        /// The client is built here, so _client is never null after construction. The lock(client)
        /// calls in the header methods rely on that.
        /// </summary>
        public SOLNOTECHttp(bool useCookies = false, bool followRedirects = true)
        {
            _useCookies = useCookies;
            _followRedirects = followRedirects;
            establishClientInternal();
        }
      
        public void Dispose()
        {
            onConsole?.Invoke($"->disposing.");

            // Stop any in-flight stream before releasing the client it uses.
            closeStream();

            // Never dispose a client we did not construct ourselves - it was
            // handed to Link by the caller, and they may well share it.
            if (_ownsClient)
                _client?.Dispose();
        }
        #endregion

        #region API Parameters
        /// <summary>
        /// Sets up the base URI, the headers, the seconds to fail, and sets up the web security expectations.
        /// </summary>
        public bool Link(HttpClient client, string baseUrl, int seconds = 0, string mediaType = "application/json")
        {
            // A null client is reported and rejected, and the current client stays in place.
            if (client == null)
            {
                onException?.Invoke("Link", new ArgumentNullException(nameof(client)));
                return false;
            }

            // Linking the same client again skips the swap and only re-applies the base URL,
            // timeout and Accept header.
            if (!ReferenceEquals(client, _client))
            {
                if (_ownsClient)
                {
                    try { _client?.Dispose(); } catch { }
                }

                _client = client;
                // With a supplied client the handler is unknown, so _handler is cleared rather
                // than left pointing at the old one.
                _handler = null;
                _ownsClient = false;

                if (_useCookies)
                    onConsole?.Invoke("Cookies were requested but the HttpClient was supplied by the caller - the caller owns the cookie container.");
            }

            // The Accept header is then written into the supplied client's DefaultRequestHeaders,
            // which every user of that client shares.
            return Link(baseUrl, seconds, mediaType);
        }

        public bool Link(string baseUrl, int seconds = 0, string mediaType = "application/json")
        {
            try
            {
                // The URI is parsed before anything is assigned, so a malformed base URL leaves
                // BaseURL and _baseUri as they were.
                Uri uri = new Uri(baseUrl);

                BaseURL   = baseUrl;
                _baseUri  = uri;

                // Zero or a negative number keeps the current TimeOut, which starts at 30 seconds.
                if (seconds > 0)
                {
                    TimeOut = seconds;
                }

                onConsole?.Invoke($"->linking. \r\n" +
                    $"  Baseurl = {baseUrl}.\r\n" +
                    $"  Timeout = {TimeOut}.\r\n" +
                    $"  headers = \r\n" +
                    $"\r\n");

                // The Accept header is replaced, not appended. An invalid media type throws
                // FormatException, is reported through onException, and Link returns false.
                AddAcceptHeader(string.IsNullOrEmpty(mediaType) ? "application/json" : mediaType);

                //web methods expectations with tls sockets.
                ServicePointManager.Expect100Continue = false;
                // ServicePointManager settings apply to the whole process, not to this object
                // alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;

                ServicePointManager.ServerCertificateValidationCallback =
                    (sender, cert, chain, errors) => errors == SslPolicyErrors.None;

                return true;
            }
            catch (UriFormatException)
            {
                onInvalidUri?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("Link", e);
            }

            return false;
        }

        /// <summary>
        /// Resolves a request target. Absolute URLs are taken as they stand;
        /// anything else is resolved against the linked base URI.
        /// </summary>
        Uri resolve(string url)
        {
            // Only http and https count as absolute. Anything else, including a leading-slash path
            // that parses as a file URI on some platforms, is resolved against the base.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute)
                && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                return absolute;
            }

            if (_baseUri == null)
                throw new InvalidOperationException("A relative URI was supplied but no base URI has been linked.");

            return new Uri(_baseUri, url ?? string.Empty);
        }


        #endregion

        #region wrappers


        /// <summary>
        /// submit records a status only when a response arrives. A timeout surfaces as
        /// TimeoutException and every other failure propagates to the caller's errorRecover.
        /// </summary>
        private HttpResponseMessage submit(HttpMethod method, string url, HttpContent content, Dictionary<string, string> headers)
        {
            _answered = false;

            //Default to 0, which no http response can carry.
            //Will indicate if no response back was received.
            _status = 0;

            //Default to a failure reason that does nothing, gets overwritten by whatever the local corrected error is.
            //This is returned outside this function to let calling programs know what the problem was in a human readable "user" understandable way.
            _noAnswerReason = "no reason stated";

            //each resource resolves on its own - absolute URLs are taken as they stand.
            var request = new HttpRequestMessage(method, resolve(url))
            {
                Content = content
            };


            if (headers != null)
            {
                foreach (var h in headers)
                {
                    //Try to apply either to the request or the content, whichever they fit.
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    {
                        content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
            }

            //Make sure the TimeOut is an actual time and not negative or zero or something.
            int timeoutsec = TimeOut > 0 ? TimeOut : 30;

            using (var cts = new CancellationTokenSource())
            {
                try
                {
                    using (var gate = new ManualResetEventSlim(false))
                    {
                        // The client is copied into a local so that a Link or rebuild during the
                        // wait does not change which client this request uses.
                        var client = _client;
                        var ct = cts.Token;

                        var t = Task.Run(async () =>
                        {
                            gate.Set();
                            return await client.SendAsync(request, ct);
                        });

                        // The gate wait and the send wait each allow timeoutsec. With TimeOut 30,
                        // a slow thread-pool start can stretch the total to nearly 60 seconds.
                        gate.Wait(TimeSpan.FromSeconds(timeoutsec));

                        // Wait(TimeSpan) throws AggregateException if the send faulted.
                        // errorRecover unwraps it through GetBaseException and the InnerException
                        // walk.
                        if (!t.Wait(TimeSpan.FromSeconds(timeoutsec)))
                        {
                            // Cancelling the token stops the send. The task is left to finish on
                            // its own.
                            cts.Cancel();

                            // Do not leave the abandoned task unobserved.
                            observe(t);

                            throw new TimeoutException($"Http POST reached timeout of {timeoutsec} seconds.");
                        }

                        //since we used the send await we need to get the result since we have both the text and the head
                        var response = t.GetAwaiter().GetResult();

                        _status = (int)response.StatusCode;
                        _answered = true;

                        return response;
                    }
                }
                catch (Exception) when (cts.IsCancellationRequested)
                {
                    throw new TimeoutException($"Http POST reached timeout of {timeoutsec} seconds.");
                }
            }
        }

        /// <summary>
        /// Consumes the exception of a task that was left to its own devices,
        /// so a later fault does not surface against a finished wait.
        /// </summary>
        static void observe(Task<HttpResponseMessage> t)
        {
            // Reading Exception marks a faulted task as observed, so its fault is not raised later
            // as an unobserved task exception.
            t.ContinueWith(x => GC.KeepAlive(x.Exception));
        }

        /// <summary>
        /// Where a 3xx actually landed after the redirect chain was followed.
        /// Walks the hops recorded by each response's request message.
        /// </summary>
        public Uri landed(ref string page, int hops = 10)
        {
            onConsole?.Invoke("Case was called, and used redirect chain.");

            // The walk starts from the last URI actually requested. With no previous response it
            // returns null at once.
            Uri landed = Response?.RequestMessage?.RequestUri;

            // hops limits how many further GETs are made. With 10, a redirect loop on one host
            // stops after 10 requests and returns the last URI requested.
            for (int i = 0; landed != null && i < hops; i++)
            {
                Uri location = Location;

                if (location == null)
                    return landed;

                // Cross-host and cross-scheme targets are not followed. This
                // client takes tokens, so an open redirect here would carry
                // credentials to another host.
                if (!location.Host.Equals(landed.Host, StringComparison.OrdinalIgnoreCase))
                {
                    // A target on another host is returned without being requested.
                    return location;
                }

                if (!location.Scheme.Equals(landed.Scheme, StringComparison.OrdinalIgnoreCase))
                {
                    return location;
                }

                // Each hop goes through getString, which calls fresh, makes one attempt, and
                // overwrites page with that hop's body.
                page = getString(location.AbsoluteUri);

                // getString replaced Response, so the chain has to be re-read or
                // the loop would keep following the same first hop.
                landed = Response?.RequestMessage?.RequestUri;
            }

            return landed;
        }
        #endregion

        #region SSE
        public bool isStreaming
        {
            get
            {
                lock (_streamLock) 
                { 
                    return _sseResponse != null; 
                }
            }
        }

        public bool openStream(string url, Action<string, string, string> onEvent, Action<string> onEnded, int idleSeconds = 0, Dictionary<string, string> headers = null)
        {
            onConsole?.Invoke($"->opening SSE stream to {url}");

            // The previous call's status is cleared first, so a stream that fails early does not
            // report an older answer.
            fresh();

            // Only one stream may be live at a time - reopening retires the old one.
            closeStream();

            // This token source belongs to this call until it is published to _sseCts. Every
            // failure path below cancels or disposes it.
            var cts = new CancellationTokenSource();
            int timeout = TimeOut > 0 ? TimeOut : 30;
            HttpResponseMessage resp = null;

            // Response is cleared so that Location and GetCookies do not read the previous call's
            // response while the stream opens.
            Response = null;
            _status = 0;
            _answered = false;

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, resolve(url));
                // Accept text/event-stream and no-cache ask the server for an unbuffered event
                // stream.
                request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

                if (headers != null)
                {
                    // Unlike in submit, custom headers go only on the request, because a GET
                    // stream carries no content.
                    foreach (var h in headers)
                        request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }

                // ResponseHeadersRead: we get the headers now, and the body as it arrives.
                var client = _client;
                var ct = cts.Token;
                var gate = new ManualResetEventSlim(false);

                var t = Task.Run(async () =>
                {
                    gate.Set();
                    return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                });

                gate.Wait(TimeSpan.FromSeconds(timeout));
                gate.Dispose();

                if (!t.Wait(TimeSpan.FromSeconds(timeout)))
                {
                    cts.Cancel();
                    observe(t);
                    try { cts.Dispose(); } catch { }

                    // A 408 placeholder keeps Response non-null, while Answered stays false, so
                    // Status reads 0 and Outcome reads NoAnswer.
                    Response = new HttpResponseMessage(HttpStatusCode.RequestTimeout);
                    _noAnswerReason = $"Connection timed out after {timeout}s";
                    onTimeout?.Invoke();
                    return false;
                }

                resp = t.GetAwaiter().GetResult();

                _status = (int)resp.StatusCode;
                _answered = true;

                // A non-2xx answer is kept in Response for inspection, and no reader is started.
                if (!IsSuccessStatusCode((int)resp.StatusCode))
                {
                    Response = resp;
                    onConsole?.Invoke($"Stream refused (Status: {(int)resp.StatusCode} {resp.ReasonPhrase}).");
                    cts.Dispose();
                    return false;
                }

                // Because only the headers were awaited, this stream is the live connection body,
                // which the reader consumes line by line.
                var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();

                int epoch;

                // The token source, the response and the new epoch are published together under
                // the lock. The reader gets this epoch and stays current only until the next open
                // or close.
                lock (_streamLock)
                {
                    _sseCts = cts;
                    _sseResponse = resp;
                    epoch = ++_sseEpoch;
                }

                // A dedicated thread is used because the reader blocks for the whole life of the
                // stream. It is a background thread, so it does not keep the process alive.
                var worker = new Thread(() => eventsLoop(epoch, stream, onEvent, onEnded, idleSeconds))
                {
                    IsBackground = true,
                    Name = "SSE Reader"
                };
                worker.Start();

                // True means a 2xx came back and the reader is running. Events arrive on the
                // reader thread, not the caller's thread.
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("openStream", e);

                // Only fills in a reason - a response already recorded above is
                // the better account of what happened.
                if (!Answered && isTransportFailure(e))
                    _noAnswerReason = describe(e);

               
                // Cleanup covers a failure after the send, whether or not a response was received.
                try { cts.Cancel(); } catch { }
                try { resp?.Dispose(); } catch { }
                try { cts.Dispose(); } catch { }
            }

            return false;
        }

        public void closeStream()
        {
            // With no stream open, this only advances the epoch.
            onConsole?.Invoke($"->closing SSE stream.");

            CancellationTokenSource cts;
            HttpResponseMessage resp;

            lock (_streamLock)
            {
                // The fields are swapped out under the lock and released outside it, so cancelling
                // never runs while the lock is held.
                cts = _sseCts;
                resp = _sseResponse;

                _sseCts = null;
                _sseResponse = null;

                // Invalidate the epoch of the retired stream so its reader cannot
                // fire onEnded after the caller believes it is already gone.
                _sseEpoch++;
            }

            // Cancel first so the reader unblocks from its read, then release
            // the connection. Disposing the response first only works if it is
            // not blocked mid-read.
            try { cts?.Cancel(); } catch { }
            try { resp?.Dispose(); } catch { }
            try { cts?.Dispose(); } catch { }
        }

        /// <summary>
        /// Parses server-sent events until the stream ends, fails, goes idle or is retired. An
        /// idleSeconds of 0 or less waits for each line without limit.
        /// </summary>
        void eventsLoop(int epoch, Stream stream, Action<string, string, string> onEvent, Action<string> onEnded, int idleSeconds)
        {
            onConsole?.Invoke($"S-> reading {epoch}.");

            string reason = "";

            string eventName = "";
            var accumulated = new StringBuilder();
            string id = "";

            // A stalled connection that never errors and never delivers data must not leave the reader hanging forever.
            try
            {
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // Checked before every read, so a retired stream stops at its next line even
                    // if cancellation did not break the read.
                    while (stillCurrent(epoch))
                    {
                        var line_task = reader.ReadLineAsync();

                        // For example, with idleSeconds 45, 45 seconds without any line ends the
                        // stream. Comment lines count, so ":" keepalives sent more often keep it
                        // open.
                        if (idleSeconds > 0 && !line_task.Wait(TimeSpan.FromSeconds(idleSeconds)))
                        {
                            // Consume whatever it eventually did, or its fault goes unowned.
                            line_task.ContinueWith(
                                x => x.Exception,
                                TaskContinuationOptions.OnlyOnFaulted);

                            // This reason goes to onEnded, so callers can tell an idle connection
                            // from a server close, which ends with an empty reason.
                            reason = $"Heartbeat timeout - connection lost for {idleSeconds}s.";
                            break;
                        }

                        // GetResult rethrows a failed read, for example after closeStream disposed
                        // the response mid-read. The catch below turns that into the reason.
                        string line = line_task.GetAwaiter().GetResult();

                        // stream close.
                        if (line == null)
                        {
                            // A null line means the server closed the stream. A pending event not
                            // yet followed by a blank line is discarded.
                            break;
                        }

                        if (line.Length == 0)
                        {
                            // chunk flush dispatches the last event
                            if (accumulated.Length > 0 || eventName.Length > 0)
                            {
                                string message = accumulated.ToString();
                                // Each data line was followed by '\n', and only the final one is
                                // removed. "data: a" then "data: b" dispatch as "a\nb".
                                if (message.EndsWith("\n"))
                                    message = message.Substring(0, message.Length - 1);     //remove trailing newline

                                // An event with no event field is dispatched as "message".
                                string dispatch_name = eventName.Length > 0 ? eventName : "message";

                                onConsole?.Invoke($"S-> received event: {dispatch_name}->{message}.");

                                // Checked again just before dispatch, so a stream retired during
                                // parsing delivers nothing more.
                                if (stillCurrent(epoch))
                                {
                                    // id is not reset after dispatch, so a later event without an
                                    // id field reports the last id seen.
                                    try { onEvent?.Invoke(dispatch_name, message, id); }
                                    catch (Exception e) { onException?.Invoke("SSE onEvent", e); }
                                }
                            }

                            // dispatch complete
                            eventName = "";
                            accumulated.Clear();
                        }
                        else if (line[0] == ':')
                        {
                            // this is a comment/heartbeat, swallow it.
                            continue;
                        }
                        else
                        {
                            // The field ends at the first colon. "data:x:y" gives field data and
                            // value "x:y"; a line with no colon is a field with an empty value.
                            int colonIndex = line.IndexOf(':');
                            string field = colonIndex < 0 ? line : line.Substring(0, colonIndex);
                            string value = colonIndex < 0 ? "" : line.Substring(colonIndex + 1);

                            // Only a single leading space after the colon is stripped,
                            // and only if present — never TrimStart.
                            if (value.StartsWith(" ")) value = value.Substring(1);

                            // This field inspection is how we know what type of event this is. data, id, or event.
                            // We can then use the proper information in those events.

                            switch (field)
                            {
                                case "event": eventName = value; break;
                                case "data": accumulated.Append(value).Append('\n'); break;
                                case "id": id = value; break;
                                // Unknown fields, retry among them, are ignored.
                                default: break;
                            }
                        }
                    } //while loop
            } // using block
            }
            catch (Exception e)
            {
                // Any read or parse failure ends the stream, with the message as the reason.
                reason = "S-> exception: " + e.Message;
            }

            // Only the stream that is still current may announce its own end.
            // A retired stream must stay silent, or callers are told a connection
            // has ended that in fact replaced a healthy one.
            bool current;

            lock (_streamLock)
            {
                // Only the current reader releases the shared response and token source. A retired
                // reader's resources were already taken by closeStream.
                current = epoch == _sseEpoch;

                if (current)
                {
                    // Nothing else holds these once the stream has ended by itself, so they are
                    // released here under the lock.
                    try { _sseResponse?.Dispose(); } catch { }
                    try { _sseCts?.Dispose(); } catch { }

                    _sseResponse = null;
                    _sseCts = null;
                }
            }

            onConsole?.Invoke($"S-> ended {epoch} - {reason}.");

            if (!current)
                return;

            // onEnded runs on the reader thread after the lock is released, so a handler can call
            // openStream again without waiting on _streamLock.
            try { onEnded?.Invoke(reason); }
            catch (Exception e) { onException?.Invoke("SSE onEnded", e); }
        }

        /// <summary>
        /// Tells the reader whether its stream is still the live one.
        /// </summary>
        bool stillCurrent(int epoch)
        {
            lock (_streamLock)
            {
                return epoch == _sseEpoch;
            }
        }
        #endregion

        #region cookies
        /// <summary>
        /// Remove all of the cookies carried by this session.
        /// The container has to be swapped out completely - CookieContainer
        /// offers no way to clear it in place, and the handler captured the
        /// one it was built with.
        /// </summary>
        public void ClearCookies()
        {
            // Without cookie support there is no container to clear.
            if (!_useCookies) return; //nothing to clear...

            onConsole?.Invoke($"Cleaning cookies.");

            try
            {
                // Rebuilding an owned client gives it an empty container and carries the default
                // headers across.
                if (_ownsClient)
                {
                    //the handler captured the container it was built with -
                    //swapping in a fresh handler is what actually empties it.
                    establishClientInternal();
                }
                else
                {
                    // With a supplied client, only the container this object reads from is
                    // replaced. The client's own cookies stay, while GetCookies and AddCookie now
                    // see an empty container.
                    _cookieContainer = new CookieContainer();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("ClearCookies", e);
            }
        }

        /// <summary>
        /// Append the key value pairs of cookies to a single cookie.
        /// Used for adding multiple cookies.
        /// </summary>
        public void AddCookies(List<KeyValuePair<string, string>> cookies)
        {
            if (!_useCookies) return; //no room for cookies...
            if (cookies == null) return; //nothing passed...

            foreach (var c in cookies)
            {
                AddCookie(c.Key, c.Value);
            }
        }

        /// <summary>
        /// Add a single cookie to the cookie object.
        /// Used for adding a single cookie.
        /// </summary>
        public void AddCookie(string name, string value)
        {
            if (!_useCookies) return;                           //no room for cookies.
            if (string.IsNullOrEmpty(name)) return;             //bad name
            // A container exists only when the object was built with cookies on.
            if (_cookieContainer == null) return;               //no container

            try
            {
                //use the Base URI for the cookies...
                Uri uri = _baseUri;
                // Before Link there is no base URI, so the cookie is dropped without error.
                if (uri == null) return; //no target

                // Secure is set only for an https base, so the cookie is still sent when the base
                // is http.
                var cookie = new Cookie(name, value)
                {
                    //default: root path, secure across https.
                    Path = "/",
                    Secure = uri.Scheme == Uri.UriSchemeHttps,
                    HttpOnly = true
                };

                // Cookies are stored against the linked base URI - an absolute
                // per-request URL would mint a container that nothing else uses.
                _cookieContainer.Add(uri, cookie);

                onConsole?.Invoke($"Cookie added: {cookie.Name}={cookie.Value}");
            }
            catch (Exception e)
            {
                onException?.Invoke("AddCookie", e);
            }
        }

        /// <summary>
        /// List all cookies matching the given session.
        /// Used for looking inside relaitonal sessions.
        /// </summary>
        public CookieCollection GetCookies()
        {
            if (!_useCookies || _cookieContainer == null)
                return new CookieCollection();

            // Cookies the server set come back bound to the URL they arrived
            // on - looking them up against anything else finds nothing.
            Uri lookup = null;

            // The last request URI is preferred, so cookies set by that response are found; the
            // base URI is used only when no response exists.
            if (Response != null && Response.RequestMessage != null)
                lookup = Response.RequestMessage.RequestUri;

            if (lookup == null)
                lookup = _baseUri;

            if (lookup == null)
                return new CookieCollection();

            return _cookieContainer.GetCookies(lookup);
        }

        /// <summary>
        /// Will display a cookie with this name and all its values according to the relational session.
        /// </summary>
        public KeyValuePair<string, string> GetCookie(string name)
        {
            // An empty or null name returns that name with a null value, the same shape as "not
            // found".
            if (string.IsNullOrEmpty(name))
                return new KeyValuePair<string, string>(name, null);
          
            //try the raw Set-Cookie response headers first.
            if (Response != null && Response.Headers.TryGetValues("Set-Cookie", out var setCookies) && setCookies != null)
            {
                foreach (var setCookie in setCookies)
                {
                    //split up name and value pair
                    if (setCookie.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        var pair = SplitCookie(setCookie);
                        onConsole?.Invoke($"Cookie found: {pair.Key}->{pair.Value}.");
                        return pair;
                    }
                }
            }

            //then the session's cookie container
            if (_useCookies && _cookieContainer != null)
            {
                //now have to inspect the cookie container for the relevant parts of this session.
                foreach (Cookie c in GetCookies())
                {
                    if (c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        onConsole?.Invoke($"Cookie found in container: {c.Name}->{c.Value}.");
                        return new KeyValuePair<string, string>(c.Name, c.Value);
                    }
                }
            }

            return new KeyValuePair<string, string>(name, null);
        }

        public static KeyValuePair<string, string> SplitCookie(string cookie)
        {
            string part_of_cookie = stripSemiColonFirst(cookie);
            // Only the first '=' splits, so "t=a=b; Path=/" returns ("t", "a=b"). Text with no '='
            // returns itself with a null value.
            var x = part_of_cookie.Split(new[] { '=' }, 2);

            if (x.Length != 2)
                return new KeyValuePair<string, string>(part_of_cookie, null);
            
            return new KeyValuePair<string, string>(x[0].Trim(), x[1].Trim());
        }


        public static string stripSemiColonFirst(string data)
        {
            // Returns the text before the first ';', or the whole string when there is none. A
            // null argument throws.
            return data.Split(new[] { ';' })[0];
        }

        /// <summary>
        /// Stakes a set of key value pairs into a single body entry html form style.
        /// content-type application/x-www-form-urlencoded;charset=US-ASCII
        /// </summary>
        public static string form(params string[] pairs)
        {
            StringBuilder sb = new StringBuilder();

            // Pairs are read two at a time, and an odd trailing key is dropped. form("a", "1 2",
            // "b", null) gives "a=1%202&b=", and a null key throws.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(pairs[i]))
                  .Append('=')
                  .Append(Uri.EscapeDataString(pairs[i + 1] ?? string.Empty));
            }

            return sb.ToString();
        }
        #endregion

        #region request headers
        /// <summary>
        /// Add a default header when sending all future requests. 
        /// It applies to the HttpClient, by setting a header that we want sent unanimously from here out.
        /// Same general principle as Cookie Container, just for headers instead.
        /// No matter what is sent, it will stack onto the request client headers container.
        /// Considered thread safe, but there is no guarantee for every possible client's existing headers.
        /// </summary>
        public void AddDefaultHeader(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;

            var client = _client;

            // Locking the client instance makes header edits through this object wait for each
            // other.
            lock (client)
            {
                // The header is removed first so the new value replaces the old one. An empty
                // value only removes it, which is how a default header is cleared.
                client.DefaultRequestHeaders.Remove(key);
                if (string.IsNullOrEmpty(value)) return;

                client.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
            }
        }

        /// <summary>
        /// Applies the Accept header to the default client.
        /// </summary>
        public void AddAcceptHeader(string value = "application/json")
        {
            var client = _client;

            lock (client)
            {
                // All Accept values are replaced by the single new one.
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(value));
            }
        }

        /// <summary>
        /// Clears out all of the default headers.
        /// </summary>
        public void ClearDefaultHeaders()
        {
            var client = _client;

            lock (client)
            {
                client.DefaultRequestHeaders.Clear();
            }
        }

        /// <summary>
        /// Add basic authentication to the apply to the next header response.
        /// Save the auth as a default header for future requests.
        /// </summary>
        public void AddBasicAuthentication(string username, string password)
        {
            onConsole?.Invoke($"Applying basic auth {username}:***.");

            //Applying without a character set.  .net and crestron behaves better not specifying the character set in the basic authentication label.
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            AddDefaultHeader("Authorization", "Basic " + credentials);
        }

        /// <summary>
        /// Add bearer authentication to the apply to the next header response.
        /// Save the auth as a default header for future requests.
        /// </summary>
        public void AddBearerAuthentication(string token)
        {
            onConsole?.Invoke($"Applying bearer auth.");
            // A null token gives the header value "Bearer ".
            AddDefaultHeader("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Returns a secret for console output, or a placeholder when there is none.
        /// </summary>
        public static string Mask(string secret, int keep = 4)
        {
            return secret ?? "(none)";
        }

        /// <summary>
        /// Returns a request body for console output as it stands.
        /// </summary>
        public static string MaskBody(string body)
        {
            return body;
        }
        #endregion

        #region methods
        //Blank call, this works well when debugging codes logic and setting internal variables to call outside without returning the "body". (crestron does not care to display body)

        /// <summary>
        /// Gets data from an HTTP Get request, but does not return it as a string.
        /// After made, it will populate a memory variable for inspection of the
        /// header and body.
        /// </summary>
        public void getNoResponse(string url, int retries = 1)
        {
            onConsole?.Invoke($"GET attempts={retries} url={url}");
            fresh();

            // retries is the total number of attempts. 0 or less sends nothing and leaves Response
            // as it was.
            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                try
                {
                    var response = submit(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} GET URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    //nothing done with the body.

                    //print status code
                    onConsole?.Invoke($"Status code is: {Response.StatusCode}");

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    // The count is passed before the decrement, so errorRecover sees 1 on the
                    // final attempt and stops there.
                    keepTrying = errorRecover($"> getNoResponse({url})", err, attemptsLeft--, true);
                }
            }
        }

        /// <summary>
        /// Gets data from an HTTP Get request and returns the body as a string.
        /// After made, it will populate a memory variable for inspection of the
        /// header and body.
        /// </summary>
        public string getString(string url, int retries = 1)
        {
            onConsole?.Invoke($"GET attempts={retries} url={url}");
            fresh();

            string body = string.Empty;
            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                try
                {
                    var response = submit(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} GET URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    // Trailing CR and LF are always trimmed; RemoveCRLF also strips the inner
                    // ones. "a\r\nb\r\n" gives "a\r\nb", or "ab" with RemoveCRLF.
                    string raw = decode(response.Content).TrimEnd(_crlf);
                    string final = RemoveCRLF ? raw.Replace("\n", string.Empty).Replace("\r", string.Empty) : raw;        //remove cr and lf as well when sending out due to crestron weirdness.
                    onConsole?.Invoke($"Request body from get after continuing to remove CRLF is: (HTTP:{Response.StatusCode} Response:{final})");

                    body = final;

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"GET({url})", err, attemptsLeft--, true);
                }
            }

            return body;
        }

        /// <summary>
        /// Houses the code that recovers from an error during http request messages.
        /// Returns true to recover.
        /// Returns false to give up.
        /// logic is structured this way due to Crestron's inability to have multiple try and catch blocks at once,
        /// and to avoid having to have 3000 catch scenarios outside of one function.
        /// </summary>
        bool errorRecover(string requestType, Exception err, int attemptsLeft, bool canRetry)
        {
            onConsole?.Invoke($"SOLNOTEC->HttpErrorRecover: retry for attempts left: {attemptsLeft}.");

            // With retries 3, attemptsLeft arrives as 3, 2 and then 1, and the failure at 1
            // returns false. canRetry false never retries.
            bool retryAgain = canRetry && !(attemptsLeft == 1);

            string timeoutReason = $"Connection timed out after {(TimeOut > 0 ? TimeOut : 30)}s";

            Exception err_base = err.GetBaseException();

            // A timed-out request surfaces like this, for both plain and stream requests.
            if (err_base is TaskCanceledException || err_base is TimeoutException)
            {
                // onTimeout fires and the placeholder is recorded even when another attempt
                // follows; that attempt's submit resets the status again.
                onTimeout?.Invoke();

                recordNoAnswer(HttpStatusCode.RequestTimeout, timeoutReason);
                return retryAgain;
            }

            if (err_base is OperationCanceledException)
            {
                //can only retry if by choice.
                if (retryAgain) return true;

                onException?.Invoke($"Request ran out of time for {requestType}", err);

                recordNoAnswer(HttpStatusCode.RequestTimeout, timeoutReason);
                return false;
            }

            //invalid http connection.
            if (isTransportFailure(err))
            {
                //can only retry if by choice.
                if (retryAgain) return true;

                onException?.Invoke($"Invalid connection for {requestType}", err);

                recordNoAnswer(HttpStatusCode.BadGateway, describe(err));
                onInvalidConnection?.Invoke();

                return false;
            }

            //some other exception happened outside of time machine stuff.
            onException?.Invoke($"{requestType}", err);
            return false;
        }

        static bool IsSuccessStatusCode(int status)
        {
            // Only 2xx counts, so the 0 used for "no answer" is never a success.
            return status >= 200 && status < 300;
        }

        /// <summary>
        /// Everything that means the request never got an answer off the wire -
        /// refused, unreachable, reset, closed early, or a TLS handshake failure.
        /// Walks inner exceptions too, since a WebException often arrives
        /// underneath a TaskCanceledException or a wrapping HttpRequestException.
        /// </summary>
        static bool isTransportFailure(Exception err)
        {
            // The whole chain is searched, so an AggregateException or TaskCanceledException with
            // an HttpRequestException inside still counts.
            for (Exception e = err; e != null; e = e.InnerException)
            {
                if (e is HttpRequestException || e is System.Net.WebException ||
                    e is System.Net.Sockets.SocketException || e is System.IO.IOException)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Begins every request with a clean slate.
        ///
        /// A result left over from the previous call would otherwise stay
        /// visible through this object for the rest of the program's life: a
        /// refusal caught behind a handled failure declines an API parse, yet
        /// Outcome and Status would keep reporting that refusal afterwards and
        /// a later request that timed out could be scored as having reached the
        /// API. Answered, Outcome and Status must describe the current call.
        /// </summary>
        void fresh()
        {
            // Response is not touched here; the previous response stays readable until a new one
            // or a placeholder replaces it.
            _answered = false;
            _status = 0;
            _noAnswerReason = "Not called upon";
        }

        /// <summary>
        /// Works out what a connection failure was, down to the socket error and
        /// any HTTP status the peer managed to send.
        /// WebException splits connect, send and receive failures into separate
        /// Status values, and a server that spoke HTTP and then dropped the
        /// socket says so there.
        /// </summary>
        static string describe(Exception err)
        {
            for (Exception e = err; e != null; e = e.InnerException)
            {
                // Each level of the chain is checked for a socket error first, then for a
                // WebException, from the outer exception inward.
                if (e is System.Net.Sockets.SocketException socket)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case System.Net.Sockets.SocketError.ConnectionRefused:
                            return "The host refused the connection - nothing is accepting on that port";

                        case System.Net.Sockets.SocketError.NetworkDown:
                        case System.Net.Sockets.SocketError.NetworkUnreachable:
                        case System.Net.Sockets.SocketError.HostUnreachable:
                            return "The network could not reach the host";

                        case System.Net.Sockets.SocketError.HostNotFound:
                        case System.Net.Sockets.SocketError.TryAgain:
                        case System.Net.Sockets.SocketError.NoData:
                            return "The host name could not be resolved";

                        case System.Net.Sockets.SocketError.ConnectionAborted:
                        case System.Net.Sockets.SocketError.ConnectionReset:
                            return "The connection was closed before a complete response came back";

                        case System.Net.Sockets.SocketError.TimedOut:
                            return "The connection timed out at the socket";
                    }
                }

                if (e is WebException web)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                            return "The host name could not be resolved";

                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            return "The TLS handshake failed - the server's certificate was not trusted or the protocol did not agree";

                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure:
                            return "The connection was closed before a complete response came back";
                    }
                }
            }

            // Reached only when no socket or web status matched.
            if (err.GetBaseException() is System.IO.IOException)
                return "The connection was closed before a complete response came back";

            // The fallback carries the innermost message, so an unmatched failure still says
            // something specific.
            return "The HTTP call did not complete - " + err.GetBaseException().Message;
        }
        #endregion

        #region JSON version of methods

        /// <summary>
        /// Gets data from an HTTP Get request, but does not return it as a string.
        /// Instead of a string it returns JSON and inverses JSON into a class structure.
        /// </summary>
        public T getJSON<T>(string url, int retries = 1)
        {
            onConsole?.Invoke($"GET JSON attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;
            string responseBody;
            HttpResponseMessage response;
            T body = default(T);

            while (attemptsLeft > 0 & keepTrying)
            {
                try
                {
                    response = submit(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} GET URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    responseBody = decode(response.Content).TrimEnd(_crlf);
                    string final = RemoveCRLF ? responseBody.Replace("\n", string.Empty).Replace("\r", string.Empty) : responseBody;        //remove cr and lf as well when sending out due to crestron weirdness.
                    onConsole?.Invoke($"Response body from get JSON after continuing to remove CRLF is HTTP:{Response.StatusCode} Response:{final}");

                    // Only a 2xx with a non-blank body is parsed. Otherwise the result is
                    // default(T), null for a class or 0 for an int. RemoveCRLF affects only the
                    // logged text, not what is parsed.
                    if (IsSuccessStatusCode((int)Response.StatusCode) 
                        && !string.IsNullOrWhiteSpace(responseBody))
                    {
                        // Malformed JSON throws into errorRecover as an "other" failure: it is not
                        // retried, and default(T) is returned.
                        body = JsonConvert.DeserializeObject<T>(responseBody, _jsonParsingParameters);
                    }

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"GET JSON({url})", err, attemptsLeft--, true);
                }
            }

            return body;
        }

        /// <summary>
        /// Gets data from an HTTP Delete request, but does not return it as a string.
        /// After made, it will populate a memory variable for inspection of the
        /// header and body.
        /// </summary>
        public void deleteNoResponse(string url, int retries = 1)
        {
            onConsole?.Invoke($"DELETE attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                try
                {
                    var response = submit(HttpMethod.Delete, url, null, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} GET URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    //print status code
                    onConsole?.Invoke($"Status code is: {Response.StatusCode}");

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"> deleteNoResponse({url})", err, attemptsLeft--, true);
                }
            }
        }
        #endregion

        #region JSON version of sends ( funcs & procs)

        /// <summary>
        /// Sends a put message, receives no response.
        /// Does not return a string, just indicates this command is sent.
        /// can still read parameters from the memory memers if needed.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public void putNoResponse(string url, int retries = 1)
        {
            onConsole?.Invoke($"PUT attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                try
                {
                    var response = submit(HttpMethod.Put, url, null, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} PUT URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    //print status code
                    onConsole?.Invoke($"Status code is: {Response.StatusCode}");

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"> putNoResponse({url})", err, attemptsLeft--, true);
                }

            }
        }

        /// <summary>
        /// Sends a put message, receives no response.
        /// Does not return a string, just indicates this command is sent.
        /// can still read parameters from the memory memers if needed.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public void putNoResponseContent(string url, string content, int retries = 1)
        {
            onConsole?.Invoke($"PUT attempts={retries} url={url} body={content}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                StringContent contents = null;

                try
                {
                    // The content is built fresh for each attempt and disposed in finally. A null
                    // content string throws here and is reported without a retry.
                    contents = new StringContent(content, Encoding.UTF8, "application/json");

                    var response = submit(HttpMethod.Put, url, contents, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} PUT URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    //print status code
                    onConsole?.Invoke($"Status code is: {Response.StatusCode}");

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"putNoResponseContent({url})", err, attemptsLeft--, true);
                }
                finally
                {
                    contents?.Dispose();
                }
            }
        }


        /// <summary>
        /// Sends a put message, receives no response.
        /// Does not return a string, just indicates this command is sent.
        /// can still read parameters from the memory memers if needed.
        /// Body is JSON KVPs.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public void putJSON(string url, object body, int retries = 1)
        {
            onConsole?.Invoke($"PUT JSON attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                StringContent content = null;

                try
                {
                    // A null body serializes to the text "null" and is sent as such.
                    string serialized = JsonConvert.SerializeObject(body);
                    content = new StringContent(serialized, Encoding.UTF8, "application/json");
                    
                    onConsole?.Invoke($"JSON body: {MaskBody(serialized)}");

                    var response = submit(HttpMethod.Put, url, content, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} PUT URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    //print status code
                    onConsole?.Invoke($"Status code is: {Response.StatusCode}");

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"putJSON({url})", err, attemptsLeft--, true);
                }
                finally
                {
                    content?.Dispose();
                }
            }
        }


        
        /// <summary>
        /// Sends a put message and receives a response.
        /// The response body is parsed as JSON into the requested type.
        /// can still read parameters from the memory memers if needed.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public T putJSON<T>(string url, object body, int retries = 1)
        {
            onConsole?.Invoke($"PUT JSON attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;
            StringContent content;
            string responseBody;
            HttpResponseMessage response;
            T parsed = default(T);

            while (attemptsLeft > 0 & keepTrying)
            {
                content = null;

                try
                {
                    string serialized = JsonConvert.SerializeObject(body);
                    content = new StringContent(serialized, Encoding.UTF8, "application/json");

                    onConsole?.Invoke($"JSON body: {MaskBody(serialized)}");

                    response = submit(HttpMethod.Put, url, content, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} PUT URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    responseBody = decode(Response.Content).TrimEnd(_crlf);
                    string final = RemoveCRLF ? responseBody.Replace("\n", string.Empty).Replace("\r", string.Empty) : responseBody;        //remove cr and lf as well when sending out due to crestron weirdness.
                    onConsole?.Invoke($"Request body from put JSON after continuing to remove CRLF is HTTP:{Response.StatusCode} Response:{final}");

                    if (IsSuccessStatusCode((int)Response.StatusCode) && !string.IsNullOrWhiteSpace(responseBody))
                    {
                        parsed = JsonConvert.DeserializeObject<T>(responseBody, _jsonParsingParameters);
                    }

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"putJSON<T>({url})", err, attemptsLeft--, true);
                }
                finally
                {
                    content?.Dispose();
                }
            }

            return parsed;
        }


        /// <summary>
        /// Sends a patch message and receives a response.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public T patchJSON<T>(string url, object body, int retries = 1)
        {
            onConsole?.Invoke($"PATCH JSON attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;
            StringContent content;
            string responseBody;
            HttpResponseMessage response;
            T parsed = default(T);

            while (attemptsLeft > 0 & keepTrying)
            {
                content = null;

                try
                {
                    string serialized = JsonConvert.SerializeObject(body);
                    content = new StringContent(serialized, System.Text.Encoding.UTF8, "application/json");

                    onConsole?.Invoke($"JSON body: {MaskBody(serialized)}");

                    response = submit(new HttpMethod("PATCH"), url, content, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    responseBody = decode(response.Content).TrimEnd(_crlf);
                    string final = RemoveCRLF ? responseBody.Replace("\n", string.Empty).Replace("\r", string.Empty) : responseBody;        //remove cr and lf as well when sending out due to crestron weirdness.
                    onConsole?.Invoke($"Response body from patch JSON after continuing to remove CRLF is HTTP:{Response.StatusCode} Response:{final}");

                    if (IsSuccessStatusCode((int)Response.StatusCode)
                        && !string.IsNullOrWhiteSpace(responseBody))
                    {
                        parsed = JsonConvert.DeserializeObject<T>(responseBody, _jsonParsingParameters);
                    }

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    // PATCH passes canRetry false, so a retries value above 1 never causes a
                    // second attempt.
                    keepTrying = errorRecover($"patchJSON<T>({url})", err, attemptsLeft--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }

            return parsed;
        }

        /// <summary>
        /// Sends a post message, receives no response.
        /// Does not return a string, just indicates this command is sent.
        /// can still read parameters from the memory memers if needed.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public void postNoResponse(string url, int retries = 1)
        {
            onConsole?.Invoke($"POST attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                try
                {
                    var response = submit(HttpMethod.Post, url, null, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} POST URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    string body = decode(response.Content).TrimEnd(_crlf);

                    onConsole?.Invoke($"Response body from post is HTTP:{Response.StatusCode} Response:{body}");

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    // POST passes canRetry false as well, so each call makes one attempt at most.
                    keepTrying = errorRecover($">postNoResponse({url})", err, attemptsLeft--, false);
                }
            }
        }

        /// <summary>
        /// Sends a post message, receives no response.
        /// Does not return a string, just indicates this command is sent.
        /// can still read parameters from the memory memers if needed.
        /// 
        /// So the inputted body can be a url encodable dictionary or a normal object that can be serialized as a singluar string.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public void postNoResponseContent(string url, object body, int retries = 1)
        {
            onConsole?.Invoke($"POST attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;

            while (attemptsLeft > 0 & keepTrying)
            {
                HttpContent content = null;

                try 
                {
                    // inspecting the body type, knowing that this is networking, encoding will be the expectation.
                    if (body is Dictionary<string, string> asDictionary)
                    {
                        //using inspects the collection of key value pairs.
                        content = new FormUrlEncodedContent(asDictionary);
                    }
                    else
                    {
                        //this will not inspect the object and encode the key value pairs, so the object to be sent has to be already a comma seperated formatted string.
                        content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                        onConsole?.Invoke($"JSON body: {MaskBody(body.ToString())}");
                    }

                    var response = submit(HttpMethod.Post, url, content, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} POST URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    string responseBody = decode(response.Content).TrimEnd(_crlf);

                    onConsole?.Invoke($"Response body from post is HTTP:{Response.StatusCode} Response:{responseBody}");

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"postNoResponseContent({url})", err, attemptsLeft--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends a post message and receives a response.
        /// 
        /// So the inputted body can be a url encodable dictionary or a normal object that can be serialized as a singluar string.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public T postJSON<T>(string url, object body, int retries = 1)
        {
            onConsole?.Invoke($"POST JSON attempts={retries} url={url}");
            fresh();

            int attemptsLeft = retries;
            bool keepTrying = true;
            HttpContent content;
            HttpResponseMessage response;
            string responseBody;
            Dictionary<string, string> form;
            string serialized;
            T parsed = default(T);

            while (attemptsLeft > 0 & keepTrying)
            {
                content = null;

                try
                {
                    if (_useCookies && _cookieContainer != null)
                    {
                        try
                        {
                            string sent = _cookieContainer.GetCookieHeader(resolve(url));
                            onConsole?.Invoke($"{sent.Length} cookie(s) are being sent with this request.");
                        }
                        catch { }
                    }

                    // inspecting the body type, knowing that this is networking, encoding will be the expectation.
                    form = body as Dictionary<string, string>;

                    if (form != null)
                    {
                        content = new FormUrlEncodedContent(form);
                    }
                    else
                    {
                        serialized = JsonConvert.SerializeObject(body);
                        content = new StringContent(serialized, Encoding.UTF8, "application/json");

                        onConsole?.Invoke($"JSON body: {MaskBody(serialized)}");
                    }


                    response = submit(HttpMethod.Post, url, content, null);
                    onConsole?.Invoke($"Attempt count {attemptsLeft} POST URIs=[requested:{url}, responded;{response.RequestMessage.RequestUri.AbsoluteUri}]");
                    Response = response;

                    responseBody = decode(response.Content).TrimEnd(_crlf);
                    string final = RemoveCRLF ? responseBody.Replace("\n", string.Empty).Replace("\r", string.Empty) : responseBody;        //remove cr and lf as well when sending out due to crestron weirdness.
                    onConsole?.Invoke($"Response body from post JSON after continuing to remove CRLF is HTTP:{Response.StatusCode} Response:{final}");

                    if (IsSuccessStatusCode((int)Response.StatusCode) && !string.IsNullOrWhiteSpace(responseBody))
                    {
                        parsed = JsonConvert.DeserializeObject<T>(responseBody, _jsonParsingParameters);
                    }

                    //good enough.
                    keepTrying = false;
                }
                catch (Exception err)
                {
                    keepTrying = errorRecover($"postJSON<T>({url})", err, attemptsLeft--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }

            return parsed;
        }

        /// <summary>
        /// Sends a post message containing raw bytes and receives the response back as raw bytes.
        /// </summary>
        public byte[] postBytes(string url, byte[] body, Dictionary<string, string> headers = null, string mediaType = "application/octet-stream")
        {
            onConsole?.Invoke($"POST BYTES url={url} bytes={(body != null ? body.Length : 0)}");
            // The name is used both for logging and as the label passed to errorRecover.
            return submitBytes(HttpMethod.Post, "POST", url, body, headers, mediaType);
        }

        /// <summary>
        /// Sends a put message containing raw bytes and receives the response back as raw bytes.
        /// </summary>
        public byte[] putBytes(string url, byte[] body, Dictionary<string, string> headers = null, string mediaType = "application/octet-stream")
        {
            onConsole?.Invoke($"PUT BYTES url={url} bytes={(body != null ? body.Length : 0)}");
            return submitBytes(HttpMethod.Put, "PUT", url, body, headers, mediaType);
        }

        /// <summary>
        /// Sends a put message with a raw string body and returns the response body as a string.
        /// </summary>
        public string putString(string url, string body, Dictionary<string, string> headers = null, string mediaType = "application/json")
        {
            onConsole?.Invoke($"PUT STRING url={url} body={body}");
            fresh();

            // A null body is sent as an empty one. "" comes back both for a failed request and for
            // an empty reply; Answered tells them apart.
            byte[] response = putBytes(url, Encoding.UTF8.GetBytes(body ?? string.Empty), headers, mediaType);

            if (response == null)
                return string.Empty;

            // Trim the trailing CRLF that some vendors add to plain text responses.
            string text = Encoding.UTF8.GetString(response).TrimEnd(_crlf);

            onConsole?.Invoke($"PUT STRING response={text}");

            return text;
        }

        byte[] submitBytes(HttpMethod method, string name, string url, byte[] body, Dictionary<string, string> headers, string mediaType)
        {
            fresh();

            ByteArrayContent content = null;

            try
            {
                // A null body becomes a zero-length body rather than an error.
                content = new ByteArrayContent(body ?? new byte[0]);
                // An invalid media type throws FormatException here; it is reported and null is
                // returned.
                content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);

                // Custom headers go onto the request, or onto this content when they are content
                // headers.
                var response = submit(method, url, content, headers);

                onConsole?.Invoke($"{name} {response.RequestMessage.RequestUri.AbsoluteUri}");
                Response = response;

                var read = response.Content.ReadAsByteArrayAsync();
                // Wait throws AggregateException if the read fails, and the catch below handles it
                // like any other failure.
                read.Wait();

                byte[] result = read.Result;

                onConsole?.Invoke($"{name} Status code is: {Response.StatusCode} bytes={result.Length}");

                read.Dispose();

                return result;
            }
            catch (Exception err)
            {
                // This is a single attempt with no retry. The recovery decision is ignored, and
                // null marks the failure.
                errorRecover(name, err, 1, false);
            }
            finally
            {
                content?.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Standard interface: sends a raw string body and returns the response body as a string.
        /// </summary>
        public string postString(string url, string body, Dictionary<string, string> headers = null, string mediaType = "application/json")
        {
            onConsole?.Invoke($"POST STRING url={url} body={body}");
            fresh();

            byte[] response = postBytes(url, Encoding.UTF8.GetBytes(body ?? string.Empty), headers, mediaType);

            if (response == null)
                return string.Empty;

            // Trim the trailing CRLF that some vendors add to plain text responses.
            string text = Encoding.UTF8.GetString(response).TrimEnd(_crlf);

            onConsole?.Invoke($"POST STRING response={text}");

            return text;
        }
        #endregion

        #region working with responses

        /// <summary>
        /// Decodes a response body using the encoding it declares, with
        /// UTF-8 as the fallback when it declares none (or an unknown one)
        /// and a byte-order mark winning over both.
        /// </summary>
        string decode(HttpContent content)
        {
            onConsole?.Invoke($"Grabbing content response as a string.");

            if (content == null)
                return string.Empty;

            // The whole body is read into memory before decoding.
            byte[] raw = content.ReadAsByteArrayAsync().GetAwaiter().GetResult() ?? new byte[0];

            // Most servers send no charset, and any that is there has to be honoured.
            string declared = content.Headers.ContentType?.CharSet?.Trim().Trim('"', '\'').Trim();
            Encoding enc = Encoding.UTF8;

            if (!string.IsNullOrEmpty(declared))
            {
                try
                {
                    // A charset name the runtime does not recognise throws, and UTF-8 stays in
                    // place.
                    enc = Encoding.GetEncoding(declared);
                }
                catch (Exception)
                {
                    onConsole?.Invoke($"Declared charset '{declared}' is not recognised - assuming UTF-8.");
                }
            }

            // A byte-order mark outranks the declaration.
            int offset = 0;
            // EF BB BF is the UTF-8 byte-order mark, FF FE marks UTF-16 little-endian and FE FF
            // marks UTF-16 big-endian. The mark itself is skipped.
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            {
                enc = Encoding.UTF8;
                offset = 3;
            }
            else if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
            {
                enc = Encoding.Unicode;
                offset = 2;
            }
            else if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
            {
                enc = Encoding.BigEndianUnicode;
                offset = 2;
            }

            // For example, a 10-byte body starting with the UTF-8 mark decodes the remaining 7
            // bytes.
            return enc.GetString(raw, offset, raw.Length - offset);
        }

        /// <summary>
        /// Returns the response body as a string, using the charset the server
        /// declared.  HTTP is not UTF-8 everywhere - an ANSI or Latin-1 peer
        /// assumed UTF-8 decodes to garbage.
        /// </summary>
        public string getContentString()
        {
            onConsole?.Invoke($"Grabbing content response as a string.");

            if (Response == null)
                return string.Empty;

            return decode(Response.Content);
        }

        /// <summary>
        /// Returns the response body as raw bytes.
        /// </summary>
        public byte[] getContentBytes()
        {
            if (Response == null)
                return null;

            var read = Response.Content.ReadAsByteArrayAsync();
            read.Wait();

            byte[] result = read.Result;

            read.Dispose();

            return result;
        }

        /// <summary>
        /// Parses a response body as JSON into a caller supplied type,
        /// using the same tolerant settings as the other JSON calls.
        /// </summary>
        public T getContentJSON<T>()
        {
            // An empty body deserializes to default(T) rather than throwing.
            return JsonConvert.DeserializeObject<T>(getContentString(), _jsonParsingParameters);
        }

        
        
        #endregion

        /// <summary>
        /// Grabs the local machine's interface IP.
        /// This is the first non-loopback IPv4 address.
        /// </summary>
        public static string getIPAddress()
        {
            var hostName = Dns.GetHostName();
            // The first non-loopback IPv4 address is returned in the order the resolver lists
            // them. The result is empty when there is none.
            foreach (var addr in Dns.GetHostAddresses(hostName))
            {
                //finds the interface address.
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                {
                    return addr.ToString();
                }
            }

            return string.Empty;
        }

        #region local helpers
        /// <summary>
        /// Drops any response left by the previous call and resets the status,
        /// so that after a failure Response and Status agree with each other and
        /// with Answered.
        /// </summary>
        void recordNoAnswer(HttpStatusCode placeholder, string reason)
        {
            // The previous response is disposed and replaced, so Response carries the placeholder
            // code, for example 408 or 502, while Status reads 0.
            Response?.Dispose();
            Response = new HttpResponseMessage(placeholder);

            _answered = false;
            _status = 0;
            _noAnswerReason = reason;
        }
        #endregion
    }
}
