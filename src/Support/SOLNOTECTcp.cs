/*
 * Keeps one TCP (optionally TLS) client connection alive on a background worker, and separately
 * runs a TCP server that serves one accepted client at a time. Both classes report everything
 * through public delegate fields. In the client, Link starts a worker running Run, which calls
 * OpenConnection, then ConnectionLoop until the link drops, then CloseConnection, and optionally
 * waits and retries, while TxSend writes on the same stream from caller threads. A session counter
 * ties each worker to the Link call that started it, so an outdated worker cannot replace or close
 * a newer connection. In the listener, ListenLoop accepts clients and gives each to HandleClient
 * on its own thread, and a newer client closes the older one.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Runtime.InteropServices;


namespace SOLNOTEC.Support
{
    /// <summary>
    /// The gate lock guards socket and stream, and txGate serializes writes. The stop event wakes
    /// the worker out of its connect wait and its reconnect delay.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<Exception> onInvalidAddress;
        /// <summary>
        /// Each invocation gets its own copy of one received chunk, so the handler may keep it.
        /// Chunk boundaries follow the reads, not any message framing.
        /// </summary>
        public Action<byte[]> onRx;
        public Action<string> onRxTrim;
        public Action onConnected;
        public Action onDisconnected;
        public Action onReconnecting;
        public Action onReconnected;
        /// <summary>
        /// Invoked from the worker thread once a connection has been quiet for heartbeatInterval
        /// seconds. It fires only once per quiet period: any received data re-arms it.
        /// </summary>
        public Action onHeartbeat;

        private readonly object gate = new object();
        private readonly object txGate = new object();
        /// <summary>
        /// Set by StopWorker to cut short a pending connect wait or reconnect delay, and reset by
        /// Link before a new worker starts.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// Set by the worker after its first connect attempt or when the session ends, which
        /// releases the wait in Link.
        /// </summary>
        private readonly ManualResetEvent ready = new ManualResetEvent(false);

        private string ip;
        private int port;
        private TcpClient socket;
        private Stream stream;

        private Thread worker;

        private volatile bool linked;
        /// <summary>
        /// Incremented by every Link and every StopWorker. A worker captures the value it was
        /// started with and acts only while the two still match.
        /// </summary>
        private int session;
        private volatile bool disposed;

        /// <summary>
        /// Keep-alive idle time and probe interval in seconds, converted to milliseconds in
        /// SetKeepAlive.
        /// </summary>
        public int keepAliveStart { get; set; } = 10;
        public int keepAliveRepeat { get; set; } = 10;
        /// <summary>
        /// Seconds allowed for the TCP connect, also used as the read timeout during the TLS
        /// handshake.
        /// </summary>
        public int connectTimeout { get; set; } = 10;
        /// <summary>
        /// Seconds the worker waits between attempts when autoReconnect is set. The wait ends early
        /// when stop is set.
        /// </summary>
        public int reconnectDelay { get; set; } = 5;
        /// <summary>
        /// Seconds, applied to the network stream underneath any TLS stream.
        /// </summary>
        public int writeTimeout { get; set; } = 10;

        // A value of 0 disables heartbeats.
        public int heartbeatInterval { get; set; } = 0;
        /// <summary>
        /// Extra quiet seconds tolerated after the heartbeat fires. With interval 30 and timeout
        /// 15, the heartbeat fires at 30 s of silence and the connection is dropped at 45 s.
        /// </summary>
        public int heartbeatTimeout { get; set; } = 15;

        public bool traceRx { get; set; } = true;

        public bool useTls { get; set; } = false;
        /// <summary>
        /// Host name checked against the server certificate. When it is blank, the connect address
        /// ip is used instead.
        /// </summary>
        public string tlsHost { get; set; } = null;

        public bool autoReconnect { get; set; } = false;

        public bool isLinked => linked;

        /// <summary>
        /// Reads the shared fields under gate. Connected is the state from the last socket
        /// operation, and any exception reading it is reported as false.
        /// </summary>
        public bool isConnected
        {
            get
            {
                lock (gate)
                {
                    try
                    {
                        return socket != null && stream != null && socket.Connected;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when disposed or when the address is blank. With waitForFirstAttempt it
        /// blocks until the first attempt finishes, or at most connectTimeout + 2 seconds (doubled
        /// connect part with TLS, so 10 gives 22 s), and returns whether a connection exists.
        /// Without it, it returns true as soon as the worker starts.
        /// </summary>
        public bool Link(string ipAddress, int ipPort, bool waitForFirstAttempt = true)
        {
            onConsole?.Invoke(string.Format("SOLNOTECTcp: Link requested for {0}:{1}", ipAddress, ipPort));

            if (disposed)
            {
                onException?.Invoke("SOLNOTECTcp: Link", new ObjectDisposedException("SOLNOTECTcp"));
                return false;
            }

            // Runs before the address check, so even a rejected Link tears down the previous
            // worker and connection.
            StopWorker();

            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                onInvalidAddress?.Invoke(new ArgumentException("ipAddress"));
                return false;
            }

            ip = ipAddress.Trim();
            port = ipPort;

            // Resetting stop keeps the new worker's waits from ending at once, and resetting ready
            // makes the wait below wait for this session's signal.
            stop.Reset();
            ready.Reset();

            linked = true;
            // Set linked before taking the new number, since IsCurrentSession needs both. The
            // number is captured by value, so the lambda passes this session and not a later one.
            var thisSession = Interlocked.Increment(ref session);

            worker = new Thread(() => Run(thisSession))
            {
                IsBackground = true,
                Name = string.Format("SOLNOTECTcp:{0}:{1}", ip, port)
            };

            worker.Start();

            if (!waitForFirstAttempt)
                return true;

            ready.WaitOne(TimeSpan.FromSeconds((useTls ? connectTimeout * 2 : connectTimeout) + 2));
            return isConnected;
        }

        /// <summary>
        /// Becomes false as soon as UnLink clears linked or any later Link or StopWorker advances
        /// the counter.
        /// </summary>
        private bool IsCurrentSession(int expectedSession)
        {
            return linked && expectedSession == Volatile.Read(ref session);
        }

        /// <summary>
        /// Keeps exceptions thrown by user handlers from ending the worker loop, reporting them
        /// through onException instead.
        /// </summary>
        private void SafeCallback(Action callback, string name)
        {
            try
            {
                if (callback != null)
                    callback();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp: callback " + name, ex);
            }
        }

        /// <summary>
        /// Each pass makes one connection attempt. On success it reads until the link drops, then
        /// closes, then either stops or, with autoReconnect, waits reconnectDelay and tries again.
        /// Without autoReconnect, a failed first attempt reports onDisconnected once and ends the
        /// session.
        /// </summary>
        private void Run(int expectedSession)
        {
            // Only the first attempt passes true to OpenConnection, so onInvalidAddress fires at
            // most once per session. hadConnection separates onReconnected from the first connect.
            var firstAttempt = true;
            var hadConnection = false;
            var retryCount = 0;

            try
            {
                while (IsCurrentSession(expectedSession))
                {
                    var connected = OpenConnection(firstAttempt, expectedSession);

                    if (firstAttempt)
                    {
                        firstAttempt = false;

                        // A worker whose session was superseded must not set ready, because the
                        // newer Link is waiting on the same event.
                        if (IsCurrentSession(expectedSession))
                            ready.Set();
                    }

                    if (connected)
                    {
                        retryCount = 0;
                        if (hadConnection)
                            SafeCallback(onReconnected, "onReconnected");

                        hadConnection = true;
                        ConnectionLoop(expectedSession);
                        // Closes only while the session still matches, so a newer session's
                        // connection is left alone.
                        CloseConnection(expectedSession);

                        if (!IsCurrentSession(expectedSession))
                            break;

                        onConsole?.Invoke(string.Format("SOLNOTECTcp: disconnected from {0}:{1}", ip, port));
                        SafeCallback(onDisconnected, "onDisconnected");
                    }
                    else if (!autoReconnect && IsCurrentSession(expectedSession))
                    {
                        // Failed attempt without retrying: the session ends after this, so the
                        // caller hears onDisconnected exactly once.
                        SafeCallback(onDisconnected, "onDisconnected");
                    }

                    if (!autoReconnect || !IsCurrentSession(expectedSession))
                        break;

                    retryCount++;
                    onConsole?.Invoke(string.Format("SOLNOTECTcp: reconnecting to {0}:{1}, retry {2}, delay {3}s", ip, port, retryCount, reconnectDelay));
                    SafeCallback(onReconnecting, "onReconnecting");

                    // WaitOne returns true when StopWorker sets stop, ending the delay at once
                    // instead of after reconnectDelay seconds.
                    if (stop.WaitOne(TimeSpan.FromSeconds(reconnectDelay)))
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp: Run", ex);
            }
            finally
            {
                // Only the worker of the current session clears linked and the connection. Setting
                // ready here also releases a waiting Link when Run ended by exception before the
                // first attempt signalled.
                if (expectedSession == Volatile.Read(ref session))
                {
                    linked = false;
                    CloseConnection(expectedSession);
                    ready.Set();
                }

                onConsole?.Invoke(string.Format("SOLNOTECTcp: session ended for {0}:{1}", ip, port));
            }
        }

        /// <summary>
        /// Returns true only after the connection is stored as the shared socket and stream. Every
        /// failure path closes the candidate socket and returns false, with host-not-found passed
        /// to onInvalidAddress only when sendInvalidAddress is true.
        /// </summary>
        private bool OpenConnection(bool sendInvalidAddress, int expectedSession)
        {
            onConsole?.Invoke(string.Format("SOLNOTECTcp: connecting to {0}:{1}", ip, port));

            // Checked against the session, so it clears only this session's leftover connection
            // before a retry.
            CloseConnection(expectedSession);

            TcpClient candidateSocket = null;

            try
            {
                candidateSocket = new TcpClient();

                // BeginConnect still resolves host names internally. If that resolution
                // fails synchronously, EndConnect throws SocketException HostNotFound.
                var connectResult = candidateSocket.BeginConnect(ip, port, null, null);
                // WaitAny returns 0 when the connect completes, 1 when stop is set, and
                // WaitHandle.WaitTimeout after connectTimeout seconds, so any value other than 0
                // abandons the attempt.
                var completed = WaitHandle.WaitAny(new WaitHandle[]
                {
                    connectResult.AsyncWaitHandle,
                    stop
                }, TimeSpan.FromSeconds(connectTimeout));

                if (completed != 0)
                {
                    onConsole?.Invoke(completed == 1 ? "SOLNOTECTcp: connect aborted" : "SOLNOTECTcp: connect timed out");
                    try { candidateSocket.Close(); } catch { }
                    return false;
                }

                // Raises SocketException here when the connect was refused or the host was not
                // found.
                candidateSocket.EndConnect(connectResult);
                candidateSocket.NoDelay = true;
                SetKeepAlive(candidateSocket);

                var networkStream = candidateSocket.GetStream();
                Stream activeStream = networkStream;
                // Seconds become milliseconds: the default 10 gives 10000 ms.
                networkStream.WriteTimeout = writeTimeout * 1000;

                if (useTls)
                {
                    // Bounds the handshake reads so an unresponsive server cannot hold
                    // AuthenticateAsClient forever.
                    networkStream.ReadTimeout = connectTimeout * 1000;
                    var secureStream = new SslStream(networkStream, false);

                    // Arguments are the target host for certificate name checking, no client
                    // certificates, the enabled protocol versions, and no revocation check.
                    secureStream.AuthenticateAsClient(
                        string.IsNullOrWhiteSpace(tlsHost) ? ip : tlsHost,
                        null,
                        System.Security.Authentication.SslProtocols.Tls |
                        System.Security.Authentication.SslProtocols.Tls11 |
                        System.Security.Authentication.SslProtocols.Tls12,
                        false);

                    onConsole?.Invoke(string.Format("SOLNOTECTcp: TLS authenticated using {0}/{1}", secureStream.SslProtocol, secureStream.CipherAlgorithm));
                    activeStream = secureStream;
                }

                // Reads in ConnectionLoop wait on their own one-second cycle, so the stream is set
                // back to no read timeout after the handshake.
                networkStream.ReadTimeout = Timeout.Infinite;

                // Publishes the connection only while the session still matches. A Link or UnLink
                // that ran during the connect makes this attempt discard its socket instead.
                lock (gate)
                {
                    if (!IsCurrentSession(expectedSession))
                    {
                        try { candidateSocket.Close(); } catch { }
                        return false;
                    }

                    socket = candidateSocket;
                    stream = activeStream;
                }

                onConsole?.Invoke(string.Format("SOLNOTECTcp: connected to {0}:{1}", ip, port));
                SafeCallback(onConnected, "onConnected");
                return true;
            }
            catch (SocketException ex)
            {
                try { candidateSocket?.Close(); } catch { }

                onConsole?.Invoke(string.Format("SOLNOTECTcp: connect failed to {0}:{1}, socket error {2}", ip, port, ex.SocketErrorCode));

                // Later retries of a host that cannot be resolved are only logged.
                if (sendInvalidAddress && ex.SocketErrorCode == SocketError.HostNotFound)
                    onInvalidAddress?.Invoke(ex);

                return false;
            }
            catch (ObjectDisposedException)
            {
                try { candidateSocket?.Close(); } catch { }
                return false;
            }
            catch (Exception ex) when (ex is System.Security.Authentication.AuthenticationException ||
                                       ex is IOException)
            {
                try { candidateSocket?.Close(); } catch { }
                onConsole?.Invoke(string.Format("SOLNOTECTcp: connect/TLS failed to {0}:{1}, {2}", ip, port, ex.Message));
                return false;
            }
            catch (Exception ex)
            {
                try { candidateSocket?.Close(); } catch { }
                onException?.Invoke("SOLNOTECTcp: OpenConnection", ex);
                return false;
            }
        }

        /// <summary>
        /// The events are closed only when StopWorker reports that the worker ended, because a
        /// worker still running, or the worker calling Dispose itself, may still wait on or set
        /// them.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            onConsole?.Invoke("SOLNOTECTcp: Dispose");

            if (!StopWorker())
                return;

            try { stop.Close(); } catch { }
            try { ready.Close(); } catch { }
        }

        public void UnLink()
        {
            if (disposed)
                return;

            onConsole?.Invoke("SOLNOTECTcp: UnLink");
            StopWorker();
        }

        /// <summary>
        /// Advancing the counter first makes the running worker outdated, setting stop wakes its
        /// waits, and closing the connection ends a blocked read. Returns true when there was no
        /// worker or it exited within 3 seconds, and false when called on the worker thread or when
        /// the join timed out.
        /// </summary>
        private bool StopWorker()
        {
            linked = false;
            Interlocked.Increment(ref session);
            stop.Set();
            // No session check is used here because the counter has just been advanced and would
            // no longer match the open connection.
            CloseConnection();

            var currentWorker = worker;
            worker = null;

            // The worker field is cleared before joining, so a second caller does not join the
            // same thread again.
            if (currentWorker == null)
                return true;

            // A Dispose called inside a TCP callback can run on the worker thread.
            // Do not join that same thread.
            if (ReferenceEquals(currentWorker, Thread.CurrentThread))
                return false;

            try
            {
                if (currentWorker.Join(TimeSpan.FromSeconds(3)))
                    return true;

                onConsole?.Invoke("SOLNOTECTcp: worker thread did not exit within 3 seconds");
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp: join worker", ex);
            }

            return false;
        }

        /// <summary>
        /// Closes unconditionally. Only StopWorker uses this form.
        /// </summary>
        private void CloseConnection()
        {
            lock (gate)
            {
                try { stream?.Close(); } catch { }
                try { socket?.Close(); } catch { }

                stream = null;
                socket = null;
            }
        }

        /// <summary>
        /// Ignores the call when the session has moved on, so a finishing worker cannot close a
        /// connection opened by a newer Link.
        /// </summary>
        private void CloseConnection(int expectedSession)
        {
            lock (gate)
            {
                if (expectedSession != Volatile.Read(ref session))
                    return;

                try { stream?.Close(); } catch { }
                try { socket?.Close(); } catch { }

                stream = null;
                socket = null;
            }
        }

        /// <summary>
        /// Closes only while ownerStream is still the shared stream, so a write that failed on an
        /// older connection cannot close a newer one.
        /// </summary>
        private void CloseOwnedConnection(Stream ownerStream)
        {
            lock (gate)
            {
                if (ownerStream == null || !ReferenceEquals(stream, ownerStream))
                    return;

                try { stream?.Close(); } catch { }
                try { socket?.Close(); } catch { }

                stream = null;
                socket = null;
            }
        }

        /// <summary>
        /// Sends the keep-alive values with value 0 on the current socket, and does nothing while
        /// unconnected.
        /// </summary>
        public void disableKeepAlive()
        {
            lock (gate)
                SetKeepAlive(socket, 0);
        }

        public void enableKeepAlive()
        {
            lock (gate)
                SetKeepAlive(socket, 1);
        }

        /// <summary>
        /// Turns on the socket-level keep-alive flag, then applies the timing values through the
        /// overload below.
        /// </summary>
        private void SetKeepAlive(TcpClient client)
        {
            try
            {
                if (client == null || client.Client == null)
                    return;

                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                SetKeepAlive(client, 1);
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("SOLNOTECTcp: failed to enable keepalive, " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the three 32-bit fields of the Windows keep-alive control structure: on or off,
        /// idle time in milliseconds, and probe interval in milliseconds. The defaults give 1,
        /// 10000, 10000 in 12 bytes.
        /// </summary>
        private void SetKeepAlive(TcpClient client, int value)
        {
            try
            {
                if (client == null || client.Client == null)
                    return;

                onConsole?.Invoke(string.Format(
                    "SOLNOTECTcp: set keepalive to {0} start {1} repeat {2}",
                    value,
                    keepAliveStart,
                    keepAliveRepeat));

                var size = Marshal.SizeOf(typeof(uint));
                var data = new byte[size * 3];

                Buffer.BlockCopy(BitConverter.GetBytes((uint)value), 0, data, 0, size);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)(keepAliveStart * 1000)), 0, data, size, size);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)(keepAliveRepeat * 1000)), 0, data, size * 2, size);

                // Fails on platforms without this control code. The exception is only logged, and
                // the connection keeps the keep-alive state it already had.
                client.Client.IOControl(IOControlCode.KeepAliveValues, data, null);
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("SOLNOTECTcp: failed to configure keepalive, " + ex.Message);
            }
        }

        /// <summary>
        /// Ends by return or break on peer close, read error, heartbeat timeout, a cleared
        /// connection or a session change; Run then closes and decides about reconnecting. Each
        /// pass waits at most one second for data, so these checks run at least once a second.
        /// </summary>
        private void ConnectionLoop(int expectedSession)
        {
            onConsole?.Invoke("SOLNOTECTcp: starting RX task" + (useTls ? " (TLS)" : string.Empty));

            // The character buffer is sized with GetMaxCharCount, so one full read always fits
            // when decoded.
            var buffer = new byte[16384];
            var charBuffer = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            // One decoder for the whole connection keeps an incomplete multi-byte UTF-8 sequence
            // at the end of a chunk and completes it with the next chunk.
            var decoder = Encoding.UTF8.GetDecoder();
            var lastActivity = DateTime.UtcNow;
            var heartbeatSent = false;

            // TLS cannot be safely preceded by a NetworkStream.DataAvailable or
            // Socket.Available probe. Instead, one asynchronous read remains pending
            // while the worker waits for either that read or one second of cancellation.
            IAsyncResult pendingRead = null;
            // Records which stream the pending read belongs to, so a read begun on an earlier
            // stream is never completed against the current one.
            Stream pendingReadStream = null;

            while (IsCurrentSession(expectedSession))
            {
                Socket readSocket;
                Stream activeStream;

                // Takes a snapshot under gate so that reading proceeds without holding the lock.
                lock (gate)
                {
                    if (expectedSession != Volatile.Read(ref session))
                        break;

                    readSocket = socket?.Client;
                    activeStream = stream;
                }

                // Another thread closed the connection, so the loop ends as a disconnect.
                if (readSocket == null || activeStream == null)
                    return;

                int read;

                try
                {
                    bool hasData;

                    if (useTls)
                    {
                        // Begins a new read only when none is pending for this stream. One read
                        // can stay pending across many one-second waits.
                        if (pendingRead == null || !ReferenceEquals(pendingReadStream, activeStream))
                        {
                            pendingRead = activeStream.BeginRead(buffer, 0, buffer.Length, null, null);
                            pendingReadStream = activeStream;
                        }

                        hasData = pendingRead.AsyncWaitHandle.WaitOne(1000);
                    }
                    else
                    {
                        // Waits up to 1,000,000 microseconds, which is one second. A socket also
                        // polls readable once the peer has closed, and the Read below then returns
                        // 0.
                        hasData = readSocket.Poll(1000000, SelectMode.SelectRead);
                    }

                    // No data within the second: only the heartbeat bookkeeping runs before the
                    // next pass.
                    if (!hasData)
                    {
                        // Example with interval 30 and timeout 15: the heartbeat fires once at 30
                        // s of silence, and the connection is dropped at 45 s unless data arrives.
                        if (heartbeatInterval > 0 && onHeartbeat != null)
                        {
                            var elapsed = (DateTime.UtcNow - lastActivity).TotalSeconds;

                            if (!heartbeatSent && elapsed >= heartbeatInterval)
                            {
                                heartbeatSent = true;
                                onConsole?.Invoke(string.Format("SOLNOTECTcp: firing heartbeat, quiet for {0:F1}s", elapsed));

                                try
                                {
                                    onHeartbeat();
                                }
                                catch (Exception ex)
                                {
                                    onException?.Invoke("SOLNOTECTcp: onHeartbeat", ex);
                                }
                            }
                            else if (heartbeatSent && elapsed >= heartbeatInterval + heartbeatTimeout)
                            {
                                // Breaking out makes Run close the connection and report a
                                // disconnect, reconnecting if autoReconnect is set.
                                onConsole?.Invoke(string.Format("SOLNOTECTcp: heartbeat timed out after {0}s", heartbeatTimeout));
                                break;
                            }
                        }

                        continue;
                    }

                    if (useTls)
                    {
                        // The pending result is cleared before EndRead, so an exception there
                        // never leaves a finished read to be waited on again.
                        var thisRead = pendingRead;
                        pendingRead = null;
                        read = activeStream.EndRead(thisRead);
                    }
                    else
                    {
                        read = activeStream.Read(buffer, 0, buffer.Length);
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    onConsole?.Invoke("SOLNOTECTcp: RX ended, " + ex.Message);
                    break;
                }
                catch (SocketException ex)
                {
                    onConsole?.Invoke(string.Format("SOLNOTECTcp: RX socket error {0}", ex.SocketErrorCode));
                    break;
                }
                catch (System.Security.Authentication.AuthenticationException ex)
                {
                    onConsole?.Invoke("SOLNOTECTcp: RX TLS error, " + ex.Message);
                    break;
                }
                catch (InvalidOperationException ex)
                {
                    onConsole?.Invoke("SOLNOTECTcp: RX invalid operation, " + ex.Message);
                    break;
                }

                // A zero-byte read means the peer closed the connection in an orderly way.
                if (read == 0)
                {
                    onConsole?.Invoke("SOLNOTECTcp: RX socket closed");
                    return;
                }

                // Any received data counts as activity, restarting the quiet timer and re-arming
                // the heartbeat.
                lastActivity = DateTime.UtcNow;
                heartbeatSent = false;

                if (traceRx)
                    onConsole?.Invoke(string.Format("SOLNOTECTcp: RX {0} bytes: {1}", read, BitConverter.ToString(buffer, 0, read).Replace('-', ' ')));

                try
                {
                    // The read buffer is reused on the next pass, so handlers get a copy sized to
                    // the bytes actually read.
                    var incoming = new byte[read];
                    Buffer.BlockCopy(buffer, 0, incoming, 0, read);
                    onRx?.Invoke(incoming);

                    // May return fewer characters than bytes, or none, when a multi-byte sequence
                    // is still incomplete, in which case onRxTrim is skipped.
                    var characterCount = decoder.GetChars(buffer, 0, read, charBuffer, 0);

                    if (characterCount > 0)
                        onRxTrim?.Invoke(new string(charBuffer, 0, characterCount).Trim());
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SOLNOTECTcp: RX callback failed", ex);
                }
            }
        }

        /// <summary>
        /// Appends the terminator, a carriage return by default, and drops the result of the send.
        /// </summary>
        public void TxAppend(string data, string append = "\r")
        {
            onConsole?.Invoke("SOLNOTECTcp: TxAppend " + data);
            Tx(data + append);
        }

        public void Tx(string data)
        {
            TxSend(data);
        }

        public void Tx(byte[] data)
        {
            TxSend(data);
        }

        /// <summary>
        /// Null is sent as an empty string, which succeeds without writing while connected.
        /// </summary>
        public bool TxSend(string data)
        {
            onConsole?.Invoke("SOLNOTECTcp: TxSend string " + data + "\r");
            return TxSend(Encoding.UTF8.GetBytes(data ?? string.Empty));
        }

        /// <summary>
        /// Returns false when not linked or without a stream, true for null or empty data without
        /// writing, and false when the write fails. Only txGate is held during the write, so
        /// concurrent senders do not interleave bytes while the worker and close paths are not
        /// blocked.
        /// </summary>
        public bool TxSend(byte[] data)
        {
            onConsole?.Invoke(string.Format("SOLNOTECTcp: TxSend bytes {0}", data == null ? 0 : data.Length));

            Stream tx;
            // Snapshot of the stream under gate. The write below uses this same object even if the
            // worker replaces the shared stream meanwhile.
            lock (gate)
                tx = stream;

            if (!linked || tx == null)
            {
                onConsole?.Invoke("SOLNOTECTcp: TxSend skipped, not connected: " + BitConverter.ToString(data ?? new byte[0]).Replace('-', ' ') + "\r");
                return false;
            }

            if (data == null || data.Length == 0)
                return true;

            try
            {
                lock (txGate)
                {
                    tx.Write(data, 0, data.Length);
                    tx.Flush();
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                onConsole?.Invoke("SOLNOTECTcp: TxSend failed, " + ex.Message + "\r");
                // Closing the stream also ends the worker's read, so Run then handles the
                // disconnect and any reconnect.
                CloseOwnedConnection(tx);
                return false;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcp: TxSend", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Listens on all local addresses and keeps one current client. Accepting a newer client closes
    /// the older one, and each client's disconnect is reported from its own reader thread.
    /// </summary>
    public class SOLNOTECTcpListener : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<Exception> onInvalidAddress;
        public Action<byte[]> onRx;
        public Action<string> onRxTrim;

        public Action onConnected;
        public Action onDisconnected;
        public Action<IPEndPoint> onClientConnected;
        public Action<IPEndPoint> onClientDisconnected;

        public Action onReconnecting;
        public Action onReconnected;

        private int ipPort;
        private TcpListener listener;
        private TcpClient client;
        private Thread worker;
        private volatile bool linked;

        private readonly object gate = new object();

        public bool isLinked => linked;
        public bool traceRx { get; set; } = true;

        /// <summary>
        /// Calls UnLink first, so a repeated Link replaces the previous listener. onConnected here
        /// means listening has started, and a SocketException such as a port already in use is sent
        /// to onInvalidAddress.
        /// </summary>
        public bool Link(int ipPort)
        {
            onConsole?.Invoke(string.Format("SOLNOTECTcpListener: Link requested on port {0}", ipPort));

            UnLink();

            TcpListener localListener = null;

            try
            {
                this.ipPort = ipPort;

                localListener = new TcpListener(IPAddress.Any, this.ipPort);
                localListener.Start();

                // The listener is published before linked is set and before the thread starts,
                // because ListenLoop leaves at once when it finds no listener.
                lock (gate)
                    listener = localListener;

                linked = true;

                worker = new Thread(ListenLoop)
                {
                    IsBackground = true,
                    Name = string.Format("SOLNOTECTcpListener:{0}", this.ipPort)
                };

                worker.Start();

                onConsole?.Invoke(string.Format("SOLNOTECTcpListener: listening on port {0}", this.ipPort));
                SafeCallback(onConnected, "SOLNOTECTcpListener.onConnected");

                return true;
            }
            catch (SocketException ex)
            {
                try { localListener?.Stop(); } catch { }

                lock (gate)
                    listener = null;

                linked = false;
                onInvalidAddress?.Invoke(ex);
                return false;
            }
            catch (Exception ex)
            {
                try { localListener?.Stop(); } catch { }

                lock (gate)
                    listener = null;

                linked = false;
                onException?.Invoke("SOLNOTECTcpListener: Link", ex);
                return false;
            }
        }

        public void Dispose()
        {
            UnLink();
        }

        /// <summary>
        /// Clears linked first so the loops stop at their next check, then takes the listener and
        /// client out under gate and closes them outside the lock. Stopping the listener ends a
        /// blocking accept, and closing the client ends its read; onDisconnected fires only when
        /// the listener had been linked.
        /// </summary>
        public void UnLink()
        {
            var wasLinked = linked;
            linked = false;

            TcpListener localListener;
            TcpClient localClient;
            Thread localWorker;

            lock (gate)
            {
                localListener = listener;
                localClient = client;

                listener = null;
                client = null;
            }

            // Nothing to stop: repeated UnLink or Dispose calls return quietly without logging or
            // callbacks.
            if (localListener == null && localClient == null && worker == null)
                return;

            onConsole?.Invoke("SOLNOTECTcpListener: UnLink");

            try { localListener?.Stop(); } catch { }
            try { localClient?.Close(); } catch { }

            localWorker = worker;
            worker = null;

            // Joining is skipped on the listener thread itself, which a handler calling UnLink
            // could be running on.
            if (localWorker != null && !ReferenceEquals(localWorker, Thread.CurrentThread))
            {
                try
                {
                    if (!localWorker.Join(TimeSpan.FromSeconds(3)))
                        onConsole?.Invoke("SOLNOTECTcpListener: worker thread did not exit within 3 seconds");
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SOLNOTECTcpListener: join worker", ex);
                }
            }

            if (wasLinked)
                SafeCallback(onDisconnected, "SOLNOTECTcpListener.onDisconnected");
        }

        /// <summary>
        /// Accepts clients until UnLink clears linked or stops the listener. A stopped listener
        /// makes AcceptTcpClient throw, which the catches below turn into leaving the loop.
        /// </summary>
        private void ListenLoop()
        {
            onConsole?.Invoke("SOLNOTECTcpListener: ListenLoop starting");

            try
            {
                while (linked)
                {
                    TcpListener currentListener;

                    lock (gate)
                        currentListener = listener;

                    if (currentListener == null)
                        break;

                    onConsole?.Invoke("SOLNOTECTcpListener: waiting for client");

                    TcpClient incoming;

                    try
                    {
                        incoming = currentListener.AcceptTcpClient();
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    catch (SocketException ex)
                    {
                        // An error caused by UnLink ends the loop. Otherwise it is logged and the
                        // accept is retried after a 250 ms pause rather than in a tight loop.
                        if (!linked)
                            break;

                        onConsole?.Invoke(string.Format("SOLNOTECTcpListener: AcceptTcpClient socket error {0}", ex.SocketErrorCode));
                        Thread.Sleep(250);
                        continue;
                    }

                    TcpClient oldClient;
                    bool shouldClose;

                    // The swap happens under gate. If UnLink ran during the accept, the new client
                    // is closed instead of kept.
                    lock (gate)
                    {
                        shouldClose = !linked;
                        oldClient = client;
                        client = shouldClose ? null : incoming;
                    }

                    // Closing the previous client ends the read in its HandleClient thread, whose
                    // finally block then reports its disconnect.
                    try { oldClient?.Close(); } catch { }

                    if (shouldClose)
                    {
                        try { incoming.Close(); } catch { }
                        break;
                    }

                    // Each client gets its own reader thread, leaving ListenLoop free to accept
                    // the next one.
                    var clientThread = new Thread(() => HandleClient(incoming))
                    {
                        IsBackground = true
                    };

                    clientThread.Start();
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcpListener: ListenLoop", ex);
            }
            finally
            {
                onConsole?.Invoke("SOLNOTECTcpListener: ListenLoop ended");
            }
        }

        /// <summary>
        /// Reads from one accepted client until the peer closes, an error occurs, or the client is
        /// closed by UnLink or a newer client. If the client was already replaced before this
        /// thread ran, it is only closed, and no connect or disconnect callback fires.
        /// </summary>
        private void HandleClient(TcpClient accepted)
        {
            onConsole?.Invoke("SOLNOTECTcpListener: HandleClient starting");

            IPEndPoint ip = null;
            var clientAnnounced = false;

            try
            {
                lock (gate)
                {
                    if (client != accepted)
                        return;
                }

                // Remote endpoint of the client, or null when it is not an IP endpoint. It is
                // passed to both client callbacks.
                ip = accepted.Client?.RemoteEndPoint as IPEndPoint;

                onConsole?.Invoke(string.Format("SOLNOTECTcpListener: client connected {0}", ip));
                clientAnnounced = true;
                SafeCallback(onClientConnected, ip, "SOLNOTECTcpListener.onClientConnected");

                var stream = accepted.GetStream();
                var buffer = new byte[10000];
                var charBuffer = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                var decoder = Encoding.UTF8.GetDecoder();

                int read;

                // linked is checked only between reads. A Read blocked while waiting ends when
                // UnLink or a newer client closes the connection.
                while (linked && (read = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    if (traceRx)
                        onConsole?.Invoke(string.Format("SOLNOTECTcpListener: RX {0} bytes from client", read));

                    try
                    {
                        var incoming = new byte[read];
                        Buffer.BlockCopy(buffer, 0, incoming, 0, read);
                        onRx?.Invoke(incoming);

                        var characterCount = decoder.GetChars(buffer, 0, read, charBuffer, 0);

                        if (characterCount > 0)
                            onRxTrim?.Invoke(new string(charBuffer, 0, characterCount).Trim());
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke("SOLNOTECTcpListener: RX callback failed", ex);
                    }
                }
            }
            catch (IOException ex)
            {
                if (linked)
                    onConsole?.Invoke("SOLNOTECTcpListener: client RX IO ended, " + ex.Message);
            }
            catch (SocketException ex)
            {
                if (linked)
                    onConsole?.Invoke(string.Format("SOLNOTECTcpListener: client RX socket error {0}", ex.SocketErrorCode));
            }
            catch (ObjectDisposedException)
            {
                // The client was closed by UnLink or a new client connected.
            }
            catch (Exception ex)
            {
                if (linked)
                    onException?.Invoke("SOLNOTECTcpListener: HandleClient", ex);
            }
            finally
            {
                // Clears the shared field only if it still holds this client, so a newer client is
                // not dropped.
                lock (gate)
                {
                    if (client == accepted)
                        client = null;
                }

                try { accepted.Close(); } catch { }

                // Disconnect is reported only for clients whose connect was reported, keeping the
                // two callbacks paired.
                if (clientAnnounced)
                {
                    onConsole?.Invoke(string.Format("SOLNOTECTcpListener: client disconnected {0}", ip));
                    SafeCallback(onClientDisconnected, ip, "SOLNOTECTcpListener.onClientDisconnected");
                }
            }
        }

        /// <summary>
        /// Keeps exceptions from user handlers out of the listener threads, reporting them through
        /// onException under the given name.
        /// </summary>
        private void SafeCallback(Action callback, string name)
        {
            if (callback == null)
                return;

            try
            {
                callback();
            }
            catch (Exception ex)
            {
                onException?.Invoke(name, ex);
            }
        }

        /// <summary>
        /// Same as the overload above for callbacks that take the client endpoint.
        /// </summary>
        private void SafeCallback(Action<IPEndPoint> callback, IPEndPoint value, string name)
        {
            if (callback == null)
                return;

            try
            {
                callback(value);
            }
            catch (Exception ex)
            {
                onException?.Invoke(name, ex);
            }
        }
    }
}
