// Example host for the Tailwind driver: does the Crestron Home host's part and no more. It creates the driver through
// its entry point, prints the settings step, applies the settings typed on its command line as the host applies a
// user's entries, adds each door the driver pairs (its configuration step with the defaults) and prints it as the
// host sees it, prints every property change the driver notifies, and runs commands typed on stdin.
// Options: --key K --addresses A (host[:port], comma separated) --polling N (seconds) --data DIR --wait SECONDS (30)
// stdin:   list | open N | close N (door N of the list, 1-based) | state | quit (end of stdin = quit)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace TailwindHost
{
    static class Program
    {
        /// <summary>
        /// Console lock: print is called from the main thread, the poller thread and
        /// PropertyChanged handlers, and holding this around write and flush keeps their lines
        /// whole.
        /// </summary>
        static readonly object sync = new object();
        /// <summary>
        /// Doors already added, in the order addDoors added them. A door's 1-based position here is
        /// the N that list, state, open and close use. The list is guarded by locking itself, not
        /// sync.
        /// </summary>
        static readonly List<ConfigurableDriverEntity> doors = new List<ConfigurableDriverEntity>();
        /// <summary>
        /// Set when the root reports a change to platform:managedDevices. The poller waits on it
        /// for at most 500 ms, so addDoors also runs on a timer when no change arrives.
        /// </summary>
        static readonly AutoResetEvent published = new AutoResetEvent(false);
        static DriverController driver;

        static void print(string line)
        {
            lock (sync) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            // Arguments are read in pairs with leading dashes stripped, so "--wait 10" gives
            // wait=10. A lone trailing argument is dropped, and a repeated option keeps its last
            // value.
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
            string data = options.GetValueOrDefault("data", Path.Combine(Path.GetTempPath(), "TailwindHost"));
            Directory.CreateDirectory(data);

            driver = new SOLNOTECEntryPoint<SOLNOTEC.SDK.Tailwind.Platform.Platform>().CreateDriverControllerInstance(new DriverControllerCreationArgs("Tailwind", data));
            ConfigurableDriverEntity root = driver.Root;
            ConfigurationStepsDefinition definition = root.ConfigurationController.Args.Definition;
            print("settings step " + definition.FirstStep + ":");
            foreach (string id in definition.Steps.First(s => s.StepId == definition.FirstStep).Items)
            {
                ConfigurationItemDefinition item = definition.Items.First(i => i.Id == id);
                print($"  item {item.Id} \"{item.Title}\" type={item.ValueType} default={item.DefaultValue}" + (item.MinValue != null || item.MaxValue != null ? $" min={item.MinValue} max={item.MaxValue}" : ""));
            }

            // The handler and the poller are set up before the settings are applied below, so
            // doors the driver publishes while applying them are not missed.
            root.Entity.PropertyChanged += change => { if (change.Name == "platform:managedDevices") published.Set(); };
            // Background thread, so it does not keep the process alive once Main returns.
            new Thread(() => { while (true) { published.WaitOne(500); addDoors(root); } }) { IsBackground = true }.Start();

            var values = new Dictionary<string, DriverEntityValue?>();
            // Only the options given go into the map. The key goes to the CLIENT_ID item and the
            // addresses to CLIENT_SECRET, and a --polling value that is not a long makes Main
            // throw here.
            if (options.TryGetValue("key", out string key)) values[SETTINGS_KEY.CLIENT_ID] = new DriverEntityValue(key);
            if (options.TryGetValue("addresses", out string addresses)) values[SETTINGS_KEY.CLIENT_SECRET] = new DriverEntityValue(addresses);
            if (options.TryGetValue("polling", out string polling)) values["Polling"] = new DriverEntityValue(long.Parse(polling));
            print("apply " + definition.FirstStep + ": " + string.Join(", ", values.Select(v => v.Key + "=" + v.Value)));
            ConfigurationItemErrors errors = root.ConfigurationController.ApplyConfiguration(Apply.Added, CONFIG_STEP.SETTINGS, values);
            if (errors != null && (errors.ItemErrors?.Count > 0 || !string.IsNullOrEmpty(errors.Message)))
                print("errors: " + errors.Message + " -- " + string.Join("; ", errors.ItemErrors?.Select(e => e.Key + ": " + e.Value) ?? Enumerable.Empty<string>()));

            double wait = double.Parse(options.GetValueOrDefault("wait", "30"));
            // Waits until the time runs out, or until at least one door is paired and every
            // sub-controller of the root is in doors. For example, with --wait 10 and two
            // sub-controllers it ends once both are added or after 10 s; with none published it
            // always takes the full 10 s.
            for (DateTime end = DateTime.Now.AddSeconds(wait); DateTime.Now < end && (count() == 0 || count() < root.Entity.GetSubControllers().Count);) Thread.Sleep(100);
            print(count() + " door(s) paired");

            string line;
            while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length == 0) continue;
                    else if (words[0] == "list") list().ForEach(d => print($"{d.n} {name(d.door)}: {property(d.door, "Open/Closed State")}"));
                    else if (words[0] == "state") list().ForEach(d => print($"door {d.n} {name(d.door)}: " + string.Join(", ", d.door.Entity.GetState().PropertyValues.Select(p => p.Key + " = " + p.Value))));
                    else if ((words[0] == "open" || words[0] == "close") && words.Length == 2)
                    {
                        // N is 1-based. A non-number or an N outside the list throws, and the
                        // catch below prints it while the loop keeps reading.
                        ConfigurableDriverEntity door = list()[int.Parse(words[1]) - 1].door;
                        door.Entity.ExecuteCommand(words[0] == "open" ? "btnOpen" : "btnClose", new Dictionary<string, DriverEntityValue>());
                        print($"{words[0]} {words[1]} sent");
                    }
                    else print("commands: list | open N | close N | state | quit");
                }
                catch (Exception e) { print("error: " + e.Message); }
            }
            print("quit");
            driver.Dispose();
            return 0;
        }

        static int count() { lock (doors) return doors.Count; }

        /// <summary>
        /// Returns a numbered copy taken under the lock, so callers can walk it while the poller
        /// keeps adding doors.
        /// </summary>
        static List<(int n, ConfigurableDriverEntity door)> list() { lock (doors) return doors.Select((d, i) => (i + 1, d)).ToList(); }

        static string property(ConfigurableDriverEntity door, string id) =>
            door.Entity.GetState().PropertyValues.TryGetValue(id, out DriverEntityValue value) ? value.ToString() : "?";

        /// <summary>The root's managed-device entry for a door (name, manufacturer, model, ...), by its controller id.</summary>
        static DriverEntityValueDictionary managed(ConfigurableDriverEntity door)
        {
            // all and entry stay null unless the matching TryGetValue fills them. When no entry is
            // found an empty dictionary is returned, so callers can look keys up without a null
            // check.
            DriverEntityValueDictionary all = null;
            DriverEntityValueDictionary entry = null;
            driver.Root.Entity.GetState().PropertyValues.TryGetValue("platform:managedDevices", out DriverEntityValue value);
            value.TryGetValue(ref all);
            all?.GetValueOrDefault(door.ControllerId).TryGetValue(ref entry);
            return entry ?? new DriverEntityValueDictionary(Enumerable.Empty<KeyValuePair<string, DriverEntityValue>>());
        }

        static string name(ConfigurableDriverEntity door) => managed(door).GetValueOrDefault("name").ToString();

        /// <summary>The host's part of adding each newly published door: its configuration step with the defaults.</summary>
        static void addDoors(ConfigurableDriverEntity root)
        {
            // Walks every sub-controller on each call and skips those whose ControllerId is
            // already in doors, so repeated calls add each door once.
            foreach (ConfigurableDriverEntity door in root.Entity.GetSubControllers())
            {
                int n;
                lock (doors)
                {
                    if (doors.Any(d => d.ControllerId == door.ControllerId)) continue;
                    // addDoors runs only on the poller thread, so Count + 1 is still the door's
                    // position when it is added at the end.
                    n = doors.Count + 1;
                }
                // With no configuration controller, the whole call, its argument included, is
                // skipped and errors is null. Otherwise the door's first step is applied with an
                // empty value map.
                ConfigurationItemErrors errors = door.ConfigurationController?.ApplyConfiguration(Apply.Added, door.ConfigurationController.Args.Definition.FirstStep, new Dictionary<string, DriverEntityValue?>());
                if (errors != null && errors.ItemErrors?.Count > 0) print($"door {n} errors: " + string.Join("; ", errors.ItemErrors.Select(e => e.Key + ": " + e.Value)));
                DriverEntityValueDictionary device = managed(door);
                print($"door {n} added: id={door.ControllerId} name={device.GetValueOrDefault("name")} manufacturer={device.GetValueOrDefault("manufacturer")} model={device.GetValueOrDefault("model")}");
                foreach (KeyValuePair<string, DriverEntityValue> p in door.Entity.GetState().PropertyValues) print($"door {n}   {p.Key} = {p.Value}");
                door.Entity.PropertyChanged += change => print($"door {n} {change.Name} = " + (change.Value?.ToString() ?? "update " + change.Update?.Kind));
                // The door joins doors only after it is subscribed and printed. The wait in Main
                // compares count() with the sub-controllers, so it ends only once each door has
                // been announced.
                lock (doors) doors.Add(door);
            }
        }
    }
}
