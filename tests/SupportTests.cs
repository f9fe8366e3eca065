/*
 * Exercises the support classes over loopback: a TCP client and listener, an HTTP receiver, UDP
 * broadcast, SSDP search and the analog ramp. Each network test takes a free port from
 * HttpTests.FreePort, collects callbacks into lists under a lock and polls them with Wait.Until.
 * The broadcast and SSDP tests first call InPrivateNamespace, which fails them unless every
 * network interface is loopback, as inside NetNamespace.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The SDK's socket helpers and analog ramp, each through its public calls against a peer on loopback.</summary>
    public class SupportTests
    {
        /// <summary>
        /// Every interface being loopback is what a namespace set up like NetNamespace.Run's looks
        /// like. Outside one, the broadcast and multicast tests would send on real networks.
        /// </summary>
        static void InPrivateNamespace()
        {
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
                "This test broadcasts or multicasts: run the tests with tests/run, inside a private network namespace.");
        }

        [Fact]
        public void TcpClientSendsTextAndBytesToTheListenerAndLinksAgainAfterTheListenerRestarts()
        {
            int port = HttpTests.FreePort();
            List<string> events = new List<string>();
            List<byte> bytes = new List<byte>();
            Action<string> log = e => { lock (events) events.Add(e); };
            Func<string, int> count = e => { lock (events) return events.Count(x => x == e); };
            using (SOLNOTECTcpListener listener = new SOLNOTECTcpListener())
            using (SOLNOTECTcp client = new SOLNOTECTcp { reconnectDelay = 1 })
            {
                // onRxTrim receives the text with its whitespace trimmed, while onRx receives
                // every raw byte.
                listener.onRxTrim = s => log("text " + s);
                listener.onRx = b => { lock (bytes) bytes.AddRange(b); };
                listener.onClientConnected = ip => log("connected " + ip.Address);
                listener.onClientDisconnected = ip => log("disconnected " + ip.Address);
                client.onReconnected = () => log("reconnected");
                Assert.True(listener.Link(port));

                Assert.True(client.Link("127.0.0.1", port));
                Assert.True(Wait.Until(() => count("connected 127.0.0.1") == 1));
                Assert.True(client.TxSend(" hello \r\n"));
                Assert.True(Wait.Until(() => count("text hello") == 1));
                client.Tx(new byte[] { 0, 1, 2 });
                // onRx sees all bytes: " hello \r\n" is 9 bytes, plus 0, 1, 2 makes 12. Skipping 9
                // leaves the three raw bytes.
                Assert.True(Wait.Until(() => { lock (bytes) return bytes.Count == 12; }));
                lock (bytes) Assert.Equal(new byte[] { 0, 1, 2 }, bytes.Skip(9));
                client.UnLink();
                Assert.True(Wait.Until(() => count("disconnected 127.0.0.1") == 1));

                // With autoReconnect on, stopping and restarting the listener is expected to give
                // one "reconnected" and a third "connected". After that, text flows again over the
                // new link.
                client.autoReconnect = true;
                Assert.True(client.Link("127.0.0.1", port));
                Assert.True(Wait.Until(() => count("connected 127.0.0.1") == 2));
                listener.UnLink();
                Assert.True(listener.Link(port));
                Assert.True(Wait.Until(() => count("reconnected") == 1 && count("connected 127.0.0.1") == 3));
                Assert.True(client.TxSend("again"));
                Assert.True(Wait.Until(() => count("text again") == 1));
            }
        }

        [Fact]
        public void HttpCwsHandsOnEachPostsPathAndBodyAnswers200AndStopsOnUnLink()
        {
            // The root ends in "/", and onUrl receives the rest of the path with its query, here
            // "notify/door?idx=1".
            string root = "http://127.0.0.1:" + HttpTests.FreePort() + "/";
            List<string> urls = new List<string>();
            List<string> bodies = new List<string>();
            using (SOLNOTECHttpCws server = new SOLNOTECHttpCws())
            using (HttpClient http = new HttpClient())
            {
                server.onUrl = u => { lock (urls) urls.Add(u); };
                server.onReceived = b => { lock (bodies) bodies.Add(b); };
                Assert.True(server.Link(root));

                HttpResponseMessage answer = http.PostAsync(root + "notify/door?idx=1", new StringContent("{\"event\":\"open\"}")).Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.True(Wait.Until(() => { lock (bodies) return bodies.Count == 1; }));
                Assert.Equal(new[] { "notify/door?idx=1" }, urls);
                Assert.Equal("{\"event\":\"open\"}", bodies[0]);

                server.UnLink();
                // After UnLink nothing listens on the port, so the POST fails.
                Assert.ThrowsAny<Exception>(() => http.PostAsync(root, new StringContent("x")).Result);
            }
        }

        [Fact]
        public void BroadcastReachesTheListenerOnItsPort()
        {
            InPrivateNamespace();
            int port = HttpTests.FreePort();
            List<string> received = new List<string>();
            using (SOLNOTECBroadcastListener listener = new SOLNOTECBroadcastListener(port))
            using (SOLNOTECBroadcast broadcast = new SOLNOTECBroadcast(port))
            {
                listener.onMessageReceived = m => { lock (received) received.Add(m); };
                // Each message reaches both callbacks, so one send gives two entries. InterNetwork
                // shows the sender was IPv4.
                listener.onMessageReceivedFrom = (from, m) => { lock (received) received.Add("from " + from.AddressFamily + " " + m); };
                listener.Start();
                broadcast.Send("hello everyone");
                Assert.True(Wait.Until(() => { lock (received) return received.Count == 2; }));
                Assert.Equal(new[] { "hello everyone", "from InterNetwork hello everyone" }, received);
                // Ten stop/start cycles must neither replay the message nor add entries, so the
                // count stays at 2.
                for (int i = 0; i < 10; i++) { listener.Stop(); listener.Start(); }
                listener.Stop();
                lock (received) Assert.Equal(2, received.Count);
            }
        }

        [Fact]
        public void SsdpSearchFindsTheResponderByMulticastAndByUnicast()
        {
            InPrivateNamespace();
            const string st = "urn:schemas-upnp-org:device:Basic:1";
            List<string> asked = new List<string>();
            using (Socket responder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // PacketInformation lets ReceiveMessageFrom report each request's destination
                // address, which shows whether it came by the multicast group or by unicast to
                // 127.0.0.1.
                responder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                responder.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
                responder.Bind(new IPEndPoint(IPAddress.Any, SOLNOTECSsdp.port));
                responder.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(SOLNOTECSsdp.group)));
                new Thread(() =>
                {
                    byte[] buffer = new byte[2048];
                    try
                    {
                        while (true)
                        {
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            SocketFlags flags = SocketFlags.None;
                            int n = responder.ReceiveMessageFrom(buffer, 0, buffer.Length, ref flags, ref from, out IPPacketInformation to);
                            string request = Encoding.UTF8.GetString(buffer, 0, n);
                            // Only M-SEARCH requests for this search target are answered. Each
                            // reply is sent back to the sender's own endpoint.
                            if (!request.StartsWith("M-SEARCH * HTTP/1.1\r\n") || !request.Contains("\r\nST: " + st + "\r\n")) continue;
                            lock (asked) asked.Add(to.Address.ToString());
                            responder.SendTo(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nST: " + st + "\r\nUSN: uuid:1234::" + st +
                                "\r\nLocation: http://127.0.0.1:49152/description.xml\r\nSERVER: Linux/6 UPnP/1.0 Test/1\r\n\r\n"), from);
                        }
                    }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                }) { IsBackground = true }.Start();

                List<SOLNOTECSsdpDevice> found = new List<SOLNOTECSsdpDevice>();
                List<SOLNOTECSsdpDevice> result;
                using (SOLNOTECSsdp ssdp = new SOLNOTECSsdp())
                {
                    ssdp.onFound = d => { lock (found) found.Add(d); };
                    result = ssdp.Search(st, 1, new[] { " 127.0.0.1 ", "not an address" });
                }
                // Two requests are expected at each destination. Each request gets a reply, and
                // the expected four results show they are not merged.
                lock (asked) Assert.Equal(new[] { "127.0.0.1", "127.0.0.1", SOLNOTECSsdp.group, SOLNOTECSsdp.group }, asked.OrderBy(a => a));
                Assert.Equal(4, result.Count);
                Assert.Equal(4, found.Count);
                Assert.All(result, d =>
                {
                    Assert.Equal("127.0.0.1", d.Address);
                    Assert.Equal(st, d.ST);
                    Assert.Equal("uuid:1234::" + st, d.USN);
                    Assert.Equal("http://127.0.0.1:49152/description.xml", d.Location);
                    Assert.Equal("Linux/6 UPnP/1.0 Test/1", d.Server);
                });
            }
        }

        [Fact]
        public void AnalogRampsToItsTargetRaisesAndLowersWhilePressedAndScales()
        {
            List<ushort> reported = new List<ushort>();
            Func<int> count = () => { lock (reported) return reported.Count; };
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog())
            {
                analog.onAnalog += v => { lock (reported) reported.Add(v); };
                // From 0, Ramp(4) is expected to report each step: 1, 2, 3, 4.
                analog.Ramp(4);
                Assert.True(Wait.Until(() => count() == 4));
                Assert.Equal(new ushort[] { 1, 2, 3, 4 }, reported);

                analog.Raise(true);
                // The value keeps rising while pressed. After release it must hold still for 600
                // ms, and the same holds after Stop while lowering.
                Assert.True(Wait.Until(() => analog.uShortValue >= 7));
                analog.Raise(false);
                ushort raised = analog.uShortValue;
                Thread.Sleep(600);
                Assert.Equal(raised, analog.uShortValue);

                analog.Lower(true);
                Assert.True(Wait.Until(() => analog.uShortValue <= 2));
                analog.Stop();
                ushort lowered = analog.uShortValue;
                Thread.Sleep(600);
                Assert.Equal(lowered, analog.uShortValue);
                // The last value reported to onAnalog matches the value read directly.
                lock (reported) Assert.Equal(lowered, reported.Last());

                analog.Max = 20;
                analog.updateAnalog(5);
                lock (reported) reported.Clear();
                // With Max 20 and a start of 5, a ramp toward 50 is expected to report 9, 13, 17
                // and then stop at 20, the maximum.
                analog.Ramp(50);
                Assert.True(Wait.Until(() => analog.uShortValue == 20));
                Thread.Sleep(600);
                lock (reported) Assert.Equal(new ushort[] { 9, 13, 17, 20 }, reported);
            }
            // 100 percent maps to 65535, the top of the ushort range. Converting 50 and 100 there
            // and back returns them unchanged.
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.ToCrestron(50)));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.ToCrestron(100)));
            // Scale maps a value linearly from one range to another: 75 of 0–100 is 750 of 0–1000,
            // and back again.
            Assert.Equal(750, SOLNOTECAnalog.Scale(75, 0, 100, 0, 1000));
            Assert.Equal(75, SOLNOTECAnalog.Scale(750, 0, 1000, 0, 100));
        }
    }
}
