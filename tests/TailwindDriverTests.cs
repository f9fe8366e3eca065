/*
 * Runs the driver through SOLNOTECEntryPoint<Platform> the way the host does, against one or two
 * TailwindDeviceProcess consoles on loopback. The constructor builds a fresh DriverController for
 * each test, and Link applies the root "Settings" step with a key and the address text. Doors then
 * waits for the published door subcontrollers and applies each one's first step. The tests compare
 * door property values as strings after host commands (ExecuteCommand) or after typing on the
 * controller's console. Each Wait.Until limit bounds how long a push, poll or retry may take, and
 * Dispose releases the controller after the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.License;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;
using Platform = SOLNOTEC.SDK.Tailwind.Platform.Platform;

namespace SOLNOTEC.Tests
{
    /// <summary>
    ///     The Tailwind driver as the host runs it, through its entry point, against the controller stand-in. The driver
    ///     browses mDNS, so these run only inside the private network namespace that tests/run makes.
    /// </summary>
    public class TailwindDriverTests : IDisposable
    {
        /// <summary>
        /// Name of the door property that holds "open" or "closed"; Get and Becomes read it.
        /// </summary>
        const string State = "Open/Closed State";
        readonly DriverController controller;
        readonly ConfigurableDriverEntity root;
        /// <summary>
        /// Doors already given their settings step, in ControllerId order; Doors appends here, so a
        /// later call only configures doors that are new since the last one.
        /// </summary>
        readonly List<ConfigurableDriverEntity> doors = new List<ConfigurableDriverEntity>();

        public TailwindDriverTests()
        {
            // Every interface must be loopback, so the mDNS browsing below can only reach
            // processes inside the test's own namespace.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
                "The driver browses mDNS: run the tests with tests/run, inside a private network namespace.");
            controller = new SOLNOTECEntryPoint<Platform>().CreateDriverControllerInstance(new DriverControllerCreationArgs("Tailwind", Path.GetTempPath()));
            root = controller.Root;
        }

        public void Dispose() { controller.Dispose(); }

        /// <summary>
        /// Returns null when the Settings step is accepted, otherwise the errors keyed by item id
        /// ("LocalKey", "ipaddress"). Polling is set to 30, the lowest value the step allows.
        /// </summary>
        ConfigurationItemErrors Link(string key, string addresses)
        {
            return root.ConfigurationController.ApplyConfiguration(Apply.Added, "Settings", new Dictionary<string, DriverEntityValue?>
            {
                { "LocalKey", new DriverEntityValue(key) }, { "ipaddress", new DriverEntityValue(addresses) }, { "Polling", new DriverEntityValue(30L) }
            });
        }

        /// <summary>Waits for the doors the driver publishes and adds each as the host does: its settings step applied.</summary>
        List<ConfigurableDriverEntity> Doors(int count, double seconds = 15)
        {
            // Requires exactly count subcontrollers; on a timeout the message gives the count
            // actually published.
            Assert.True(Wait.Until(() => root.Entity.GetSubControllers().Count == count, seconds), "doors published: " + root.Entity.GetSubControllers().Count);
            // Sorting by ControllerId and skipping the doors already held means that, for example,
            // Doors(2) followed by Doors(3) applies the step only to the third door.
            foreach (ConfigurableDriverEntity door in root.Entity.GetSubControllers().OrderBy(d => d.ControllerId).Skip(doors.Count))
            {
                // The first step is applied with no values and must return no errors.
                Assert.Null(door.ConfigurationController.ApplyConfiguration(Apply.Added, door.ConfigurationController.Args.Definition.FirstStep, new Dictionary<string, DriverEntityValue?>()));
                doors.Add(door);
            }
            return doors;
        }

        /// <summary>
        /// Reads the property's ToString text, such as "open", "closed", "true" or "false", which
        /// is what every comparison in these tests uses.
        /// </summary>
        static string Get(ConfigurableDriverEntity door, string property) { return door.Entity.GetState().PropertyValues[property].ToString(); }

        static bool Becomes(ConfigurableDriverEntity door, string property, string value, double seconds = 10)
        {
            return Wait.Until(() => Get(door, property) == value, seconds);
        }

        [Fact]
        public void TheHostSeesTheSettingsStep()
        {
            Dictionary<string, ConfigurationItemDefinition> items = root.ConfigurationController.Args.Definition.Items.ToDictionary(i => i.Id);
            Assert.Equal("Settings", root.ConfigurationController.Args.Definition.FirstStep);
            Assert.True(items["LocalKey"].Required);
            Assert.Equal("Local API Key", items["LocalKey"].Title);
            Assert.Equal("Controller Addresses", items["ipaddress"].Title);
            // The default arrives as the text "60", and the range is 30 to 3600, so the 30 that
            // Link sends is the lower bound.
            Assert.Equal(("60", 30.0, 3600.0), (items["Polling"].DefaultValue, items["Polling"].MinValue.Value, items["Polling"].MaxValue.Value));
        }

        [Fact]
        public void EachDoorIsPairedAsAGarageDoorThatTheHostOpensAndCloses()
        {
            int port = HttpTests.FreePort();
            using (TailwindDeviceProcess device = new TailwindDeviceProcess("--port " + port + " --delay-ms 200"))
            {
                Assert.Null(Link("123456", "127.0.0.1:" + port));
                Doors(2);
                var managed = root.Entity.GetState().PropertyValues["platform:managedDevices"].GetValue<DriverEntityValueDictionary>();
                // managedDevices is keyed by ControllerId, so each door's entry, and its name, is
                // found through its own id.
                Assert.Equal(new[] { "GDO 801880 Door 1", "GDO 801880 Door 2" }, doors.Select(d => managed[d.ControllerId].GetValue<DriverEntityValueDictionary>()["name"].ToString()));
                DriverEntityValueDictionary first = managed[doors[0].ControllerId].GetValue<DriverEntityValueDictionary>();
                Assert.Equal(("Tailwind", "iQ3", "entry"), (first["manufacturer"].ToString(), first["model"].ToString(), first["uxCategory"].ToString()));
                Assert.Equal("closed", Get(doors[1], State));

                // The host's second door (index 1) must reach the controller as door 2, so host
                // indices are 0-based and controller door numbers are 1-based.
                doors[1].Entity.ExecuteCommand("btnOpen", null);
                Assert.True(device.WaitFor("http door_op 2 open"));
                Assert.True(Becomes(doors[1], State, "open"));
                doors[1].Entity.ExecuteCommand("btnClose", null);
                Assert.True(device.WaitFor("http door_op 2 close"));
                Assert.True(Becomes(doors[1], State, "closed"));
                // The door that was not commanded is still closed, so each command reached only
                // its own door.
                Assert.Equal("closed", Get(doors[0], State));
            }
        }
        [Fact]
        public void AddressesTypedOnePerLineAreEachLinked()
        {
            int port = HttpTests.FreePort();
            using (TailwindDeviceProcess device = new TailwindDeviceProcess("--port " + port))
            {
                int other = HttpTests.FreePort();    // the first stand-in holds its own port now
                // This process serves one door with its own MAC, so the two addresses together
                // give the 2 + 1 = 3 doors awaited below.
                using (TailwindDeviceProcess second = new TailwindDeviceProcess("--port " + other + " --doors 1 --mac 30:ae:a4:80:18:81"))
                {
                    // The two addresses are separated by CRLF, one per line.
                    Assert.Null(Link("123456", "127.0.0.1:" + port + "\r\n127.0.0.1:" + other));
                    Doors(3);
                }
            }
        }

        [Fact]
        public void ChangesOnTheControllerReachTheHostByPushOrPollAndASilentControllerMakesItsDoorsUnavailable()
        {
            int port = HttpTests.FreePort();
            using (TailwindDeviceProcess device = new TailwindDeviceProcess("--port " + port + " --delay-ms 200"))
            {
                Assert.Null(Link("123456", "127.0.0.1:" + port));
                Doors(2);
                device.Type("open 1");
                // The change typed on the controller must arrive within 5 seconds, well under the
                // 30-second poll.
                Assert.True(Becomes(doors[0], State, "open", 5));        // the push
                device.Type("nopush");
                device.Type("close 1");
                // With push off, only a poll can carry the change, so the limit is 40 seconds
                // against the 30-second polling interval.
                Assert.True(Becomes(doors[0], State, "closed", 40));     // the poll
                device.Type("mute");
                // A muted controller answers nothing; its doors must turn unavailable within 75
                // seconds.
                Assert.True(Becomes(doors[0], "IsAvailable", "false", 75));
                // Both doors belong to the muted controller, so the second one is already
                // unavailable too.
                Assert.Equal("false", Get(doors[1], "IsAvailable"));
                device.Type("unmute");
                Assert.True(Becomes(doors[0], "IsAvailable", "true", 40));
            }
        }

        [Fact]
        public void AWrongKeyOrAnUnreachableAddressIsAnErrorOnItsFieldAndAFailedLinkIsRetriedUntilLinked()
        {
            int port = HttpTests.FreePort();
            using (TailwindDeviceProcess device = new TailwindDeviceProcess("--port " + port))
            {
                // The key "000000" is refused, and the error is reported on the LocalKey field.
                Assert.Contains("LocalKey", Link("000000", "127.0.0.1:" + port).ItemErrors.Keys);
                device.Type("mute");
                Assert.True(device.WaitFor("muted"));
                // The right key with a silent controller puts an error on the address field alone.
                Assert.Equal(new[] { "ipaddress" }, Link("123456", "127.0.0.1:" + port).ItemErrors.Keys);
                Thread.Sleep(5000);
                // After the failed link, no door has been published 5 seconds later.
                Assert.Empty(root.Entity.GetSubControllers());
                device.Type("unmute");
                Doors(2, 70);                                              // the retry, a minute later
                // Once linked, no further dev_st request may arrive within the next 5 seconds.
                int polls = device.Lines.Count(l => l == "http dev_st");
                Thread.Sleep(5000);
                Assert.Equal(polls, device.Lines.Count(l => l == "http dev_st"));
            }
        }

        [Fact]
        public void WithNoControllerTheDebugConsoleSaysNoneWasFound()
        {
            // A file named after the driver in the debug directory switches its console output on;
            // the driver prints "debug sw. turned ON" when it notices the file.
            string flag = Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC.SDK.Tailwind");
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The driver writes from its own threads, so console output is captured through a
            // synchronized writer.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // With no address typed, the driver searches by mDNS; nothing answers inside the
                // namespace.
                Link("123456", string.Empty);
                Thread.Sleep(5000);
                Assert.DoesNotContain("No Tailwind controller was found.", output.ToString());   // debug off: the console is quiet
                File.WriteAllText(flag, string.Empty);
                Assert.True(Wait.Until(() => output.ToString().Contains("debug sw. turned ON")));
                // Applying settings again with a different key makes the driver search once more,
                // now with debug output on.
                Link("123457", string.Empty);
                Assert.True(Wait.Until(() => output.ToString().Contains("No Tailwind controller was found."), 15));
            }
            finally
            {
                // Removes the flag and restores the real console even when an assertion fails; the
                // assembly runs its tests one at a time, so no other test sees the captured
                // console.
                File.Delete(flag);
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ControllersAreFoundByMdnsWhenNoAddressIsTyped()
        {
            // The controller process advertises itself over mDNS on port 80, and no address is
            // typed below.
            using (TailwindDeviceProcess device = new TailwindDeviceProcess("--mdns --port 80"))
            {
                Assert.Null(Link("123456", string.Empty));
                Doors(2, 20);
                // The controller's "mdns ->" line shows that it answered the driver's query.
                Assert.True(device.WaitFor("mdns ->"));
            }
        }

        [Fact]
        public void UnlicensedTheDoorsSaySoAndTheirUpdatesStop()
        {
            // With both the development and the force file present, the doors are expected to
            // report the unlicensed state.
            string development = Path.Combine(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            string force = Path.Combine(SOLNOTECLicensePaths.cForce, "SOLNOTEC.SDK.Tailwind");
            int port = HttpTests.FreePort();
            using (TailwindDeviceProcess device = new TailwindDeviceProcess("--port " + port))
            {
                Assert.Null(Link("123456", "127.0.0.1:" + port));
                Doors(2);
                try
                {
                    File.WriteAllText(force, string.Empty);
                    File.WriteAllText(development, string.Empty);
                    Assert.True(Becomes(doors[0], "IsAvailable", "false"));
                    device.Type("open 1");
                    // The controller still sends its push, yet a second later the door still shows
                    // "closed", so the driver drops the update.
                    Assert.True(device.WaitFor("push ->"));
                    Thread.Sleep(1000);
                    Assert.Equal("closed", Get(doors[0], State));
                }
                finally
                {
                    // Deleting both files must bring the doors back to available.
                    File.Delete(development);
                    File.Delete(force);
                }
                Assert.True(Becomes(doors[0], "IsAvailable", "true"));
            }
        }

        [Fact]
        public void RemovingTheDriverStopsItsPollerAndClosesItsPushPort()
        {
            int port = HttpTests.FreePort();
            using (TailwindDeviceProcess device = new TailwindDeviceProcess("--port " + port))
            {
                Assert.Null(Link("123456", "127.0.0.1:" + port));
                Doors(2);
                // Disposes the controller in the middle of the test, the way the host removes the
                // driver.
                controller.Dispose();
                // Binding a new UdpClient to the notify port on every address throws unless the
                // driver has let go of that port.
                using (new UdpClient(new IPEndPoint(IPAddress.Any, SOLNOTECTailwind.cNotifyPort))) { }
                int polls = device.Lines.Count(l => l == "http dev_st");
                // 35 seconds is longer than the 30-second polling interval, so a poller that was
                // still running would have logged at least one more dev_st.
                Thread.Sleep(35000);
                Assert.Equal(polls, device.Lines.Count(l => l == "http dev_st"));
            }
        }
    }
}
