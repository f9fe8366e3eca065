/*
 * Wraps one IPv4 UDP socket that sends to a fixed destination, can join a multicast group, and
 * receives on a background thread that hands each datagram to caller-supplied callbacks. Start
 * configures and binds the socket, publishes it under _sync and then launches receiveLoop. Stop
 * clears running, takes the socket out under the same lock and closes it so the blocked Receive
 * returns. The Send and SendAsync overloads reuse the published socket when there is one and
 * otherwise send from a temporary socket, so sending also works before Start or after Stop. Static
 * helpers list local IPv4 addresses and derive subnet broadcast endpoints. Runtime failures are
 * passed to onException instead of being thrown.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SOLNOTEC.Support {
    public class SOLNOTECUdp : IDisposable {
        public const string mcastIP = "224.0.0.251"; // mDNS group, RFC 6762
        /// <summary>
        /// Callbacks run on whichever thread does the work, so onDataString, onDataBytes and
        /// receive errors arrive on the receive thread, not on the caller of Start.
        /// </summary>
        public Action<String> onConsole = null;
        public Action<IPEndPoint,String> onDataString = null;
        public Action<IPEndPoint,byte[]> onDataBytes = null;
        public Action<String,Exception> onException = null;

        /// <summary>
        /// Guards only the client field, so Start's publish, Stop's take-and-null and the send
        /// paths all see one consistent socket reference.
        /// </summary>
        private readonly object _sync = new object();
        private string ip;
        private int port;
        private bool multicast;
        private bool loopback;
        private bool broadcast;
        private bool reuseAddress;
        /// <summary>
        /// Null until Start publishes a configured socket, and null again after Stop; while it is
        /// null, sends use a throwaway socket instead.
        /// </summary>
        private UdpClient client;
        /// <summary>
        /// Null when ip is not a literal address; the parameterless Send and SendAsync overloads
        /// then report an ArgumentNullException.
        /// </summary>
        private IPEndPoint destination;
        private Encoding _enc = Encoding.UTF8;
        private Thread thread;
        /// <summary>
        /// Volatile because the receive thread reads it without taking _sync.
        /// </summary>
        private volatile bool running = false;
        private bool _traceRx = true;
        /// <summary>
        /// When null, Start binds the same port it sends to; set it before Start, e.g. 0 lets the
        /// OS pick an ephemeral local port while sends still go to port.
        /// </summary>
        private int? _localPort = null;
        /// <summary>
        /// Applied only during Start; null leaves the socket's default multicast TTL in place.
        /// </summary>
        private int? _multicastTtl = null;

        public SOLNOTECUdp(String ip, int port, bool multicast=false, bool loopback=false, bool broadcast=true, bool reuseAddress=true) {
            this.ip = ip?.Trim();
            this.port = port;
            this.multicast = multicast;
            this.loopback = loopback;
            this.broadcast = broadcast;
            this.reuseAddress = reuseAddress;
            IPAddress address;
            // Only a literal address parses, so a host name such as "localhost" leaves destination
            // null.
            this.destination = IPAddress.TryParse(this.ip ?? string.Empty, out address) ? new IPEndPoint(address, this.port) : null;
        }

        public bool IsRunning { get { return running; } }
        public System.Text.Encoding textEncoding {
            get { return _enc; }
            set { _enc = value; }
        }
        public bool traceRx {
            get { return _traceRx; }
            set { _traceRx = value; }
        }

        public int? localPort {
            get { return _localPort; }
            set { _localPort = value; }
        }

        public int? multicastTtl {
            get { return _multicastTtl; }
            set { _multicastTtl = value; }
        }

        public void Start() {
            UdpClient client = null;
            try {
                // guard
                if (running) {
                    return;
                }

                // For example, port 5353 with localPort unset binds 5353, while localPort 7000
                // binds 7000 and still sends to 5353.
                int localBindPort = localPort ?? this.port;

                // log
                onConsole?.Invoke(string.Format("Start({0}, {1}, local={2}, mcast={3}, lb={4}, bc={5}, reuse={6})", this.ip, this.port, localBindPort, this.multicast, this.loopback, this.broadcast, this.reuseAddress));

                // validate
                if(destination == null) {
                    // Reported but not fatal: Start goes on to bind and receive, and only the
                    // multicast join and default-destination sends depend on a valid destination.
                    onException?.Invoke("Start()", new ArgumentException("Invalid ip \"" + this.ip + "\""));
                }

                // init
                client = new UdpClient(AddressFamily.InterNetwork);

                // set
                try {
                    // Each option has its own try, so a platform that rejects one option logs a
                    // warning without aborting Start.
                    client.DontFragment = true;
                } catch(Exception ex) {
                    onConsole?.Invoke("WARN: DontFragment failed: " + ex.Message);
                }
                try {
                    client.MulticastLoopback = this.loopback;
                } catch (Exception ex) {
                    onConsole?.Invoke("WARN: MulticastLoopback failed: " + ex.Message);
                }
                client.EnableBroadcast = this.broadcast;
                try {
                    // Must be set before Bind to affect it; when true, other sockets can bind the
                    // same port.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, this.reuseAddress);
                } catch (Exception ex) {
                    onException?.Invoke("Start(ReuseAddress)", ex);
                }
                try {
                    client.Client.ExclusiveAddressUse = false;
                } catch { }

                // bind any local port prior to joining/receiving
                client.Client.Bind(new IPEndPoint(IPAddress.Any, localBindPort));

                // set multicast ttl
                if (multicastTtl.HasValue) {
                    // Set after Bind and before the group join; failure only logs a warning.
                    try {
                        client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, multicastTtl.Value);
                    } catch (Exception ex) {
                        onConsole?.Invoke("WARN: MulticastTimeToLive: " + ex.Message);
                    }
                }

                // set multicast
                if (this.multicast) {
                    try {
                        // The join needs the already bound socket; if it fails, the error is
                        // reported and the socket keeps running for unicast and broadcast.
                        if (destination == null) {
                            throw new ArgumentException("Invalid ip \"" + this.ip + "\"");
                        }
                        onConsole?.Invoke(String.Format("JoinMulticastGroup(\"{0}\")", destination.Address));
                        client.JoinMulticastGroup(destination.Address);
                    } catch (Exception ex) {
                        onException?.Invoke("Start(JoinMulticast)", ex);
                    }
                }

                // publish under lock when ready (stop race)
                lock (_sync) {
                    // Published only once fully configured, so a concurrent Send never uses a
                    // half-set-up socket, and Stop can take it under the same lock.
                    this.client = client;
                }

                // status
                running = true;
                // The lambda captures the local socket rather than the field, so the loop keeps
                // its reference after Stop nulls the field; closing that same object is what
                // unblocks Receive.
                thread = new Thread(() => receiveLoop(client));
                // A background thread does not keep the process alive if Stop is never called.
                thread.IsBackground = true;
                thread.Name = string.Format("UdpAsync:{0}", port);
                thread.Start();
            } catch(Exception ex) {
                // Undo the publish only if this attempt made it, so a socket published by another
                // call is left alone; the local socket is then closed either way.
                running = false;
                lock (_sync) {
                    if (object.ReferenceEquals(this.client, client)) {
                        this.client = null;
                    }
                }
                try {
                    client?.Close();
                } catch { }
                onException?.Invoke("Start()", ex);
            }

            return;
        }

        public void Stop() {
            try {
                if (!running) {
                    return;
                }
                onConsole?.Invoke("Stop()");
                // Cleared before the socket closes, so the loop treats the resulting exception or
                // empty datagram as shutdown rather than as an error.
                running = false;

                // close socket to unblock Receive()
                UdpClient c;
                lock (_sync) {
                    c = this.client;
                    this.client = null;
                }
                try {
                    c?.Close();
                }
                catch { }

                // get rid of thread, do not wait forever, background thread will exit once closed
                Thread t = this.thread;
                this.thread = null;
                try {
                    if (t != null && !object.ReferenceEquals(t, Thread.CurrentThread) && t.IsAlive) {
                        // Bounded wait of 500 ms; skipped when Stop runs on the receive thread
                        // itself, e.g. from a data callback, where joining would only wait on
                        // itself.
                        t.Join(500);
                    }
                } catch { }
            } catch(Exception ex) {
                onException?.Invoke("Stop()", ex);
            }

            return;
        }

        public void Dispose() {
            // Dispose only stops the socket, so a later Start builds a fresh socket and the
            // instance works again.
            Stop();
        }

        // utilities
        // get broadcast address
        public static List<IPEndPoint> broadcastTargets(int port, Action<string> console=null, Action<string, Exception> exception=null) {
            if(console != null) {
                console(string.Format("broadcastTargets({0})", port));
            }
            // The limited broadcast address is always first and stays in the list even if
            // enumerating adapters fails.
            List<IPEndPoint> list = new List<IPEndPoint>() { new IPEndPoint(IPAddress.Broadcast, port) }; // limited broadcast
            try {
                // Passes false so adapters without multicast support still contribute their
                // subnets; entries come back as IPv4 only, so each address has 4 bytes.
                foreach (UnicastIPAddressInformation u in localAddresses(false, console, exception)) {
                    // compute subnet broadcast from IPv4Mask (null => point-to-point link; skip)
                    if (u.IPv4Mask == null) {
                        continue;
                    }

                    byte[] ip = u.Address.GetAddressBytes();
                    byte[] mask = u.IPv4Mask.GetAddressBytes();

                    byte[] broadcastBytes = new byte[4];
                    for (int i = 0; i < 4; i++) {
                        broadcastBytes[i] = (byte)(ip[i] | ~mask[i]); // broadcast = IP | ~mask
                    }

                    IPAddress b = new IPAddress(broadcastBytes);
                    if(console != null) {
                        console(string.Format("broadcastTargets(Address={0}, Mask={1}, Broadcast={2})", u.Address, u.IPv4Mask, b));
                    }
                    // Two adapters on the same subnet would yield the same broadcast address, so
                    // duplicates are skipped.
                    if (!list.Exists(e => IPAddress.Equals(e.Address, b))) {
                        list.Add(new IPEndPoint(b, port));
                    }
                }
            } catch(Exception ex) {
                if (exception != null) {
                    exception("broadcastTargets()", ex);
                }
            }

            return list;
        }
        // get local addresses
        public static List<UnicastIPAddressInformation> localAddresses(bool multicast=false, Action<string> console=null, Action<String,Exception> exception=null) {
            if (console != null) {
                console(string.Format("localAddresses(multicast={0})", multicast));
            }
            List<UnicastIPAddressInformation> list = new List<UnicastIPAddressInformation>();
            // Adapters whose status is Unknown go here and are appended after all Up addresses,
            // which keeps Up addresses first in the result.
            List<UnicastIPAddressInformation> secondary = new List<UnicastIPAddressInformation>(); // secondary list
            try {
                foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                    // skip loopback and non-OK state as early as possible
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
                        continue;
                    }
                    // Only Up and Unknown adapters pass; Down, Dormant, Testing and the rest are
                    // skipped.
                    if (adapter.OperationalStatus != OperationalStatus.Up && adapter.OperationalStatus != OperationalStatus.Unknown) {
                        continue;
                    }

                    // if strict multicast filtering is requested, skip NICs that don't support multicast
                    if (multicast) {
                        try {
                            // A throw from SupportsMulticast is swallowed, and the adapter is then
                            // kept.
                            if (!adapter.SupportsMulticast) {
                                continue;
                            }
                        }
                        catch { /* some platforms may throw; just proceed */ }
                    }

                    foreach(UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses) {
                        // Only IPv4, non-loopback addresses are kept, which is why callers can
                        // treat each address as 4 bytes.
                        if(unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address)) { // not IPv4 or loopback
                            continue;
                        }
                        // Deduplication checks both lists, so an address seen on two adapters
                        // appears once, under the first adapter that listed it.
                        if(list.Exists(e => IPAddress.Equals(e.Address, unicast.Address))) { // already in list
                            continue;
                        }
                        if(secondary.Exists(e => IPAddress.Equals(e.Address, unicast.Address))) { // already in list
                            continue;
                        }

                        // log
                        if(console != null) {
                            console(string.Format("localAddresses(Name={0}, State={1}, IP={2})", adapter.Name, adapter.OperationalStatus, unicast.Address));
                        }

                        if(adapter.OperationalStatus == OperationalStatus.Up) {
                            list.Add(unicast); // primary list
                        }
                        else {
                            secondary.Add(unicast); // secondary list
                        }
                    }
                }
            }
            catch(Exception ex) {
                // Addresses collected before the failure are still returned.
                if(exception != null) {
                    exception("localAddresses()", ex);
                }
            }

            // preferred addresses are first in the list
            list.AddRange(secondary);

            return list;
        }
        // receive handler
        private void receiveLoop(UdpClient client) {
            onConsole?.Invoke("Begin listening");
            // Checks running each pass; Stop ends the loop by clearing it and closing the socket.
            while(running) {
                byte[] data;
                // Reset every pass because Receive overwrites it with the sender's address.
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any,0);
                try {
                    // Blocks until a datagram arrives or the socket is closed.
                    data = client.Receive(ref endpoint);
                }
                catch (ObjectDisposedException) {
                    // Normal during shutdown
                    break;
                }
                catch (SocketException ex) {
                    if (!running) {
                        break;
                    }
                    if (ex.SocketErrorCode == SocketError.ConnectionReset) {
                        // occurs when sending to an endpoint with no listener
                        // consequence of UDP being a connectionless protocol
                        continue;
                    }
                    // Other socket errors are reported, and the loop sleeps before retrying
                    // instead of exiting.
                    onException?.Invoke("Receive", ex);
                    Thread.Sleep(250); // prevent busy loop on persistent errors
                    continue;
                }
                catch(Exception ex) {
                    if(!running) {
                        break;
                    }
                    onException?.Invoke("Receive", ex);
                    Thread.Sleep(250); // prevent busy loop on persistent errors
                    continue;
                }
                if (!running) {
                    break; // Stop() closed the socket: on Linux the blocked Receive returns an empty datagram from 0.0.0.0
                }

                // received
                if (traceRx) {
                    onConsole?.Invoke(string.Format("Receive({0} bytes, from={1})", data.Length, endpoint));
                }

                // isolate handler exceptions
                try {
                    // Bytes and string callbacks each have their own try, so a throw in one still
                    // lets the other run for the same datagram.
                    onDataBytes?.Invoke(endpoint, data);
                }
                catch(Exception ex) {
                    onException?.Invoke("rx(bytes)", ex);
                }
                try {
                   if (onDataString != null) {
                        // textEncoding is read for each datagram, so changing it takes effect from
                        // the next receive.
                        onDataString(endpoint, textEncoding.GetString(data));
                    }
                }
                catch (Exception ex) {
                    onException?.Invoke("rx(string)", ex);
                }
            }
            onConsole?.Invoke("End listening");
        }
        public void Send(String data) {
            // With a null destination, the inner overload reports an ArgumentNullException through
            // onException.
            Send(data, destination);
        }
        public void Send(String data, IPEndPoint ep) {
            try {
                // guard
                if(string.IsNullOrEmpty(data)) {
                    return;
                }

                // log
                onConsole?.Invoke("Send(string, dest=" + data);

                // send binary
                var bytes = textEncoding.GetBytes(data);
                Send(bytes, ep);
            }
            catch(Exception ex) {
                onException?.Invoke("Send", ex);
            }
        }
        public void Send(byte[] data) { 
            Send(data, destination);
        }
        public void Send(byte[] data, IPEndPoint ep) {
            try {
                // guard
                if(data == null || data.Length == 0) {
                    return;
                }
                if(ep == null) {
                    // Thrown only to reach the catch below and be reported; Send never throws to
                    // its caller.
                    throw new ArgumentNullException("No destination specified", "IP Address \"" + ip + "\" is invalid - fix at ap.data.path.ip; must specify destination.");
                }

                // log
                onConsole?.Invoke(string.Format("Send({0} bytes, dest={1})", data.Length, ep));

                // send bytes
                UdpClient current;
                lock (_sync) {
                    current = client;
                }
                // Reusing the bound socket makes the packet leave from the bound local port, so
                // replies sent back to that port reach receiveLoop.
                if (current != null) {
                    current.Send(data, data.Length, ep);
                    return;
                }

                // Fallback when not started: a fresh unbound socket gets an ephemeral source port
                // from the OS and is closed right after the single send.
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                    socket.EnableBroadcast = broadcast;
                    socket.SendTo(data, ep);
                }
            }
            catch (Exception ex) {
                onException?.Invoke("SendAsync", ex);
            }

            // done
            return;
        }
        /// <summary>
        /// The returned task is not awaited, so the call returns at once and any failure surfaces
        /// only through onException.
        /// </summary>
        public void SendAsync(String data) {
            TrySendStringAsync(data, destination);
        }
        public void SendAsync(String data, IPEndPoint ep) {
            TrySendStringAsync(data, ep);
        }
        private async Task TrySendStringAsync(String data, IPEndPoint ep) {
            try {
                // guard
                if(string.IsNullOrEmpty(data)) {
                    return;
                }

                // log
                onConsole?.Invoke("SendAsync(string, dest=" + data);

                // send binary
                var bytes = textEncoding.GetBytes(data);
                // Errors from the byte send are reported inside TrySendBytesAsync, so this catch
                // mainly covers encoding failures.
                await TrySendBytesAsync(bytes, ep).ConfigureAwait(false);
            }
            catch(Exception ex) {
                onException?.Invoke("SendAsync", ex);
            }
        }

        /// <summary>
        /// Same fire-and-forget pattern as the string overloads; the data array is read later on
        /// another thread, so changing it after the call can change what is sent.
        /// </summary>
        public void SendAsync(byte[] data) {
            TrySendBytesAsync(data, destination);
        }
        public void SendAsync(byte[] data, IPEndPoint ep) {
            TrySendBytesAsync(data, ep);
        }
        private async Task TrySendBytesAsync(byte[] data, IPEndPoint ep) {
            try {
                // guard
                if(data == null || data.Length == 0) {
                    return;
                }
                if(ep == null) {
                    throw new ArgumentNullException("No destination specified", "IP Address \"" + ip + "\" is invalid - fix at ap.data.path.ip; must specify destination.");
                }

                // log
                onConsole?.Invoke(string.Format("SendAsync({0} bytes, dest={1})", data.Length, ep));

                // send
                UdpClient current;
                lock (_sync) {
                    current = client;
                }
                if (current != null) {
                    // Uses the published socket asynchronously; a Stop that closes it mid-send
                    // ends in onException.
                    await current.SendAsync(data, data.Length, ep).ConfigureAwait(false);
                    return;
                }
                // The synchronous SendTo on the temporary socket runs on the thread pool so the
                // awaiting caller is not blocked.
                await Task.Run(() => {
                    using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                        socket.EnableBroadcast = broadcast;
                        socket.SendTo(data, ep);
                    }
                }).ConfigureAwait(false);
            }
            catch(Exception ex) {
                onException?.Invoke("SendAsync", ex);
            }

            // done
            return;
        }
    }
}
