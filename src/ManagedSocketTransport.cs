/*
 * Adapts ClientWebSocket to the blocking IWebSocketTransport contract by waiting on each async
 * call with a timeout-linked token. Connect builds a fresh socket with the given headers and
 * subprotocol and publishes it under sync before connecting, so Abort or ReleaseSocket from
 * another thread can act on it mid-connect. Receive collects 8 KB reads into one message. Liveness
 * rests on the socket's own keep-alive: Ping only marks activity while the socket is open.
 * lastActivity is refreshed on connect, on each received chunk and by Ping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;

/// <summary>
/// IsOpen delegates to IsSocketOpen, and the constructor takes its lock object from CreateSyncRoot.
/// </summary>
internal interface IManagedSocket
{
    bool IsSocketOpen();
    
    object CreateSyncRoot();
    
    void ReleaseSocket();
}

/// <summary>
/// CPLLCWS's transport on System.Net.WebSockets.ClientWebSocket (UseOwnClient false).
/// </summary>
internal sealed class ManagedSocketTransport : IWebSocketTransport, IManagedSocket
{
    private readonly Action<string> onConsole;
    /// <summary>
    /// Guards the assignment and disposal of socket; readers elsewhere take a local copy instead of
    /// locking.
    /// </summary>
    private readonly object sync;
    private ClientWebSocket socket;
    /// <summary>
    /// Construction time, so silence is measured from creation until a connect or a message.
    /// </summary>
    private long lastActivity = TransportClock.Milliseconds();

    public ManagedSocketTransport(Action<string> onConsole)
    {
        this.onConsole = onConsole;
        sync = CreateSyncRoot();
    }

    /// <summary>Opens the websocket; throws what ConnectAsync throws (WebSocketException, or a cancel on timeout).</summary>
    public void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken token)
    {
        // A new ClientWebSocket for each Connect, since one instance can be connected only once.
        ClientWebSocket ws = new ClientWebSocket();
        foreach (KeyValuePair<string, string> header in headers)
        {
            // The headers land on the handshake request; CPLLCWS passes its own copy, so later
            // SetRequestHeader calls do not touch this loop.
            ws.Options.SetRequestHeader(header.Key, header.Value);
        }
        if (!string.IsNullOrEmpty(subProtocol))
        {
            ws.Options.AddSubProtocol(subProtocol);
        }
        // ClientWebSocket has no ping call: it pings on its own and aborts when no pong comes within this time.
        ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(timeoutSeconds);
        lock (sync)
        {
            // Published before ConnectAsync, so Abort, State and ReleaseSocket already see a
            // socket that is still connecting.
            socket = ws;
        }
        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            ws.ConnectAsync(uri, cts.Token).GetAwaiter().GetResult();
        }
        lastActivity = TransportClock.Milliseconds();
        onConsole?.Invoke("j: connected " + uri.Host + ":" + uri.Port + ", subprotocol " + ws.SubProtocol);
    }

    public void SendText(byte[] data, int timeoutSeconds, CancellationToken token)
    {
        Send(data, WebSocketMessageType.Text, timeoutSeconds, token);
    }

    public void SendBinary(byte[] data, int timeoutSeconds, CancellationToken token)
    {
        Send(data, WebSocketMessageType.Binary, timeoutSeconds, token);
    }

    /// <summary>
    /// Each message goes out whole, with endOfMessage true; ClientWebSocket allows one send at a
    /// time, which CPLLCWS's _sendLock provides.
    /// </summary>
    private void Send(byte[] data, WebSocketMessageType type, int timeoutSeconds, CancellationToken token)
    {
        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            socket.SendAsync(new ArraySegment<byte>(data), type, true, cts.Token).GetAwaiter().GetResult();
        }
    }

    /// <summary>Reads one whole message into target; false with the reason when the peer closes, throws on a drop.</summary>
    public bool Receive(MemoryStream target, CancellationToken token, out string error)
    {
        // Read in 8192-byte chunks; a larger message arrives over several reads, each appended to
        // target.
        byte[] buffer = new byte[8192];
        while (true)
        {
            WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).GetAwaiter().GetResult();
            lastActivity = TransportClock.Milliseconds();
            // After a Close result the socket is in CloseReceived, and CPLLCWS's following Close()
            // call completes the handshake.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close without a status leaves the code empty, since a null int? concatenates
                // as nothing.
                error = "closed by peer: " + (int?)result.CloseStatus + " " + result.CloseStatusDescription;
                return false;
            }
            // Appends this chunk and keeps reading until EndOfMessage, so one call returns exactly
            // one message.
            target.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                error = null;
                return true;
            }
        }
    }

    /// <summary>An open socket has answered the pings that ClientWebSocket sends on its own (see Connect).</summary>
    public void Ping(int timeoutSeconds)
    {
        // Refreshing lastActivity here keeps CPLLCWS's silence check from aborting an idle but
        // open connection; a dead one is caught by the keep-alive instead, which makes IsOpen
        // false.
        if (IsOpen())
        {
            lastActivity = TransportClock.Milliseconds();
        }
    }

    public void Abort()
    {
        // ClientWebSocket.Abort cancels pending operations, so a blocked Receive throws; there is
        // nothing to abort before the first Connect.
        socket?.Abort();
    }

    public long LastActivity()
    {
        return lastActivity;
    }

    public string State()
    {
        // A local copy, because socket can be replaced concurrently; "None" stands in for a
        // transport that has no socket yet.
        ClientWebSocket ws = socket;
        return ws == null ? "None" : ws.State.ToString();
    }

    public bool IsOpen()
    {
        return IsSocketOpen();
    }

    /// <summary>Closing handshake, best effort: waits for the peer's close up to 5 s.</summary>
    public void Close()
    {
        ClientWebSocket ws = socket;
        // CloseReceived is included so the handshake is completed when the peer closed first;
        // sockets that are already CloseSent, Closed or Aborted are left alone.
        if (ws == null || (ws.State != WebSocketState.Open && ws.State != WebSocketState.CloseReceived))
        {
            return;
        }
        try
        {
            // A fixed 5 s limit, independent of SendTimeout; an expiry ends up in the catch below
            // and is only logged.
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cts.Token).GetAwaiter().GetResult();
            }
        }
        catch (Exception e)
        {
            onConsole?.Invoke("j: close failed: " + e.Message);
        }
    }

    /// <summary>
    /// A local copy guards against a concurrent swap; only the Open state counts.
    /// </summary>
    public bool IsSocketOpen()
    {
        ClientWebSocket ws = socket;
        return ws != null && ws.State == WebSocketState.Open;
    }

    public object CreateSyncRoot()
    {
        return new object();
    }

    /// <summary>
    /// Under sync, so disposal cannot interleave with Connect publishing a new socket.
    /// </summary>
    public void ReleaseSocket()
    {
        lock (sync)
        {
            socket?.Dispose();
        }
    }

    /// <summary>
    /// Dispose skips the close handshake; callers that want one call Close first.
    /// </summary>
    public void Dispose()
    {
        ReleaseSocket();
    }
}
