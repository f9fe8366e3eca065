using Crestron.SimplSharp;				// For Basic SIMPL# Classes
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Multicast DNS service discovery per RFC 6762/6763 - the protocol behind
    /// Bonjour/Zeroconf, used to find LAN devices.
    /// Sends repeated PTR queries and collects the responses:
    /// for each advertised instance it follows PTR (instance name) to SRV
    /// (host/port) and A (IPv4) to assemble a SOLNOTECMdnsService.
    /// </summary>
    public partial class SOLNOTECMdns : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>Invoked once per service instance, as soon as its journey from name
        /// through host IP and port is complete and the instance is not yet listed -
        /// during the discovery window rather than only at the end. May be invoked from
        /// a socket worker thread.</summary>
        public Action<SOLNOTECMdnsService> onFound;

        private readonly object _sync = new object();
        private string _service;
        private HashSet<string> _pending;                 // Instance names to follow through PTR
        private Dictionary<string, string> _srvTarget;    // Instance name -> SRV host
        private Dictionary<string, int> _srvPort;         // Instance name -> SRV port
        private Dictionary<string, string> _aByHost;      // Host -> IPv4 address
        private Dictionary<string, string> _aByInstance;  // Instance name -> responder address (fallback)
        private Dictionary<string, Dictionary<string, string>> _txtByName; // Instance name -> TXT record
        private HashSet<string> _listed;
        private List<SOLNOTECMdnsService> _found;
        private bool _traceRx;

        /// <summary>When true, logs the length and source of every multicast datagram
        /// received - useful to tell whether responses are arriving at all. Default false,
        /// as discovery scans hear enough background multicast to spam the console.</summary>
        public bool traceRx { get => _traceRx; set => _traceRx = value; }

        /// <summary>
        /// Finds devices advertising a service, e.g. "_raop._tcp". Sends the PTR query
        /// from every local IPv4 address in bursts at growing intervals; collects
        /// responses for up to "seconds". Returns the resolved services.
        /// </summary>
        public List<SOLNOTECMdnsService> Browse(string service, int seconds = 3)
        {
            onConsole?.Invoke($"CLI - Mdns browse {service} for {seconds}s");
            var found = new List<SOLNOTECMdnsService>();
            try
            {
                lock (_sync)
                {
                    _service = Qualify(service);
                    _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _srvTarget = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _srvPort = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    _aByHost = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _aByInstance = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _txtByName = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    _listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _found = new List<SOLNOTECMdnsService>();
                }
                // Unicast queries (QU bit, RFC 6762 5.4) go out from each local interface;
                // a multicast query goes out through the shared sender.
                byte[] unicastQuery = DnsPtrQuery(_service, true);    // unicast
                byte[] multicastQuery = DnsPtrQuery(_service, false); // multicast
                var target = new IPEndPoint(IPAddress.Parse(SOLNOTECUdp.mcastIP), 5353);
                var handlers = new List<RxHandler>();
                var sender = new SOLNOTECUdp(SOLNOTECUdp.mcastIP, 5353, true, false, true, true);
                try
                {
                    foreach (IPAddress ip in LocalIPv4s())
                    {
                        RxHandler h = RxHandler.TryOpen(ip, this);
                        if (h != null) handlers.Add(h);
                    }
                    // Browsing still proceeds, through the shared sender alone.
                    if (handlers.Count == 0) onConsole?.Invoke("CLI - Mdns browse: no local IPv4 to send from");

                    sender.traceRx = false;
                    sender.onException = OnUdpException;
                    sender.onDataBytes = OnUdpResponse;
                    sender.multicastTtl = 255; // mDNS queries must reach all local hops
                    sender.Start();

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // A value of seconds below 1 counts as 1.
                    int total = Math.Max(1, seconds) * 1000;
                    // Bursts of queries, with the interval between bursts doubling
                    // until the collection window runs out.
                    int step = Math.Min(1100, total / 3);
                    while (true)
                    {
                        foreach (RxHandler h in handlers) h.Send(unicastQuery, target);
                        if (sender.IsRunning) sender.Send(multicastQuery, target);
                        int remaining = (int)(total - sw.ElapsedMilliseconds);
                        if (remaining <= 0) break;
                        Thread.Sleep(Math.Min(step, remaining));
                        // Stops once the sleep has reached the deadline, so no burst is sent at
                        // the very end.
                        if (step >= remaining) break;
                        step *= 2;
                    }
                }
                finally
                {
                    // Closing the sockets ends the receive threads. The final pass below runs
                    // after they are closed.
                    foreach (RxHandler h in handlers) h.Dispose();
                    sender.Dispose();
                }

                lock (_sync)
                {
                    // Instances not yet listed are emitted with whatever was resolved.
                    foreach (string n in _pending.Where(n => !_listed.Contains(n)).ToList())
                    {
                        Emit(n);
                    }
                    found.AddRange(_found);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("CLI - Mdns browse", e);
            }
            onConsole?.Invoke($"CLI - Mdns browse returning {found.Count} services");
            return found;
        }

        /// <summary>
        /// Browse already closes all of its sockets, so there is nothing to release here.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("CLI - SOLNOTECMdns disposed");
        }

        // Local IPv4 addresses to query from. Falls back to the wildcard address if none are usable.
        private List<IPAddress> LocalIPv4s()
        {
            List<IPAddress> addresses = SOLNOTECUdp.localAddresses(true, onConsole, onException).Select(a => a.Address).ToList();
            // The wildcard address lets TryOpen still bind a socket when no interface address is
            // found.
            if (addresses.Count == 0) addresses.Add(IPAddress.Any);
            return addresses;
        }

        // Appends the local domain when the caller gave a bare label, e.g. "_raop._tcp".
        private static string Qualify(string name)
        {
            // Example: "_raop._tcp." becomes "_raop._tcp.local". An already qualified name is left
            // alone.
            string trimmed = (name ?? string.Empty).Trim().TrimEnd('.');
            return trimmed.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ? trimmed : trimmed + ".local";
        }

        // A PTR question: header, the name as length-prefixed labels, then type and class.
        // unicastResponse sets the QU bit, asking for the answer back at our source port.
        private static byte[] DnsPtrQuery(string serviceType, bool unicastResponse)
        {
            List<byte> q = new List<byte>();
            q.AddRange(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }); // ID, flags (standard query), 1 question, 0 other records
            foreach (string label in serviceType.Split('.'))
            {
                byte[] raw = Encoding.UTF8.GetBytes(label);
                q.Add((byte)raw.Length);
                q.AddRange(raw);
            }
            q.Add(0);
            // The QU flag is the top bit of QCLASS, so a unicast question ends with 00 0C 80 01.
            q.AddRange(new byte[] { 0, 12, (byte)(unicastResponse ? 0x80 : 0x00), 0x01 }); // QTYPE=PTR, QCLASS=IN (+QU)
            return q.ToArray();
        }

        // Feeds every response datagram into the browse.
        private void OnUdpResponse(IPEndPoint ipFrom, byte[] data)
        {
            if (traceRx) onConsole?.Invoke($"CLI - Mdns rx {data.Length} bytes from {ipFrom}");
            try { DnsParseResponse(ipFrom, data); }
            catch (Exception e) { onException?.Invoke("CLI - Mdns parse", e); }
        }

        // Minimal mDNS response decoder: PTR/SRV/TXT/A records with name compression.
        private void DnsParseResponse(IPEndPoint ipFrom, byte[] packet)
        {
            if (packet.Length < 12) return;
            // Only responses are parsed, so queries heard on the network, including our own, are
            // ignored.
            bool isResponse = (packet[2] & 0x80) != 0;
            if (!isResponse) return;
            int qdCount = (packet[4] << 8) | packet[5];
            // Answer, authority and additional records are walked as one list, since SRV and A
            // records may arrive in any of these sections.
            int rrCount = ((packet[6] << 8) | packet[7]) + ((packet[8] << 8) | packet[9]) + ((packet[10] << 8) | packet[11]);
            int offset = 12;

            // Skip the question section.
            for (int i = 0; i < qdCount; i++)
            {
                DnsReadName(packet, ref offset);
                // Skips QTYPE and QCLASS.
                offset += 4;
            }

            lock (_sync)
            {
                // _service is null until the first Browse, so datagrams arriving before then are
                // ignored.
                if (_service == null) return;

                // The 10 bytes are the fixed part of a record after its name: type, class, TTL and
                // RDLENGTH.
                for (int i = 0; i < rrCount && offset + 10 <= packet.Length; i++)
                {
                    string name = DnsReadName(packet, ref offset);
                    if (offset + 10 > packet.Length) break;
                    ushort type = (ushort)((packet[offset] << 8) | packet[offset + 1]);
                    int rdLength = (packet[offset + 8] << 8) | packet[offset + 9];
                    offset += 10;
                    int rd = offset; // RDATA start

                    // A truncated record ends the packet. Records stored before it stay, but
                    // emitting waits for the next packet or the end of the browse.
                    if (rd + rdLength > packet.Length) return;

                    switch (type)
                    {
                        case 12: // PTR
                            if (name.Equals(_service, StringComparison.OrdinalIgnoreCase))
                            {
                                int nameOffset = rd;
                                string instance = DnsReadName(packet, ref nameOffset);
                                _pending.Add(instance);
                                // Remembered in case no A record ever arrives for the SRV host.
                                _aByInstance[instance] = ipFrom.Address.ToString(); // Fallback address
                            }
                            break;
                        case 33: // SRV: priority(2) weight(2) port(2) target
                            if (rdLength >= 6)
                            {
                                int nameOffset = rd + 6;
                                // The port is big-endian in RDATA bytes 4 and 5, e.g. 0x1B 0x58
                                // gives 7000.
                                _srvPort[name] = (packet[rd + 4] << 8) | packet[rd + 5];
                                _srvTarget[name] = DnsReadName(packet, ref nameOffset);
                            }
                            break;
                        case 16: // TXT
                        {
                            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            int cursor = rd;
                            while (cursor < rd + rdLength)
                            {
                                // TXT RDATA is a run of length-prefixed strings, and a length
                                // running past the end is clamped. Entries without '=' map to an
                                // empty value, and a repeated key keeps its last value.
                                byte len = packet[cursor++];
                                string entry = Encoding.UTF8.GetString(packet, cursor, Math.Min(len, rd + rdLength - cursor));
                                int separator = entry.IndexOf('=');
                                cursor += len;
                                if (entry.Length == 0) continue;
                                dict[separator < 0 ? entry : entry.Substring(0, separator)] = separator < 0 ? string.Empty : entry.Substring(separator + 1);
                            }
                            _txtByName[name] = dict;
                            break;
                        }
                        case 1: // A
                            if (rdLength == 4)
                            {
                                _aByHost[name] = new IPAddress(new byte[] { packet[rd], packet[rd + 1], packet[rd + 2], packet[rd + 3] }).ToString();
                            }
                            break;
                    }

                    // Resyncs to the end of RDATA, whatever the case above consumed.
                    offset = rd + rdLength;
                }

                // Emit instances as they complete: unlisted instance + SRV host + its address.
                foreach (string n in _pending.Where(n => !_listed.Contains(n) && _srvTarget.ContainsKey(n)).ToList())
                {
                    if (_aByHost.ContainsKey(_srvTarget[n])) Emit(n);
                }
            }
        }

        // Caller holds _sync. Materialises one discovered instance into _found, once per
        // name, and notifies onFound.
        private void Emit(string name)
        {
            _srvTarget.TryGetValue(name, out string host);
            _srvPort.TryGetValue(name, out int port);
            _txtByName.TryGetValue(name, out Dictionary<string, string> txt);
            string address = null;
            // Falls back to the PTR responder's address when the SRV host has no A record.
            if (host == null || !_aByHost.TryGetValue(host, out address)) _aByInstance.TryGetValue(name, out address);
            var s = new SOLNOTECMdnsService
            {
                Name = name.EndsWith("." + _service, StringComparison.OrdinalIgnoreCase)
                    ? name.Substring(0, name.Length - _service.Length - 1) : name,
                Service = _service,
                Host = host ?? string.Empty,
                Address = address ?? string.Empty,
                Port = port
            };
            if (txt != null) s.Txt = txt;
            _listed.Add(name);
            _found.Add(s);
            onConsole?.Invoke($"CLI - Mdns found {s}");
            // This runs while _sync is held, so a slow handler holds up parsing on every socket.
            try { onFound?.Invoke(s); }
            catch (Exception e) { onException?.Invoke("CLI - Mdns found handler", e); }
        }

        // Reads a (possibly compressed) DNS name starting at packet[offset]. Advances offset past the
        // name in the stream - past the first compression pointer only, per RFC 1035 4.1.4.
        private static string DnsReadName(byte[] packet, ref int offset)
        {
            var labels = new List<string>();
            int cursor = offset;
            bool jumped = false;
            // The 64-step guard ends pointer loops in malformed packets.
            for (int guard = 0; guard < 64 && cursor < packet.Length; guard++)
            {
                byte len = packet[cursor];
                if (len == 0) { cursor++; break; }
                if ((len & 0xC0) == 0xC0) // Pointer
                {
                    if (cursor + 1 >= packet.Length) break;
                    if (!jumped) offset = cursor + 2;
                    jumped = true;
                    // The pointer target is the low 14 bits, e.g. C0 0C points to offset 12.
                    cursor = ((len & 0x3F) << 8) | packet[cursor + 1];
                }
                else
                {
                    // A label that runs past the packet ends the name with the labels read so far.
                    if (cursor + 1 + len > packet.Length) break;
                    labels.Add(Encoding.UTF8.GetString(packet, cursor + 1, len));
                    cursor += len + 1;
                }
            }
            // Without a pointer, offset ends just past the name's terminating zero byte.
            if (!jumped) offset = cursor;
            return string.Join(".", labels);
        }

        /// <summary>
        /// Errors from the shared sender go only to the console, not to onException.
        /// </summary>
        private void OnUdpException(string caller, Exception e)
        {
            onConsole?.Invoke("CLI - Mdns receive error: " + e.Message);
        }

        /// <summary>
        /// A socket on one local interface that sends queries and receives the
        /// responses on its own background thread.
        /// </summary>
        private sealed partial class RxHandler : IDisposable
        {
            private readonly Socket _socket;
            private readonly SOLNOTECMdns _owner;
            private readonly IPAddress _from;
            private volatile bool _run = true;

            private RxHandler(Socket socket, IPAddress from, SOLNOTECMdns owner)
            {
                _socket = socket;
                _from = from;
                _owner = owner;
                // The socket is already bound, so receiving can start immediately.
                new Thread(Receive) { IsBackground = true, Name = "Mdns rx " + from }.Start();
            }

            public void Dispose()
            {
                // _run is cleared before Close, so the error that Close causes in Receive is
                // neither logged nor retried.
                _run = false;
                try { _socket.Close(); } catch { }
            }
        }
    }
}
