using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Dealer top-level controller for Tailwind gates.
    /// Discovers controllers via mDNS, supports manual entry, owns one UDP listener for unsolicited pushes,
    /// and runs a single 60-second staged poller (listener -> status -> discovery) that both verifies the
    /// device is alive and repairs push registration.
    /// Multiple comma, semicolon or whitespace separated addresses can be supplied.
    /// </summary>
    public class SOLNOTECTailwind : SOLNOTECBaseActions
    {
        /// <summary>
        /// discover accepts a service when any one matches: vendor TXT, instance name prefix or
        /// host prefix.
        /// </summary>
        public const string cService = "_http._tcp";
        public const string cInstance = "TW-WebServer";
        public const string cHost = "tailwind-";   // default hostname prefix (lower-cased)
        public const string cVendor = "tailwind";
        /// <summary>
        /// Default UDP port; notifyPort is what the listener binds and controllers are told.
        /// </summary>
        public const int cNotifyPort = 50126;
        public const int cPollingSeconds = 60;
        /// <summary>
        /// e.g. with 2, one missed poll keeps the token and the poll that brings missed to 2 clears
        /// it.
        /// </summary>
        public const int cMissedPolls = 2;      // a controller must be missed this many polls before its token is released

        public int notifyPort = SOLNOTECTailwind.cNotifyPort;

        private readonly List<TailwindController> controllers = new List<TailwindController>();
        /// <summary>
        /// locker serializes Link and StagedPoll; the controllers list has its own lock for
        /// readers.
        /// </summary>
        private readonly object locker = new object();

        private SOLNOTECUdpListener udpListener;
        private readonly SOLNOTECPolling poller = new SOLNOTECPolling();
        private volatile bool isUnlinking = false;
        private volatile bool isDisposing = false;
        /// <summary>
        /// The hand-entered addresses of the last Link; each poll retries those not tracked, and
        /// they never go to pending.
        /// </summary>
        private List<string> toScan = new List<string>();
        // Addresses that were reachable but didn't answer the controller handshake. Held back
        // from the live set and re-verified each discovery.
        private readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string myKey = string.Empty;

        public SOLNOTECTailwind()
        {
            this.pollingSeconds = SOLNOTECTailwind.cPollingSeconds;
            // Every poller tick runs one StagedPoll.
            this.poller.onTimedout = this.StagedPoll;
        }

        /// <summary>
        /// A copy, so callers iterate without holding the lock.
        /// </summary>
        public List<TailwindController> Controllers { get { lock (this.controllers) { return this.controllers.ToList(); } } }

        public List<SOLNOTECBaseDevice> Devices { get => this.Controllers.SelectMany(g => g.Doors).Cast<SOLNOTECBaseDevice>().ToList(); }

        public bool isPushing { get => this.udpListener?.IsRunning ?? false; }

        public override string ToString() { return string.Format("Tailwind controllers are {0}", this.Controllers.Count); }

        public override void Dispose()
        {
            this.onConsole?.Invoke("Dispose");
            // Set before UnLink so an in-flight Link, poll or enrollment stops at its next check.
            this.isDisposing = true;
            this.UnLink();
            this.poller.Dispose();
            base.Dispose();
        }

        public void UnLink()
        {
            this.onConsole?.Invoke(string.Format("{0}: isLinked={1}", "UnLink", this.isLinked));
            try
            {
                // Set first so a poll or enrollment running on another thread does not register
                // new controllers.
                this.isUnlinking = true;
                this.poller.Stop();
                var b = this.udpListener;
                // The field is nulled before Stop, so isPushing reads false while the old listener
                // shuts down.
                this.udpListener = null;
                if (b != null) { b.onDataString = null; b.Stop(); b.Dispose(); }   // onDataString nulled first so the in-flight block can't call back an already-disposed controller
                List<TailwindController> snapshot;
                lock (this.controllers) { snapshot = this.controllers.ToList(); this.controllers.Clear(); }   // snapshot+clear under the lock so a concurrent poll can't double-Dispose
                // Disposed outside the lock from the snapshot taken above.
                foreach (var g in snapshot) { g.Dispose(); }
                this.isLinked = false;
                this.isOnline = false;
            }
            catch (Exception e) { this.onException?.Invoke("UnLink", e); }
        }

        public void setConsole(Action<string> console)
        {
            console?.Invoke("setConsole");
            this.onConsole = console;
            this.poller.onConsole = console;
            // The poller gets the exception handler too, not only the console.
            this.poller.onException = this.onException;
            var b = this.udpListener; if (b != null) { b.onConsole = console; }
            foreach (var g in this.Controllers) { g.setConsole(console); }
        }

        /// <summary>Probe the controller at <paramref name="address"/> using the supplied Local API key.
        /// true = authenticated, false = rejected (bad key), null = device/network unreachable.</summary>
        public bool? checkLogin(string address, string key)
        {
            // The key is never written to the console.
            this.onConsole?.Invoke("checkLogin: " + address + " / " + "REDACTED");
            try
            {
                if (string.IsNullOrWhiteSpace(address)) return null;
                // A throwaway controller: never added to the list and disposed when the check
                // ends.
                using (var probe = new TailwindController(address.Trim(), (key ?? string.Empty).Trim(), this.onConsole, this.onException))
                {
                    switch (probe.Refresh(new List<TailwindDoor>()))
                    {
                        case TailwindResult.ok: return true;
                        case TailwindResult.refused: return false;
                        // Anything but ok or refused means the controller could not be reached.
                        default: return null;
                    }
                }
            }
            catch (Exception e) { this.onException?.Invoke("checkLogin", e); }
            return null;
        }

        /// <summary>Arm via the manual/IP list first (CSV/;/whitespace separated hosts), then run an mDNS
        /// browse for any other controllers, then identify/claim each with the Local API key.</summary>
        public bool Link(string key, string addresses, int discoverySeconds = 3)
        {
            this.onConsole?.Invoke(string.Format("{0}: key={1} addresses={2} discovery={3}", "Link", "REDACTED", addresses, discoverySeconds));
            try
            {
                lock (this.locker)
                {
                    if (this.isDisposing)
                        return false;   // late operator action after removal

                    this.isUnlinking = false;
                    this.poller.onException = this.onException;   // (re)wire it across an unlink/link boundary
                    // Trimmed; a null key becomes empty.
                    myKey = (key ?? string.Empty).Trim();

                    var manual = (addresses ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    this.toScan = manual;
                    var hosts = manual.ToList();   // manual/IP entries
                    // pending starts empty each Link.
                    lock (this.pending) { this.pending.Clear(); }
                    // The browse runs under locker, so a poll waits up to discoverySeconds for it.
                    var found = this.discover(discoverySeconds);         // mDNS browse
                    foreach (var f in found) { if (!hosts.Contains(f, StringComparer.OrdinalIgnoreCase)) hosts.Add(f); }

                    this.onBegin?.Invoke();
                    // Known controllers get the new key and lose any earlier refusal before they
                    // are queried again.
                    foreach (var g in this.Controllers) { g.SetToken(myKey); g.SetRefused(false); this.QueryController(g); }   // clean retry of a prior ban
                    // Only hand-entered addresses are reported as unreachable; discovered ones
                    // that fail stay silent.
                    var unreachable = this.EnrollControllers(hosts, out var invalidToken).Where(a => manual.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();
                    foreach (var a in unreachable) { this.onError?.Invoke("Login refused for controller " + a); }
                    // The listener starts after enrollment, and controllers register once it is
                    // up, so they are told a port that is listening.
                    this.StartListener();
                    foreach (var g in this.Controllers.Where(x => !x.isRegistered)) { this.RegisterNotify(g); }
                    var linked = this.Controllers; this.isLinked = linked.Count > 0; this.isOnline = linked.Any(x => x.isOnline);
                    this.onEnd?.Invoke();
                    // No poller after disposal began.
                    if (!this.isDisposing)
                        this.poller.Start(this.pollingSeconds);
                    // A bad Local API key is a distinct actionable state from an unreachable controller,
                    // so surface it separately; other causes fall through to the generic invalid-connection signal.
                    if (invalidToken)
                    {
                        this.onError?.Invoke("Controller rejected the Local API key — the key is invalid.");
                        this.onInvalidToken?.Invoke();
                    }
                    if (unreachable.Count > 0)
                        this.onInvalidIP?.Invoke();
                    var anyPending = false;
                    lock (this.pending) { anyPending = this.pending.Count > 0; }
                    // "Not found" only when neither a refused key, an unreachable entry nor a
                    // pending host explains it.
                    if (linked.Count == 0 && !invalidToken && unreachable.Count == 0 && !anyPending)
                    {
                        this.onError?.Invoke("No Tailwind controller was found.");
                        this.onInvalidConnection?.Invoke();
                    }
                    // True with at least one controller, even if other hosts failed.
                    return linked.Count > 0;
                }
            }
            catch (Exception e) { this.onException?.Invoke("Link", e); }
            return false;
        }

        /// <summary>mDNS browse for controllers.</summary>
        public List<string> discover(int seconds = 3)
        {
            this.onConsole?.Invoke(string.Format("{0}: seconds={1}", "discover", seconds));
            var r = new List<string>();
            // Zero or fewer seconds skips the browse and returns an empty list.
            if (seconds <= 0) return r;
            try
            {
                using (var m = new SOLNOTECMdns())
                {
                    m.onConsole = this.onConsole; m.onException = this.onException;
                    foreach (var s in m.Browse(cService, seconds))
                    {
                        // A missing TXT record or vendor key counts as an empty vendor.
                        if (s.Txt == null || !s.Txt.TryGetValue("vendor", out var vendor)) vendor = string.Empty;
                        var ok = vendor.Equals(cVendor, StringComparison.OrdinalIgnoreCase)
                                 || (s.Name ?? string.Empty).StartsWith(cInstance, StringComparison.OrdinalIgnoreCase)
                                 || (s.Host ?? string.Empty).StartsWith(cHost, StringComparison.OrdinalIgnoreCase);
                        this.onConsole?.Invoke(string.Format("{0}: {1} accepted={2}", "discover", s, ok ? "yes" : "no"));
                        // Services without an address are dropped, as are repeated addresses.
                        if (ok && !string.IsNullOrEmpty(s.Address) && !r.Contains(s.Address))
                            r.Add(s.Address);
                    }
                }
            }
            catch (Exception e) { this.onException?.Invoke("discover", e); }
            return r;
        }

        #region housekeeping / discovery

        /// <summary>Probe hosts that are not yet tracked. A controller already known under another address
        /// is re-homed instead of added twice. Returns the addresses that could not be reached;
        /// a refused login (bad key) is reported separately through <paramref name="refused"/>.</summary>
        private List<string> EnrollControllers(List<string> hosts, out bool refused)
        {
            this.onConsole?.Invoke(string.Format("{0}: Count={1}", "EnrollControllers", hosts.Count));
            refused = false;
            var fail = new List<string>();
            foreach (var host in hosts)
            {
                if (this.isDisposing) break;   // unlink/dispose landed mid-sweep — stop probing, don't touch members
                // Address match is an exact, case-sensitive comparison here.
                var exists = false; lock (this.controllers) { exists = this.controllers.Exists(g => g.Address == host); }   // snapshot under the lock
                if (exists) continue;
                var probe = new TailwindController(host, this.myKey, this.onConsole, this.onException);
                var doors = new List<TailwindDoor>();
                // The first Refresh fills doors and the probe's Mac.
                var first = probe.Refresh(doors);
                if (first != TailwindResult.ok)
                {
                    // A refused key only sets the out flag; the host is not listed as unreachable.
                    if (first == TailwindResult.refused) refused = true; else fail.Add(host);
                    // A host that did not answer and was not entered by hand goes to pending; one
                    // that answered leaves it.
                    lock (this.pending) { if (probe.isAnswered) this.pending.Remove(host); else if (!this.toScan.Contains(host, StringComparer.OrdinalIgnoreCase)) this.pending.Add(host); }  // never a user-entered address
                    probe.Dispose();
                    continue;
                }
                lock (this.pending) { this.pending.Remove(host); }
                TailwindController existing;
                var abort = false;
                lock (this.controllers)
                {
                    // Matched by Mac, so the same controller at a new address is not added twice.
                    existing = this.controllers.FirstOrDefault(g => g.Mac == probe.Mac);   // re-check under the lock
                    abort = this.isDisposing || this.isUnlinking;   // unlink began during probing: do not register
                    if (existing == null && !abort) this.controllers.Add(probe);
                }
                // Unlink began while probing: the probe is dropped and the remaining hosts
                // skipped.
                if (abort) { probe.Dispose(); break; }
                if (existing != null)
                {
                    probe.Dispose();
                    // Only an offline controller moves to the new address; an online one keeps its
                    // own.
                    if (!existing.isOnline)
                    {
                        existing.ReHome(host);      // same controller, new address
                        this.QueryController(existing);
                    }
                }
                else
                {
                    // Callbacks go only to an adopted controller; a duplicate probe was disposed
                    // above.
                    probe.onDoorAdded = this.PublishDevice;
                    probe.onDoorChanged = this.Update;
                    this.onConsole?.Invoke(string.Format("{0}: adopting {1} ({2} doors)", "EnrollControllers", probe, doors.Count));
                    // Doors found by the first Refresh are announced here.
                    foreach (var d in doors) this.onAdd?.Invoke(d);
                }
            }
            return fail;
        }

        private void PublishDevice(SOLNOTECBaseDevice door) { this.onConsole?.Invoke(string.Format("{0}: {1}", "PublishDevice", door)); this.onAdd?.Invoke(door); }

        private void Update(SOLNOTECBaseDevice door) { this.onConsole?.Invoke(string.Format("{0}: {1}", "Update", door)); this.onUpdate?.Invoke(door); }

        #endregion housekeeping

        #region push listener

        /// <summary>Open the shared UDP listener for controller pushes.</summary>
        private bool StartListener()
        {
            this.onConsole?.Invoke(string.Format("{0}: port={1}", "StartListener", notifyPort));
            try
            {
                if (this.isDisposing) return false;   // never arm the listener once disposal has begun
                if (this.isPushing) return true;
                var o = this.udpListener; this.udpListener = null; o?.Dispose();   // release the socket before rebinding
                var l = new SOLNOTECUdpListener(this.notifyPort) { onConsole = this.onConsole, onException = this.onException, traceRx = false };   // per-datagram 'traceRx' logging is too chatty by default
                l.onDataString = this.OnNotify;
                l.Start();
                this.udpListener = l;
                // Checked again after Start, since an unlink may have begun while the socket
                // opened.
                if (this.isDisposing || this.isUnlinking) { this.udpListener = null; l.Dispose(); return false; }   // unlink/dispose landed while the socket opened: release it and leave no live handle behind
                if (!this.isPushing) this.onConsole?.Invoke(string.Format("{0}: unavailable on {1}", "StartListener", notifyPort));
                return this.isPushing;
            }
            catch (Exception e) { this.onException?.Invoke("StartListener", e); }
            return false;
        }

        /// <summary>Tell the controller where to push its notifications: the local address on its subnet and the listener port.</summary>
        private void RegisterNotify(TailwindController gateway)
        {
            this.onConsole?.Invoke(string.Format("{0}: {1}", "RegisterNotify", gateway));
            // Without a listener nothing is registered; the controller stays unregistered and
            // later polls try again.
            if (!this.isPushing) return;
            var local = this.LocalAddressFor(gateway.Address);
            if (local == string.Empty) return;
            gateway.SetNotifyUrl(string.Format("{0}:{1}", local, this.notifyPort));
        }

        /// <summary>The local IPv4 address sharing a subnet with <paramref name="address"/>; the first local address otherwise.</summary>
        private string LocalAddressFor(string address)
        {
            this.onConsole?.Invoke("LocalAddressFor: " + address);
            try
            {
                // Any port is stripped; a host name fails to parse and falls back to the first
                // local address.
                if (!IPAddress.TryParse((address ?? string.Empty).Split(':')[0], out var target)) target = null;
                var targetBytes = target?.GetAddressBytes();
                var first = string.Empty;
                foreach (var nic in SOLNOTECUdp.localAddresses(false, this.onConsole, this.onException))
                {
                    if (first == string.Empty) first = nic.Address.ToString();
                    // Only IPv4 targets are matched against subnets.
                    if (nic.IPv4Mask != null && targetBytes != null && targetBytes.Length == 4)
                    {
                        var mine = nic.Address.GetAddressBytes();
                        var mask = nic.IPv4Mask.GetAddressBytes();
                        var same = true;
                        for (var i = 0; i < 4; i++) same &= (mine[i] & mask[i]) == (targetBytes[i] & mask[i]);
                        if (same) return nic.Address.ToString();
                    }
                }
                // A loopback target is answered with itself.
                if (target != null && IPAddress.IsLoopback(target)) return target.ToString();
                return first;
            }
            catch (Exception e) { this.onException?.Invoke("LocalAddressFor", e); }
            return string.Empty;
        }

        /// <summary>An unsolicited datagram from the controller, routed by MAC to the matching controller.
        /// Harmless if it never arrives. The poller remains authoritative.</summary>
        private void OnNotify(System.Net.IPEndPoint remote, string message)
        {
            this.onConsole?.Invoke(string.Format("{0}: from={1} data={2}", "OnNotify", remote, message));
            try
            {
                if (this.isDisposing || string.IsNullOrWhiteSpace(message) || !message.TrimStart().StartsWith("{")) return;   // JSON datagrams only
                var o = JObject.Parse(message);   // throws when malformed/partial; onException logs the datagram
                // Routed by the MAC in the body; an empty MAC drops the datagram.
                var mac = TailwindController.mac(TailwindController.Prop(o, TailwindHTTP.msgBody)); if (mac == string.Empty) return;
                TailwindController owner; lock (this.controllers) { owner = this.controllers.FirstOrDefault(g => g.Mac == mac); }
                if (owner == null) return;   // a gate we don't own
                var type = TailwindController.Prop(o["event"] as JObject, "type");
                // rediscover: the token is dropped and the next poll runs now to rebuild the link.
                if (type.Equals("rediscover", StringComparison.OrdinalIgnoreCase)) { owner.SetToken(false); this.poller.PollNow(); return; }   // drop the reconnect token and bring the next poll forward
                // Any accepted push marks the link online.
                owner.Refresh(o, null, null); this.isOnline = true;
            }
            catch (Exception e) { this.onException?.Invoke("OnNotify", e); }
        }

        #endregion push listener

        #region polling / health-check loop

        /// <summary>Manual reconciliation entry point.</summary>
        public void Refresh() { this.onConsole?.Invoke(string.Format("{0}:", "Refresh")); this.poller.PollNow(); }

        /// <summary>Scheduled reconciliation: verify/rebind push listening, request current controller state,
        /// then enroll only hosts that are not currently tracked.</summary>
        private void StagedPoll()
        {
            this.onConsole?.Invoke("StagedPoll");
            try
            {
                lock (this.locker)
                {
                    if (this.isDisposing || this.isUnlinking) return;

                    // Every poll rebinds the listener if it stopped.
                    this.StartListener();   // verify/rebind push listening every cycle

                    var snapshot = this.Controllers;
                    foreach (var g in snapshot) { this.QueryController(g); }

                    // Hand-entered addresses with no tracked controller, compared
                    // case-insensitively.
                    var toEnroll = this.toScan.Where(s => !snapshot.Exists(g => string.Equals(g.Address, s, StringComparison.OrdinalIgnoreCase))).ToList();
                    var anyPending = false; lock (this.pending) { anyPending = this.pending.Count > 0; }
                    if (!this.isDisposing && !this.isUnlinking)
                    {
                        // A browse runs only when something is missing or offline; a healthy set
                        // skips it.
                        if ((snapshot.Count == 0 || toEnroll.Count > 0 || anyPending) || snapshot.Any(g => !g.isOnline))
                        {
                            var found = this.discover(3);
                            // pending shrinks to the hosts still advertised.
                            lock (this.pending) { this.pending.RemoveWhere(s => !found.Contains(s, StringComparer.OrdinalIgnoreCase)); }   // pending hosts no longer advertised are dropped
                            foreach (var s in found)
                                if (!toEnroll.Contains(s, StringComparer.OrdinalIgnoreCase))
                                    toEnroll.Add(s);

                            // The refused flag is ignored here; refusals of tracked controllers
                            // are reported by QueryController.
                            _ = this.EnrollControllers(toEnroll, out _);
                            foreach (var g in this.Controllers.Where(x => !x.isRegistered)) { this.RegisterNotify(g); }
                        }
                    }

                    snapshot = this.Controllers;
                    // isLinked is never cleared by a poll; only UnLink resets it.
                    this.isLinked = this.isLinked || snapshot.Count > 0;
                    this.isOnline = snapshot.Any(g => g.isOnline);
                    // Reports the outcome to the poller.
                    if (this.isOnline) this.poller.Succeeded(); else this.poller.Failed();
                }
            }
            catch (Exception e) { this.onException?.Invoke("StagedPoll", e); }
        }

        /// <summary>Periodic refresh; re-registers pushes when the controller isn't registered or has changed.</summary>
        private void QueryController(TailwindController gateway)
        {
            this.onConsole?.Invoke(string.Format("{0}: {1}", "QueryController", gateway));
            switch (gateway.Refresh(null))
            {
                case TailwindResult.ok:
                    gateway.SetRefused(false);   // the credential is current again
                    // Also re-registers when lastChanged is above 0.
                    if (!gateway.isRegistered || gateway.lastChanged > 0) this.RegisterNotify(gateway);
                    break;
                case TailwindResult.refused:
                    gateway.ClearToken();
                    // The error and onInvalidToken fire once per refusal; isRefused keeps later
                    // polls quiet until an ok.
                    if (!gateway.isRefused) { gateway.SetRefused(true); this.onError?.Invoke("Refusing the supplied login credentials for controller " + gateway.Address + " - please retry."); this.onInvalidToken?.Invoke(); }
                    break;
                default:
                    // Counts unreachable polls; at cMissedPolls the reconnect token is cleared.
                    gateway.SetMissed(gateway.missed + 1);
                    if (gateway.missed >= SOLNOTECTailwind.cMissedPolls) gateway.ClearToken();   // unreachable, not a wrong key: release the reconnect token
                    break;
            }
        }

        #endregion polling / health-check loop
    }
}
