using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// MQTT 3.1.1 client over a CPLLCWS websocket (subprotocol "mqtt") or over a
    /// transport the caller owns, with AWS SigV4-signed websocket URLs.
    /// </summary>
    public partial class SOLNOTECMqtt : IDisposable
    {
        private MqttSession _session;
        private Func<byte[], bool> _sendFrame;
        private Action _dropTransport;
        private SOLNOTECTimer _pingTimer;
        private bool _ready;
        private bool _closeNotified;
        /// <summary>
        /// Set when CONNECT is sent; SocketError closes the session only while this is false.
        /// </summary>
        private bool _transportStarted;
        private bool _closing;
        private int _packetId;
        private readonly object _lock = new object();
        private DateTime _lastRecv = DateTime.UtcNow;

        /// <summary>Fires with diagnostic trace lines.</summary>
        public Action<string> onConsole = null;

        /// <summary>Fires with the failing context and the exception caught there.</summary>
        public Action<string, Exception> onException = null;

        /// <summary>Fires when the socket connects and the broker acknowledges CONNECT.</summary>
        public Action onReady = null;

        /// <summary>Fires for each PUBLISH from the broker: topic, payload string.</summary>
        public Action<string, string> onMessage = null;

        /// <summary>Fires if the broker refuses CONNECT: CONNACK return-code text.</summary>
        public Action<string> onRefused = null;

        /// <summary>Fires when the broker refuses a subscription.</summary>
        public Action<string> onError = null;

        /// <summary>Fires when the session closes: why (null = normal close).</summary>
        public Action<string> onClosed = null;

        /// <summary>
        /// Forwarded to the websocket's UseOwnClient. Set before Link().
        /// </summary>
        public bool useOwnClient = false;

        /// <summary>
        /// When true, drop broker-RETAINED PUBLISHes at intake. Read at intake.
        /// </summary>
        public bool skipRetained = false;

        /// <summary>Client identifier sent in CONNECT.</summary>
        public string clientId = string.Empty;

        /// <summary>
        /// MQTT CONNECT user name: sent, and flags bit 7 set, only when non-empty.
        /// </summary>
        public string username = string.Empty;

        /// <summary>MQTT CONNECT password: sent, and flags bit 6 set, only when non-empty.</summary>
        public string password = string.Empty;

        /// <summary>Keep-alive seconds; 0 or less sends 0, otherwise clamped to 10..65535.</summary>
        public int keepAlive = 60;

        /// <summary>
        /// MQTT clean-session (flags bit 1).
        /// </summary>
        public bool cleanSession = true;

        /// <summary>
        /// Last will topic: empty disables the will.
        /// </summary>
        public string willTopic = string.Empty;

        /// <summary>Last will message, sent when willTopic is non-empty.</summary>
        public string willPayload = string.Empty;

        /// <summary>Last will QoS: above 0 sets will QoS 1 (flags bit 3), read only when willTopic non-empty.</summary>
        public int willQos = 1;

        /// <summary>
        /// True once CONNACK is accepted; SUBSCRIBE/PUBLISH are no-ops until then.
        /// </summary>
        public bool isReady
        {
            get { return _ready; }
        }

        /// <summary>
        /// Opens the websocket and starts the MQTT session.
        /// </summary>
        public void Link(string url)
        {
            onConsole?.Invoke("SOLNOTECMqtt: Link url=" + url);

            // Detaches any prior session and sends it DISCONNECT; it also leaves _closing and
            // _closeNotified set, which are reset below.
            Close(); // tear down any prior session first

            lock (_lock)
            {
                _ready = false;
                _closeNotified = false;
                _transportStarted = false;
                _closing = false;
                _sendFrame = null;
                _dropTransport = null;

                CPLLCWS ws = new CPLLCWS();                 // standalone socket
                // The callbacks capture this session, so events from a replaced socket are
                // recognized as stale and ignored.
                var session = new MqttSession { ws = ws };
                ws.onConsole = onConsole;
                ws.onException = onException;
                ws.SubProtocol = "mqtt";                    // MQTT-over-WS is mqtt-subprotocol only
                ws.UseOwnClient = useOwnClient;
                ws.onOpened = () => SendConnect(session);
                ws.onBytesReceived = (b) => ReceiveBytes(session, b);
                ws.onClosed = () => Closure(session, null);
                ws.onError = (error) => SocketError(session, error);

                ws.Link(url);                               // async: fires onOpened on success
                // Assigned while _lock is still held, so an onOpened on another thread waits in
                // SendConnect and then finds this session current.
                _session = session;
            }
        }

        /// <summary>
        /// AWS IoT Core: SigV4-sign the wss URL for the given endpoint host and
        /// region, then Link() to it. sessionToken empty for IAM-user keys; set
        /// for role credentials.
        /// </summary>
        public void LinkAws(string host, string region, string accessKey, string secretKey, string sessionToken = "")
        {
            onConsole?.Invoke("SOLNOTECMqtt: LinkAws host=" + host + " " + region + " " + accessKey);

            try
            {
                // One timestamp feeds both date and amzDate, so the scope date cannot differ from
                // X-Amz-Date across midnight.
                var now = DateTime.UtcNow;
                string amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
                string date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string scope = date + "/" + region + "/iotdevicegateway/aws4_request";
                // Escaped once and used identically in the canonical request and the URL, with the
                // "/" separators becoming %2F.
                string credential = accessKey + "/" + scope;

                // SigV4: canonical request over the query string ("/mqtt" path),
                // then the sig over its hash.
                string canonical =
                    "GET\n/mqtt\n" +
                    "X-Amz-Algorithm=AWS4-HMAC-SHA256" +
                    "&X-Amz-Credential=" + Uri.EscapeDataString(credential) +
                    "&X-Amz-Date=" + amzDate +
                    "&X-Amz-SignedHeaders=host" +
                    "\nhost:" + host + "\n\n" +
                    "host\n" +
                    HexLower(Sha256Bytes(""));
                // The canonical query above lists its parameters in name order and must match the
                // URL's query byte for byte; its last line is the hash of the empty request body.
                string toSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + HexLower(Sha256Bytes(canonical));

                // Key chain: secret, then date, region, service and "aws4_request", using the same
                // date and region as the scope.
                byte[] signingKey = HmacBytes(HmacBytes(HmacBytes(HmacBytes(
                    Encoding.UTF8.GetBytes("AWS4" + secretKey), date), region), "iotdevicegateway"), "aws4_request");
                string signature = HexLower(HmacBytes(signingKey, toSign));

                string url = "wss://" + host + "/mqtt" +
                    "?X-Amz-Algorithm=AWS4-HMAC-SHA256" +
                    "&X-Amz-Credential=" + Uri.EscapeDataString(credential) +
                    "&X-Amz-Date=" + amzDate +
                    "&X-Amz-SignedHeaders=host" +
                    "&X-Amz-Signature=" + signature;
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    // Appended after signing, so the token is not part of the signed query.
                    url += "&X-Amz-Security-Token=" + Uri.EscapeDataString(sessionToken);
                }

                Link(url);
            }
            catch (Exception e)
            {
                // On failure Link is never reached, and any current session is left as it is.
                onException?.Invoke("SOLNOTECMqtt.LinkAws", e);
            }
        }

        /// <summary>
        /// Run MQTT over a transport the caller owns instead of the websocket:
        /// send writes a frame, drop (optional) tears the connection down.
        /// Call transportOpened when the connection is up, transportReceived
        /// for every bytes event, and transportClosed if the connection drops.
        /// </summary>
        public void LinkTransport(Func<byte[], bool> send, Action drop = null)
        {
            onConsole?.Invoke("SOLNOTECMqtt: LinkTransport");

            Close(); // tear down any prior session first

            lock (_lock)
            {
                // No session is built here; _session stays null after Close(), so bytes and closes
                // are ignored until transportOpened.
                _sendFrame = send;
                _dropTransport = drop;
                _ready = false;
                _closeNotified = false;
                _transportStarted = false;
                _closing = false;
            }
        }

        /// <summary>
        /// The LinkTransport caller's connection came up: starts the MQTT
        /// session - CONNECT goes out through the send callback. Ignored when
        /// no transport is linked or after Close().
        /// </summary>
        public void transportOpened()
        {
            onConsole?.Invoke("SOLNOTECMqtt: transportOpened");
            MqttSession session;
            SOLNOTECTimer pingTimer;
            lock (_lock)
            {
                // _closing was set by Close() and is reset only by Link or LinkTransport.
                if (_sendFrame == null || _closing) return;
                pingTimer = _pingTimer;
                _pingTimer = null;
                _ready = _closeNotified = _transportStarted = false;
                // Each call makes a new session with an empty receive buffer, so partial bytes and
                // callbacks from a previous connection are dropped.
                session = new MqttSession { sendFrame = _sendFrame, dropTransport = _dropTransport };
                _session = session;
            }
            pingTimer?.Dispose();
            SendConnect(session);
        }

        /// <summary>
        /// Bytes from the LinkTransport caller's raw receive event.
        /// </summary>
        public void transportReceived(byte[] bytes)
        {
            onConsole?.Invoke(string.Format("SOLNOTECMqtt: transportReceived bytes={0}", bytes == null ? (int?)null : bytes.Length));

            MqttSession session;
            lock (_lock)
            {
                session = _session;
            }
            // A websocket session owns its own byte path (its socket events).
            if (session == null || session.ws != null || bytes == null) return;

            ReceiveBytes(session, bytes);
        }

        /// <summary>
        /// The LinkTransport caller's connection closed or errored: drives the
        /// same teardown + onClosed path as a dropped websocket. Ignored when
        /// stale or after Close().
        /// </summary>
        public void transportClosed(string why = "connection lost")
        {
            onConsole?.Invoke("SOLNOTECMqtt: transportClosed why=" + why);

            MqttSession session;
            lock (_lock)
            {
                session = _session;
            }
            if (session == null || session.ws != null) return; // websocket owns its events
            // Cleared so Closure does not ask the caller to drop a connection that is already
            // gone.
            session.dropTransport = null;                      // the caller's connection is already gone
            Closure(session, why);
        }

        /// <summary>
        /// Reopens the current session; no-op when there is none.
        /// </summary>
        public void Open()
        {
            onConsole?.Invoke("SOLNOTECMqtt: Open");

            lock (_lock)
            {
                MqttSession session = _session;
                // Closure also leaves _session null, so after a drop Link or LinkTransport is
                // needed.
                if (session == null) return; // never linked, or Close() was called: stay down
                session.Reopen();
            }
        }

        /// <summary>
        /// Graceful client close: sends DISCONNECT, stops pings, and closes the socket.
        /// </summary>
        public void Close()
        {
            onConsole?.Invoke("SOLNOTECMqtt: Close");

            MqttSession session;
            SOLNOTECTimer pingTimer;
            bool wasReady;
            lock (_lock)
            {
                session = _session;
                pingTimer = _pingTimer;
                wasReady = _ready;
                _session = null;
                _pingTimer = null;
                _ready = false;
                _closeNotified = true; // a Close() teardown fires no onClosed
                _closing = true;       // and ignores a late transportOpened
            }
            pingTimer?.Dispose();

            if (session == null) return;
            // Callbacks are dropped first so the socket's close event cannot reach Closure.
            session.Detach();

            try
            {
                // DISCONNECT is sent only after an accepted CONNACK, and before the socket is
                // closed.
                if (wasReady) session.Transmit(new byte[] { 0xE0, 0x00 }); // DISCONNECT
                // For a LinkTransport session this does nothing and dropTransport is not called,
                // so the caller's connection stays open.
                session.Shutdown();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt: Close", e);
            }
        }

        /// <summary>
        /// Releases the client: closes the session and forgets any linked transport.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECMqtt: Dispose");

            onClosed = null;   // prevent a last fire from the teardown
            Close();

            lock (_lock)
            {
                // After this, transportOpened ignores calls until LinkTransport runs again.
                _sendFrame = null;
                _dropTransport = null;
            }
        }

        /// <summary>
        /// SUBSCRIBE to a topic filter (MQTT wildcards + and #). No-op until ready.
        /// </summary>
        public bool Subscribe(string topic, int qos = 1)
        {
            onConsole?.Invoke("SOLNOTECMqtt: Subscribe topic=" + topic + " qos=" + qos);

            MqttSession session;
            try
            {
                lock (_lock)
                {
                    session = _ready ? _session : null;
                }
                if (session == null) return false;

                using (MemoryStream variable = new MemoryStream())
                {
                    Write(variable, nextPacketId());
                    Write(variable, topic);
                    // Any qos above 0 is requested as 1.
                    variable.WriteByte((byte)(qos > 0 ? 1 : 0)); // requested QoS 0 or 1
                    session.Transmit(Packet(0x82, variable.ToArray())); // reserved flags 0010
                }
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.Subscribe", e);
            }
            return false;
        }

        /// <summary>
        /// PUBLISH a message (QoS 0/1, retain flag). No-op until ready.
        /// </summary>
        public bool Publish(string topic, string payload, int qos = 1, bool retain = false)
        {
            onConsole?.Invoke("SOLNOTECMqtt: Publish topic=" + topic + " qos=" + qos + " payload=" + payload);

            try
            {
                MqttSession session;
                lock (_lock)
                {
                    session = _ready ? _session : null;
                }
                if (session == null) return false;

                // Example: qos 1 with retain gives 0x33; any qos above 1 is sent as QoS 1.
                byte flags = (byte)(0x30 | (qos > 0 ? 0x02 : 0x00) | (retain ? 0x01 : 0x00));
                using (MemoryStream variable = new MemoryStream())
                {
                    Write(variable, topic);
                    // A packet id is written only for QoS 1; a QoS 0 PUBLISH has none.
                    if (qos > 0) Write(variable, nextPacketId());
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(payload ?? string.Empty);
                    variable.Write(body, 0, body.Length); // no length prefix: rest of packet
                    session.Transmit(Packet(flags, variable.ToArray()));
                }
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.Publish", e);
            }
            return false;
        }

        /// <summary>
        /// Match an MQTT topic against a filter - "+" one level,
        /// "#" all remaining, "$" topics not reachable from wildcards - so
        /// client-side routing honors the same contract as the broker.
        /// </summary>
        public static bool topicMatches(string filter, string topic)
        {
            if (String.IsNullOrEmpty(filter) || String.IsNullOrEmpty(topic)) return false;
            string[] filterLevels = filter.Split('/');
            string[] topicLevels = topic.Split('/');
            // Only the first level is shielded: "#" or "+" there never matches "$SYS/x", but
            // "$SYS/#" does.
            bool dollar = topic[0] == '$';
            for (int n = 0; n < filterLevels.Length; n++)
            {
                // "#" must be the last filter level and also matches its parent: "a/#" matches "a"
                // and "a/b/c", while "a/#/b" matches nothing.
                if (filterLevels[n] == "#") return n == filterLevels.Length - 1 && !(n == 0 && dollar);
                // The filter still has levels but the topic ran out: "a/+" does not match "a", yet
                // it matches "a/" (one empty level).
                if (n >= topicLevels.Length) return false;
                if (filterLevels[n] == "+") { if (n == 0 && dollar) return false; }
                else if (filterLevels[n] != topicLevels[n]) return false;
            }
            // Without "#", the level counts must agree: "a" does not match "a/b".
            return filterLevels.Length == topicLevels.Length;
        }

        // ======================== internals ========================

        private void SendConnect(MqttSession session)
        {
            onConsole?.Invoke("SOLNOTECMqtt: OnOpen clientId=" + clientId + " keepAlive=" + keepAlive);

            try
            {
                lock (_lock)
                {
                    // Only the current session sends CONNECT; a late onOpened from a replaced
                    // socket is dropped.
                    if (!ReferenceEquals(_session, session)) return;
                    // From here on, a socket error no longer closes the session in SocketError.
                    _transportStarted = true;
                }

                bool hasWill = !string.IsNullOrEmpty(willTopic);
                // Example: clean session, a will with willQos 1, a user name and a password give
                // 0x02|0x04|0x08|0x80|0x40 = 0xCE. Will retain (bit 5) is never set.
                byte connectFlags = (byte)((cleanSession ? 0x02 : 0x00) | (hasWill ? 0x04 : 0x00) |
                    (hasWill && willQos > 0 ? 0x08 : 0x00));
                if (!string.IsNullOrEmpty(username)) connectFlags |= 0x80; // bit 7 => user name field
                if (!string.IsNullOrEmpty(password)) connectFlags |= 0x40; // ...and bit 6 => password field

                using (MemoryStream variable = new MemoryStream())
                {
                    Write(variable, "MQTT");
                    variable.WriteByte(0x04);             // protocol level 3.1.1
                    variable.WriteByte(connectFlags);
                    // Only keepAlive 0 or less goes out as 0; the ping timer and the PingElapsed
                    // timeout always use the clamped value.
                    Write(variable, keepAlive <= 0 ? 0 : effectiveKeepAlive()); // clamped to 10..65535
                    Write(variable, clientId);
                    // The payload order is fixed by MQTT 3.1.1: client id, will topic, will
                    // message, user name, password.
                    if (hasWill)
                    {
                        Write(variable, willTopic);        // payload struct: Last Will Topic Name ...
                        Write(variable, willPayload);      // ...then Last Will Message (QoS lives in the flags above)
                    }
                    if (!string.IsNullOrEmpty(username)) Write(variable, username);
                    if (!string.IsNullOrEmpty(password)) Write(variable, password);
                    session.Transmit(Packet(0x10, variable.ToArray()));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.CONNECT", e);
            }
        }

        private int effectiveKeepAlive()
        {
            int n = keepAlive;
            return n < 10 ? 10 : (n > 65535 ? 65535 : n);
        }

        private void PingElapsed(MqttSession session)
        {
            onConsole?.Invoke("SOLNOTECMqtt.PingElapsed");

            // Nothing heard for 1.5 keep-alive periods: the link is half-open.
            if ((DateTime.UtcNow - _lastRecv).TotalSeconds > effectiveKeepAlive() * 1.5)
            {
                Closure(session, "no PINGRESP within keep-alive");
                return;
            }

            try
            {
                session.Transmit(new byte[] { 0xC0, 0x00 }); // PINGREQ
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.PingElapsed", e);
            }
        }

        private int nextPacketId()
        {
            onConsole?.Invoke("SOLNOTECMqtt: nextPacketId");

            lock (_lock)
            {
                // Ids run from 1 to 65535 and wrap to 1, never 0; the first id is 1.
                _packetId = _packetId >= 0xFFFF ? 1 : _packetId + 1;
                return _packetId;
            }
        }

        /// <summary>
        /// A UTF-8 string with a 16-bit byte-count prefix; null goes out with length 0, and "é"
        /// counts as 2 bytes.
        /// </summary>
        private static void Write(MemoryStream stream, string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            Write(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 16-bit big-endian, keeping only the low 16 bits; e.g. 60 is written as 0x00 0x3C.
        /// </summary>
        private static void Write(MemoryStream stream, int n)
        {
            stream.WriteByte((byte)(n >> 8));
            stream.WriteByte((byte)n);
        }

        /// <summary>
        /// The fixed header is the type byte plus the remaining length in 1 to 4 bytes, 7 bits
        /// each, lowest first, with bit 7 meaning another byte follows. Example: 321 bytes encode
        /// as 0xC1 0x02 (65 + 2*128); 127 is the single byte 0x7F.
        /// </summary>
        private static byte[] Packet(byte type, byte[] variable)
        {
            using (MemoryStream framed = new MemoryStream())
            {
                framed.WriteByte(type);
                int n = variable.Length;
                do
                {
                    int digit = n % 128;
                    n /= 128;
                    if (n > 0) digit |= 0x80;
                    framed.WriteByte((byte)digit);
                } while (n > 0);
                framed.Write(variable, 0, variable.Length);
                return framed.ToArray();
            }
        }

        private void ReceiveBytes(MqttSession session, byte[] data)
        {
            onConsole?.Invoke("SOLNOTECMqtt: SocketRxData bytes=" + data.Length);

            try
            {
                lock (_lock)
                {
                    // Drop bytes from a superseded session (reconnect race).
                    if (!ReferenceEquals(_session, session)) return;
                }

                // Frame the stream: MQTT packets may straddle reads (or arrive
                // coalesced), so accumulate and cut on the remaining-length prefix.
                // Parse under the buffer lock; dispatch AFTER releasing it so a
                // callback re-entering Close or Link can't deadlock.
                var framed = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<byte, byte[]>>();
                // Locks rx, not _lock, so two reads for the same session cannot interleave their
                // appends and cuts.
                lock (session.rx)
                {
                    session.rx.Write(data, 0, data.Length);
                    // Parses from a copy, so rx can be reset and refilled with the tail below.
                    byte[] buffer = session.rx.ToArray();
                    int offset = 0;
                    // A frame needs at least the type byte and one length byte.
                    while (buffer.Length - offset >= 2)
                    {
                        int pos = offset + 1, multiplier = 1, remaining = 0;
                        bool done = false;
                        // Reads at most 4 length bytes, at offsets 1 to 4 from the type byte; e.g.
                        // 0xC1 0x02 gives 65 + 2*128 = 321.
                        while (pos < buffer.Length && pos - offset <= 4)
                        {
                            byte digit = buffer[pos++];
                            remaining += (digit & 0x7F) * multiplier;
                            multiplier *= 128;
                            if ((digit & 0x80) == 0) { done = true; break; }
                        }
                        // Four length bytes all with bit 7 set cannot be a valid length; the throw
                        // lands in the catch below, which closes the session as a malformed frame.
                        if (!done && pos - offset > 4) throw new IOException("malformed remaining length");
                        // The length prefix or the body is not complete yet: stop and keep
                        // everything from offset.
                        if (!done || buffer.Length - pos < remaining) break; // incomplete: wait for more bytes

                        byte[] packet = new byte[remaining];
                        Array.Copy(buffer, pos, packet, 0, remaining);
                        framed.Add(new System.Collections.Generic.KeyValuePair<byte, byte[]>(buffer[offset], packet));
                        offset = pos + remaining;
                    }
                    // Rebuilds rx with only the unconsumed bytes; e.g. two whole packets plus 3
                    // bytes of a third leave just those 3 bytes.
                    session.rx.SetLength(0);
                    session.rx.Write(buffer, offset, buffer.Length - offset); // keep partial tail for next read
                }

                foreach (System.Collections.Generic.KeyValuePair<byte, byte[]> frame in framed)
                    DispatchPacket(session, frame.Key, frame.Value);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.SocketRxData", e);
                Closure(session, "malformed frame");
            }
        }

        private void DispatchPacket(MqttSession session, byte header, byte[] body)
        {
            onConsole?.Invoke("SOLNOTECMqtt: DispatchPacket type=" + (header >> 4) + " length=" + body.Length);

            switch (header >> 4)
            {
                case 2: // CONNACK
                    {
                        // body[0] is the session-present flag and body[1] the return code; a body
                        // shorter than 2 bytes counts as refused, with "unknown code 255".
                        int rc = body.Length > 1 ? body[1] : 0xFF;
                        if (rc != 0)
                        {
                            string reason = ConnackReason(rc);
                            try { onRefused?.Invoke(reason); }
                            catch (Exception e) { onException?.Invoke("SOLNOTECMqtt.onRefused", e); }
                            Closure(session, "broker refused: " + reason);
                        }
                        else
                        {
                            lock (_lock)
                            {
                                if (!ReferenceEquals(_session, session)) break; // superseded: no onReady/timer
                                _ready = true;
                                _lastRecv = DateTime.UtcNow;
                                _pingTimer?.Dispose();
                                // Pings at half the keep-alive, so keepAlive 60 gives an interval
                                // of 30.0. The timer is re-armed on each accepted CONNACK,
                                // replacing any earlier one.
                                _pingTimer = new SOLNOTECTimer(() => PingElapsed(session), effectiveKeepAlive() / 2.0, true, false);
                            }
                            // Outside the lock, so onReady may call Subscribe or Publish, which
                            // take _lock.
                            try { onReady?.Invoke(); }
                            catch (Exception e) { onException?.Invoke("SOLNOTECMqtt.onReady", e); }
                        }
                        break;
                    }
                case 3: // PUBLISH
                    {
                        int qos = (header >> 1) & 0x03;
                        // The topic is a 2-byte length followed by UTF-8. Example: "a/b" at QoS 1
                        // takes bytes 0..4, the packet id takes 5..6, and the payload starts at 7.
                        int topicLength = (body[0] << 8) | body[1];
                        string topic = System.Text.Encoding.UTF8.GetString(body, 2, topicLength);
                        int payloadOffset = 2 + topicLength;
                        if (qos > 0) // PUBACK echoes the packet id (QoS 2 is not acknowledged)
                        {
                            // PUBACK is 0x40, remaining length 2, then the packet id echoed as
                            // received.
                            if (qos == 1) session.Transmit(new byte[] { 0x40, 0x02, body[payloadOffset], body[payloadOffset + 1] });
                            payloadOffset += 2;
                        }
                        string payload = System.Text.Encoding.UTF8.GetString(body, payloadOffset, body.Length - payloadOffset);
                        // Runs after the PUBACK, so a dropped retained QoS 1 message is still
                        // acknowledged.
                        if ((header & 0x01) != 0 && skipRetained)
                        {
                            onConsole?.Invoke("SOLNOTECMqtt: retained PUBLISH dropped topic=" + topic + " " + payload);
                            return; // retained replay: dropped by intent
                        }
                        onConsole?.Invoke("SOLNOTECMqtt: PUBLISH topic=" + topic + " " + payload);
                        try { onMessage?.Invoke(topic, payload); }
                        catch (Exception e) { onException?.Invoke("SOLNOTECMqtt.onMessage", e); }
                        break;
                    }
                case 9: // SUBACK: return code 0x80 is a failure
                    {
                        // Bytes 0-1 hold the packet id; each later byte is one filter's result (0,
                        // 1 or 2 is the granted QoS, 0x80 is failure). This client sends one
                        // filter per SUBSCRIBE.
                        for (int n = 2; n < body.Length; n++)
                        {
                            if (body[n] == 0x80)
                            {
                                try { onError?.Invoke("subscribe refused (packet id " + ((body[0] << 8) | body[1]) + ")"); }
                                catch (Exception e) { onException?.Invoke("SOLNOTECMqtt.onError", e); }
                            }
                        }
                        break;
                    }
                case 13: // PINGRESP
                    // Only CONNACK and PINGRESP refresh _lastRecv; incoming PUBLISHes do not count
                    // toward the timeout in PingElapsed.
                    _lastRecv = DateTime.UtcNow;
                    break;
            }
        }

        private string ConnackReason(int rc)
        {
            onConsole?.Invoke("SOLNOTECMqtt: CONNACK rc=" + rc);

            switch (rc)
            {
                case 1: return "unacceptable protocol version";
                case 2: return "identifier rejected";
                case 3: return "server unavailable";
                case 4: return "bad user name or password";
                case 5: return "not authorized";
                default: return "unknown code " + rc;
            }
        }

        private void SocketError(MqttSession session, string error)
        {
            onConsole?.Invoke("SOLNOTECMqtt: SocketError error=" + error);

            bool opened;
            lock (_lock)
            {
                opened = _transportStarted;
            }
            // An error before the socket opened ends the session here.
            if (!opened)
            {
                Closure(session, "socket error: " + error);
            }
        }

        private void Closure(MqttSession session, string why)
        {
            onConsole?.Invoke("SOLNOTECMqtt: Closure why=" + why);

            SOLNOTECTimer pingTimer;
            lock (_lock)
            {
                // Ignore callbacks from a superseded session, and tear down
                // exactly once per session.
                if (!ReferenceEquals(_session, session) || _closeNotified) return;
                // Set inside the same lock as the check, so racing callers (timer, socket error,
                // bad frame) tear down only once.
                _closeNotified = true;
                _ready = false;
                pingTimer = _pingTimer;
                _pingTimer = null;
                // Cleared before any callback runs, so onClosed can call Link without this
                // teardown touching the new session.
                _session = null;
            }
            pingTimer?.Dispose();
            // Before Shutdown, so the socket's own close event cannot re-enter here.
            session.Detach();

            try
            {
                session.Shutdown();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.Closure", e);
            }

            try
            {
                // Null for a websocket session, or when transportClosed reported that the caller's
                // connection was already gone.
                session.dropTransport?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.dropTransport", e);
            }

            // Fire WITHOUT holding the lock, so the device can safely re-enter
            // via Link()/Close().
            try
            {
                onClosed?.Invoke(why);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMqtt.onClosed", e);
            }
        }

        // SigV4 signing helpers

        private byte[] Sha256Bytes(string text)
        {
            onConsole?.Invoke("SOLNOTECMqtt: Sha256Bytes");

            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private byte[] HmacBytes(byte[] key, string text)
        {
            onConsole?.Invoke("SOLNOTECMqtt: HmacBytes");

            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private string HexLower(byte[] bytes)
        {
            onConsole?.Invoke("SOLNOTECMqtt: HexLower");

            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("x2")); // SigV4 wants lower-case hex
            }
            return hex.ToString();
        }

        private sealed partial class MqttSession
        {
            public CPLLCWS ws;
            public Func<byte[], bool> sendFrame;
            public Action dropTransport;
            public readonly MemoryStream rx = new MemoryStream();
        }
    }
}
