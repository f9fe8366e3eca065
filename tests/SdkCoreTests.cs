/*
 * Drives a small driver extension the way the host would, using xUnit facts. TestOwner builds one
 * settings step with a key, a number, a list and a saved value, and checks the key in its apply
 * callback. The first fact reads that step back through the configuration controller and applies
 * values to it. The next two build properties, actions and events on a fresh owner and check the
 * state, property changes, command results and events the host receives. The last fact converts
 * values to entity values and reads them back as other collection types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.Tests
{
    /// <summary>A driver author's extension: a settings step with a key, a number, a list and a saved value.</summary>
    class TestOwner : CPLLCSDKExtensionBase
    {
        /// <summary>
        /// The parameterless constructor supplies a fixed model name and the temp directory, so a
        /// test needs no files of its own. The private constructor builds resources from those same
        /// args.
        /// </summary>
        public TestOwner() : this(new DriverControllerCreationArgs("Test Model", Path.GetTempPath())) { }

        TestOwner(DriverControllerCreationArgs args) : base(args, DriverImplementationResources.FromCreationArgs(args, typeof(TestOwner)), "test")
        {
            // The owner serves as its own base and entity; both are set before the extension calls
            // below.
            Base = this;
            Entity = this;
            Device = new SOLNOTECBaseDevice { Name = "Test", Model = "Test Model", ID = "T1" };
            // The first fact expects the finished step to list Omni and Single items ahead of the
            // items added below, with Single defaulting to True.
            Settings.isDevice = true;
            Settings.promptScreen = true;
            Settings.defRoom = true;
            // Items are registered between beginExtension and endExtension; the first fact expects
            // them in this order: Key, Seconds, Scale, Level.
            beginExtension(true);
            standardPromptsExtension();
            io.addString("Key", "Local API key", "The key from the dashboard", string.Empty, true, true);
            // Default 60 with a range of 30 to 300; the host sees the default as the string "60"
            // and the bounds as 30.0 and 300.0.
            io.addNumber("Seconds", "Polling", "Seconds between polls", 60, 30, 300);
            io.addList("Scale", "Temperature scale", "Scale", "°F", new[] { "°F", "°C" });
            // A saved value starting at 0; the host reads it through GetValues only when saving is
            // not held.
            io.addSaved("Level", 0L);
            // Token errors are reported against the Key item.
            io.errorsOn(CPLLCIO.cErrToken, "Key");
            endExtension(apply);
        }

        /// <summary>
        /// Stores the incoming values first, so the key check below sees a key just entered. Only
        /// the key 123456 passes; any other adds a token error to eDict. Returns null when eDict is
        /// empty, otherwise all errors with the first message as the summary. For example, key
        /// 000000 yields one error on Key, which the first fact expects to read "Invalid Or Expired
        /// Token".
        /// </summary>
        ConfigurationItemErrors apply(Apply action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            ApplyConfigurationItems(action, stepId, values);
            if (io.getString("Key") != "123456") CPLLCIO.invalidToken(eDict, io);
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict, eDict.Values.First());
        }
    }

    /// <summary>
    /// HeatCool reaches the host as "heatCool", both in property state and in action parameters.
    /// </summary>
    public enum Mode { Off, HeatCool }

    /// <summary>
    /// The SDK sends this class as a dictionary; the second fact expects Value under the key
    /// "value".
    /// </summary>
    public class Reading
    {
        public string Name { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// Checks that a subclass converts to an entity value and back with its inherited Name intact.
    /// </summary>
    public class CountedReading : Reading
    {
        public long Count { get; set; }
    }

    public class SdkCoreTests
    {
        [Fact]
        public void TheHostSeesTheStepAndGetsValuesErrorsAndSavedValuesBack()
        {
            using (TestOwner owner = new TestOwner())
            {
                DataDrivenConfigurationController host = owner.ConfigurationController;
                ConfigurationStepsDefinition definition = host.Args.Definition;
                Assert.Equal("Settings", definition.FirstStep);
                ConfigurationStepDefinition step = Assert.Single(definition.Steps);
                // The three filtered ids are left out, so the order check covers only Omni, Single
                // and the items TestOwner adds.
                Assert.Equal(new[] { "Omni", "Single", "Key", "Seconds", "Scale", "Level" }, step.Items.Where(i => i != "Pushable" && i != "Feedback" && i != "TileOnly"));
                Dictionary<string, ConfigurationItemDefinition> items = definition.Items.ToDictionary(i => i.Id);
                Assert.True(items["Key"].Required);
                Assert.Equal("Local API key", items["Key"].Title);
                Assert.Equal(("60", 30.0, 300.0), (items["Seconds"].DefaultValue, items["Seconds"].MinValue.Value, items["Seconds"].MaxValue.Value));
                Assert.Equal(new[] { "°F", "°C" }, items["Scale"].AvailableValues);
                Assert.Equal("True", items["Single"].DefaultValue);

                // A wrong key alongside valid values: the test expects an error on Key, while
                // Seconds and Scale are still stored and Single keeps its default.
                ConfigurationItemErrors errors = host.ApplyConfiguration(Apply.UserSelection, "Settings", new Dictionary<string, DriverEntityValue?>
                {
                    { "Key", new DriverEntityValue("000000") }, { "Seconds", new DriverEntityValue(45L) }, { "Scale", new DriverEntityValue("°C") }
                });
                Assert.Equal("Invalid Or Expired Token", Assert.Single(errors.ItemErrors, e => e.Key == "Key").Value);
                Assert.Equal(45, owner.io.getLong("Seconds"));
                Assert.Equal("°C", owner.io.getString("Scale"));
                Assert.True(owner.io.getBool("Single"));

                // Applying only the right key returns null; Seconds and Scale are absent from this
                // dictionary.
                Assert.Null(host.ApplyConfiguration(Apply.UserSelection, "Settings", new Dictionary<string, DriverEntityValue?> { { "Key", new DriverEntityValue("123456") } }));

                // While saving is held, a stored value is kept from the host. GetValues lacks
                // Level until releaseSaved, and then shows 7, as getSaved does.
                owner.io.holdSaved();
                owner.io.storeSaved("Level", 7L);
                Assert.False(host.GetValues().ContainsKey("Level"));
                owner.io.releaseSaved();
                Assert.Equal(7L, host.GetValues()["Level"].Value.GetValue<long>());
                Assert.Equal(7L, owner.io.getSaved("Level", 0L));
            }
        }

        [Fact]
        public void PropertiesReachTheHostWithDefinitionsValuesAndChanges()
        {
            using (TestOwner owner = new TestOwner())
            {
                // Collects every change the owner reports to the host, so later steps can count
                // and inspect them.
                List<DriverEntityPropertyChange> changes = new List<DriverEntityPropertyChange>();
                owner.PropertyChanged += c => changes.Add(c);
                // Each property is expected in GetState. An enum appears as a camel-case string, a
                // range and a list appear as themselves, and Reading appears as a dictionary.
                var name = new SOLNOTECProperty<string>(owner, "Name") { Value = "Door" };
                var open = new SOLNOTECProperty<bool>(owner, "IsOpen") { Value = true };
                var count = new SOLNOTECProperty<long>(owner, "Count") { Value = 3 };
                var level = new SOLNOTECProperty<double>(owner, "Level") { Value = 0.5 };
                var mode = new SOLNOTECProperty<Mode>(owner, "Mode") { Value = Mode.HeatCool };
                var range = new SOLNOTECProperty<DriverEntityValueRange>(owner, "LevelRange") { Value = new DriverEntityValueRange(0, 100, 1) };
                var choices = new SOLNOTECProperty<List<DriverEntityAvailableValue>>(owner, "Choices")
                    { Value = new List<DriverEntityAvailableValue> { new DriverEntityAvailableValue("a", new DriverEntityLocalizedString("A", null), true) } };
                var reading = new SOLNOTECProperty<Reading>(owner, "Reading") { Value = new Reading { Name = "t", Value = 21.5 } };

                IDictionary<string, DriverEntityValue> state = owner.GetState().PropertyValues;
                Assert.Equal("Door", state["Name"].GetValue<string>());
                Assert.True(state["IsOpen"].GetValue<bool>());
                Assert.Equal(3L, state["Count"].GetValue<long>());
                Assert.Equal(0.5, state["Level"].GetValue<double>());
                Assert.Equal("heatCool", state["Mode"].GetValue<string>());
                Assert.Equal(100, state["LevelRange"].GetValue<DriverEntityValueRange>().Maximum);
                Assert.Equal("a", state["Choices"].GetValueAsList<DriverEntityAvailableValue>()[0].Value);
                Assert.Equal(21.5, state["Reading"].GetValue<DriverEntityValueDictionary>()["value"].GetValue<double>());

                IDictionary<string, DelegatePropertyInstance> definitions = owner.GetPropertyInstances();
                Assert.Equal(DriverEntityValueType.Boolean, definitions["IsOpen"].Definition.Type.ValueType);
                Assert.Equal("Mode", definitions["Mode"].Definition.TypeRef);
                Assert.NotNull(owner.TypeLookup("Mode"));

                // Setting the same value again raises no change; a different value raises exactly
                // one. Resend raises one even though Count is unchanged.
                changes.Clear();
                open.Value = true;
                Assert.Empty(changes);
                open.Value = false;
                Assert.False(Assert.Single(changes).Value.Value.GetValue<bool>());
                count.Resend();
                Assert.Equal("Count", changes.Last().Name);

                // Trace on Users: Add gives ann; Insert at 0 gives bob, ann; Replace at 1 gives
                // bob, cy; RemoveAt 0 gives cy. Each step raises one change holding a single
                // update of the matching kind.
                var list = new SOLNOTECPropertyList<string>(owner, "Users");
                changes.Clear();
                list.Add("ann");
                list.Insert(0, "bob");
                list.Replace(1, "cy");
                list.RemoveAt(0);
                Assert.Equal(new[] { "cy" }, owner.GetState().PropertyValues["Users"].GetValueAsList<string>());
                Assert.Equal(new[] { DriverEntityValueUpdate.UpdateKind.Insert, DriverEntityValueUpdate.UpdateKind.Insert, DriverEntityValueUpdate.UpdateKind.Replace, DriverEntityValueUpdate.UpdateKind.Delete },
                    changes.Select(c => c.Update.Updates.Single().Kind));

                // Removing a property takes it out of the state the host reads.
                name.Remove();
                Assert.False(owner.GetState().PropertyValues.ContainsKey("Name"));
            }
        }

        [Fact]
        public void TheHostRunsActionsAndHearsEvents()
        {
            using (TestOwner owner = new TestOwner())
            {
                var heard = new List<string>();
                IDictionary<string, DriverEntityValue> given = null;
                owner.EventRaised += (name, parameters) => heard.Add(name);
                SOLNOTECAction set = new SOLNOTECAction(owner, "SetLevel", "Set level");
                owner.Actions["SetLevel"] = set;
                // level is a long, mode is a Mode passed with further option arguments, and the
                // action returns a Mode.
                set.AddParameter<long>("level").AddParameter<Mode>("mode", null, null, null, false, true).AddReturn<Mode>(null);
                // The handler keeps the parameters for the asserts below and returns the mode read
                // back as a Mode.
                set.onExecuted = (id, parameters) => { given = parameters; set.returnedValue = SOLNOTECAction.getType<Mode>(parameters, "mode"); };
                // Until Create is called, the owner has no command by this name, so the call
                // throws.
                Assert.Throws<KeyNotFoundException>(() => owner.ExecuteCommand("SetLevel", null));    // not created yet
                set.Create();

                // level is sent as the double 40.0, yet getLong still reads 40, and getLongNull
                // gives null for a missing key. heardFromHome is expected to be true after any
                // command from the host.
                DriverEntityValue? result = owner.ExecuteCommand("SetLevel", new Dictionary<string, DriverEntityValue> { { "level", new DriverEntityValue(40.0) }, { "mode", new DriverEntityValue("heatCool") } });
                Assert.Equal(40, SOLNOTECAction.getLong(given, "level"));
                Assert.Null(SOLNOTECAction.getLongNull(given, "missing"));
                Assert.Equal("heatCool", result.Value.GetValue<string>());
                Assert.True(owner.heardFromHome);

                // UI yields an action that runs without a Create call. Its handler receives the
                // action id, so heard gets "pressed Press".
                SOLNOTECAction.UI(owner, "Press").onExecuted += (id, p) => heard.Add("pressed " + id);
                owner.ExecuteCommand("Press", null);
                SOLNOTECAction.Remove(owner, "Press");
                Assert.Throws<KeyNotFoundException>(() => owner.ExecuteCommand("Press", null));

                // Trigger raises the event once, which adds "Ring".
                new SOLNOTECEvent(owner, "Ring", "Doorbell").Trigger();
                // By the final assert, the two leading falses raise nothing. The true after them
                // raises Opened and the next false raises Closed. After Reset, the true raises
                // nothing.
                SOLNOTECChangeEvent change = new SOLNOTECChangeEvent(owner, "Opened", "Door opened", "Closed", "Door closed");
                change.Update(false);
                change.Update(false);
                change.Update(true);
                change.Update(false);
                change.Reset();
                change.Update(true);
                Assert.Equal(new[] { "pressed Press", "Ring", "Opened", "Closed" }, heard);
            }
        }

        [Fact]
        public void ActionParametersReadBackAsTheCollectionTypesAsked()
        {
            // Values built by the converter are read back as other types: a list of long as a
            // HashSet, an int-keyed dictionary as itself, and a subclass as itself.
            var parameters = new Dictionary<string, DriverEntityValue>
            {
                { "days", SOLNOTECEntityConvert.toValue(new List<long> { 1, 2 }) },
                { "names", SOLNOTECEntityConvert.toValue(new Dictionary<int, string> { { 3, "c" } }) },
                { "pairs", SOLNOTECEntityConvert.toValue(new List<Tuple<int, string>> { Tuple.Create(4, "d") }) },
                { "counted", SOLNOTECEntityConvert.toValue(new CountedReading { Name = "e", Count = 5 }) }
            };
            Assert.Equal(new HashSet<long> { 1, 2 }, SOLNOTECAction.getType<HashSet<long>>(parameters, "days"));
            Assert.Equal("c", SOLNOTECAction.getType<Dictionary<int, string>>(parameters, "names")[3]);
            // The tuple list is read raw here; each tuple is expected as a dictionary with Item1
            // under "item1".
            Assert.Equal(4L, parameters["pairs"].GetValueAsList<DriverEntityValueDictionary>()[0]["item1"].GetValue<long>());
            Assert.Equal("e", SOLNOTECAction.getType<CountedReading>(parameters, "counted").Name);
        }
    }
}
