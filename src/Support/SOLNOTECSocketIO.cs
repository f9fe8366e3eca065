using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Support
{
    ///

    /// Client interface to a unified stream over a secure WebSocket.
    /// Provides for multiplexed eventing between a client and a server.
    /// 
    /// A unified stream is a SocketIO-compatible application. Events are
    /// communicated using messages carrying a numeric type argument followed
    /// by a JSON payload.
    ///
    public partial class SOLNOTECSocketIO : IDisposable
    {
        //
        // WebSocket through to which messages are exchanged.
        //
        private CPLLCWS webSocket;

        //
        // Timer for liveness check.
        //
        private SOLNOTECTimer livenessTimer;

        //
        // Set when the SocketIO handshake has completed.
        //
        private bool ready;

        //
        // Set once the connection is torn down (latched).
        //
        private bool tornDown;

        //
        // Set once the WebSocket has opened; errors reported after that do not close the link.
        //
        private bool opened;

        //
        // Synchronizes link state.
        //
        private readonly object linkLock = new object();

        //
        // Token sent in connection request, may be empty.
        //
        private string linkToken = string.Empty;

        //
        // Liveness-check interval in seconds.
        //
        private double livenessInterval = 45;

        #region Delegates

        ///
        /// Reports console messages
        /// 
        public Action<string>                                           onConsole = null;

        ///
        /// Reports exceptions
        /// 
        public Action<string, Exception>                                onException = null;

        ///
        /// Called when the handshake has completed and the link is ready for use.
        /// 
        public Action                                                   onReady = null;

        ///
        /// Called when an inbound event is received.
        /// Parameters are the event name and arguments.
        /// 
        public Action<string, JArray>                                   onEvent = null;

        ///
        /// Called when the link is refused by the server.
        /// Announces the explanation given by the server.
        /// 
        public Action<string>                                           onRefused = null;

        ///
        /// Called when the link is closed.
        /// Announces the explantion for closure where it is known.
        /// 
        public Action<string>                                           onClosed = null;

        #endregion

        #region Constructors

        ///
        /// Default constructor
        /// 
        public SOLNOTECSocketIO() : base()
        {
        }

        #endregion

        #region Properties

        ///
        /// Gets a flag indicating whether the link is established and ready for use.
        /// 
        public bool isReady
        {
            get
            {
                return ready;
            }
        }

        #endregion

        #region Methods

        ///
        /// Establishes a link.
        /// Reports the link ready through the onReady delegate, and closure through the onClosed delegate.
        /// 
        /// 
        /// Server URL
        /// 
        /// Token to send in request
        /// 
        public void Link(string url, string token = "")
        {
            onConsole?.Invoke(ab.ka(843541575) + url);

            //
            // Release any existing link.
            //
            Close();

            // Close has already released any earlier socket with its handlers detached, so the
            // replaced link raises no onClosed.
            lock (linkLock)
            {
                // A null url is taken as empty. After the two substitutions a trailing '/' is
                // trimmed, so the suffix added below does not follow a doubled slash.
                string request = (url ?? string.Empty)
                    .Replace(ab.ka(843555002), ab.ka(843554071)).Replace(ab.ka(843505854), ab.ka(843540969)).TrimEnd('/');

                // The suffix is added only when the request lacks it, so an url already carrying
                // it is kept as given.
                if (!request.Contains(ab.ka(843541618)))
                {
                    request += ab.ka(843541613);
                }

                // The separator depends on whether the request already contains the first marker;
                // the fixed tail follows either way.
                request += (request.Contains(ab.ka(843512370)) ? ab.ka(843540893) : ab.ka(843512370))
                    + ab.ka(843541535);

                linkToken = token ?? string.Empty;
                ready = false;
                // Cleared because Close latched it; without this, every message of the new link
                // would be dropped.
                tornDown = false;
                opened = false;
                // This default holds until the server's parameters replace it; 45 matches the 25 s
                // + 20 s defaults used there.
                livenessInterval = 45;

                CPLLCWS ws = new CPLLCWS();

                ws.onConsole = this.onConsole;
                ws.onException = this.onException;
                // Each handler captures its own socket and compares it with webSocket, so events
                // from a replaced socket are dropped.
                ws.onOpened = () => HandleOpened(ws);
                ws.onMessageReceived = (message) => ProcessMessage(ws, message);
                ws.onClosed = () => HandleClosed(ws);
                ws.onError = (error) => HandleError(ws, error);

                // The header is sent only for a non-empty token.
                if (linkToken.Length > 0)
                {
                    ws.SetRequestHeader(ab.ka(843556400), ab.ka(843546987) + linkToken);
                }

                ws.Link(request);

                // Assigned while linkLock is still held, so a handler on another thread that
                // checks webSocket waits until this is done.
                webSocket = ws;
            }
        }

        ///
        /// Requests a named HTTP header apply to connections associated with the link before opened.
        /// Ignored where no link exists.
        /// 
        /// Header name
        /// Header value
        /// 
        public void SetRequestHeader(string name, string value)
        {
            onConsole?.Invoke(ab.ka(843541567) + name);

            lock (linkLock)
            {
                webSocket?.SetRequestHeader(name, value);
            }
        }

        ///
        /// Opens a link.
        /// Ignored where no link exists.
        /// WS will report back on success or otherwise through its onOpened and onError delegates.
        /// 
        public void Open()
        {
            onConsole?.Invoke(ab.ka(843541726));

            lock (linkLock)
            {
                webSocket?.Open();
            }
        }

        ///
        /// Releases a link, terminating any underlying connection.
        /// Does not report closure through the onClosed delegate.
        /// 
        public void Close()
        {
            onConsole?.Invoke(ab.ka(843541706));

            CPLLCWS      ws    = null;
            SOLNOTECTimer   timer = null;
            //
            // Detach the socket and timer under the lock, then release them outside it.
            //
            lock (linkLock)
            {
                ws    = webSocket;
                timer = livenessTimer;

                webSocket = null;
                livenessTimer = null;
                ready = false;
                // Latched so that a liveness expiry or message already under way for this socket
                // finds it torn down and stops.
                tornDown = true;
            }

            timer?.Dispose();

            if (ws == null)
            {
                return;
            }

            // Cleared before Dispose so the closure it raises reaches neither onClosed nor the
            // error path.
            ws.onClosed = null;
            ws.onError  = null;

            try
            {
                ws.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ab.ka(843541706), ex);
            }
        }

        ///
        /// Close
        /// 
        public void Dispose()
        {
            onConsole?.Invoke(ab.ka(843541729));

            // Cleared first so nothing is reported after Dispose.
            onClosed = null;

            Close();
        }

        ///
        /// Sends an event to the server.
        /// Sent immediately down the link where the handshake has completed,
        /// otherwise discarded.
        /// 
        /// Event name
        /// Event arguments
        public bool Emit(string name, params object[] args)
        {
            onConsole?.Invoke(ab.ka(843541662) + name);

            try
            {
                CPLLCWS                 ws = null;

                lock (linkLock)
                {
                    // ready is set only by the server's acknowledgement; nothing is queued for
                    // later.
                    ws = ready ? webSocket : null;                  // No-op when not linked or not ready
                }

                if (ws == null)
                {
                    return false;
                }

                JArray                  eventArray = new JArray
                {
                    name
                };

                if (args != null)
                {
                    foreach (object arg in args)
                    {
                        // A null argument goes out as JSON null: Emit("chat", 1, null) sends
                        // ["chat",1,null], compact, after the fixed prefix.
                        eventArray.Add(arg == null ? new JValue((object) null) : JToken.FromObject(arg));
                    }
                }

                ws.Send(ab.ka(843541685) + eventArray.ToString(Formatting.None));

                return true;
            }

            catch (Exception ex)
            {
                // A send or serialization failure is reported and Emit returns false.
                onException?.Invoke(ab.ka(843541692), ex);
            }

            return false;
        }

        //
        // Process
        //

        //
        // Sends a message, tolerating closure in progress.
        //
        private void SendSafely(CPLLCWS socket, string message)
        {
            try
            {
                socket?.Send(message);
            }
            catch (Exception ex)
            {
                onException?.Invoke(ab.ka(843541672), ex);
            }
        }

        //
        // Arms the liveness-check timer off the current interval.
        //
        private void ArmLivenessTimer(CPLLCWS socket)
        {
            LivenessCheck check = new LivenessCheck { owner = this, socket = socket };
            // Built outside the lock. Each call restarts the full livenessInterval, so every ping
            // pushes the expiry further out.
            SOLNOTECTimer newTimer = new SOLNOTECTimer(new SOLNOTECTimer.onElapsed(check.Elapsed), livenessInterval, false, false);     // sec
            SOLNOTECTimer oldTimer = null;

            newTimer.onException = onException;

            lock (linkLock)
            {
                // A stale or torn-down link gets no timer; the new one is disposed instead of
                // installed.
                if (!object.ReferenceEquals(check.socket, webSocket) || tornDown)
                {
                    oldTimer = newTimer;
                }
                else
                {
                    oldTimer = livenessTimer;
                    livenessTimer = newTimer;
                }
            }

            // Whichever timer lost its place is disposed outside the lock.
            oldTimer?.Dispose();
        }

        //
        // Processes connection opened at WS level, arms the liveness check.
        //
        private void HandleOpened(CPLLCWS socket)
        {
            onConsole?.Invoke(ab.ka(843541828));

            lock (linkLock)
            {
                // An open reported by a socket since replaced is ignored.
                if (!object.ReferenceEquals(socket, webSocket))
                {
                    return;
                }

                opened = true;
            }

            // Armed with the interval current now, which is 45 s until the server's parameters
            // arrive.
            ArmLivenessTimer(socket);
        }

        //
        // Processes an error reported by WS; closes the link if it never opened.
        //
        private void HandleError(CPLLCWS socket, string error)
        {
            onConsole?.Invoke(ab.ka(843541874) + error);

            bool
            wasOpened = false;

            lock (linkLock)
            {
                wasOpened = opened;
            }

            // Before open, an error ends the link; after it, errors are only logged.
            if (!wasOpened)
            {
                HandleClosed(socket, ab.ka(843550996) + error);
            }
        }

        //
        // Processes positive closure reported by WS.
        //
        private void HandleClosed(CPLLCWS socket)
        {
            onConsole?.Invoke(ab.ka(843541864));

            HandleClosed(socket, ab.ka(843541808));                     // Closed without explanation
        }

        //
        // Processes closure of the current socket with an explanation.
        //
        private void HandleClosed(CPLLCWS socket, string reason)
        {
            onConsole?.Invoke(ab.ka(843541974) + reason);

            lock (linkLock)
            {
                // Closure can arrive from the socket's close or error, liveness expiry, or a
                // server close, disconnect or refusal. Only the current socket goes on.
                if (!object.ReferenceEquals(socket, webSocket))     // Already released
                {
                    return;
                }
            }

            //
            // Detach first so the closure that dispose raises is not reported again.
            //
            socket.onClosed = null;
            socket.onError  = null;

            // onClosed is notified before the socket is disposed, so a Dispose failure is only
            // reported and cannot stop it.
            TearDown(socket, reason);

            try
            {
                socket.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ab.ka(843541964), ex);
            }
        }

        //
        // Processes the tear-down of the link.
        //
        private void TearDown(CPLLCWS socket, string reason)
        {
            onConsole?.Invoke(ab.ka(843542008) + reason);

            SOLNOTECTimer timer = null;        // Returned for disposal outside the lock

            lock (linkLock)
            {
                // tornDown is the latch that limits onClosed to one call per link when several
                // closure paths arrive.
                if (!object.ReferenceEquals(socket, webSocket) || tornDown)     // Not current or already torn-down
                {
                    return;
                }

                tornDown = true;
                ready = false;

                timer = livenessTimer;
                livenessTimer = null;
            }

            timer?.Dispose();

            try
            {
                // Invoked outside the lock so other threads are not held while the handler runs; a
                // throwing handler is reported.
                onClosed?.Invoke(reason);
            }
            catch (Exception ex)
            {
                onException?.Invoke(ab.ka(843541905), ex);
            }
        }

        //
        // Processes SocketIO control data.
        //
        private void ProcessMessage(CPLLCWS socket, string message)
        {
            try
            {
                //
                // Post-closure data disposed.
                //
                lock (linkLock)
                {
                    // Data arriving after closure or from a replaced socket is dropped.
                    if (!object.ReferenceEquals(socket, webSocket) || tornDown)
                    {
                        return;
                    }
                }

                if (string.IsNullOrEmpty(message))
                {
                    return;
                }

                //
                // Use the unambiguous leading type field.
                //

                switch (message[0])
                {
                //
                // CONNECT PARAMS
                //
                case '0':       // Server presents connection parameters
                {
                    // Everything after the type character is the parameter object.
                    JObject                         handshake = JObject.Parse(message.Substring(1));                                // Parse params 
                    long                            pingInterval = ((long?) handshake[ab.ka(843541897)]) ?? 25000;        // Default 25s heartbeat
                    long                            pingTimeout = ((long?) handshake[ab.ka(843541946)]) ?? 20000;         // Default 20s timeout
                    // Converts milliseconds to seconds: with the defaults, 25000 + 20000 gives
                    // expiry after 45 s.
                    livenessInterval = (pingInterval + pingTimeout) / (double) 1000;                 // Liveness poll = heartbeat + timeout 

                    onConsole?.Invoke(string.Format(ab.ka(843539028), livenessInterval));

                    // The token goes in a one-field JSON object; with no token, the reply carries
                    // nothing after its prefix.
                    string                          authPayload                                             // Present token if given
                        = linkToken.Length > 0 ? new JObject { [ab.ka(843493198)] = linkToken }.ToString(Formatting.None) : string.Empty;

                    SendSafely(socket, ab.ka(843539071) + authPayload);             // Reply, rearm liveness timer
                    // Re-armed so the new interval applies at once.
                    ArmLivenessTimer(socket);

                    break;
                }

                //
                // CLOSE
                //
                case '1':
                {
                    HandleClosed(socket, ab.ka(843547424));
                    break;
                }

                //
                // HEARTBEAT
                //
                case '2':       // Server poll -> respond 
                {
                    // Each ping is answered and restarts the liveness check.
                    SendSafely(socket, ab.ka(843453808));
                    ArmLivenessTimer(socket);

                    break;
                }

                //
                // MESSAGE
                //
                case '4':       // Inbound message to unpack
                {
                    // Other type characters fall through and are ignored.
                    ProcessPacket(socket, message.Substring(1));
                    break;
                }
                }
            }
            catch (Exception ex)
            {
                // A malformed payload throws here; it is reported and the link is left as it is.
                onException?.Invoke(ab.ka(843539046), ex);
            }
        }

        //
        // Processes SocketIO packets - separated from ProcessMessage merely to de-clutter.
        //
        private void ProcessPacket(CPLLCWS socket, string packet)
        {
            if (packet.Length == 0) { return; }

            // Everything after the packet type character.
            string body = packet.Substring(1);              // id+data

            switch (packet[0])
            {
            //
            // CONNECT ACK
            //
            case '0':       // Server acknowledge connection
            {
                // ready is set only for the current, live socket, so a late acknowledgement cannot
                // revive a closed link.
                lock (linkLock)
                {
                    if (!object.ReferenceEquals(socket, webSocket) || tornDown)         // Already closed
                    {
                        return;
                    }

                    ready = true;   // Handshake complete
                }

                onConsole?.Invoke(ab.ka(843538974));

                try
                {
                    onReady?.Invoke();
                }
                catch (Exception ex)
                {
                    onException?.Invoke(ab.ka(843538997), ex);
                }

                break;
            }

            //
            // DISCONNECT
            //
            case '1':       // Server deliberate disconnection
            {
                HandleClosed(socket, ab.ka(843538978));

                break;
            }

            //
            // EVENT
            //
            case '2':       // Server transmits event
            {
                // Characters before the first '[' are skipped: a body of 5["chat",{"a":1}] gives
                // event "chat" with arguments [{"a":1}].
                int                             arrayStart = body.IndexOf('[');                 // Operative data from point of array envelope on

                if (arrayStart < 0) { return; }

                JArray                          args       = JArray.Parse(body.Substring(arrayStart));
                                                                                                // [ "event", arg... ]

                if (args.Count == 0) { return; }

                // A null first element gives an empty name; an object or array there throws, which
                // ProcessMessage reports.
                string                          eventName  =  (string) args[0] ?? string.Empty; // Event name
                // onEvent receives only the arguments.
                args.RemoveAt(0);

                try
                {
                    onEvent?.Invoke(eventName, args);
                }
                catch (Exception ex)
                {
                    onException?.Invoke(ab.ka(843539149) + eventName, ex);
                }

                break;
            }

            //
            // ERROR
            //
            case '4':       // Server refuses
            {
                string                          reason     =  body;
                try
                {
                    // A JSON object lends its field; anything else keeps the whole body as the
                    // reason.
                    reason = (string) JObject.Parse(body)[ab.ka(843548788)] ?? body;
                }
                catch
                {
                    //
                    // Absorb a bare string.
                    //
                }

                onConsole?.Invoke(ab.ka(843539173) + reason);

                try
                {
                    // onRefused is raised before closure, so it always comes before onClosed.
                    onRefused?.Invoke(reason);
                }
                catch (Exception ex)
                {
                    onException?.Invoke(ab.ka(843539100), ex);
                }

                HandleClosed(socket, ab.ka(843551629) + reason);

                break;
            }
            }
        }

        #endregion

        //
        // State for the liveness-check timer.
        //
        private sealed partial class LivenessCheck
        {
            public SOLNOTECSocketIO owner;
            public CPLLCWS socket;
        }
    }
}
