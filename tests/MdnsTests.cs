/*
 * Inside NetNamespace.Run, starts a TailwindDeviceProcess that advertises an _http._tcp service on
 * port 18081, calls SOLNOTECMdns.Browse with 2, and checks the single result's name, host,
 * address, port and TXT entries.
 */
using System.Collections.Generic;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class MdnsTests
    {
        [Fact]
        public void BrowseFindsTheAdvertisedServiceWithItsHostAddressPortAndTxt()
        {
            List<SOLNOTECMdnsService> found = null;
            NetNamespace.Run(() =>
            {
                // The MAC 30:ae:a4:08:0a:80 shows up in the expected host as 30aea4080a80 and in
                // device_id with leading zeros dropped, as _30_ae_a4_8_a_80_.
                using (TailwindDeviceProcess device = new TailwindDeviceProcess("--mdns --port 18081 --mac 30:ae:a4:08:0a:80"))
                using (SOLNOTECMdns mdns = new SOLNOTECMdns())
                    found = mdns.Browse("_http._tcp", 2);
            });
            // Assert.Single fails if the browse found no service or more than one.
            SOLNOTECMdnsService s = Assert.Single(found);
            Assert.Equal("TW-WebServer", s.Name);
            Assert.Equal("_http._tcp.local", s.Service);
            Assert.Equal("tailwind-30aea4080a80.local", s.Host);
            Assert.Equal("127.0.0.1", s.Address);
            Assert.Equal(18081, s.Port);
            Assert.Equal("tailwind", s.Txt["vendor"]);
            Assert.Equal("_30_ae_a4_8_a_80_", s.Txt["device_id"]);
        }
    }
}
