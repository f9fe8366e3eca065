// The HTTPS listener the cloud sign-in stand-ins share (a test fixture, not any vendor's code). It listens on
// 127.0.0.1 with the certificate the tests make and hands each request to a stand-in's Handle. It is also the
// loopback HTTPS proxy for the services with fixed amazonaws.com hosts (Cognito, Lambda): set Proxy as
// HttpClient.DefaultProxy and it answers a CONNECT itself, then speaks TLS on that same connection, so no request
// leaves this machine. One request per connection (Connection: close).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudSignIn
{
    /// <summary>One request as the stand-ins read it.</summary>
    public sealed class Request
    {
        public string Method, Host, Path, Query = string.Empty;
        public byte[] Raw = new byte[0];
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body => Encoding.UTF8.GetString(Raw);
        public string Url => "https://" + Host + Path;
        public string Header(string name) => Headers.TryGetValue(name, out string v) ? v : string.Empty;
        public Dictionary<string, string> QueryValues() => Pairs(Query);
        public Dictionary<string, string> Form() => Pairs(Body);
        public JObject Json() { try { return JObject.Parse(Body); } catch { return new JObject(); } }

        static Dictionary<string, string> Pairs(string text)
        {
            var values = new Dictionary<string, string>();
            foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2);
                values[Decode(kv[0])] = kv.Length > 1 ? Decode(kv[1]) : string.Empty;
            }
            return values;
        }

        static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    /// <summary>A stand-in's answer.</summary>
    public sealed class Response
    {
        public int Status = 200;
        public string Body = string.Empty, ContentType = "application/json";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static Response Json(int status, object body) => new Response { Status = status, Body = JsonConvert.SerializeObject(body) };
        public static Response Html(int status, string html) => new Response { Status = status, Body = html, ContentType = "text/html; charset=utf-8" };
        public static Response Redirect(string location) { var r = new Response { Status = 302 }; r.Headers["Location"] = location; return r; }
    }

    /// <summary>Listener on 127.0.0.1 (direct HTTPS, or CONNECT then HTTPS as a proxy).</summary>
    public sealed class HttpsStandIn : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate;
        readonly Func<Request, Response> handler;

        public HttpsStandIn(X509Certificate2 certificate, Func<Request, Response> handler)
        {
            this.certificate = certificate;
            this.handler = handler;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string Root => "https://127.0.0.1:" + Port;
        public IWebProxy Proxy => new WebProxy("http://127.0.0.1:" + Port);

        public void Dispose() => listener.Stop();

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    byte[] first = new byte[1];
                    client.Client.Receive(first, SocketFlags.Peek);
                    // Any connection whose first byte is 'C' is taken for a CONNECT; the target
                    // host in that head is read and thrown away. A real proxy would open a tunnel
                    // to that host. Here the client's TLS is answered on the same socket with this
                    // listener's certificate and handler, whatever host it named.
                    if (first[0] == (byte)'C')
                    {
                        ReadHead(stream);
                        byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(ok, 0, ok.Length);
                    }
                    using (SslStream tls = new SslStream(stream))
                    {
                        tls.AuthenticateAsServer(certificate);
                        Request request = Read(tls);
                        Response response;
                        try { response = handler(request); }
                        catch (Exception e) { response = Response.Json(500, new { message = e.Message }); }
                        Write(tls, response);
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("closed");
                head.Append((char)b);
            }
            return head.ToString();
        }

        static Request Read(Stream stream)
        {
            string[] lines = ReadHead(stream).Split("\r\n");
            string[] start = lines[0].Split(' ');
            var request = new Request { Method = start[0] };
            int q = start[1].IndexOf('?');
            request.Path = q < 0 ? start[1] : start[1].Substring(0, q);
            if (q >= 0) request.Query = start[1].Substring(q + 1);
            foreach (string line in lines[1..])
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            request.Host = request.Header("Host");
            // Only Content-Length sets the body's size. A request sent with Transfer-Encoding:
            // chunked and no Content-Length is read here with an empty body, where an HTTP/1.1
            // server would decode the chunks.
            int length = int.TryParse(request.Header("Content-Length"), out int n) ? n : 0;
            request.Raw = new byte[length];
            stream.ReadExactly(request.Raw, 0, length);
            return request;
        }

        static void Write(Stream stream, Response response)
        {
            byte[] body = Encoding.UTF8.GetBytes(response.Body);
            // The reason phrase is the name of the HttpStatusCode member, so 404 goes out as
            // NotFound rather than the standard Not Found. A status with no member goes out as its
            // bare number.
            var head = new StringBuilder($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n");
            head.Append($"Content-Type: {response.ContentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n");
            foreach (var h in response.Headers) head.Append($"{h.Key}: {h.Value}\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(head.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>A random url-safe string (ids, codes, tokens).</summary>
        public static string Random(int bytes = 24) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

        public static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>A JWT carrying the claims, signed (HS256) with a key of this process.</summary>
        public static string Jwt(JObject claims)
        {
            string head = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            using (var mac = new HMACSHA256(jwtKey)) return head + "." + Base64Url(mac.ComputeHash(Encoding.ASCII.GetBytes(head)));
        }

        static readonly byte[] jwtKey = RandomNumberGenerator.GetBytes(32);
    }
}
