/*
 * Speaks the websocket protocol directly over a TcpClient stream, wrapped in an SslStream for wss.
 * Connect writes the HTTP upgrade request and checks the 101 status line and the accept hash.
 * Receive then runs on one thread: it parses frame headers, unmasks payloads, appends data frames
 * until FIN, and answers pings and the peer's close itself. Sends, pongs, pings and close frames
 * all pass through WriteFrame under writeLock, so frames written from different threads never
 * interleave. The volatile state field ties Close, Receive and Abort together, and peerClosed lets
 * Close wait for Receive to see the peer's reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Lets the socket be released apart from the state handling; ClientSocketTransport's ReleaseSocket
/// only disposes the stream and the client.
/// </summary>
internal interface IClientSocket
{
    void ReleaseSocket();
}

/// <summary>
/// CPLLCWS's own RFC 6455 client over a TCP stream, TLS for wss (UseOwnClient true).
/// </summary>
internal sealed class ClientSocketTransport : IWebSocketTransport, IClientSocket
{
    private readonly Action<string> onConsole;
    /// <summary>
    /// Serializes whole frames: the sender, the ping caller and the receive thread (pongs and close
    /// replies) all write to one stream.
    /// </summary>
    private readonly object writeLock = new object();
    /// <summary>
    /// Set once the peer's close has been read, or once Receive leaves while the connection is no
    /// longer open; Close waits on it.
    /// </summary>
    private readonly ManualResetEventSlim peerClosed = new ManualResetEventSlim();
    private TcpClient client;
    private Stream stream;
    /// <summary>
    /// The thread currently inside Receive, null otherwise; Close uses it to decide whether waiting
    /// on peerClosed can ever end.
    /// </summary>
    private Thread receiver;
    /// <summary>
    /// Moves from None to Connecting to Open, then to CloseSent, CloseReceived, Closed or Aborted;
    /// volatile because several threads read and write it.
    /// </summary>
    private volatile WebSocketState state = WebSocketState.None;
    /// <summary>
    /// Initialised at construction, so silence measured before any frame arrives counts from
    /// creation, not from clock zero.
    /// </summary>
    private long lastActivity = TransportClock.Milliseconds();

    public ClientSocketTransport(Action<string> onConsole)
    {
        this.onConsole = onConsole;
    }

    /// <summary>
    /// TCP connect, TLS for wss, then the opening handshake; throws SocketException, IOException,
    /// AuthenticationException, a cancel on timeout, or WebSocketException when the server refuses the upgrade.
    /// </summary>
    public void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken token)
    {
        state = WebSocketState.Connecting;
        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // One linked source bounds TCP connect, TLS and handshake together by timeoutSeconds,
            // while the caller's token can still cancel early; expiry surfaces as a cancellation
            // exception.
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            client = new TcpClient();
            client.ConnectAsync(uri.Host, uri.Port, cts.Token).AsTask().GetAwaiter().GetResult();
            stream = client.GetStream();
            if (uri.Scheme == "wss")
            {
                // With false, disposing the SslStream also disposes the network stream; stream is
                // replaced so every later read and write goes through TLS.
                SslStream tls = new SslStream(stream, false);
                stream = tls;
                // IdnHost is the ASCII form of the host name, used for the TLS server name and
                // certificate match.
                tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.IdnHost }, cts.Token).GetAwaiter().GetResult();
            }

            // A fresh random 16-byte key for each handshake; the server has to return a hash of it
            // in Sec-WebSocket-Accept.
            string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            StringBuilder request = new StringBuilder();
            // Authority keeps a non-default port in the Host line; PathAndQuery is "/" for a bare
            // host URL.
            request.Append("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\n");
            request.Append("Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: " + key + "\r\n");
            if (!string.IsNullOrEmpty(subProtocol))
            {
                request.Append("Sec-WebSocket-Protocol: " + subProtocol + "\r\n");
            }
            // Caller headers follow the fixed ones unchecked, one line each; the appended blank
            // line then ends the request head.
            foreach (KeyValuePair<string, string> header in headers)
            {
                request.Append(header.Key + ": " + header.Value + "\r\n");
            }
            byte[] head = Encoding.ASCII.GetBytes(request.Append("\r\n").ToString());
            stream.WriteAsync(head, 0, head.Length, cts.Token).GetAwaiter().GetResult();

            // The response head, byte by byte: the server's first frames may follow in the same segment.
            StringBuilder response = new StringBuilder();
            byte[] one = new byte[1];
            while (!response.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                stream.ReadExactlyAsync(one, cts.Token).AsTask().GetAwaiter().GetResult();
                response.Append((char)one[0]);
            }
            string[] lines = response.ToString().Split("\r\n");
            // Any status other than 101, for example a 401 or a redirect, counts as a refusal; the
            // status line is kept in the exception message.
            if (!lines[0].StartsWith("HTTP/1.1 101", StringComparison.Ordinal))
            {
                throw new WebSocketException(WebSocketError.NotAWebSocket, "upgrade refused: " + lines[0]);
            }
            // The expected value is the Base64 SHA-1 of the key joined to the fixed GUID; a header
            // line matches when its text after the 21-character name "Sec-WebSocket-Accept:" trims
            // to that value.
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            if (!Array.Exists(lines, l => l.StartsWith("Sec-WebSocket-Accept:", StringComparison.OrdinalIgnoreCase) && l.Substring(21).Trim() == accept))
            {
                throw new WebSocketException(WebSocketError.HeaderError, "upgrade without a valid Sec-WebSocket-Accept");
            }
        }
        // Open is reached only after a verified handshake; if Connect throws, state stays
        // Connecting and the caller disposes the transport.
        state = WebSocketState.Open;
        lastActivity = TransportClock.Milliseconds();
        onConsole?.Invoke("w: connected " + uri.Host + ":" + uri.Port);
    }

    /// <summary>
    /// Opcode 1 marks text; CPLLCWS passes UTF-8 bytes, and each call goes out as a single frame
    /// with FIN set.
    /// </summary>
    public void SendText(byte[] data, int timeoutSeconds, CancellationToken token)
    {
        WriteFrame(0x1, data, timeoutSeconds, token);
    }

    /// <summary>
    /// Opcode 2 marks binary, likewise sent whole in one frame.
    /// </summary>
    public void SendBinary(byte[] data, int timeoutSeconds, CancellationToken token)
    {
        WriteFrame(0x2, data, timeoutSeconds, token);
    }

    /// <summary>
    /// Reads frames until one whole message is in target; answers pings; false with the reason when the
    /// peer closes (its close answered), throws on a drop.
    /// </summary>
    public bool Receive(MemoryStream target, CancellationToken token, out string error)
    {
        // Recorded so that Close, called from another thread, knows a reader exists that will see
        // the peer's close.
        receiver = Thread.CurrentThread;
        try
        {
            while (true)
            {
                // Byte 0 carries FIN and the opcode; byte 1 carries the mask bit and a 7-bit
                // length.
                byte[] head = Read(2, token);
                int size = head[1] & 0x7F;
                long length = size;
                // A 7-bit value of 126 means a 2-byte big-endian length follows, and 127 means an
                // 8-byte one; for example the bytes 0x01 0x2C give 300.
                if (size >= 126)
                {
                    length = 0;
                    foreach (byte b in Read(size == 126 ? 2 : 8, token)) length = (length << 8) | b;
                }
                // A set mask bit means a 4-byte key precedes the payload, and each payload byte is
                // XORed with key[n % 4].
                byte[] mask = (head[1] & 0x80) != 0 ? Read(4, token) : null;
                byte[] payload = Read((int)length, token);
                for (int n = 0; mask != null && n < payload.Length; n++) payload[n] ^= mask[n % 4];
                // Every frame counts as activity, pongs included; this is how a Ping refreshes the
                // silence clock once its pong arrives.
                lastActivity = TransportClock.Milliseconds();

                switch (head[0] & 0x0F)
                {
                    case 0x8: // close: answered with its code unless ours went first
                        // Open means the peer started closing, so its status code is echoed back,
                        // or an empty body if it sent none, within 5 s. After our own Close the
                        // state is CloseSent and no reply goes out.
                        if (state == WebSocketState.Open)
                        {
                            state = WebSocketState.CloseReceived;
                            WriteFrame(0x8, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0], 5, CancellationToken.None);
                        }
                        state = WebSocketState.Closed;
                        peerClosed.Set();
                        // The status code is the first two bytes big-endian, for example 0x03 0xE8
                        // reads as 1000, and the UTF-8 reason follows.
                        error = "closed by peer: " + (payload.Length >= 2 ? (payload[0] << 8 | payload[1]) + " " + Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : "no status");
                        return false;
                    case 0x9: // ping
                        // The pong echoes the ping's payload and is written from this receiving
                        // thread under writeLock.
                        WriteFrame(0xA, payload, 5, CancellationToken.None);
                        break;
                    case 0xA: // pong
                        break;
                    // Continuation frames append to the same target, so a fragmented message
                    // builds up until a frame with FIN set; a ping between fragments does not
                    // disturb it.
                    default: // text, binary, continuation
                        target.Write(payload, 0, payload.Length);
                        if ((head[0] & 0x80) != 0)
                        {
                            error = null;
                            return true;
                        }
                        break;
                }
            }
        }
        finally
        {
            // Runs on return and on a drop alike; without the Set, a Close waiting on a reader
            // that died would sit out its full 5 s.
            receiver = null;
            if (state != WebSocketState.Open)
            {
                peerClosed.Set(); // a Close() waiting for the peer's close waits no more
            }
        }
    }

    /// <summary>Exactly count bytes; a stream that ends first throws EndOfStreamException (an IOException): a drop.</summary>
    private byte[] Read(int count, CancellationToken token)
    {
        // count comes from the frame header, so a whole payload is held in memory at once.
        byte[] buffer = new byte[count];
        stream.ReadExactlyAsync(buffer, token).AsTask().GetAwaiter().GetResult();
        return buffer;
    }

    /// <summary>One masked frame with FIN set, as a client sends it.</summary>
    private void WriteFrame(int opcode, byte[] payload, int timeoutSeconds, CancellationToken token)
    {
        MemoryStream frame = new MemoryStream();
        // 0x80 sets FIN; the opcode fills the low bits.
        frame.WriteByte((byte)(0x80 | opcode));
        // Below 126 the length fits next to the mask bit; for example a 5-byte payload gives a
        // second byte of 0x85.
        if (payload.Length < 126)
        {
            frame.WriteByte((byte)(0x80 | payload.Length));
        }
        else
        {
            // Up to 65535 bytes uses marker 126 and two length bytes, larger uses 127 and eight,
            // written most significant first; 300 bytes gives 0xFE 0x01 0x2C.
            int size = payload.Length <= 0xFFFF ? 2 : 8;
            frame.WriteByte((byte)(0x80 | (size == 2 ? 126 : 127)));
            for (int n = size - 1; n >= 0; n--) frame.WriteByte((byte)((long)payload.Length >> (8 * n)));
        }
        // A new random mask for each frame; every client frame is masked, control frames included.
        byte[] mask = RandomNumberGenerator.GetBytes(4);
        frame.Write(mask, 0, 4);
        for (int n = 0; n < payload.Length; n++) frame.WriteByte((byte)(payload[n] ^ mask[n % 4]));

        // The timeout covers the write only, not the wait for writeLock.
        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            // The frame is built in full before locking, so the lock spans one write call.
            lock (writeLock)
            {
                stream.WriteAsync(frame.GetBuffer(), 0, (int)frame.Length, cts.Token).GetAwaiter().GetResult();
            }
        }
    }

    /// <summary>
    /// Sends an empty ping. Nothing waits for the pong here; Receive records it as activity when it
    /// arrives.
    /// </summary>
    public void Ping(int timeoutSeconds)
    {
        WriteFrame(0x9, new byte[0], timeoutSeconds, CancellationToken.None);
    }

    /// <summary>
    /// Keeps Closed after a finished close handshake and marks anything else Aborted; releasing the
    /// socket makes a blocked Receive end with an exception.
    /// </summary>
    public void Abort()
    {
        if (state != WebSocketState.Closed)
        {
            state = WebSocketState.Aborted;
        }
        ReleaseSocket();
    }

    public long LastActivity()
    {
        return lastActivity;
    }

    public string State()
    {
        return state.ToString();
    }

    /// <summary>
    /// Only Open counts, so once a close starts in either direction, CPLLCWS stops sending and its
    /// receive loop ends.
    /// </summary>
    public bool IsOpen()
    {
        return state == WebSocketState.Open;
    }

    /// <summary>
    /// Closing handshake, best effort: sends close (1000) and, while another thread receives, waits up to
    /// 5 s for the peer's close.
    /// </summary>
    public void Close()
    {
        // Only an open connection starts the handshake; a repeat call, or a call after the peer
        // has closed, returns at once.
        if (state != WebSocketState.Open)
        {
            return;
        }
        // Set before writing, so a close that arrives meanwhile is not answered a second time by
        // Receive.
        state = WebSocketState.CloseSent;
        try
        {
            WriteFrame(0x8, new byte[] { 0x03, 0xE8 }, 5, CancellationToken.None);
            Thread reading = receiver;
            // A Close called on the receive thread itself could never see peerClosed set while it
            // blocks there, and with no reader nothing would read the reply, so both cases skip
            // the wait.
            if (reading != null && reading != Thread.CurrentThread)
            {
                peerClosed.Wait(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception e)
        {
            // Failures are only logged, so Close itself does not throw for a failed write or wait.
            onConsole?.Invoke("w: close failed: " + e.Message);
        }
    }

    /// <summary>
    /// Disposes the TLS or network stream first, then the client; the null checks cover a transport
    /// that never connected.
    /// </summary>
    public void ReleaseSocket()
    {
        stream?.Dispose();
        client?.Dispose();
    }

    /// <summary>
    /// Dispose is Abort, so a disposed transport reports Aborted unless it had already closed
    /// cleanly.
    /// </summary>
    public void Dispose()
    {
        Abort();
    }
}
