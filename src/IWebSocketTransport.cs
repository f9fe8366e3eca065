/*
 * Blocking websocket contract that CPLLCWS uses through either transport, chosen by UseOwnClient:
 * Connect, then one Receive per whole message on the session thread while sends and pings run on
 * other threads; timeouts are in seconds, LastActivity in TransportClock milliseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

internal interface IWebSocketTransport : IDisposable
{
    void Connect(Uri uri,
                 Dictionary<string, string> headers,
                 string subProtocol,
                 int timeoutSeconds,
                 CancellationToken token);

    void SendText(byte[] data, int timeoutSeconds, CancellationToken token);

    void SendBinary(byte[] data, int timeoutSeconds, CancellationToken token);

    bool Receive(MemoryStream target, CancellationToken token, out string error);

    void Ping(int timeoutSeconds);

    void Abort();

    long LastActivity();

    string State();

    bool IsOpen();

    void Close();
}
