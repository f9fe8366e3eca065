/*
 * Sends two datagrams over loopback from SOLNOTECUdp to SOLNOTECUdpListener. The first goes to the
 * client's own endpoint and the second to an explicit endpoint, and each must reach both
 * callbacks. The listener's running state is checked after Start and after Stop.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class UdpTests
    {
        [Fact]
        public void ADatagramReachesTheListenerAsTextAndAsBytes()
        {
            int port = HttpTests.FreePort();
            List<string> text = new List<string>();
            List<byte[]> bytes = new List<byte[]>();
            using (SOLNOTECUdpListener listener = new SOLNOTECUdpListener(port))
            using (SOLNOTECUdp udp = new SOLNOTECUdp("127.0.0.1", port))
            {
                // The handlers are set before Start and run on the listener's thread, so the lists
                // are locked.
                listener.onDataString = (from, s) => { lock (text) text.Add(s); };
                listener.onDataBytes = (from, b) => { lock (bytes) bytes.Add(b); };
                listener.Start();
                Assert.True(listener.IsRunning);

                udp.Send("{\"notify\":{\"door_idx\":0,\"event\":\"open\"}}");
                udp.Send(new byte[] { 0x7b, 0x7d }, new IPEndPoint(IPAddress.Loopback, port));

                // The two bytes sent in the second datagram arrive at the text handler as "{}".
                Assert.True(Wait.Until(() => { lock (bytes) return bytes.Count == 2; }));
                lock (text) Assert.Equal(new[] { "{\"notify\":{\"door_idx\":0,\"event\":\"open\"}}", "{}" }, text);
                Assert.Equal(new byte[] { 0x7b, 0x7d }, bytes[1]);

                listener.Stop();
                Assert.False(listener.IsRunning);
            }
        }
    }
}
