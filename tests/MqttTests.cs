/*
 * Starts a real MQTTnet broker on Kestrel in the constructor, listening on two free loopback
 * ports: one serves MQTT over websockets at /mqtt and one takes raw MQTT over TCP. Broker events
 * fill the subscribed and disconnected lists and count PINGREQ packets, while the SOLNOTECMqtt
 * callbacks fill console, messages and closed and count onReady, so tests can poll either side
 * with Wait.Until. One test links over websockets, one drives the client through LinkTransport
 * over a TcpClient the test owns, and one only links to AWS IoT and recomputes the SigV4 presigned
 * URL from the logged link. Dispose closes the client before stopping the broker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MQTTnet.AspNetCore;
using MQTTnet.Packets;
using MQTTnet.Server;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// SOLNOTECMqtt against a real MQTT broker (NuGet MQTTnet.Server, on Kestrel with MQTTnet.AspNetCore) on
    /// 127.0.0.1: MQTT over websockets at /mqtt, and MQTT over plain TCP.
    /// </summary>
    public class MqttTests : IDisposable
    {
        readonly int wsPort = HttpTests.FreePort(), tcpPort = HttpTests.FreePort();
        readonly WebApplication broker;
        readonly MqttServer server;
        readonly List<string> subscribed = new List<string>(), disconnected = new List<string>();
        /// <summary>
        /// Incremented with Interlocked because the packet hook runs on broker threads.
        /// </summary>
        int pingRequests;

        /// <summary>
        /// The clientId solnotec is the name the broker reports on disconnect and the one the TCP
        /// test uses to drop the client.
        /// </summary>
        readonly SOLNOTECMqtt mqtt = new SOLNOTECMqtt { clientId = "solnotec", keepAlive = 10 };
        readonly List<string> console = new List<string>(), messages = new List<string>(), closed = new List<string>();
        /// <summary>
        /// Counts onReady calls; each connecting test expects exactly one.
        /// </summary>
        int ready;

        public MqttTests()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, wsPort);
                // Only the TCP port gets UseMqtt; the websocket port serves the /mqtt route mapped
                // below.
                k.Listen(IPAddress.Loopback, tcpPort, l => l.UseMqtt());
            });
            // The default MQTTnet endpoint is switched off, so clients reach the broker only
            // through the Kestrel listeners.
            builder.Services.AddHostedMqttServer(o => o.WithoutDefaultEndpoint());
            builder.Services.AddMqttConnectionHandler();
            builder.Services.AddConnections();
            broker = builder.Build();
            broker.MapMqtt("/mqtt");
            // Blocks until the broker is listening, so a test can connect as soon as the
            // constructor returns.
            broker.StartAsync().Wait();
            server = broker.Services.GetRequiredService<MqttServer>();
            server.ClientSubscribedTopicAsync += e => { lock (subscribed) subscribed.Add(e.TopicFilter.Topic); return Task.CompletedTask; };
            server.ClientDisconnectedAsync += e => { lock (disconnected) disconnected.Add(e.ClientId + " " + e.DisconnectType); return Task.CompletedTask; };
            // Only inbound PINGREQ packets are counted, which shows the client's keep-alive
            // reached the broker.
            server.InterceptingInboundPacketAsync += e => { if (e.Packet is MqttPingReqPacket) Interlocked.Increment(ref pingRequests); return Task.CompletedTask; };

            mqtt.onConsole = s => { lock (console) console.Add(s); };
            mqtt.onReady = () => Interlocked.Increment(ref ready);
            mqtt.onMessage = (topic, payload) => { lock (messages) messages.Add(topic + "=" + payload); };
            mqtt.onClosed = why => { lock (closed) closed.Add(why); };
        }

        public void Dispose()
        {
            // The client is closed before the broker stops; the stop waits at most 5000 ms.
            mqtt.Dispose();
            broker.StopAsync().Wait(5000);
            ((IDisposable)broker).Dispose();
        }

        [Fact]
        public void OverWebSocketsItSubscribesPublishesReceivesKeepsAliveAndCloses()
        {
            mqtt.Link("ws://127.0.0.1:" + wsPort + "/mqtt");
            mqtt.Open();
            // ready == 1 checks that the connection became ready exactly once, not just that it is
            // ready now.
            Assert.True(Wait.Until(() => ready == 1 && mqtt.isReady));
            Assert.True(mqtt.Subscribe("tailwind/+/door"));
            Assert.True(mqtt.Subscribe("garage/#", 0));
            Assert.True(Wait.Until(() => { lock (subscribed) return subscribed.Count == 2; }));

            // The light topic matches neither filter, so of three publishes two come back through
            // onMessage, in send order.
            Assert.True(mqtt.Publish("tailwind/1/light", "on"));
            Assert.True(mqtt.Publish("tailwind/1/door", "open"));
            Assert.True(mqtt.Publish("garage/2/door/state", "closed", 0));
            Assert.True(Wait.Until(() => { lock (messages) return messages.Count == 2; }));
            Assert.Equal(new[] { "tailwind/1/door=open", "garage/2/door/state=closed" }, messages);
            Assert.True(SOLNOTECMqtt.topicMatches("tailwind/+/door", "tailwind/1/door"));
            Assert.True(SOLNOTECMqtt.topicMatches("garage/#", "garage/2/door/state"));
            Assert.False(SOLNOTECMqtt.topicMatches("tailwind/+/door", "tailwind/1/light"));

            // Keep-alive: a PINGREQ every keepAlive / 2 = 5 s, answered by PINGRESP (type 13).
            Assert.True(Wait.Until(() => pingRequests > 0 && console.ToArray().Contains("SOLNOTECMqtt: DispatchPacket type=13 length=0"), 8));

            // A close started by the client shows as Clean on the broker and does not raise
            // onClosed.
            mqtt.Close();
            Assert.True(Wait.Until(() => { lock (disconnected) return disconnected.Count == 1; }));
            Assert.Equal("solnotec Clean", disconnected[0]);
            Assert.False(mqtt.isReady);
            Assert.Empty(closed);
        }

        [Fact]
        public void OverTheCallersTcpTransportAMessageArrivesAndTheBrokersDropCloses()
        {
            TcpClient tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, tcpPort);
            NetworkStream stream = tcp.GetStream();
            // The client sends each frame through this function, which reports success, and calls
            // tcp.Close when it closes.
            mqtt.LinkTransport(frame => { stream.Write(frame, 0, frame.Length); return true; }, tcp.Close);
            // Forwards each read of n bytes as a copied array, then reports the end once the
            // socket closes or a read throws.
            new Thread(() =>
            {
                byte[] buffer = new byte[4096];
                int n;
                try { while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) mqtt.transportReceived(buffer.Take(n).ToArray()); }
                catch (Exception) { }
                mqtt.transportClosed();
            }) { IsBackground = true }.Start();
            // The test then waits for onReady, so the connect exchange runs over this socket.
            mqtt.transportOpened();

            Assert.True(Wait.Until(() => ready == 1));
            Assert.True(mqtt.Subscribe("tailwind/#"));
            Assert.True(Wait.Until(() => { lock (subscribed) return subscribed.Count == 1; }));
            // The broker injects the message itself, so delivery needs no second client.
            server.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MQTTnet.MqttApplicationMessageBuilder()
                .WithTopic("tailwind/3/door").WithPayload("opening").Build()), CancellationToken.None).Wait();
            Assert.True(Wait.Until(() => { lock (messages) return messages.Count == 1; }));
            Assert.Equal("tailwind/3/door=opening", messages[0]);

            // The broker's drop ends the socket, the read loop calls transportClosed, and onClosed
            // reports connection lost.
            server.DisconnectClientAsync("solnotec", MQTTnet.Protocol.MqttDisconnectReasonCode.NormalDisconnection).Wait();
            Assert.True(Wait.Until(() => { lock (closed) return closed.Count == 1; }));
            Assert.Equal("connection lost", closed[0]);
            Assert.False(mqtt.isReady);
        }

        [Fact]
        public void LinkAwsLinksTheSigV4PresignedUrl()
        {
            const string host = "a1b2c3-ats.iot.eu-west-1.amazonaws.com", secret = "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY";
            mqtt.LinkAws(host, "eu-west-1", "AKIDEXAMPLE", secret, "session/token+1="); // linked, never opened
            // The client logs the linked URL after the prefix Link: and a space; Substring(6)
            // removes that prefix.
            string url = console.Single(l => l.StartsWith("Link: ")).Substring(6);

            // The pattern fixes every query parameter in order, captures the eight-digit date,
            // requires X-Amz-Date to start with that same date through the back-reference, and
            // captures the 64-hex signature; the token's / + = must appear as %2F %2B %3D.
            Match m = Regex.Match(url, "^wss://" + Regex.Escape(host) + "/mqtt\\?X-Amz-Algorithm=AWS4-HMAC-SHA256"
                + "&X-Amz-Credential=AKIDEXAMPLE%2F(\\d{8})%2Feu-west-1%2Fiotdevicegateway%2Faws4_request&X-Amz-Date=(\\1T\\d{6}Z)"
                + "&X-Amz-SignedHeaders=host&X-Amz-Signature=([0-9a-f]{64})&X-Amz-Security-Token=session%2Ftoken%2B1%3D$");
            Assert.True(m.Success, url);
            string date = m.Groups[1].Value, amzDate = m.Groups[2].Value;
            DateTime signed = DateTime.ParseExact(amzDate, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            // The signing time must lie between 1 s ahead and 60 s behind the current UTC time.
            Assert.InRange((DateTime.UtcNow - signed).TotalSeconds, -1, 60);

            // SigV4 for a presigned URL: the canonical request (query without the signature; the session token is
            // added after signing, as AWS IoT takes it), the string to sign, the signing key for iotdevicegateway.
            string scope = date + "/eu-west-1/iotdevicegateway/aws4_request";
            // Lines in order: method, path, the query, the host header, a blank line ending the
            // headers, the signed header list, and the SHA-256 of an empty payload.
            string canonical = "GET\n/mqtt\nX-Amz-Algorithm=AWS4-HMAC-SHA256&X-Amz-Credential=AKIDEXAMPLE%2F" + scope.Replace("/", "%2F")
                + "&X-Amz-Date=" + amzDate + "&X-Amz-SignedHeaders=host\nhost:" + host + "\n\nhost\n" + Hex(SHA256.HashData(new byte[0]));
            string toSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            byte[] key = Encoding.UTF8.GetBytes("AWS4" + secret);
            // Starting from AWS4 plus the secret, the key is chained through HMAC-SHA256 over
            // date, region, service and aws4_request, in that order.
            foreach (string part in scope.Split('/')) key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
            // Recomputing the signature shows the client signed this same canonical request with
            // this key.
            Assert.Equal(Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign))), m.Groups[3].Value);
        }

        /// <summary>
        /// Lower-case hex, as SigV4 and the signature pattern both require.
        /// </summary>
        static string Hex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
