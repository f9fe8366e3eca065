// Stand-in for a Tailwind iQ3 garage-door controller, for the tests and the example host (not Tailwind's code).
// Plays one controller as ../shared/TAILWIND.md describes it, on a loopback address only: HTTP POST /json with
// the TOKEN header (dev_st, door_op, notify_url), one UDP push per door change to the registered notify_url,
// and with --mdns answers to mDNS queries for _http._tcp.local (used only inside a private network namespace).
// Options: --port N (18080) --key K (123456) --doors 1-3 (2) --mac xx:xx:xx:xx:xx:xx (30:ae:a4:80:18:80)
//          --delay-ms N (1000) --address IP (127.0.0.1) --mdns
// stdin:   open N | close N | lock N | unlock N | disable N | enable N (door N, 1-based, changed "on the controller")
//          mute | unmute (stop/resume answering HTTP: connections refused) | nopush | push (drop/resume UDP pushes) | status | quit
// stdout:  one line per event: "ready http://127.0.0.1:18080 mac ...", "http dev_st", "http door_op 1 open",
//          "http notify_url 127.0.0.1:50126", "door 1 open", "push -> 127.0.0.1:50126", "mdns -> 127.0.0.1:40000"
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TailwindDevice
{
    /// <summary>One door of the controller.</summary>
    class Door
    {
        public string status = "close";
        public int lockup;
        public int disabled;
        public int moves;   // counts door_op requests: only the latest one arrives
    }

    static class Program
    {
        static readonly object sync = new object();
        static readonly IPAddress mdnsGroup = IPAddress.Parse("224.0.0.251");
        static int port = 18080, delayMs = 1000;
        static string key = "123456", mac = "30:ae:a4:80:18:80";
        static IPAddress address = IPAddress.Loopback;
        static volatile bool muted, noPush;
        static Door[] doors;
        static IPEndPoint notify;
        static UdpClient pusher;

        static int Main(string[] args)
        {
            int count = 2;
            bool mdns = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(args[++i]); break;
                        case "--key": key = args[++i]; break;
                        case "--doors": count = int.Parse(args[++i]); break;
                        case "--mac": mac = args[++i].ToLowerInvariant(); break;
                        case "--delay-ms": delayMs = int.Parse(args[++i]); break;
                        case "--address": address = IPAddress.Parse(args[++i]); break;
                        case "--mdns": mdns = true; break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
                if (count < 1 || count > 3) throw new ArgumentException("--doors must be 1 to 3");
                if (address.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(address)) throw new ArgumentException("--address must be an IPv4 loopback address");
                string[] bytes = mac.Split(':');
                if (bytes.Length != 6 || !bytes.All(b => b.Length == 2 && byte.TryParse(b, NumberStyles.HexNumber, null, out _))) throw new ArgumentException("--mac must be xx:xx:xx:xx:xx:xx");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("TailwindDevice: " + e.Message);
                Console.Error.WriteLine("usage: TailwindDevice [--port N] [--key K] [--doors 1-3] [--mac xx:xx:xx:xx:xx:xx] [--delay-ms N] [--address IP] [--mdns]");
                return 2;
            }
            doors = Enumerable.Range(0, count).Select(i => new Door()).ToArray();

            HttpListener listener = new HttpListener();
            try
            {
                pusher = new UdpClient(new IPEndPoint(address, 0));
                listener.Prefixes.Add("http://" + address + ":" + port + "/");
                listener.Start();
                if (mdns)
                {
                    Socket s = mdnsSocket();
                    new Thread(() => mdnsServe(s)) { IsBackground = true, Name = "mdns" }.Start();
                    say("mdns on " + mdnsGroup + ":5353");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("TailwindDevice: cannot start: " + e.Message);
                return 1;
            }
            new Thread(() => serve(listener)) { IsBackground = true, Name = "http" }.Start();
            say("ready http://" + address + ":" + port + " mac " + mac);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int n = w.Length > 1 && int.TryParse(w[1], out int k) ? k : 0;
                switch (w.Length == 0 ? string.Empty : w[0])
                {
                    case "": break;
                    case "open": case "close": case "lock": case "unlock": case "enable": case "disable":
                        if (n < 1 || n > doors.Length) say("error door must be 1 to " + doors.Length);
                        else change(n - 1, w[0]);
                        break;
                    case "mute": muted = true; listener.Stop(); say("muted"); break;   // connections are refused
                    case "unmute": listener.Start(); muted = false; say("unmuted"); break;
                    case "nopush": noPush = true; say("pushes off"); break;
                    case "push": noPush = false; say("pushes on"); break;
                    case "status": say("status " + status().ToString(Formatting.None)); break;
                    case "quit": say("bye"); return 0;
                    default: say("error unknown command: " + line.Trim()); break;
                }
            }
            say("stdin closed");   // keep playing the controller until killed
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// one flushed line per event
        static void say(string text)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }

        /// dev_id: the MAC with '_' separators, leading zero of each byte dropped
        static string devId()
        {
            return "_" + string.Join("_", mac.Split(':').Select(b => Convert.ToInt32(b, 16).ToString("x"))) + "_";
        }

        /// the dev_st answer
        static JObject status()
        {
            JObject data = new JObject();
            lock (sync)
            {
                for (int i = 0; i < doors.Length; i++)
                {
                    data["door" + (i + 1)] = new JObject { ["index"] = i, ["status"] = doors[i].status, ["lockup"] = doors[i].lockup, ["disabled"] = doors[i].disabled };
                }
            }
            return new JObject
            {
                ["result"] = "OK", ["product"] = "iQ3", ["dev_id"] = devId(), ["proto_ver"] = "0.1", ["door_num"] = doors.Length,
                ["night_mode_en"] = 0, ["fw_ver"] = "10.10", ["led_brightness"] = 100, ["router_rssi"] = -52, ["data"] = data
            };
        }

        static JObject ok() { return new JObject { ["result"] = "OK" }; }

        static JObject fail(string message)
        {
            say("http fail " + message);
            return new JObject { ["result"] = "Fail", ["message"] = message };
        }

        #region HTTP
        static void serve(HttpListener listener)
        {
            while (true)
            {
                try
                {
                    HttpListenerContext ctx = listener.GetContext();
                    Task.Run(() => handle(ctx));
                }
                catch (Exception e)
                {
                    if (!muted) say("http error " + e.Message);
                    Thread.Sleep(50);   // muted: the listener is stopped until unmute
                }
            }
        }

        static void handle(HttpListenerContext ctx)
        {
            try
            {
                if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/json")
                {
                    reply(ctx, 404, fail("not found: " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath));
                    return;
                }
                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = r.ReadToEnd();
                }
                if (ctx.Request.Headers["TOKEN"] != key)
                {
                    say("http token fail");
                    reply(ctx, 200, new JObject { ["result"] = "Fail", ["info"] = "token fail" });
                    return;
                }
                reply(ctx, 200, request(body));
            }
            catch (Exception e)
            {
                say("http error " + e.Message);
                try { ctx.Response.Abort(); } catch { }
            }
        }

        static void reply(HttpListenerContext ctx, int code, JObject answer)
        {
            byte[] b = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        /// one JSON request: dev_st, door_op or notify_url
        static JObject request(string body)
        {
            try
            {
                JObject data = JObject.Parse(body)["data"] as JObject;
                string type = (string)data?["type"], name = (string)data?["name"];
                JObject value = data?["value"] as JObject;
                if (type == "get" && name == "dev_st")
                {
                    say("http dev_st");
                    return status();
                }
                if (type == "set" && name == "door_op")
                {
                    int idx = (int?)value?["door_idx"] ?? -1;
                    string cmd = (string)value?["cmd"];
                    if (idx < 0 || idx >= doors.Length) return fail("door_idx must be 0 to " + (doors.Length - 1));
                    if (cmd != "open" && cmd != "close") return fail("cmd must be open or close");
                    say("http door_op " + (idx + 1) + " " + cmd);
                    int ticket;
                    lock (sync) { ticket = ++doors[idx].moves; }
                    Task.Delay(delayMs).ContinueWith(t =>
                    {
                        bool latest;
                        lock (sync) { latest = doors[idx].moves == ticket; }
                        if (latest) change(idx, cmd);
                    });
                    return ok();
                }
                if (type == "set" && name == "notify_url")
                {
                    string url = (string)value?["url"];
                    if ((string)value?["proto"] != "udp") return fail("proto must be udp");
                    if (((int?)value?["enable"] ?? 1) == 0)
                    {
                        lock (sync) { notify = null; }
                        say("http notify_url off");
                        return ok();
                    }
                    if (!IPEndPoint.TryParse(url ?? string.Empty, out IPEndPoint target) || target.Port == 0) return fail("url must be ip:port");
                    lock (sync) { notify = target; }
                    say("http notify_url " + target);
                    return ok();
                }
                return fail("unknown request: " + type + " " + name);
            }
            catch (Exception e) when (e is JsonException || e is ArgumentException || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return fail("bad request: " + e.Message);
            }
        }
        #endregion

        #region door changes and pushes
        /// change door i (open/close/lock/unlock/enable/disable) and push the new status
        static void change(int i, string what)
        {
            IPEndPoint to;
            bool changed;
            lock (sync)
            {
                Door d = doors[i];
                int flag = what == "lock" || what == "disable" ? 1 : 0;
                switch (what)
                {
                    case "open": case "close": changed = d.status != what; d.status = what; break;
                    case "lock": case "unlock": changed = d.lockup != flag; d.lockup = flag; break;
                    default: changed = d.disabled != flag; d.disabled = flag; break;
                }
                to = notify;
            }
            if (!changed)
            {
                say("door " + (i + 1) + " already " + what);
                return;
            }
            say("door " + (i + 1) + " " + what);
            JObject push = status();
            push["notify"] = new JObject { ["door_idx"] = i, ["event"] = what == "unlock" ? "lock" : what };
            if (to == null)
            {
                return;
            }
            if (noPush)
            {
                say("push dropped -> " + to);
                return;
            }
            // Pushes go only to a loopback address or to --address, and any other target is logged
            // and dropped. The controller this plays sends to whatever notify_url was registered.
            if (!IPAddress.IsLoopback(to.Address) && !to.Address.Equals(address))
            {
                say("push blocked -> " + to + " (not loopback)");
                return;
            }
            byte[] b = Encoding.UTF8.GetBytes(push.ToString(Formatting.None));
            try
            {
                lock (pusher)
                {
                    pusher.Send(b, b.Length, to);
                }
                say("push -> " + to);
            }
            catch (SocketException e)
            {
                say("push error -> " + to + " " + e.Message);
            }
        }
        #endregion

        #region mDNS
        static Socket mdnsSocket()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.Bind(new IPEndPoint(IPAddress.Any, 5353));
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(mdnsGroup, address));
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            return s;
        }

        /// answer PTR queries for _http._tcp.local: unicast to the source when QU is set, else to the group
        static void mdnsServe(Socket s)
        {
            byte[] buf = new byte[9000];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = s.ReceiveFrom(buf, ref from);
                try
                {
                    if (n < 12 || (buf[2] & 0x80) != 0) continue;   // not a query
                    bool asked = false, unicast = false;
                    int p = 12;
                    for (int q = (buf[4] << 8) | buf[5]; q > 0 && p < n; q--)
                    {
                        string name = readName(buf, n, ref p);
                        if (p + 4 > n) break;
                        int qtype = (buf[p] << 8) | buf[p + 1], qclass = (buf[p + 2] << 8) | buf[p + 3];
                        p += 4;
                        if ((qtype == 12 || qtype == 255) && name.Equals("_http._tcp.local", StringComparison.OrdinalIgnoreCase))
                        {
                            asked = true;
                            unicast |= (qclass & 0x8000) != 0;
                        }
                    }
                    if (!asked) continue;
                    IPEndPoint source = (IPEndPoint)from;   // a query sent from an unbound address shows 0.0.0.0: it came over loopback
                    EndPoint to = !unicast ? new IPEndPoint(mdnsGroup, 5353) : source.Address.Equals(IPAddress.Any) ? new IPEndPoint(address, source.Port) : source;
                    // The answer goes out at once for every query naming the service. The mDNS
                    // standard asks a multicast answer to a shared record such as this PTR to wait
                    // a random 20 to 120 ms and to skip records listed as known answers in the
                    // query; neither is done here.
                    s.SendTo(mdnsAnswer(buf[0], buf[1]), to);
                    say("mdns -> " + to);
                }
                catch (Exception e)
                {
                    say("mdns error " + e.Message);
                }
            }
        }

        /// PTR answer with SRV, TXT and A as additional records
        static byte[] mdnsAnswer(byte id0, byte id1)
        {
            string service = "_http._tcp.local", instance = "TW-WebServer." + service, host = "tailwind-" + mac.Replace(":", string.Empty) + ".local";
            // The query's ID is echoed in every answer, multicast ones included, where the mDNS
            // standard requires a multicast response to carry ID zero.
            List<byte> m = new List<byte> { id0, id1, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 3 };
            record(m, service, 12, 0x0001, 4500, dnsName(instance));
            record(m, instance, 33, 0x8001, 120, new byte[] { 0, 0, 0, 0, (byte)(port >> 8), (byte)port }.Concat(dnsName(host)).ToArray());
            List<byte> txt = new List<byte>();
            foreach (string t in new[] { "vendor=tailwind", "device_id=" + devId(), "Product=iQ3", "SW ver=10.10", "HW ver=V1.3" })
            {
                byte[] b = Encoding.UTF8.GetBytes(t);
                txt.Add((byte)b.Length);
                txt.AddRange(b);
            }
            record(m, instance, 16, 0x8001, 4500, txt.ToArray());
            record(m, host, 1, 0x8001, 120, address.GetAddressBytes());
            return m.ToArray();
        }

        static void record(List<byte> m, string owner, int type, int cls, int ttl, byte[] data)
        {
            m.AddRange(dnsName(owner));
            m.AddRange(new[] { (byte)(type >> 8), (byte)type, (byte)(cls >> 8), (byte)cls, (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl, (byte)(data.Length >> 8), (byte)data.Length });
            m.AddRange(data);
        }

        static byte[] dnsName(string name)
        {
            List<byte> b = new List<byte>();
            foreach (string label in name.Split('.'))
            {
                byte[] raw = Encoding.UTF8.GetBytes(label);
                b.Add((byte)raw.Length);
                b.AddRange(raw);
            }
            b.Add(0);
            return b.ToArray();
        }

        /// a (possibly compressed) name at d[p]; p moves past it
        static string readName(byte[] d, int n, ref int p)
        {
            List<string> labels = new List<string>();
            int at = p;
            bool jumped = false;
            for (int guard = 0; guard < 64 && at < n; guard++)
            {
                int len = d[at];
                if (len == 0) { at++; break; }
                if ((len & 0xC0) == 0xC0)
                {
                    if (at + 1 >= n) break;
                    if (!jumped) p = at + 2;
                    jumped = true;
                    at = ((len & 0x3F) << 8) | d[at + 1];
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(d, at + 1, Math.Min(len, n - at - 1)));
                at += len + 1;
            }
            if (!jumped) p = at;
            return string.Join(".", labels);
        }
        #endregion
    }
}
