using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using SOLNOTEC.Support;

namespace SOLNOTEC.Support
{
    ///

    /// Class SSDP - discovery of devices by UPnP device search.
    /// Sends M‑SEARCH queries addressed to the SSDP port 1900 at the SSDP multicast group and reports replies. Supports
    /// IPv4.
    ///
    public class SOLNOTECSsdp : IDisposable
    {
        //
        // Constants
        //
        ///
        /// SSDP multicast IGMP4 group
        /// 
        public const string                                 group = "239.255.255.250";

        ///
        /// SSDP unicast and multicast IP port
        /// 
        public const int                                    port = 1900;

        /// 
        /// Service type wildcard = all
        /// 
        public const string                                 all  = "ssdp:all";

        #region Delegates

        ///
        /// Reports console messages
        /// 
        public Action<string>                               onConsole       = null;

        ///
        /// Reports exceptions
        /// 
        public Action<string, Exception>                    onException     = null;

        ///
        /// Reports good replies
        /// 
        public Action<SOLNOTECSsdpDevice>                      onFound         = null;

        #endregion

        #region Constructors

        ///
        /// Default constructor
        /// 
        public SOLNOTECSsdp() : base()
        {
        }

        #endregion

        #region Methods

        ///
        /// SSDP discovery: devices are those that reply to a search for
        /// the service type string given, or for wildcard all = “ssdp:all”.
        /// Blocks the calling thread while the search progresses.
        /// Reports each reply through the onFound delegate.
        /// 
        /// Service (also device) type string to search, eg. urn:dial-multiscreen-org:service:dial:1
        /// Time in seconds to listen
        /// Additional target addresses to query unicast as well as multicast
        /// 
        /// Collection of discovered devices.
        /// 
        public List<SOLNOTECSsdpDevice> Search(string st = all, int seconds = 3, IEnumerable<string> addresses = null)
        {
            onConsole?.Invoke(string.Format(ab.ka(843539304), st, seconds));

            List<SOLNOTECSsdpDevice>   devices = new List<SOLNOTECSsdpDevice>();

            try
            {
                // An empty or null st is replaced before the request is built, so the query never
                // carries a blank search target.
                if (string.IsNullOrEmpty(st)) { st = ab.ka(843539267); }

                // Random.Next excludes its upper bound, so the reply port lies in 49152..64999.
                // SSDP responders answer the port a query came from, so the listener binds it
                // before anything is sent.
                int                 replyPort = new Random().Next(49152, 65000);                    // Ephemeral port for reply collection

                //
                // M-SEARCH request.
                //
                string              searchRequest
                                        = string.Format(ab.ka(843539210), ab.ka(843540730), port, st);

                //
                // Targets = always multicast to the SSDP group, plus unicast to
                // each supplied address.
                //
                List<IPEndPoint>    targets
                                        = new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse(ab.ka(843540730)), port) };

                // A null address collection counts as empty, leaving only the multicast target.
                foreach (string entry in addresses ?? new string[]{})
                {
                    IPAddress       address;

                    // Only literal IP addresses are accepted. Null entries, blank entries and host
                    // names are skipped without a report.
                    if (IPAddress.TryParse(entry == null ? string.Empty : entry.Trim(), out address))
                    {
                        // Unicast targets are also queried on port 1900.
                        targets.Add(new IPEndPoint(address, port));
                    }
                }

                SOLNOTECUdp            udp
                                        = new SOLNOTECUdp(ab.ka(843540730), replyPort, false, false, true, true);

                try
                {
                    udp.traceRx     = false;
                    udp.onConsole   = (message) => onConsole?.Invoke(message);
                    udp.onException = (message, ex) => onException?.Invoke(message, ex);

                    // Replies can arrive while Search is still running or building its snapshot,
                    // so every access to devices goes through lock (devices).
                    udp.onDataString =  (sender, data) =>
                    {
                        onConsole?.Invoke(ab.ka(843539186) + sender + ab.ka(843540948) + data);

                        SOLNOTECSsdpDevice
                                        device = new SOLNOTECSsdpDevice(sender.Address.ToString(), data);

                        // Every reply is kept, so a device that answers both rounds, or both the
                        // multicast and a unicast query, appears more than once.
                        lock (devices) { devices.Add(device); }

                        try                                                                         // Isolate consumer failure
                        {
                            // The device is already in the list, so it is still returned even when
                            // onFound throws.
                            onFound?.Invoke(device);
                        }
                        catch (Exception ex)
                        {
                            onException?.Invoke(ab.ka(843539233), ex);
                        }
                    };

                    udp.Start();

                    //
                    // UDP is best-effort; the query is sent twice to allow for a dropped datagram.
                    //
                    foreach (IPEndPoint target in targets) udp.Send(searchRequest, target);
                    // The rounds are half a second apart, so every target gets two queries.
                    Thread.Sleep(500);
                    foreach (IPEndPoint target in targets) udp.Send(searchRequest, target);

                    // Zero or negative seconds still listen for one second. The default of 3
                    // blocks for about 3.5 s in all, counting the gap between rounds.
                    Thread.Sleep(Math.Max(1, seconds) * 1000);                  // listen
                }
                finally
                {
                    // Once the socket is disposed, later replies are not collected.
                    udp.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures are reported rather than rethrown. Whatever was collected before the
                // failure is still returned.
                onException?.Invoke(ab.ka(843539431), ex);
            }

            onConsole?.Invoke(string.Format(ab.ka(843539356), devices.Count));

            lock (devices)
            {
                // The copy is taken under the lock, so a late reply handler cannot change the list
                // the caller receives.
                return new List<SOLNOTECSsdpDevice>(devices);                  // Snapshot
            }
        }

        ///
        /// Closes
        /// 
        public void Dispose()
        {
            onConsole?.Invoke(ab.ka(843539382));

            // Only onFound is dropped. onConsole and onException stay attached.
            onFound = null;
        }

        #endregion
    }

    ///

    /// Contains outcome of an SSDP search.
    ///
    public class SOLNOTECSsdpDevice
    {
        //
        // Members
        //
        private string                      address;
        private string                      reply;

        #region Constructors

        ///
        /// Constructor, from reply address and content.
        /// 
        /// Reply address
        /// Reply header set
        /// 
        public SOLNOTECSsdpDevice(string address, string reply) : base()
        {
            Address = address;
            // A null reply becomes empty, so Header never passes null to Regex.Match, which would
            // throw.
            Reply  = reply == null ? string.Empty : reply;
        }

        #endregion

        #region Properties

        ///
        /// Gets reply address.
        /// 
        public string Address
        {
            get
            {
                return address;
            }
            private set
            {
                address = value;
            }
        }

        ///
        /// Gets reply headers as the entire raw response.
        /// 
        public string Reply
        {
            get
            {
                return reply;
            }
            private set
            {
                reply = value;
            }
        }

        ///
        /// Gets the service type (search target) of the reply.
        /// 
        public string ST
        {
            get
            {
                // The reply is scanned again on every read. A missing header gives an empty
                // string, not null.
                return Header(ab.ka(843539374));
            }
        }

        ///
        /// Gets the unique service name (device identity) of the reply.
        /// 
        public string USN
        {
            get
            {
                return Header(ab.ka(843538513));
            }
        }

        ///
        /// Gets the device description location.
        /// 
        public string Location
        {
            get
            {
                return Header(ab.ka(843538523));
            }
        }

        ///
        /// Gets the server reply header.
        /// 
        public string Server
        {
            get
            {
                return Header(ab.ka(843538504));
            }
        }

        #endregion

        #region Methods

        ///

        /// Gets the value of a named reply header.
        ///
        /// 
        /// Header name, case‑insensitive
        /// 
        /// The trimmed first header value match for the requested name or, if not, an empty string.
        /// 
        public string Header(string name)
        {
            // The name is escaped, so characters such as '.' or '-' in a header name match
            // literally. IgnoreCase follows the case-insensitive header names. Multiline makes any
            // line anchors in the pattern apply to each line of the raw reply.
            Match           match
                                = Regex.Match(Reply, ab.ka(843579038) + Regex.Escape(name) + ab.ka(843538559),
                                    RegexOptions.IgnoreCase | RegexOptions.Multiline);

            if (!match.Success)
            {
                return string.Empty;
            }
            else
            {
                // Only the first matching header counts, so later repeats of the same name are
                // ignored.
                return match.Groups[1].Value.Trim();
            }
        }

        #endregion
    }
}
