/*
 * Each handler owns one UDP socket tied to one local IPv4 address. It sends mDNS queries out of
 * that interface and passes every reply to the owner. TryOpen configures the socket and binds it,
 * and Receive loops while _run is true. The _run flag also silences errors that come during
 * shutdown.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SOLNOTEC.Support
{
    public partial class SOLNOTECMdns
    {
        private sealed partial class RxHandler
        {
            /// <summary>A socket bound to <paramref name="from"/> on an ephemeral port, or null when the
            /// address can't be bound. Unicast answers (QU) come back to that port.</summary>
            public static RxHandler TryOpen(IPAddress from, SOLNOTECMdns owner)
            {
                Socket socket = null;
                try
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // The option takes the local address's bytes and picks which interface
                    // multicast goes out on.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, from.GetAddressBytes());
                    // mDNS traffic is sent with an IP TTL of 255.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                    // Port 0 lets the system choose a free port.
                    socket.Bind(new IPEndPoint(from, 0));
                    return new RxHandler(socket, from, owner);
                }
                catch (Exception e)
                {
                    // A partly set-up socket is closed before null is returned.
                    socket?.Close();
                    owner.onConsole?.Invoke($"CLI - Mdns can't send from {from}: {e.Message}");
                    return null;
                }
            }

            public void Send(byte[] data, IPEndPoint to)
            {
                try { _socket.SendTo(data, to); }
                catch (Exception e) { if (_run) _owner.onConsole?.Invoke($"CLI - Mdns send from {_from}: {e.Message}"); }
            }

            // Hands every datagram to the browse until disposed.
            private void Receive()
            {
                byte[] buffer = new byte[9000];
                while (_run)
                {
                    try
                    {
                        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        int n = _socket.ReceiveFrom(buffer, ref remote);
                        // The buffer is reused for the next datagram, so each one is copied out at
                        // its received length.
                        byte[] data = new byte[n];
                        Array.Copy(buffer, data, n);
                        _owner.OnUdpResponse((IPEndPoint)remote, data);
                    }
                    catch (Exception e)
                    {
                        if (_run) _owner.onConsole?.Invoke($"CLI - Mdns receive on {_from}: {e.Message}");
                        // Other errors while running are logged and the loop goes on; a disposed
                        // socket or a stopped handler ends it.
                        if (!_run || e is ObjectDisposedException) return;
                    }
                }
            }
        }
    }
}
