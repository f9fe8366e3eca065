/*
 * Runs once for each CPLLCWS transport, chosen by UseOwnClient, against an HttpListener that
 * upgrades each request to a server WebSocket. The client links to a ws URL and opens, then text
 * and binary messages travel both ways. When the server closes, the client must raise onClosed and
 * drop Connected. After it opens again, the client's own Close must send a close frame. The
 * callbacks run on the client's threads, so the counters use Interlocked and the lists are locked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>CPLLCWS, with each of its transports, against an HttpListener websocket server on 127.0.0.1.</summary>
    public class WebSocketTests
    {
        [Theory]
        [InlineData(false)] // ManagedSocketTransport: ClientWebSocket
        [InlineData(true)]  // ClientSocketTransport: its own RFC 6455 client
        public void TextAndBytesGoBothWaysTheServersCloseIsReportedAndCloseEndsIt(bool useOwnClient)
        {
            int port = HttpTests.FreePort();
            using (HttpListener listener = new HttpListener())
            using (CPLLCWS ws = new CPLLCWS { UseOwnClient = useOwnClient })
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                List<string> texts = new List<string>();
                List<byte[]> bytes = new List<byte[]>();
                int opened = 0, closed = 0;
                ws.onOpened = () => Interlocked.Increment(ref opened);
                ws.onClosed = () => Interlocked.Increment(ref closed);
                ws.onMessageReceived = s => { lock (texts) texts.Add(s); };
                // The header is set once, before the first Open, and Accept checks it on every
                // connection, the reopened one included.
                ws.SetRequestHeader("X-Test", "yes");
                Assert.True(ws.Link("ws://127.0.0.1:" + port + "/live"));
                ws.Open();

                // Blocks until the client's upgrade request arrives; Next needs the server
                // WebSocket this returns.
                WebSocket server = Accept(listener);
                Assert.True(Wait.Until(() => opened == 1 && ws.Connected));
                ws.Send("hello");
                ws.SendBytes(new byte[] { 1, 2, 3 });
                Assert.Equal((WebSocketMessageType.Text, "hello"), Next(server));
                // The binary message is decoded as UTF-8 too, so both messages compare as (type,
                // text) pairs.
                Assert.Equal((WebSocketMessageType.Binary, "\u0001\u0002\u0003"), Next(server));

                server.SendAsync(Encoding.UTF8.GetBytes("hi"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                Assert.True(Wait.Until(() => { lock (texts) return texts.Count == 1; }));
                Assert.Equal("hi", texts[0]);
                // The bytes handler is attached only now, and the binary message that follows must
                // arrive through it.
                ws.onBytesReceived = b => { lock (bytes) bytes.Add(b); };
                server.SendAsync(new byte[] { 4, 5 }, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
                Assert.True(Wait.Until(() => { lock (bytes) return bytes.Count == 1; }));
                Assert.Equal(new byte[] { 4, 5 }, bytes[0]);

                // The server starts the closing handshake; the token gives it 5 seconds to finish.
                server.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", new CancellationTokenSource(5000).Token).Wait();
                Assert.True(Wait.Until(() => closed == 1 && !ws.Connected));

                // Opened again, Close() ends it with the closing handshake.
                ws.Open();
                server = Accept(listener);
                Assert.True(Wait.Until(() => opened == 2));
                // The receive starts before ws.Close, so the close frame has a listener; the
                // server then answers with its own close so the handshake can complete.
                Task<WebSocketMessageType> seen = Task.Run(async () =>
                {
                    WebSocketReceiveResult r = await server.ReceiveAsync(new byte[16], new CancellationTokenSource(5000).Token);
                    await server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return r.MessageType;
                });
                ws.Close();
                // Waits until the server has seen the frame, after which the closed counter has
                // reached 2.
                Assert.Equal(WebSocketMessageType.Close, seen.Result);
                Assert.Equal(2, closed);
                Assert.False(ws.Connected);
            }
        }

        static WebSocket Accept(HttpListener listener)
        {
            Task<HttpListenerContext> context = listener.GetContextAsync();
            Assert.True(context.Wait(10000), "the client did not connect");
            Assert.Equal("yes", context.Result.Request.Headers["X-Test"]);
            return context.Result.AcceptWebSocketAsync(null).Result.WebSocket;
        }

        static (WebSocketMessageType, string) Next(WebSocket server)
        {
            byte[] buffer = new byte[1024];
            // Decodes the first r.Count bytes of one receive into a 1024-byte buffer; the 5-second
            // token ends a wait that gets no message.
            WebSocketReceiveResult r = server.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token).Result;
            return (r.MessageType, Encoding.UTF8.GetString(buffer, 0, r.Count));
        }
    }
}
