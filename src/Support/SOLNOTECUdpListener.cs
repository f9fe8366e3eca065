/*
 * Receives UDP datagrams on one local port and passes each one to callbacks from a background
 * thread. Link stops any previous socket and then creates and binds a new one. Start reuses a
 * linked socket, or links one on demand, and then starts listen. Stop clears the flag, closes the
 * socket under _sync and waits briefly for the thread. The socket binds all IPv4 interfaces with
 * address reuse and the broadcast option set, so other sockets can share the port.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support {
    public class SOLNOTECUdpListener : IDisposable {
        public Action<String> onConsole = null;
        public Action<IPEndPoint,String> onDataString = null;
        public Action<IPEndPoint,byte[]> onDataBytes = null;
        public Action<String,Exception> onException = null;

        /// <summary>
        /// Guards only udpClient, so Link, Start and closeClient exchange the socket reference
        /// consistently.
        /// </summary>
        private readonly object _sync = new object();
        private int bindPort;
        /// <summary>
        /// The second argument is false, so invalid byte sequences decode to U+FFFD replacement
        /// characters instead of throwing, and no byte order mark is emitted.
        /// </summary>
        private readonly UTF8Encoding _strictUtf8 = new UTF8Encoding(false, false);
        private UdpClient udpClient;
        private Thread listenThread;
        /// <summary>
        /// Volatile because the listen thread polls it without taking _sync.
        /// </summary>
        private volatile bool listening = false;
        private bool _traceRx = true;

        /// <summary>
        /// The port is fixed here; Link always binds this value on all interfaces.
        /// </summary>
        public SOLNOTECUdpListener(int port=30007) {
            bindPort = port;
        }
        public bool IsRunning { get { return listening; } }
        public bool traceRx { get { return _traceRx; } set { _traceRx = value; } }
        // dispose
        public void Dispose() {
            onConsole?.Invoke("Dispose()");
            Stop();
        }
        // link
        public bool Link() {
            UdpClient newClient = null;
            try {
                // log
                onConsole?.Invoke(string.Format("Link(port={0})", bindPort));
                // Stopping first means relinking while running ends the current thread and closes
                // the old socket, and the caller must call Start again to receive.
                Stop();

                // create
                newClient = new UdpClient();
                // These options must be set before Bind to affect it.
                newClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, false);
                newClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                newClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

                newClient.Client.Bind(new IPEndPoint(IPAddress.Any, bindPort));
                lock (_sync) {
                    // Published only after a successful bind; on failure the half-built socket is
                    // closed and udpClient stays null.
                    udpClient = newClient;
                }
                return true;
            }
            catch (Exception ex) {
                try {
                    newClient?.Close();
                } catch { }
                onException?.Invoke("Link()", ex);
                return false;
            }
        }
        // Start is the gate
        public void Start() {
            try {
                // log
                onConsole?.Invoke(string.Format("Start(port={0})", bindPort));

                // already running
                if(listening) {
                    return;
                }

                // under lock snapshot
                UdpClient client;
                lock (_sync) {
                    client = udpClient;
                }
                // recreate if missing
                if (client == null) {
                    // Start works with or without a prior Link; a failed Link has already reported
                    // its error.
                    if (!Link()) return; // onException already called
                    lock (_sync) {
                        client = udpClient;
                    }
                }
                // start listening
                listening = true;
                // The lambda captures the local socket, so Stop nulling the field does not take it
                // from the running loop.
                listenThread = new Thread(() => listen(client));
                listenThread.IsBackground = true;
                listenThread.Name = string.Format("UdpListener:{0}", bindPort);
                listenThread.Start();
            }
            catch(Exception ex) {
                listening = false;
                onException?.Invoke("Start()", ex);
            }
        }
        // close the client
        public void Stop() {
            try {
                // Cleared before the close so the exception the close causes in Receive is read as
                // shutdown.
                listening = false;    // tell loop to stop
                closeClient();             // close socket to receive() the abort
                Thread t = listenThread;
                listenThread = null;
                if(t != null && !object.ReferenceEquals(t, Thread.CurrentThread) && t.IsAlive) {
                    // If the thread is still alive after 1.5 s, Stop only logs a warning and
                    // returns.
                    if (!t.Join(1500)) { // don't stall caller
                        onConsole?.Invoke("WARN: Stop() join timeout");
                    }
                }
            }
            catch(Exception ex) {
                onException?.Invoke("Stop()", ex);
            }
        }
        /// <summary>
        /// Take-and-null under the lock means repeated Stop or Dispose calls close the socket only
        /// once.
        /// </summary>
        private void closeClient() {
            UdpClient c;
            lock (_sync) {
                c = udpClient;
                udpClient = null;
            }
            try {
                c?.Close();
            } catch { }
        }
        // listener
        private void listen(UdpClient client) {
            onConsole?.Invoke("Begin listening");
            while(listening) {
                // initialize a remote endpoint and receive message bytes
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try {
                    // Blocks until a datagram arrives or closeClient closes the socket.
                    data = client.Receive(ref remoteEndPoint);
                }
                catch (ObjectDisposedException) {
                    // normal during shutdown
                    break;
                }
                catch (SocketException ex) {
                    if (!listening) {
                        break;
                    }
                    if (ex.SocketErrorCode == SocketError.ConnectionReset) {
                        // occurs when sending to an endpoint with no listener
                        // consequence of UDP being a connectionless protocol
                        continue;
                    }
                    onException?.Invoke("Receive", ex);
                    Thread.Sleep(250); // prevent busy loop on persistent errors
                    continue;
                }
                catch(Exception ex) {
                    if(!listening) { // app closing etc
                        break;
                    }
                    onException?.Invoke("Receive", ex);
                    Thread.Sleep(250); // prevent busy loop on persistent errors
                    continue;
                }
                // A single try covers both callbacks, so if onDataBytes throws, onDataString is
                // skipped for that datagram and the error is reported.
                try {
                    // log
                    if (traceRx) {
                        onConsole?.Invoke(string.Format("Receive({0} bytes, from={1})", data.Length, remoteEndPoint));
                    }

                    // bytes evented first
                    onDataBytes?.Invoke(remoteEndPoint, data);

                    // string decode
                    if (onDataString != null) {
                        onDataString(remoteEndPoint, _strictUtf8.GetString(data));
                    }
                }
                catch (Exception ex) {
                    onException?.Invoke("Receive", ex);
                }
            }
            onConsole?.Invoke("End listening");
        }
    }
}
