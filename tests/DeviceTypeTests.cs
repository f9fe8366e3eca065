/*
 * Exercises each paired device type end to end through a test platform. A device object is paired,
 * the host's add step is applied to its sub-controller, and commands are run against the resulting
 * entity. Each test device logs its setter calls as strings, and the test compares that log with
 * the calls it expects. TestPlatform builds the settings step and licence prompt, runs option
 * callbacks, and pairs and publishes devices. TestPaired wraps a device model the library pairs no
 * other way and finishes the model's setup when configuration applies. Tests then edit device
 * fields, call Changed to check that state and events follow, and most end with unlicensed, which
 * forces a licence loss through marker files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.Tests
{
    /// <summary>A driver author's platform: a settings step with the licence prompt, options as a test needs them.</summary>
    class TestPlatform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Static, so every TestPlatform passes the same base device to its base constructor and
        /// the same URL to addLM.
        /// </summary>
        static readonly SOLNOTECBaseDevice baseDevice = new SOLNOTECBaseDevice { Name = "Test", URL = "http://127.0.0.1" };

        /// <summary>
        /// Builds creation args for a fixed model name with the system temp folder as directory,
        /// then chains to the private constructor. options may be null, which adds no extra
        /// settings; overview is what makes the hvacOverview sub-controller the HVAC test reads.
        /// </summary>
        public TestPlatform(Action<CPLLCIO> options = null, bool overview = false) : this(new DriverControllerCreationArgs("Test Model", Path.GetTempPath()), options, overview) { }

        TestPlatform(DriverControllerCreationArgs args, Action<CPLLCIO> options, bool overview)
            : base(args, DriverImplementationResources.FromCreationArgs(args, typeof(TestPlatform)), baseDevice, "Test", "SOLNOTEC.SDK.Test")
        {
            // The IO must be set before the calls below, which all reach it through getIO.
            setIO(new CPLLCIO(getDriverModel(), getResources()));
            // The tests later apply configuration to this step by the id Settings, both for the
            // licence prompt and for the temperature scale.
            getIO().addStep("Settings");
            getIO().addLM(baseDevice.URL);
            // Options run after the settings step and licence prompt exist and before
            // establishController, so items such as addTempScale or addAsLights are in place when
            // the controller is set up; a null options skips this.
            options?.Invoke(getIO());
            establishController();
            // Set after the controller is established; only the HVAC test passes true.
            useHVACOverview = overview;
        }

        /// <summary>Pairs a device the way a platform driver does, and publishes it.</summary>
        public T Pair<T>(Func<CPLLCSDKPlatform, bool, T> make, SOLNOTECBaseDevice device, DeviceUxCategory ux) where T : IPlatformExtension
        {
            // make gets this platform and Settings.isServer as its bool; the tests' lambdas pass
            // that bool on to the paired type they build.
            T paired = make(this, Settings.isServer);
            // Registers the extension under the device and its category, and onEnd then publishes
            // it. The duplicate-id test shows that a second extension for an already paired ID
            // comes back disposed from here.
            establishPairedDevice(paired, device, ux);
            onEnd();
            // Returned even when refused, so the caller can inspect it, as the duplicate-id test
            // does with its disposed flag.
            return paired;
        }

        /// <summary>The device changed: forward it to its paired extension.</summary>
        public void Changed(SOLNOTECBaseDevice device) => onUpdate(device);
    }

    /// <summary>A driver author's own paired extension for a device model the library pairs no other way (as CPLLCSDKPairedFirePlace pairs its model).</summary>
    class TestPaired : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Built by the caller's factory with this extension as its owner, which is why Device,
        /// Base and Entity are set before it is made.
        /// </summary>
        readonly ICPLLCDevice model;
        /// <summary>
        /// Runs on Update: the caller's update action if one was given, otherwise the model's own
        /// update through ICPLLCDeviceExtension.
        /// </summary>
        readonly Action update;

        public TestPaired(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing, Func<TestPaired, ICPLLCDevice> make, Action<ICPLLCDevice> update = null) : base(owner, device.ID)
        {
            // Device, Base and Entity all point at this extension or its device before make runs,
            // since make receives this.
            Device = device;
            Base = this;
            Entity = this;
            // The testing flag is written both to this extension and to its Settings.
            isTesting = Settings.isTesting = testing;
            // Marks the extension as a device with actions and events, which
            // ApplyConfigurationItems later has the model establish.
            Settings.isDevice = Settings.hasActions = Settings.hasEvents = true;
            model = make(this);
            // The lambda captures the update parameter, not the field, so the choice between the
            // caller's action and the model's own update is made on every call.
            this.update = () => { if (update != null) update(model); else (model as ICPLLCDeviceExtension).update(); };
            // disposed is set before the model is disposed;
            // PlatformRefusesASecondDeviceWithAPairedId reads it to learn that the second pairing
            // was thrown away.
            disposeWrapper = () => { disposed = true; model.Dispose(); };
            // The model adds its configuration attributes and is handed ApplyConfigurationItems;
            // models that also implement ICPLLCDeviceExtension then set up their properties.
            model.establishAttributes(ApplyConfigurationItems);
            (model as ICPLLCDeviceExtension)?.establishProperties();
        }

        /// <summary>
        /// Exposed so a test can reach the concrete model, as the event-list test does with a cast.
        /// </summary>
        public ICPLLCDevice Model => model;
        public bool disposed;
        public override void Link() => model.Link();
        public override void Update() => update();
        /// <summary>
        /// The model hears of the expiry first, then the base handles it.
        /// </summary>
        public override void onLicenseExpired() { model.licenseStateChanged(false); base.onLicenseExpired(); }
        /// <summary>
        /// Both UI hooks do nothing for models that do not implement ICPLLCDeviceExtension, since
        /// the as cast gives null and ?. skips the call.
        /// </summary>
        public override void onInitialize() => (model as ICPLLCDeviceExtension)?.updateUIInitialize();
        public override void onUpdate() => (model as ICPLLCDeviceExtension)?.updateUI();

        protected override ConfigurationItemErrors ApplyConfigurationItems(Apply action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // The base applies the values first; eDict is then read to decide whether the model
            // may finish its setup.
            base.ApplyConfigurationItems(action, stepId, values);
            // Only with an empty eDict does the model run its setup; otherwise the method goes
            // straight to the return.
            if (eDict.Count == 0)
            {
                // Attributes are read back, actions and events added and initialization run, and
                // only after that are the definition change raised and onEnd called.
                model.RetrieveAttributes();
                model.establishActions();
                model.establishEvents();
                model.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
            }
            // The added helper asserts that ApplyConfiguration returns null, so a clean apply must
            // produce no result here.
            return handleApplyConfigurationItemsReturn();
        }
    }

    /// <summary>
    /// Logs each setter call with the values the entity set before it, so a test can check both
    /// order and arguments. setOn and setOff also update isOn, which no other test device does.
    /// </summary>
    class TestLight : SOLNOTECLightDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setOn() { isOn = true; calls.Add("on"); }
        public override void setOff() { isOn = false; calls.Add("off"); }
        public override void setI() { calls.Add($"I {I} {TT}"); }
        /// <summary>
        /// The level is part of the colour entry, which is why each HSV entry in the light test
        /// ends with the 0.5 set earlier.
        /// </summary>
        public override void setHSV() { calls.Add($"HSV {H} {S} {I}"); }
        public override void setT() { calls.Add($"T {T}"); }
    }

    /// <summary>
    /// Logs the raw device value for speed and each feature toggle with its bool, which .NET prints
    /// as True or False.
    /// </summary>
    class TestFan : SOLNOTECFanDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setOn() { calls.Add("on"); }
        public override void setOff() { calls.Add("off"); }
        /// <summary>
        /// The value is the device's own speed number; the fan test expects the entity's "high" to
        /// arrive here as 3, the top of its 1 to 3 range.
        /// </summary>
        public override void setFanSpeed(long value) { calls.Add("speed " + value); }
        public override void setFanDirection(bool reverse) { calls.Add("reverse " + reverse); }
        public override void setFanEco(bool on) { calls.Add("eco " + on); }
        public override void setFanBreeze(bool on) { calls.Add("breeze " + on); }
        public override void setFanOscillate(bool on) { calls.Add("oscillate " + on); }
    }

    /// <summary>
    /// Logs every movement; position and tilt are logged as given, so 0.5 shows as "position 0.5".
    /// </summary>
    class TestShade : SOLNOTECCoverDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setOpen() { calls.Add("open"); }
        public override void setClose() { calls.Add("close"); }
        public override void setStop() { calls.Add("stop"); }
        public override void setPosition(double value) { calls.Add("position " + value); }
        public override void setTiltPosition(double value) { calls.Add("tilt " + value); }
        public override void setJogOpen() { calls.Add("jog open"); }
        public override void setJogClose() { calls.Add("jog close"); }
    }

    /// <summary>
    /// Logs each lock command and user change. The user methods here always report
    /// SOLNOTECLockError.none, so the userNotFound in the lock test comes from the entity's own
    /// check, with no device call logged.
    /// </summary>
    class TestLock : SOLNOTECLockDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setLock() { calls.Add("lock"); }
        public override void setUnlock() { calls.Add("unlock"); }
        public override void setAutoLock(bool on) { calls.Add("auto " + on); }
        public override void setAutoLockDelay(long seconds) { calls.Add("delay " + seconds); }
        public override void setPrivacyMode(bool on) { calls.Add("privacy " + on); }
        public override void setVolume(long volume) { calls.Add("volume " + volume); }
        public override SOLNOTECLockError addUser(SOLNOTECLockUser user, string pin)
        {
            // Assigns the id the test later expects back as userId.
            user.id = "u2";
            // The schedule days are joined with commas, so the lock test expects "Monday,Friday"
            // from the lower-case day names it sent.
            calls.Add($"add {user.name} {pin} {user.schedule.access} {string.Join(",", user.schedule.days)} {user.schedule.startMinutes}-{user.schedule.stopMinutes}");
            return SOLNOTECLockError.none;
        }
        public override SOLNOTECLockError removeUser(string id) { calls.Add("remove " + id); return SOLNOTECLockError.none; }
        /// <summary>
        /// Logs only id, name and access type; pin and enabled are not recorded.
        /// </summary>
        public override SOLNOTECLockError modifyUser(string id, string name, string pin, SOLNOTECLockSchedule schedule, bool? enabled) { calls.Add($"modify {id} {name} {schedule.access}"); return SOLNOTECLockError.none; }
    }

    /// <summary>
    /// Only mode and heat setpoint are overridden, the two calls the HVAC test issues; values are
    /// logged in the device's own scale.
    /// </summary>
    class TestHvac : CPLLCHVACDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void sendModeCommand(string mode) { calls.Add("mode " + mode); }
        public override void setHeatTemp(double temp) { calls.Add("heat " + temp); }
    }

    /// <summary>
    /// Logs power, flame level, fan and pilot calls, matching the four UI controls the fireplace
    /// test drives.
    /// </summary>
    class TestFirePlace : SOLNOTECFirePlaceDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setOn() { calls.Add("on"); }
        public override void setFlame(long value) { calls.Add("flame " + value); }
        public override void setFanOn() { calls.Add("fan on"); }
        public override void setPilot(bool on) { calls.Add("pilot " + on); }
    }

    /// <summary>
    /// Takes the caller's list, so relays paired together log into one sequence, with each entry
    /// prefixed by the relay's ID. The ID also serves as Name. setOn and setOff leave isOn
    /// unchanged, so tests set it themselves before a toggle or a state check.
    /// </summary>
    class TestRelay : SOLNOTECRelayDevice
    {
        public readonly List<string> calls;
        public TestRelay(string id, List<string> calls) { ID = id; Name = id; this.calls = calls; }
        public override void setOn() { calls.Add(ID + " on"); }
        public override void setOff() { calls.Add(ID + " off"); }
    }

    /// <summary>
    /// Logs power and setpoint; the setpoint arrives in the device's Fahrenheit scale.
    /// </summary>
    class TestShower : SOLNOTECShowerDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setOn() { calls.Add("on"); }
        public override void setOff() { calls.Add("off"); }
        public override void setSetpoint(double temp) { calls.Add("setpoint " + temp); }
    }

    /// <summary>
    /// Logs power only; the snow-melt mode is set on the device directly by the test.
    /// </summary>
    class TestSnowMelt : SOLNOTECSnowMeltDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setOn() { calls.Add("on"); }
        public override void setOff() { calls.Add("off"); }
    }

    /// <summary>
    /// Logs start, stop, program, mode and setting calls with the ids and values the UI passed.
    /// </summary>
    class TestAppliance : SOLNOTECApplianceDevice
    {
        public readonly List<string> calls = new List<string>();
        public override void setStart() { calls.Add("start"); }
        public override void setStop() { calls.Add("stop"); }
        public override void setProgram(string name) { calls.Add("program " + name); }
        /// <summary>
        /// Both setting overloads log the same prefix: the bool one serves a switch setting and the
        /// double one a numeric setting, so "setting s2 60" comes from the numeric overload.
        /// </summary>
        public override void setMode(string id, string choice) { calls.Add($"mode {id} {choice}"); }
        public override void setSetting(string id, bool on) { calls.Add($"setting {id} {on}"); }
        public override void setSettingValue(string id, double value) { calls.Add($"setting {id} {value}"); }
    }

    /// <summary>
    /// Each test builds its own TestPlatform in a using block, so the platform is disposed at the
    /// end of the test.
    /// </summary>
    public class DeviceTypeTests
    {
        /// <summary>
        /// Marker file paths written and then removed by unlicensed; the second one is named after
        /// the assembly that defines CPLLCSDKPlatform.
        /// </summary>
        static readonly string development = Path.Combine(SOLNOTEC.License.SOLNOTECLicensePaths.cRoot, SOLNOTEC.License.SOLNOTECLicensePaths.cDevelopment);
        static readonly string force = Path.Combine(SOLNOTEC.License.SOLNOTECLicensePaths.cForce, typeof(CPLLCSDKPlatform).Assembly.GetName().Name);

        /// <summary>
        /// Turns a plain test value into a DriverEntityValue. Existing values pass through, string
        /// arrays become lists of string values, and strings, bools and doubles keep their kind;
        /// anything else goes through Convert.ToInt64. So 60 becomes a long 60, a float would be
        /// rounded to a whole number, and a type Convert cannot handle throws. string[] is tested
        /// before string.
        /// </summary>
        static DriverEntityValue v(object o) => o is DriverEntityValue e ? e : o is string[] l ? new DriverEntityValue(l.Select(i => v(i))) : o is string s ? new DriverEntityValue(s) : o is bool b ? new DriverEntityValue(b) : o is double d ? new DriverEntityValue(d) : new DriverEntityValue(Convert.ToInt64(o));

        /// <summary>
        /// Builds a dictionary value from name and value pairs, each converted with v, so entries
        /// can nest, as the lock schedule does.
        /// </summary>
        static DriverEntityValue entries(params (string, object)[] values) => new DriverEntityValue(values.Select(e => new KeyValuePair<string, DriverEntityValue>(e.Item1, v(e.Item2))));

        /// <summary>
        /// Runs a command with named parameters; a repeated parameter name makes ToDictionary
        /// throw. The result is nullable, and the lock test reads Value only from commands that
        /// return one.
        /// </summary>
        static DriverEntityValue? run(BaseDriverEntity e, string command, params (string, object)[] parameters) =>
            e.ExecuteCommand(command, parameters.ToDictionary(p => p.Item1, p => v(p.Item2)));

        /// <summary>The first lines of a text list.</summary>
        static IEnumerable<string> lines(BaseDriverEntity e, int first, int count) => Enumerable.Range(first, count).Select(i => get<string>(e, "UI/STATUS" + i + "L"));

        /// <summary>
        /// Looks up the property by name in GetState's PropertyValues and converts it with
        /// GetValue; tests read whole-number properties as long and fractional ones as double.
        /// </summary>
        static T get<T>(BaseDriverEntity e, string property) => e.GetState().PropertyValues[property].GetValue<T>();

        /// <summary>The host adds the paired device: its first step holds the item named, and applies without errors.</summary>
        static BaseDriverEntity added(TestPlatform platform, string id, string item, params (string, object)[] values)
        {
            // Single fails the test if the platform has no sub-controller with this id, or more
            // than one.
            ConfigurableDriverEntity sub = platform.GetSubControllers().Single(s => s.ControllerId == id);
            ConfigurationStepsDefinition steps = sub.ConfigurationController.Args.Definition;
            // A null item skips this check, as for the HVAC overview and the relay in the
            // duplicate test.
            if (item != null) Assert.Contains(item, steps.Steps.Single(s => s.StepId == steps.FirstStep).Items);
            // Applies the first step as Added, with the values converted through v; a non-null
            // result fails the test.
            Assert.Null(sub.ConfigurationController.ApplyConfiguration(Apply.Added, steps.FirstStep, values.ToDictionary(p => p.Item1, p => (DriverEntityValue?)v(p.Item2))));
            // This entity is what tests run commands on and read state from.
            return sub.Entity;
        }

        /// <summary>The platform (with its licence prompt) loses its licence on a development system: the paired device goes unavailable.</summary>
        static void unlicensed(TestPlatform platform, Func<bool> unavailable)
        {
            // Applies the platform's Settings step with no values before the marker files are
            // written.
            platform.ConfigurationController.ApplyConfiguration(Apply.Added, "Settings", new Dictionary<string, DriverEntityValue?>());
            try
            {
                // Both marker files are created empty; the check below then waits for the entity
                // to show the loss.
                File.WriteAllText(development, string.Empty);
                File.WriteAllText(force, string.Empty);
                // Wait.Until's result must be true, so a platform that never reacts fails the test
                // here.
                Assert.True(Wait.Until(unavailable));
            }
            finally
            {
                // Deleted in finally so that a failed wait does not leave the files behind for
                // later tests.
                File.Delete(development);
                File.Delete(force);
            }
        }

        [Fact]
        public void LightRunsLevelFadeColourTemperatureAndTuningAndFollowsTheDevice()
        {
            // A colour and tunable-white light with polling; the cct range sets the
            // colour-temperature limits.
            var light = new TestLight { ID = "L1", Name = "Lamp", isColor = true, isCCT = true, hasPolling = true, cct = new SOLNOTECRange { min = 2700, max = 6500 } };
            using (TestPlatform platform = new TestPlatform())
            {
                platform.Pair((p, d) => new CPLLCSDKPairedLight(p, light, d), light, DeviceUxCategory.Light);
                // With hasPolling set, the light's first step must offer Polling.
                BaseDriverEntity e = added(platform, "L1", "Polling");
                // With isColor and isCCT both set, the entity lists both color and white.
                Assert.Equal(new[] { "color", "white" }, e.GetState().PropertyValues["SupportedTuningModes"].GetValueAsList<string>());

                run(e, "LevelOn");
                // The time 3000 reaches the device as TT, seen in the "I 0.5 3000" entry, and is
                // also published as the LevelTransition duration.
                run(e, "SetLevel", ("level", 0.5), ("time", 3000L));
                Assert.Equal(3000L, get<DriverEntityValueDictionary>(e, "LevelTransition")["duration"].GetValue<long>());
                // Hue and saturation without a level keep the level at 0.5, so the device gets HSV
                // 0.25 0.75 0.5.
                run(e, "SetLevel", ("hue", 0.25), ("saturation", 0.75));
                Assert.Equal(0.25, get<double>(e, "Hue"));
                // Setting a colour temperature switches the tuning mode to white.
                run(e, "SetColorTemperature", ("value", 3000L));
                Assert.Equal((3000L, "white"), (get<long>(e, "ColorTemperature"), get<string>(e, "TuningMode")));
                // Switching back to color resends the last hue, saturation and level, which is the
                // second HSV entry in the log.
                run(e, "SetTuningMode", ("tuningMode", "color"));
                Assert.Equal("color", get<string>(e, "TuningMode"));
                run(e, "LevelOff");
                Assert.Equal(new[] { "on", "I 0.5 3000", "HSV 0.25 0.75 0.5", "T 3000", "HSV 0.25 0.75 0.5", "off" }, light.calls);
                Assert.False(get<bool>(e, "IsOn"));

                // Device-side change: mode cct is reported as the white tuning mode, and T as
                // ColorTemperature.
                light.isOn = true;
                light.I = 0.8;
                light.Mode = SOLNOTECLightMode.cct;
                light.T = 4000;
                platform.Changed(light);
                Assert.Equal((true, 0.8, 4000L, "white"), (get<bool>(e, "IsOn"), get<double>(e, "Level"), get<long>(e, "ColorTemperature"), get<string>(e, "TuningMode")));

                // Once unlicensed, the light reports IsAvailable as false.
                unlicensed(platform, () => !get<bool>(e, "IsAvailable"));
            }
        }

        [Fact]
        public void FanRunsTheNativeFanModelAndTheUIFan()
        {
            // The native-model fan: speeds 1 to 3 map to low, medium and high, with off as the
            // first entry of SpeedCollection.
            var fan = new TestFan { ID = "F1", Name = "Fan", hasPolling = true, hasSetSpeed = true, speed = new SOLNOTECRange { min = 1, max = 3, step = 1 }, hasDirection = true, hasEco = true, hasBreeze = true, hasOscillate = true };
            // A fan without polling, paired without the extra flag, which shows the room screen UI
            // instead.
            var ui = new TestFan { ID = "F2", Name = "Attic", hasSetSpeed = true, speed = new SOLNOTECRange { min = 1, max = 3, step = 1 }, hasDirection = true };
            using (TestPlatform platform = new TestPlatform())
            {
                // The trailing true selects the native fan model; the second pairing below leaves
                // it out.
                platform.Pair((p, d) => new CPLLCSDKPairedFan(p, fan, d, true), fan, DeviceUxCategory.Fan);
                BaseDriverEntity e = added(platform, "F1", "Polling");
                Assert.Equal(new[] { "off", "low", "medium", "high" }, e.GetState().PropertyValues["SpeedCollection"].GetValueAsList<string>());
                run(e, "PowerOn");
                // The value high reaches the device as speed 3, while off is sent as setOff rather
                // than as a speed.
                run(e, "ActionSpeed", ("value", "high"));
                run(e, "ActionSpeed", ("value", "off"));
                run(e, "ReverseOn");
                run(e, "EcoOn");
                // A combined mode turns on both breeze and oscillate, one call each.
                run(e, "ActionMode", ("mode", "Breeze + Oscillate"));
                Assert.Equal(new[] { "on", "speed 3", "off", "reverse True", "eco True", "breeze True", "oscillate True" }, fan.calls);

                var raised = new List<string>();
                e.EventRaised += (name, parameters) => raised.Add(name);
                // The device reports on, reversed, eco and breeze at speed 2; the entity shows
                // this as medium with mode Breeze and raises CurrentMode_1.
                fan.isOn = fan.isReverse = fan.eco = fan.breeze = true;
                fan.speed.value = 2;
                platform.Changed(fan);
                Assert.Equal(("medium", true, true, "Breeze"), (get<string>(e, "CurrentSpeed"), get<bool>(e, "IsReversed"), get<bool>(e, "IsEco"), get<string>(e, "CurrentMode")));
                Assert.Equal(new[] { "CurrentMode_1" }, raised);

                platform.Pair((p, d) => new CPLLCSDKPairedFan(p, ui, d), ui, DeviceUxCategory.Fan);
                BaseDriverEntity u = added(platform, "F2", "Screen10_Room");
                // BUTTON30 powers on, SLIDER40N sets the speed directly as 2, and TOGGLE45N sets
                // reverse.
                run(u, "UI/BUTTON30");
                run(u, "SetUI.SLIDER40N", ("value", 2L));
                run(u, "SetUI.TOGGLE45N", ("value", true));
                Assert.Equal(new[] { "on", "speed 2", "reverse True" }, ui.calls);
                ui.isOn = true;
                ui.speed.value = 3;
                platform.Changed(ui);
                // Relay30_State follows isOn, and the slider follows the speed value.
                Assert.Equal((true, 3L), (get<bool>(u, "Relay30_State"), get<long>(u, "UI.SLIDER40N")));

                // The native fan goes unavailable, while the UI fan shows "License expired" in
                // iosUIAState.
                unlicensed(platform, () => !get<bool>(e, "IsAvailable") && get<string>(u, "iosUIAState") == "License expired");
            }
        }

        [Fact]
        public void ShadeRunsTheNativeShadeAndDrapeRunsTheTriStateUI()
        {
            // The native shade supports position, tilt and jog; the drape only has stop and is
            // driven through the three-button UI.
            var shade = new TestShade { ID = "S1", Name = "Shade", hasPosition = true, hasTilt = true, hasJog = true };
            var drape = new TestShade { ID = "S2", Name = "Drape", hasStop = true };
            using (TestPlatform platform = new TestPlatform())
            {
                platform.Pair((p, d) => new CPLLCSDKPairedShade(p, shade, d, true, true), shade, DeviceUxCategory.Shade);
                BaseDriverEntity e = added(platform, "S1", "Window");
                // Up sets MoveType to opening, and Stop returns it to idle.
                run(e, "Up");
                Assert.Equal("opening", get<string>(e, "MoveType"));
                run(e, "Stop");
                Assert.Equal("idle", get<string>(e, "MoveType"));
                run(e, "Down");
                // Level and tilt values pass to the device unchanged.
                run(e, "ActionLevel", ("value", 0.5));
                run(e, "Stop");
                run(e, "ActionTilt", ("value", 0.25));
                run(e, "JogOpen");
                run(e, "JogClose");
                Assert.Equal(new[] { "open", "stop", "close", "position 0.5", "stop", "tilt 0.25", "jog open", "jog close" }, shade.calls);
                // Position 1 with state opened is shown as fully opened.
                shade.position = 1;
                shade.tilt = 0.75;
                shade.state = SOLNOTECMoveState.opened;
                platform.Changed(shade);
                Assert.Equal((1.0, true, 0.75), (get<double>(e, "Position"), get<bool>(e, "IsFullyOpened"), get<double>(e, "Tilt")));

                platform.Pair((p, d) => new CPLLCSDKPairedShade(p, drape, d), drape, DeviceUxCategory.Shade);
                BaseDriverEntity u = added(platform, "S2", "Screen10_Room");
                // For a closed drape, the test expects BUTTON30E to be true and BUTTON32E false;
                // these are the flags of the open and close buttons.
                drape.isOn = true;
                drape.state = SOLNOTECMoveState.closed;
                platform.Changed(drape);
                Assert.Equal((true, false), (get<bool>(u, "UI/BUTTON30E"), get<bool>(u, "UI/BUTTON32E")));
                // Buttons 30, 31 and 32 map to open, stop and close.
                run(u, "UI/BUTTON30");
                run(u, "UI/BUTTON31");
                run(u, "UI/BUTTON32");
                Assert.Equal(new[] { "open", "stop", "close" }, drape.calls);

                unlicensed(platform, () => !get<bool>(e, "IsAvailable") && get<string>(u, "iosUIAState") == "License expired");
            }
        }

        [Fact]
        public void LockRunsLockingSettingsAndPinUsersAndRaisesDoorbellAndUserEvents()
        {
            // The lock declares an auto-lock delay up to 300 in steps of 10, volume up to 2, a
            // doorbell, PIN users up to five with PIN length 4 to 8, two schedule types and one
            // existing user u1.
            var door = new TestLock { ID = "K1", Name = "Door", hasAutoLock = true, autoLockDelay = new SOLNOTECRange { max = 300, step = 10 }, hasPrivacyMode = true, hasVolume = true, volume = new SOLNOTECRange { max = 2 },
                hasDoorbell = true, hasPinCodes = true, maxUsers = 5, pinLength = new SOLNOTECRange { min = 4, max = 8 }, scheduleTypes = { SOLNOTECLockAccess.always, SOLNOTECLockAccess.weekly }, users = { new SOLNOTECLockUser { id = "u1", name = "Ann" } } };
            using (TestPlatform platform = new TestPlatform())
            {
                // The paired lock is kept so the test can call Trigger later.
                CPLLCSDKPairedLock paired = platform.Pair((p, d) => new CPLLCSDKPairedLock(p, door, d), door, DeviceUxCategory.Lock);
                BaseDriverEntity e = added(platform, "K1", "Single");
                run(e, "Lock");
                run(e, "Unlock");
                run(e, "SetAutoLockEnabled", ("enabled", true));
                // A delay of 60 is a multiple of the step 10 and within 300, and it is read back
                // as a long.
                run(e, "SetAutoLockDelay", ("delay", 60));
                run(e, "SetPrivacyMode", ("on", true));
                run(e, "SetVolume", ("volume", 2));
                Assert.Equal((true, 60L, true, 2L), (get<bool>(e, "AutoLockEnabled"), get<long>(e, "AutoLockDelay"), get<bool>(e, "PrivacyMode"), get<long>(e, "Volume")));

                // A weekly schedule for Monday and Friday from minute 480 to minute 1020, that is
                // 08:00 to 17:00.
                var schedule = entries(("accessType", "weekly"), ("weeklyAccessSchedule", entries(("activeDays", new[] { "monday", "friday" }), ("startTimeInMinutes", 480), ("stopTimeInMinutes", 1020))));
                // Adding returns a dictionary: the id comes from TestLock.addUser, and
                // SOLNOTECLockError.none is reported as ok.
                var addResult = run(e, "EntryUserManagementAddUser", ("userName", "Bob"), ("pin", "1234"), ("schedule", schedule), ("enabled", true)).Value.GetValue<DriverEntityValueDictionary>();
                Assert.Equal(("u2", "ok"), (addResult["userId"].GetValue<string>(), addResult["errorCode"].GetValue<string>()));
                // Modify returns a plain string code; only the name and the access type change
                // here.
                Assert.Equal("ok", run(e, "EntryUserManagementModifyUser", ("userId", "u2"), ("userName", "Rob"), ("schedule", entries(("accessType", "always")))).Value.GetValue<string>());
                Assert.Equal("ok", run(e, "EntryUserManagementRemoveUser", ("userId", "u1")).Value.GetValue<string>());
                // u9 is not among the users, so the entity answers userNotFound and the device is
                // never called, as the log below shows.
                Assert.Equal("userNotFound", run(e, "EntryUserManagementRemoveUser", ("userId", "u9")).Value.GetValue<string>());
                // After u2 is added and u1 removed, exactly one user remains, holding the modified
                // name and the access type always.
                var user = Assert.Single(e.GetState().PropertyValues["EntryUserManagementUsers"].GetValueAsList<DriverEntityValueDictionary>());
                Assert.Equal(("Rob", "always"), (user["name"].GetValue<string>(), user["schedule"].GetValue<DriverEntityValueDictionary>()["accessType"].GetValue<string>()));
                Assert.Equal(new[] { "lock", "unlock", "auto True", "delay 60", "privacy True", "volume 2", "add Bob 1234 weekly Monday,Friday 480-1020", "modify u2 Rob always", "remove u1" }, door.calls);

                var raised = new List<string>();
                e.EventRaised += (name, parameters) => raised.Add(name);
                // Trigger raises an event by name: first the doorbell, then one named after user
                // u1.
                paired.Trigger("DoorbellEvent");
                paired.Trigger("u1");
                Assert.Equal(new[] { "DoorbellEvent", "u1" }, raised);
                // isOn on a lock is reported as locked.
                door.isOn = true;
                platform.Changed(door);
                Assert.Equal("locked", get<string>(e, "LockState"));

                unlicensed(platform, () => !get<bool>(e, "IsAvailable"));
            }
        }

        [Fact]
        public void HvacRunsModesAndSetpointsInTheChosenScaleAndTheOverviewCollectsTheThermostats()
        {
            // Upstairs works in Fahrenheit with heat and cool ranges; Downstairs works in Celsius
            // with heat only.
            var up = new TestHvac { ID = "H1", Name = "Upstairs", hasThermostat = true, hasCurrentTemp = true, currentTemp = 68, heat = new SOLNOTECRange { min = 50, max = 90, step = 1, value = 68 },
                cool = new SOLNOTECRange { min = 60, max = 95, step = 1, value = 75 }, modes = { { "heat", "Heat" }, { "cool", "Cool" }, { "off", "Off" } }, currentMode = "off" };
            var down = new TestHvac { ID = "H2", Name = "Downstairs", isCentigrade = true, hasThermostat = true, hasCurrentTemp = true, currentTemp = 21, heat = new SOLNOTECRange { min = 10, max = 30, step = 0.5, value = 20 },
                modes = { { "heat", "Heat" }, { "off", "Off" } }, currentMode = "heat" };
            // addTempScale adds the scale choice to the settings step, and the true turns on the
            // thermostat overview.
            using (TestPlatform platform = new TestPlatform(io => io.addTempScale(true), true))
            {
                // With °C chosen, the entities show temperatures in Celsius whatever the device's
                // own scale.
                Assert.Null(platform.ConfigurationController.ApplyConfiguration(Apply.Added, "Settings", new Dictionary<string, DriverEntityValue?> { { "Use", new DriverEntityValue("°C") } }));
                platform.Pair((p, d) => new CPLLCSDKPairedHVAC(p, up, d), up, DeviceUxCategory.Hvac);
                platform.Pair((p, d) => new CPLLCSDKPairedHVAC(p, down, d), down, DeviceUxCategory.Hvac);
                // ListName Up names the first thermostat in the overview; the second keeps its
                // device name.
                BaseDriverEntity e = added(platform, "H1", "ListName", ("ListName", "Up"));
                added(platform, "H2", "ListName");
                // The overview is a sub-controller of its own; no first-step item is checked for
                // it.
                BaseDriverEntity o = added(platform, "hvacOverview", null);
                // The Fahrenheit heat range 50 to 90 is shown as 10 to 32 °C in steps of 0.5 (90
                // °F is about 32.2 °C), and the setpoint 68 °F as 20 °C.
                Assert.Equal((new DriverEntityValueRange(10, 32, 0.5), 20.0), (get<DriverEntityValueRange>(e, "thermostat100HeatRange"), get<double>(e, "thermostat100HeatSP")));

                // The mode is chosen by its display name Heat; the device receives its key heat.
                run(e, "Set Mode", ("value", "Heat"));
                Assert.True(get<bool>(e, "thermostat100HeatSupported"));
                // 22 °C is 71.6 °F, which reaches the Fahrenheit device as 72.
                run(e, "SetThermostat100HeatSP", ("value", 22.0));
                // Thermostat 103 on the overview is the second thermostat, Downstairs, which works
                // in Celsius, so 21.5 arrives unchanged.
                run(o, "SetThermostat103HeatSP", ("value", 21.5));
                Assert.Equal(new[] { "mode heat", "heat 72" }, up.calls);
                Assert.Equal(new[] { "heat 21.5" }, down.calls);

                // 77 °F is 25 °C; 78 °F is about 25.6 °C and is shown as 25.5.
                up.currentTemp = 77;
                up.currentMode = "cool";
                up.cool.value = 78;
                platform.Changed(up);
                Assert.Equal((25.0, 25.5, "Cool"), (get<double>(e, "thermostat100CurrentTemp"), get<double>(e, "thermostat100CoolSP"), get<string>(e, "UI.DROPDOWN101N")));
                // The overview lists Up with its mode and current temperature, and Downstairs
                // under its device name.
                Assert.Equal(("Up", "Cool 25°C", "Downstairs", 25.0), (get<string>(o, "Text102L"), get<string>(o, "Text1021"), get<string>(o, "Text105L"), get<double>(o, "thermostat100CurrentTemp")));

                // Both the thermostat and the overview show "License expired".
                unlicensed(platform, () => get<string>(e, "iosUIAState") == "License expired" && get<string>(o, "iosUIAState") == "License expired");
            }
        }

        [Fact]
        public void FirePlaceRunsPowerFlameFanAndPilotAndShowsItsErrors()
        {
            // Flame 1 to 5, a fan, a pilot, and one declared error name that the entity turns into
            // an event.
            var fire = new TestFirePlace { ID = "P1", Name = "Hearth", hasSetFlame = true, flame = new SOLNOTECRange { min = 1, max = 5, step = 1 }, hasFan = true, hasPilot = true, errorNames = { "No Flame" } };
            using (TestPlatform platform = new TestPlatform())
            {
                platform.Pair((p, d) => new CPLLCSDKPairedFirePlace(p, fire, d), fire, DeviceUxCategory.Fireplace);
                BaseDriverEntity e = added(platform, "P1", "Screen10_Room");
                // Button 30 powers on, slider 35 sets the flame, button 40 turns the fan on, and
                // toggle 50 sets the pilot.
                run(e, "UI/BUTTON30");
                run(e, "SetUI.SLIDER35N", ("value", 3));
                run(e, "UI/BUTTON40");
                run(e, "SetUI.TOGGLE50N", ("value", true));
                Assert.Equal(new[] { "on", "flame 3", "fan on", "pilot True" }, fire.calls);

                var raised = new List<string>();
                e.EventRaised += (name, parameters) => raised.Add(name);
                // The device reports on with the fan running, flame 4 and the error No Flame.
                fire.isOn = fire.fanIsOn = true;
                fire.flame.value = 4;
                fire.errors.Add("No Flame");
                platform.Changed(fire);
                Assert.Equal((true, 4L, "No Flame"), (get<bool>(e, "Relay30_State"), get<long>(e, "UI.SLIDER35N"), get<string>(e, "Text651")));
                // The named error raises PFB_NoFlame, then the general ceError.
                Assert.Equal(new[] { "PFB_NoFlame", "ceError" }, raised);
                fire.errors.Clear();
                platform.Changed(fire);
                // Emptying the error list raises ceErrorsCleared once, after the earlier events.
                Assert.Equal(new[] { "PFB_NoFlame", "ceError", "ceErrorsCleared" }, raised);

                unlicensed(platform, () => get<string>(e, "iosUIAState") == "License expired");
            }
        }

        [Fact]
        public void SensorShowsReadingsAndOccupancyAndContactKinds()
        {
            // An occupancy sensor with temperature in Celsius and humidity, paired through
            // TestPaired with CPLLCSDKDeviceSensor.
            var room = new SOLNOTECSensorDevice { ID = "N1", Name = "Room", hasPolling = true, hasTemperature = true, isCelsius = true, hasHumidity = true };
            // A plain relay device used as a contact closure sensor.
            var door = new SOLNOTECRelayDevice { ID = "N2", Name = "Door", hasPolling = true };
            var forced = new List<bool?>();
            using (TestPlatform platform = new TestPlatform())
            {
                // Force and set-state are enabled; forced collects each value passed to
                // onForceChanged, and the update lambda calls the sensor's own Update.
                platform.Pair((p, d) => new TestPaired(p, room, d, t => new CPLLCSDKDeviceSensor(t, room, SOLNOTECSensorKind.occupancy) { hasForce = true, hasSetState = true, onForceChanged = forced.Add },
                    m => ((CPLLCSDKDeviceSensor)m).Update()), room, DeviceUxCategory.Sensor);
                platform.Pair((p, d) => new TestPaired(p, door, d, t => new CPLLCSDKDeviceSensor(t, door, SOLNOTECSensorKind.contactClosure), m => ((CPLLCSDKDeviceSensor)m).Update()), door, DeviceUxCategory.Sensor);
                BaseDriverEntity e = added(platform, "N1", "Polling");
                BaseDriverEntity c = added(platform, "N2", "Polling");
                // ActivateOccupancy forces occupancy on and passes true; SetActiveOccupancy drops
                // the force, passing null, and occupancy falls back to the device's false.
                run(e, "ActivateOccupancy");
                Assert.True(get<bool>(e, "Occupancy"));
                run(e, "SetActiveOccupancy");
                Assert.False(get<bool>(e, "Occupancy"));
                Assert.Equal(new bool?[] { true, null }, forced);
                // SetStateActive sets the device itself on, so room.isOn and Occupancy both become
                // true.
                run(e, "SetStateActive");
                Assert.True(room.isOn && get<bool>(e, "Occupancy"));

                // This device change overrides the earlier state: off, 21.5 °C and 40% humidity,
                // with the door contact closed.
                room.isOn = false;
                room.temperature = 21.5;
                room.humidity = 40;
                door.isOn = true;
                platform.Changed(room);
                platform.Changed(door);
                Assert.Equal((false, 21.5, "celsius", 40L), (get<bool>(e, "Occupancy"), get<double>(e, "Temperature"), get<string>(e, "TemperatureScale"), get<long>(e, "Humidity")));
                Assert.True(get<bool>(c, "ContactClosure"));

                unlicensed(platform, () => !get<bool>(e, "IsAvailable") && !get<bool>(c, "IsAvailable"));
            }
        }

        [Fact]
        public void WeatherShowsForecastLinesAndRaisesThresholdAndAlertEvents()
        {
            // One forecast day for today, alerts enabled, and current readings of 20 °C and 50%.
            var sky = new SOLNOTECWeatherDevice { ID = "W1", Name = "Sky", hasTemperature = true, isCelsius = true, temperature = 20, hasHumidity = true, humidity = 50, hasAlerts = true,
                hasForecast = true, forecast = { new SOLNOTECWeatherForecast { date = DateTime.Today, conditions = "Sunny", high = 25, low = 12, precipChance = 10 } } };
            using (TestPlatform platform = new TestPlatform())
            {
                platform.Pair((p, d) => new TestPaired(p, sky, d, t => new CPLLCSDKDeviceWeather(t, sky)), sky, DeviceUxCategory.Sensor);
                // The first step gets the high-temperature threshold 30, the scale, and the
                // minimum alert severity Severe.
                BaseDriverEntity e = added(platform, "W1", "High_Temperature", ("High_Temperature", "30"), ("Use", "°C"), ("Alert_Severity", "Severe"));
                // UI/STATUS100L holds the current conditions, and the next one the forecast day
                // labelled Today.
                Assert.Equal(new[] { "20 °C, 50% humidity", "Today, Sunny: 25 °C/12 °C, 10% precip" }, lines(e, 100, 2));

                var raised = new List<string>();
                e.EventRaised += (name, parameters) => raised.Add(name);
                // 31 crosses the threshold 30 and a Severe alert arrives; the alert line goes
                // between current conditions and the forecast.
                sky.temperature = 31;
                sky.alerts.Add(new SOLNOTECWeatherAlert { id = "a1", eventName = "Tornado Warning", severity = "Severe" });
                platform.Changed(sky);
                Assert.Equal(new[] { "31 °C, 50% humidity", "Alert: Tornado Warning", "Today, Sunny: 25 °C/12 °C, 10% precip" }, lines(e, 100, 3));
                // The events come in this order: temperature above high, then alert issued, alert
                // active, and one named after the alert with the space removed.
                Assert.Equal(new[] { "Event_Temp_Above_High", "Event_Alert_Issued", "Event_Alert_Active", "Event_Alert_TornadoWarning" }, raised);
                sky.alerts.Add(new SOLNOTECWeatherAlert { id = "a2", eventName = "Frost", severity = "Minor" });
                platform.Changed(sky);
                Assert.Equal(4, raised.Count);      // below the alert level: no event

                unlicensed(platform, () => !get<bool>(e, "IsAvailable"));
            }
        }

        [Fact]
        public void GeneratorShowsStatusLinesAndRaisesEvents()
        {
            // A ready generator with utility monitoring, a 12.6 V battery and 80% fuel.
            var gen = new SOLNOTECGeneratorDevice { ID = "G1", Name = "Backup", Manufacturer = "Gen Co", Model = "G100", status = SOLNOTECGeneratorStatus.ready, statusText = "Ready",
                hasUtility = true, hasBattery = true, batteryVolts = 12.6, hasFuel = true, fuelLevel = 80 };
            using (TestPlatform platform = new TestPlatform())
            {
                platform.Pair((p, d) => new TestPaired(p, gen, d, t => new CPLLCSDKDeviceGenerator(t, gen)), gen, DeviceUxCategory.Sensor);
                // lowBattery is the voltage threshold, here 12.0.
                BaseDriverEntity e = added(platform, "G1", "lowBattery", ("lowBattery", "12.0"));
                // Each status line joins a label and value with two spaces; the last line shows
                // manufacturer and model.
                Assert.Equal(new[] { "Status  Ready", "Battery  12.6 V", "Fuel  80%", "Gen Co G100" }, lines(e, 100, 4));

                var raised = new List<string>();
                e.EventRaised += (name, parameters) => raised.Add(name);
                // Running, utility lost and 11.5 V, below the 12.0 threshold, raise ceRunning,
                // ceNotReady, ceUtilityLost and ceBatteryLow, and a Utility Lost line appears
                // after the status.
                gen.status = SOLNOTECGeneratorStatus.running;
                gen.statusText = "Running";
                gen.isUtilityLost = true;
                gen.batteryVolts = 11.5;
                platform.Changed(gen);
                Assert.Equal(new[] { "Status  Running", "Utility Lost", "Battery  11.5 V", "Fuel  80%", "Gen Co G100" }, lines(e, 100, 5));
                Assert.Equal(new[] { "ceRunning", "ceNotReady", "ceUtilityLost", "ceBatteryLow" }, raised);

                unlicensed(platform, () => !get<bool>(e, "IsAvailable"));
            }
        }

        [Fact]
        public void ApplianceRunsStartStopProgramsModesAndSettings()
        {
            // A washer that can start, stop and be controlled, with two programs, one mode with
            // two choices, and two settings: a switch and a number from 20 to 90 in steps of 10.
            var washer = new TestAppliance { ID = "A1", Name = "Washer", applianceType = "washer", status = SOLNOTECApplianceStatus.idle, hasStart = true, hasStop = true, canStart = true, canStop = true, canControl = true,
                programs = { "Cotton", "Wool" }, modes = { new SOLNOTECApplianceMode { id = "m1", name = "Spin", choices = { "Low", "High" }, value = "Low", enabled = true } },
                settings = { new SOLNOTECApplianceSetting { id = "s1", name = "Child Lock", enabled = true }, new SOLNOTECApplianceSetting { id = "s2", name = "Temp", isNumber = true, min = 20, max = 90, step = 10, value = 40, enabled = true } } };
            using (TestPlatform platform = new TestPlatform())
            {
                platform.Pair((p, d) => new CPLLCSDKPairedAppliance(p, washer, d), washer, DeviceUxCategory.Other);
                BaseDriverEntity e = added(platform, "A1", "Screen10_Room");
                // Button 40 starts, dropdown 30 picks the program, dropdown 50 the Spin mode,
                // toggle 60 the first setting, and slider 70 the numeric one.
                run(e, "UI/BUTTON40");
                run(e, "SetUI.DROPDOWN30N", ("value", "Wool"));
                run(e, "SetUI.DROPDOWN50N", ("value", "High"));
                run(e, "SetUI.TOGGLE60N", ("value", true));
                run(e, "SetUI.SLIDER70N", ("value", 60));
                Assert.Equal(new[] { "start", "program Wool", "mode m1 High", "setting s1 True", "setting s2 60" }, washer.calls);

                // Once running, the status line carries bold markup, the program dropdown shows
                // Wool, BUTTON40E reads false and BUTTON41E true.
                washer.status = SOLNOTECApplianceStatus.running;
                washer.program = "Wool";
                platform.Changed(washer);
                Assert.Equal(("<b>Status: </b>Running", "Wool", false, true), (lines(e, 100, 1).Single(), get<string>(e, "UI.DROPDOWN30N"), get<bool>(e, "UI/BUTTON40E"), get<bool>(e, "UI/BUTTON41E")));
                // Button 41 sends stop.
                run(e, "UI/BUTTON41");
                Assert.Equal("stop", washer.calls.Last());

                unlicensed(platform, () => get<string>(e, "iosUIAState") == "License expired");
            }
        }

        [Fact]
        public void EventListTriggersEventsByNumberAndByList()
        {
            var device = new SOLNOTECBaseDevice { ID = "V1", Name = "Events" };
            var heard = new List<string>();
            using (TestPlatform platform = new TestPlatform())
            {
                // Three numbered events; onEventRaised logs the index and the configured name.
                TestPaired paired = platform.Pair((p, d) => new TestPaired(p, device, d, t => new CPLLCSDKDeviceEventList(t, device, 3) { onEventRaised = (i, name) => heard.Add(i + " " + name) }), device, DeviceUxCategory.Sensor);
                // Only event1 and event3 get names; event2 stays unnamed.
                BaseDriverEntity e = added(platform, "V1", "event3", ("event1", "Doorbell"), ("event3", "Motion"));
                var raised = new List<string>();
                e.EventRaised += (name, parameters) => raised.Add(name);
                var list = (CPLLCSDKDeviceEventList)paired.Model;
                // trigger(1) fires the named event, while trigger(2), for the unnamed one, returns
                // false.
                Assert.True(list.trigger(1));
                Assert.False(list.trigger(2));
                // The list "2-3,1" covers 2, 3 and 1; only 3 and 1 are named, so two fire, in that
                // order.
                Assert.Equal(2, list.trigger("2-3,1"));
                Assert.Equal(new[] { "event1", "event3", "event1" }, raised);
                Assert.Equal(new[] { "1 Doorbell", "3 Motion", "1 Doorbell" }, heard);
                // iosUIAState shows the last event fired, event 1.
                Assert.Equal("Simpl_SwitchArray_Event_1_Doorbell", get<string>(e, "iosUIAState"));

                // After the licence loss, trigger(1) returns false as well.
                unlicensed(platform, () => !get<bool>(e, "IsAvailable") && !list.trigger(1));
            }
        }

        [Fact]
        public void RelaysSwitchOnAndOffFollowTheDeviceRunByNameInAListAndPairAsLightsWhenKeyed()
        {
            var calls = new List<string>();
            // One TestRelay per pairing type, all sharing the calls list.
            var relays = new[] { "switch", "outlet", "zone", "person", "input" }.Select(id => new TestRelay(id, calls)).ToArray();
            // makes[i] pairs relays[i]: switch, outlet, zone, person and input boolean, in
            // matching order.
            var makes = new Func<CPLLCSDKPlatform, SOLNOTECRelayDevice, bool, IPlatformExtension>[] { (p, r, d) => new CPLLCSDKPairedSwitch(p, r, d), (p, r, d) => new CPLLCSDKPairedOutlet(p, r, d),
                (p, r, d) => new CPLLCSDKPairedZone(p, r, d), (p, r, d) => new CPLLCSDKPairedPerson(p, r, d), (p, r, d) => new CPLLCSDKPairedInputBoolean(p, r, d) };
            var list = new SOLNOTECBaseDevice { ID = "list", Name = "Relays" };
            using (TestPlatform platform = new TestPlatform())
            {
                for (int i = 0; i < relays.Length; i++)
                {
                    // Pair calls the lambda within this iteration, so it reads the current i.
                    platform.Pair((p, d) => makes[i](p, relays[i], d), relays[i], DeviceUxCategory.Outlet);
                    BaseDriverEntity e = added(platform, relays[i].ID, "Screen10_Room");
                    // Buttons 30 then 31 on each pairing; only switch, outlet and input log on and
                    // off, while zone and person log nothing for them.
                    run(e, "UI/BUTTON30");
                    run(e, "UI/BUTTON31");
                    // For every type, Relay30_State follows isOn.
                    relays[i].isOn = true;
                    platform.Changed(relays[i]);
                    Assert.True(get<bool>(e, "Relay30_State"), relays[i].ID);
                }
                Assert.Equal(new[] { "switch on", "switch off", "outlet on", "outlet off", "input on", "input off" }, calls);

                calls.Clear();
                // A list pairing that takes relays by slot: slot 0 is the switch and slot 1 the
                // outlet, named Pump and Fan.
                CPLLCSDKPairedListRelays paired = platform.Pair((p, d) => new CPLLCSDKPairedListRelays(p, list, d), list, DeviceUxCategory.Outlet);
                paired.setRelay(0, relays[0]);
                paired.setRelay(1, relays[1]);
                paired.setDeviceName(0, "Pump");
                paired.setDeviceName(1, "Fan");
                BaseDriverEntity l = added(platform, "list", "relay-1");
                // Commands name the relay by its given name. The outlet still has isOn true from
                // the loop, so the first toggle turns it off; once isOn is cleared, the second
                // toggle turns it on.
                run(l, "relayOff", ("relay", "Pump"));
                run(l, "relayToggle", ("relay", "Fan"));
                relays[1].isOn = false;
                run(l, "relayToggle", ("relay", "Fan"));
                run(l, "relayOn", ("relay", "Pump"));
                Assert.Equal(new[] { "switch off", "outlet off", "outlet on", "switch on" }, calls);
                // Renaming returns true, and refreshNames republishes the labels of toggles 100
                // and 101.
                Assert.True(paired.setDeviceName(1, "Heater"));
                paired.refreshNames();
                Assert.Equal(("Pump", "Heater"), (get<string>(l, "UI.TOGGLE100L"), get<string>(l, "UI.TOGGLE101L")));
            }

            calls.Clear();
            // A second platform with addAsLights; the switch relay is reused, with its log
            // cleared.
            using (TestPlatform platform = new TestPlatform(io => io.addAsLights()))
            {
                platform.Pair((p, d) => new CPLLCSDKPairedSwitch(p, relays[0], d), relays[0], DeviceUxCategory.Outlet);
                // Answering AsLight true pairs the switch again as a light: the test waits until a
                // CPLLCSDKPairedLight sub-controller exists and the managed device's category is
                // Light.
                added(platform, "switch", "AsLight", ("AsLight", true));
                Assert.True(Wait.Until(() => platform.GetSubControllers().Any(c => c.Entity is CPLLCSDKPairedLight) && platform.ManagedDevices["switch"].UxCategory == DeviceUxCategory.Light, 20));
                // Single: the light is the only sub-controller, in place of the switch.
                BaseDriverEntity light = platform.GetSubControllers().Single().Entity;
                // Light commands reach the relay as off and then on.
                run(light, "LevelOff");
                run(light, "LevelOn");
                Assert.Equal(new[] { "switch off", "switch on" }, calls);
            }
        }

        [Fact]
        public void ShowerAndSnowMeltSwitchSetTheSetpointInTheDeviceScaleAndShowTheirModes()
        {
            // A Fahrenheit shower: setpoint 100 within 80 to 120, water at 95, mode almost ready.
            var shower = new TestShower { ID = "W1", Name = "Shower", setpoint = new SOLNOTECRange { min = 80, max = 120, step = 1, value = 100 }, temperature = 95, mode = SOLNOTECShowerMode.almostReady };
            var melt = new TestSnowMelt { ID = "M1", Name = "Drive", mode = SOLNOTECSnowMeltMode.idle };
            using (TestPlatform platform = new TestPlatform(io => io.addTempScale(true)))
            {
                // With °C chosen, the slider shows 100 °F as 38 (about 37.8 °C) and the water 95
                // °F as 35°C.
                Assert.Null(platform.ConfigurationController.ApplyConfiguration(Apply.Added, "Settings", new Dictionary<string, DriverEntityValue?> { { "Use", new DriverEntityValue("°C") } }));
                platform.Pair((p, d) => new CPLLCSDKPairedShower(p, shower, d), shower, DeviceUxCategory.Other);
                platform.Pair((p, d) => new CPLLCSDKPairedSnowMelt(p, melt, d), melt, DeviceUxCategory.Other);
                // Both first steps offer Relay30_Save.
                BaseDriverEntity e = added(platform, "W1", "Relay30_Save");
                BaseDriverEntity m = added(platform, "M1", "Relay30_Save");
                Assert.Equal((38L, "Mode: almost ready", "Water: 35°C"), (get<long>(e, "UI.SLIDER40N"), get<string>(e, "Text451"), get<string>(e, "Text452")));
                Assert.Equal("Mode: idle", get<string>(m, "Text401"));
                run(e, "UI/BUTTON30");
                // 40 °C is sent to the device as 104 °F.
                run(e, "SetUI.SLIDER40N", ("value", 40L));
                run(e, "UI/BUTTON31");
                run(m, "UI/BUTTON30");
                run(m, "UI/BUTTON31");
                Assert.Equal(new[] { "on", "setpoint 104", "off" }, shower.calls);
                Assert.Equal(new[] { "on", "off" }, melt.calls);

                shower.mode = SOLNOTECShowerMode.ready;
                // 104 °F is shown as 40°C.
                shower.temperature = 104;
                melt.mode = SOLNOTECSnowMeltMode.melting;
                platform.Changed(shower);
                platform.Changed(melt);
                Assert.Equal(("Mode: ready", "Water: 40°C", "Mode: melting"), (get<string>(e, "Text451"), get<string>(e, "Text452"), get<string>(m, "Text401")));
            }
        }

        [Fact]
        public void PlatformRefusesASecondDeviceWithAPairedId()
        {
            var calls = new List<string>();
            // Two relays with the same ID R1 and one shared log.
            TestRelay first = new TestRelay("R1", calls), second = new TestRelay("R1", calls);
            using (TestPlatform platform = new TestPlatform())
            {
                platform.Pair((p, d) => new TestPaired(p, first, d, t => new CPLLCSDKDeviceRelay(t, first)), first, DeviceUxCategory.Outlet);
                BaseDriverEntity e = added(platform, "R1", null);
                // The second pairing is refused: its extension is disposed, only one R1
                // sub-controller remains, and commands still reach the first relay.
                TestPaired again = platform.Pair((p, d) => new TestPaired(p, second, d, t => new CPLLCSDKDeviceRelay(t, second)), second, DeviceUxCategory.Outlet);
                Assert.True(again.disposed);
                Assert.Single(platform.GetSubControllers(), s => s.ControllerId == "R1");
                run(e, "UI/BUTTON30");
                Assert.Equal(new[] { "R1 on" }, calls);
                // The remaining entity's device is the first relay object itself.
                Assert.Same(first, ((TestPaired)platform.GetSubControllers().Single().Entity).Device);
            }
        }
    }
}
