using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Device
    {
    public partial class CPLLCSDKDeviceFanModel :
        ICPLLCDevice
        {
        internal SOLNOTECFanDevice device { get; set; }
        internal ICPLLCOwner owner { get; set; }
        internal CPLLCSDKDeviceSettings settings { get; set; }

        public Action<string> onConsole
            {
            get
                {
                // Logging passes through while the owner is testing or there is no owner. With an
                // owner that is not testing, callers get null and log nothing.
                return this.owner?.isTesting != false ? this.consoleHandler : null;
                }

            set
                {
                this.consoleHandler = value;
                }
            }

        private Action<string> consoleHandler;
        public Action<string, Exception> onException;
        public Action<bool> onStateChanged;

        /// <summary>
        /// API: Maximum number of discrete speeds the driver offers for a fan.
        /// </summary>
        public const int cApiSpeeds = 5;

        /// <summary>
        /// Stays empty until establishSpeed runs. Until then currentSpeed reports Off and
        /// handleSpeedSet ignores every speed.
        /// </summary>
        private List<FanSpeed> offeredSpeeds = new List<FanSpeed>();

        /// <summary>
        /// Speed mapping: the discrete FanSpeed steps offered for each speed count (1..5). All sets include High; with 3
        /// or 5 speeds, Medium is included.
        /// </summary>
        private static readonly FanSpeed[][] speedSets = new[]
            {
            new[] { FanSpeed.High },
            new[] { FanSpeed.Low, FanSpeed.High },
            new[] { FanSpeed.Low, FanSpeed.Medium, FanSpeed.High },
            new[] { FanSpeed.Low, FanSpeed.MediumLow, FanSpeed.MediumHigh, FanSpeed.High },
            new[] { FanSpeed.Low, FanSpeed.MediumLow, FanSpeed.Medium, FanSpeed.MediumHigh, FanSpeed.High }
            };

        /// <summary>
        /// Empty until evaluateModes first runs; the empty value is what marks the first, seeding
        /// evaluation.
        /// </summary>
        private string lastMode = string.Empty; 

        public const string cModeNone = "None";

        public const string cModeBreeze = "Breeze";

        public const string cModeOscillate = "Oscillate";

        /// <summary>
        /// Separates the terms of a composite mode. E.g. the None preset with plain breeze and
        /// oscillate gives "Breeze + Oscillate".
        /// </summary>
        public const string cModeJoin = " + ";

        /// <summary>
        /// A breeze range with more levels than this yields no levels at all, so breeze is then
        /// offered only as the plain "Breeze" term.
        /// </summary>
        public const int cMaxBreezeModes = 6;

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDeviceFanModel(ICPLLCOwner owner, SOLNOTECFanDevice device)
            {
            this.owner = owner;
            this.settings = owner.Settings;
            this.device = device;
            this.settings.hasUi = false;
            }

        /// <summary>
        /// Link
        /// This method is called once for each device that has been added to driver by the user.
        /// It also provides a reference to the driver instance to attach events and state variables in this plugin to events in the driver.
        /// </summary>
        public void Link()
            {
            string message;
            message = string.Format(ab.ka(843481456), ab.ka(843481357), this.device.Name, this.hasSpeeds, this.device.hasDirection,
                this.hasModes, this.settings.isDevice);
            this.onConsole?.Invoke(message);

            try
                {
                // This flag gates isEventAllowed. licenseStateChanged sets it, and each licensed
                // Update sets it from the device's availability.
                this.owner.Properties[ab.ka(843492821)] = new SOLNOTECProperty<bool>(this.owner, ab.ka(843492821));
                this.owner.Properties[ab.ka(843496598)] = new SOLNOTECProperty<bool>(this.owner, ab.ka(843496598))
                    {
                    Value = true
                    };

                this.establishEntities();

                if (this.hasSpeeds)
                    {
                    this.establishSpeed();
                    }

                if (this.device.hasDirection)
                    {
                    this.establishDirection();
                    }

                if (this.device.hasEco)
                    {
                    this.establishEco();
                    }

                if (this.hasModes)
                    {
                    this.establishModes();
                    }

                // Raised only after every feature is added, so the definition includes them all.
                // Update and polling follow, so first values go to the complete definition.
                this.owner.Entity.RaiseDefinitionChangedEvent();

                this.Update();

                this.owner.startPolling();
                }

            catch (Exception e)
                {
                // A failure part-way is only reported. The later features, the definition event
                // and polling are then skipped.
                this.onException?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843496629), e);
                }
            }

        /// <summary>
        /// This method is called when the licensing state changes for the driver.  
        /// </summary>
        /// <param className="state">True indicates the driver is licensed for use. False indicates it is unlicensed.</param>
        public void licenseStateChanged(bool state)
            {
            ((SOLNOTECProperty<bool>) this.owner.Properties[ab.ka(843492821)]).Value = state && this.device.isAvailable;
            }

        /// <summary>
        /// This method needs to be defined, this is the handler that is invoked to
        /// retrieve the device's state.
        /// </summary>
        public void RetrieveAttributes()
            {
            string message;
            message = ab.ka(843481376) + this.device.Name + ab.ka(843481542);
            this.onConsole?.Invoke(message);
            }

        /// <summary>
        /// This method is called during the unlicensed state. Used to disable this object.
        /// </summary>
        public void Dispose()
            {
            this.owner.stopPolling();
            }

        /// <summary>
        /// Establishes the configuration attributes (the polling step) when the device supports polling
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.
            ApplyConfigurationItemValuesFunc func)
            {
            string message;

            try
                {
                // Without polling no configuration step is added and func is not called.
                if (!this.device.hasPolling)
                    {
                    return;
                    }

                message = string.Format(ab.ka(843496796), ab.ka(843481357), this.device.Name, 
                    this.owner.isTesting,this.device.Model, this.device.ID, this.owner);
                this.onConsole?.Invoke(message);

                this.owner.beginExtension(false, false);
                this.owner.nd.addStep(ab.ka(843496724));

                this.owner.nd.addPolling(this.device, false);
                this.owner.endExtension(func);
                }

            catch (Exception e)
                {
                this.onException?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843489651), e);
                }
            }

        /// <summary>
        /// Establishes the actions
        /// </summary>
        public void establishActions()
            {
            this.onConsole?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843495430));
            }

        /// <summary>
        /// Establishes the events
        /// </summary>
        public void establishEvents()
            {
            this.onConsole?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843489778));
            }

        private bool isEventAllowed()
            {
            // Both are checked because Update leaves the flag untouched while unlicensed.
            return this.owner.isLicensed && ((SOLNOTECProperty<bool>) this.owner.Properties[ab.ka(843492821)]).Value;
            }

        /// <summary>
        /// Establish the entities
        /// </summary>
        private void establishEntities()
            {
            string message;
            message = ab.ka(843481376) + this.device.Name + ab.ka(843494404);
            this.onConsole?.Invoke(message);

            this.owner.Properties[ab.ka(843481595)] = new SOLNOTECProperty<bool>(this.owner, ab.ka(843481595));

            SOLNOTECAction.UI(this.owner, ab.ka(843481576)).onExecuted +=
                this.handleActionPowerON;
            SOLNOTECAction.UI(this.owner, ab.ka(843481503)).onExecuted +=
                this.handleActionPowerOFF;
            }

        private void handlePowerSet(bool state)
            {
            string message;
            message = string.Format(ab.ka(843481485),
                ab.ka(843481357), this.device.Name, state, this.device.isOn, this.owner.isLicensed);
            this.onConsole?.Invoke(message);

            if (!this.isEventAllowed())
                {
                return;
                }

            try
                {
                // On a device the command is sent and the new state arrives through polling.
                // Otherwise the state is set in place and published by Update.
                if (this.settings.isDevice)
                    {
                    if (state)
                        {
                        this.device.setOn();
                        }

                    else
                        {
                        this.device.setOff();
                        }
                    }

                else
                    {
                    this.device.isOn = state;
                    }

                // Raised with the requested state, before any device confirms it.
                this.onStateChanged?.Invoke(state);

                if (!this.settings.isDevice)
                    {
                    this.Update();
                    }
                }

            catch (Exception e)
                {
                this.onException?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843482704), e);
                }
            }

        /// <summary>
        /// Whether the device accepts a speed setting.
        /// </summary>
        private bool hasSpeeds
            {
            get { return this.device.hasSetSpeed; }
            }

        /// <summary>
        /// Whether the device offers more than one compound mode.
        /// </summary>
        private bool hasModes
            {
            // More than one, because modes always holds at least the plain preset, and a list of
            // just that offers nothing to choose.
            get { return modes(this.device).Count > 1; }
            }

        /// <summary>
        /// The number of discrete speeds the device offers (see speedCount).
        /// </summary>
        private long fanSpeeds
            {
            get { return speedCount(this.device); }
            }

        /// <summary>
        /// The number of discrete speeds a device offers, taken straight from its speed range and step.
        /// </summary>
        public static long speedCount(SOLNOTECFanDevice device)
            {
            // A step of zero or less counts as 1.
            double step = device.speed.step > 0 ? device.speed.step : 1;

            // E.g. min 0, max 100, step 25 gives floor(100 / 25) + 1 = 5 speeds. A max below the
            // min still gives 1.
            return Math.Max(1, (long)Math.Floor((device.speed.max - device.speed.min) / step) + 1);
            }

        /// <summary>
        /// How many of the fixed speed options a device exposes: its discrete speeds, capped at the API's five.
        /// </summary>
        public static int speedsOffered(SOLNOTECFanDevice device)
            {
            // E.g. a 0..100 range in steps of 10 has 11 speeds but offers 5.
            return (int)Math.Min(speedCount(device), CPLLCSDKDeviceFanModel.cApiSpeeds);
            }

        /// <summary>
        /// Maps a fixed speed index (0 = slowest .. n-1 = fastest, n fixed speeds) to the device's own raw speed
        /// value.
        /// </summary>
        public static long toDevice(SOLNOTECFanDevice device, int index, int n)
            {
            double step = device.speed.step > 0 ? device.speed.step : 1;
            long count = speedCount(device);
            // Spreads the n indices evenly over the count steps; a single fixed speed takes the
            // top step. E.g. 0..100 step 10 (11 steps) with n = 3 maps indices 0, 1, 2 to steps 0,
            // 5, 10, i.e. raw 0, 50, 100. Math.Round rounds halves to even: with 6 steps and n =
            // 5, index 2 gives 2.5, so step 2.
            long stepIndex = n > 1 ? (long)Math.Round(index * (double)(count - 1) / (n - 1)) : count - 1;

            return (long)Math.Round(device.speed.min + stepIndex * step);
            }

        /// <summary>
        /// Maps a device raw speed back to the nearest of the n fixed speed options.
        /// </summary>
        public static int fromDevice(SOLNOTECFanDevice device, int n)
            {
            double step = device.speed.step > 0 ? device.speed.step : 1;
            long count = speedCount(device);
            // The raw value is snapped to the nearest step and clamped, so out-of-range readings
            // land on the slowest or fastest step.
            long stepIndex = Math.Max(0, Math.Min(count - 1, (long)Math.Round((device.speed.value - device.speed.min) / step)));
            // This is the inverse scaling; with a single step every value reads as the fastest
            // option. E.g. 0..100 step 10, n = 3: a value of 40 is step 4, and round(4 * 2 / 10) =
            // 1, the middle speed.
            int index = count > 1 ? (int)Math.Round(stepIndex * (double)(n - 1) / (count - 1)) : n - 1;

            return Math.Max(0, Math.Min(n - 1, index));
            }

        private void handleActionPowerON(string action, IDictionary<string, DriverEntityValue> parms)
            {
            this.handlePowerSet(true);
            }

        private void handleActionPowerOFF(string action, IDictionary<string, DriverEntityValue> parms)
            {
            this.handlePowerSet(false);
            }

        /// <summary>
        /// Establishes the device's discrete speed control.
        /// </summary>
        private void establishSpeed()
            {
            int n = (int)this.fanSpeeds;
            // Row n-1 of speedSets holds n speeds, slowest first, and a count above five takes the
            // five-speed row. n is at least 1 because speedCount never returns less. A speed's
            // position here is the index toDevice and fromDevice scale.
            this.offeredSpeeds = new List<FanSpeed>(speedSets[Math.Min(n, speedSets.Length) - 1]);

            string message;
            message = string.Format(ab.ka(843482691), ab.ka(843481357), this.device.Name, this.device.speed, n, 
                string.Join(ab.ka(843492994), this.offeredSpeeds));
            this.onConsole?.Invoke(message);

            List<FanSpeed> speeds;
            // Off heads the published list but is kept out of offeredSpeeds, so indices in
            // offeredSpeeds match the ones toDevice scales.
            speeds = new List<FanSpeed> { FanSpeed.Off };
            speeds.AddRange(this.offeredSpeeds);
            this.owner.Properties[ab.ka(843482641)] = new SOLNOTECProperty<ICollection<FanSpeed>>(this.owner, ab.ka(843482641))
                {
                Value = speeds
                };

            this.owner.Properties[ab.ka(843482635)] = new SOLNOTECProperty<FanSpeed>(this.owner, ab.ka(843482635));

            this.owner.Actions[ab.ka(843482683)] = new SOLNOTECAction(this.owner, ab.ka(843482683));
            this.owner.Actions[ab.ka(843482683)].AddParameter<FanSpeed>(ab.ka(843497391));
            this.owner.Actions[ab.ka(843482683)].Create();
            this.owner.Actions[ab.ka(843482683)].onExecuted += this.handleActionSpeed;
            }

        private void handleSpeedSet(FanSpeed value)
            {
            if (!this.isEventAllowed())
                {
                return;
                }

            // Off is handled as power off, not as a speed.
            if (value == FanSpeed.Off)
                {
                this.handlePowerSet(false);

                return;
                }

            int i = this.offeredSpeeds.IndexOf(value);

            // Speeds not offered for this device are ignored without a message.
            if (i < 0)
                {
                return;
                }

            long rawSpeed = this.speedForIndex(i);

            if (this.settings.isDevice)
                {
                this.device.setFanSpeed(rawSpeed);
                }

            else
                {
                this.device.speed.value = rawSpeed;
                // When simulated, choosing a speed also switches the fan on, so currentSpeed
                // reports it rather than Off.
                this.device.isOn = true;

                this.Update();
                }
            }

        private long speedForIndex(int index)
            {
            return toDevice(this.device, index, this.offeredSpeeds.Count);
            }

        private FanSpeed currentSpeed()
            {
            // While the fan is off, Off is reported whatever speed is stored.
            if (!this.device.isOn || this.offeredSpeeds.Count == 0)
                {
                return FanSpeed.Off;
                }

            return this.offeredSpeeds[fromDevice(this.device, this.offeredSpeeds.Count)];
            }
        #region DIRECTION AND ECO
        /// <summary>
        /// Establish the device's direction control, expressed as a reverse toggle.
        /// </summary>
        private void establishDirection()
            {
            string message;
            message = ab.ka(843481376) + this.device.Name + ab.ka(843482836);
            this.onConsole?.Invoke(message);

            this.owner.Properties[ab.ka(843482825)] = new SOLNOTECProperty<bool>(this.owner, ab.ka(843482825));

            SOLNOTECAction.UI(this.owner, ab.ka(843482860)).onExecuted +=
                this.handleActionFanReverseOFF;
            SOLNOTECAction.UI(this.owner, ab.ka(843482754)).onExecuted +=
                this.handleActionFanReverseON;
            }

        private void handleDirectionSet(bool reverse)
            {
            string message;
            message = string.Format(ab.ka(843482784), ab.ka(843481357), this.device.Name, reverse, this.owner.isLicensed);
            this.onConsole?.Invoke(message);

            if (!this.isEventAllowed())
                {
                return;
                }

            // As with power, on a device the new direction arrives through polling. Only the
            // simulated path sets the state and calls Update.
            if (this.settings.isDevice)
                {
                this.device.setFanDirection(reverse);

                return;
                }

            this.device.isReverse = reverse;

            this.Update();
            }

        /// <summary>
        /// Establish the device's eco toggle.
        /// </summary>
        private void establishEco()
            {
            string message;
            message = ab.ka(843481376) + this.device.Name + ab.ka(843482954);
            this.onConsole?.Invoke(message);

            this.owner.Properties[ab.ka(843482977)] = new SOLNOTECProperty<bool>(this.owner, ab.ka(843482977));

            SOLNOTECAction.UI(this.owner, ab.ka(843482906)).onExecuted +=
                this.handleActionEcoON;
            SOLNOTECAction.UI(this.owner, ab.ka(843482930)).onExecuted +=
                this.handleActionEcoOFF;
            }

        private void handleEcoSet(bool state)
            {
            string message;
            message = string.Format(ab.ka(843483093), ab.ka(843481357), this.device.Name, state, this.owner.isLicensed);
            this.onConsole?.Invoke(message);

            if (!this.isEventAllowed())
                {
                return;
                }

            // This uses the same split as direction: the value is sent on a device, or set and
            // published otherwise.
            if (this.settings.isDevice)
                {
                this.device.setFanEco(state);

                return;
                }

            this.device.eco = state;

            this.Update();
            }
        #endregion
        #region COMPOUND MODE
        /// <summary>
        /// The presets a device offers: its advertised presets, with "None" inserted first when they lack it.
        /// </summary>
        private static List<string> modePresets(SOLNOTECFanDevice device)
            {
            // The device's presets are copied, so inserting None leaves its own list untouched.
            // None goes first only when the device has no plain preset of its own.
            List<string> presets = device.hasPresets ? new List<string>(device.presets) : new List<string>();

            if (!presets.Any(isPlainPreset))
                {
                presets.Insert(0, CPLLCSDKDeviceFanModel.cModeNone);
                }

            return presets;
            }

        /// <summary>
        /// The distinct breeze levels a device offers, in span order: its breeze speed range walked in steps of the breeze speed's step.
        /// For example a min=3, max=6, step=1 breeze speed yields [3, 4, 5, 6]. Empty when the device has no breeze feature, no breeze
        /// speed input, unusable range data, or more than CPLLCSDKDeviceFanModel.cMaxBreezeModes levels.
        /// </summary>
        public static List<long> breezeLevels(SOLNOTECFanDevice device)
            {
            List<long> levels = new List<long>();

            if (!device.hasBreeze || !device.hasBreezeSpeed)
                {
                return levels;
                }

            SOLNOTECRange range = device.breezeSpeed;

            // Rejected are a step below 1, a minimum below 1, an inverted range, or too many
            // levels. E.g. min 1, max 10, step 1 would give 10 levels, more than cMaxBreezeModes,
            // so none are returned. Since the minimum is at least 1, every level returned is
            // positive.
            if (range.step < 1 || range.min < 1 || range.max < range.min || (range.max - range.min) / range.step + 1 > cMaxBreezeModes)
                {
                return levels;
                }

            for (double value = range.min; value <= range.max; value += range.step)
                {
                // The step is added repeatedly as a double and each value is rounded, so levels
                // are whole numbers.
                levels.Add((long)Math.Round(value));
                }

            return levels;
            }

        /// <summary>
        /// The mode term for one breeze level: a zero (or unusable) level is the plain "Breeze" keyword, otherwise it is appended with its
        /// own value.
        /// </summary>
        private static string breezeWord(long level)
            {
            if (level <= 0)
                {
                return CPLLCSDKDeviceFanModel.cModeBreeze;
                }

            return string.Format(ab.ka(843483108), CPLLCSDKDeviceFanModel.cModeBreeze, level);
            }

        /// <summary>
        /// The breeze states a device offers in its mode list: none, or one entry per breeze level it advertises.
        /// </summary>
        private static List<string> modeBreezes(SOLNOTECFanDevice device)
            {
            // The null entry stands for breeze off and is always present.
            List<string> breezes = new List<string> { null };

            if (!device.hasBreeze)
                {
                return breezes;
                }

            List<long> levels = breezeLevels(device);

            // Breeze without usable levels is offered as the single plain term.
            if (levels.Count == 0)
                {
                breezes.Add(CPLLCSDKDeviceFanModel.cModeBreeze);
                }

            else
                {
                breezes.AddRange(levels.Select(breezeWord));
                }

            return breezes;
            }

        /// <summary>
        /// Joins the present terms of one mode choice onto its preset term. The "None" preset is omitted from a composite term
        /// (e.g. just "Breeze"), but stands alone when neither breeze nor oscillate is present.
        /// </summary>
        private static string modeWord(string preset, string breeze, bool oscillate)
            {
            List<string> terms = new List<string>();

            // E.g. (None, no breeze, no oscillate) gives "None", (None, Breeze, oscillate) gives
            // "Breeze + Oscillate", and a preset P with oscillate gives "P + Oscillate". The None
            // test ignores case.
            if ((breeze == null && !oscillate) || !string.Equals(preset, CPLLCSDKDeviceFanModel.cModeNone, StringComparison.
                OrdinalIgnoreCase))
                {
                terms.Add(preset);
                }

            if (breeze != null)
                {
                terms.Add(breeze);
                }

            if (oscillate)
                {
                terms.Add(CPLLCSDKDeviceFanModel.cModeOscillate);
                }

            return string.Join(CPLLCSDKDeviceFanModel.cModeJoin, terms);
            }

        /// <summary>
        /// The oscillate states to consider: off only when the device has no oscillate feature, otherwise off and on.
        /// </summary>
        private static IEnumerable<bool> modeOscillations(SOLNOTECFanDevice device)
            {
            return device.hasOscillate ? new[] { false, true } : new[] { false };
            }


        /// <summary>
        /// Every mode choice a device composes to: every valid combination of presets, breeze levels, and oscillate motion.
        /// </summary>
        public static List<string> modes(SOLNOTECFanDevice device)
            {
            List<string> presets = modePresets(device);
            List<string> breezes = modeBreezes(device);
            List<string> terms;
            string word;

            terms = new List<string>();

            // The loop order (oscillate, breeze, preset) fixes the list order. decodeMode walks
            // the same order, so when two combinations compose the same word, the first listed is
            // the one decoded. The event indices in establishModes follow this order too.
            foreach (bool oscillate in modeOscillations(device))
                {
                foreach (string breeze in breezes)
                    {
                    foreach (string presetChoice in presets)
                        {
                        word = modeWord(presetChoice, breeze, oscillate);

                        // Different combinations can compose the same word; only the first is
                        // kept.
                        if (!terms.Contains(word))
                            {
                            terms.Add(word);
                            }
                        }
                    }
                }

            return terms;
            }

        /// <summary>
        /// The current composite mode term, reverse-mapped from the device's live preset, breeze, and oscillate state.
        /// </summary>
        public static string currentMode(SOLNOTECFanDevice device)
            {
            List<string> presets = modePresets(device);
            // A reported preset that is not in the list, including an empty one, falls back to the
            // plain preset, which modePresets always supplies. The list's spelling is used because
            // the match ignores case.
            string preset = presets.FirstOrDefault(norm => string.Equals(norm, device.preset, StringComparison.OrdinalIgnoreCase));
            if (preset == null)
                {
                preset = presets.First(isPlainPreset);
                }


            string breeze = null;

            if (device.hasBreeze && device.breeze)
                {
                List<long> levels = breezeLevels(device);
                long value = (long)Math.Round(device.breezeSpeed.value);

                // A breeze level that is not among the offered levels reads as the first level.
                breeze = levels.Count == 0 ? CPLLCSDKDeviceFanModel.cModeBreeze
                    : breezeWord(levels.Contains(value) ? value : levels[0]);
                }

            return modeWord(preset, breeze, device.hasOscillate && device.oscillate);
            }

        /// <summary>
        /// Splits a composite mode term back into the present preset, breeze, and oscillate states. A mode with no "Breeze" term therefore
        /// clears breeze, and a mode with no "Oscillate" term clears oscillate. A bare "Breeze" leaves the level at zero; a level term
        /// gives that exact level. Returns false when no mode choice matches.
        /// </summary>
        public static bool decodeMode(SOLNOTECFanDevice device, string mode, out string preset, out bool breeze, out bool oscillate)
            {
            long dummy;

            return decodeMode(device, mode, out preset, out breeze, out dummy, out oscillate);
            }

        public static bool decodeMode(SOLNOTECFanDevice device, string mode, out string preset, out bool breeze, out long level, out bool oscillate)
            {
            List<string> presets;
            List<long> levels;

            preset = string.Empty;
            breeze = false;
            level = 0;
            oscillate = false;

            presets = modePresets(device);
            levels = breezeLevels(device);

            foreach (bool osc in modeOscillations(device))
                {
                foreach (string breezeChoice in modeBreezes(device))
                    {
                    foreach (string presetChoice in presets)
                        {
                        // The mode is matched exactly, case included, against the words modes
                        // produces.
                        if (modeWord(presetChoice, breezeChoice, osc) == mode)
                            {
                            preset = presetChoice;
                            breeze = breezeChoice != null;
                            oscillate = osc;

                            if (breezeChoice != null && levels.Count > 0)
                                {
                                // Levels are looked up only when the breeze choices carry level
                                // words. With no levels, a bare Breeze leaves level at 0.
                                level = levels.First(value => breezeWord(value) == breezeChoice);
                                }

                            return true;
                            }
                        }
                    }
                }

            return false;
            }

        /// <summary>
        /// Applies a composite mode term, decoding it into the device's present preset, breeze, and oscillate state. With send false the new
        /// values are assigned in place, leaving things to the caller's later commit.
        /// </summary>
        public static bool applyMode(SOLNOTECFanDevice device, string mode, bool send)
            {
            long level;
            string preset;
            bool inList, breeze, oscillate;

            if (!decodeMode(device, mode, out preset, out breeze, out level, out oscillate))
                {
                return false;
                }

            // Contains matches case exactly. The inserted None is not one of the device's own
            // presets, so it never gets a preset command.
            inList = device.hasPresets && device.presets.Contains(preset);

            if (send)
                {
                // Commands go only for values that differ from the device's, in the order preset,
                // speed, breeze, breeze speed, oscillate.
                if (inList && !string.Equals(device.preset, preset, StringComparison.OrdinalIgnoreCase))
                    {
                    device.setFanPreset(preset);
                    }

                // A choice outside the device's presets has no preset command; while the device
                // reports a preset, its current speed is sent instead.
                if (!inList && !string.IsNullOrEmpty(device.preset) && device.hasSetSpeed)
                    {
                    device.setFanSpeed((long)device.speed.value);
                    }

                if (device.hasBreeze && device.breeze != breeze)
                    {
                    device.setFanBreeze(breeze);
                    }

                // The level is nonzero only for a level word, so a bare Breeze leaves the breeze
                // speed alone.
                if (level > 0 && (long)Math.Round(device.breezeSpeed.value) != level)
                    {
                    device.setFanBreezeSpeed(level);
                    }

                if (device.hasOscillate && device.oscillate != oscillate)
                    {
                    device.setFanOscillate(oscillate);
                    }
                }

            else
                {
                // An outside preset is stored as empty, which currentMode reads back as the plain
                // preset. A zero level keeps the previous breeze speed.
                device.preset = inList ? preset : string.Empty;
                device.breeze = breeze;
                if (level > 0)
                    {
                    device.breezeSpeed.value = level;
                    }

                device.oscillate = oscillate;
                }

            return true;
            }

        private string idMode(int index)
            {
            return string.Format(ab.ka(843483020), ab.ka(843483069), index);
            }

        private void establishModes()
            {
            int i;
            List<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityAvailableValue> values;
            
            List<string> modes = CPLLCSDKDeviceFanModel.modes(this.device);
            this.onConsole?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843483042) + string.Join(ab.ka(843492994), modes)
                + ab.ka(843511410));

            values = new List<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityAvailableValue>();
            foreach (string term in modes)
                {
                values.Add(CPLLCIO.CreateAvailableValue(term, term));
                }

            // The available values are stored first because the mode property and the action
            // parameter refer to them by key.
            this.owner.Properties[ab.ka(843482181)] = new SOLNOTECProperty<IEnumerable<Crestron.DeviceDrivers.EntityModel.Data.
                DriverEntityAvailableValue>>(this.owner, ab.ka(843482181))
                {
                Value = values
                };

            this.owner.Properties[ab.ka(843483069)] = new SOLNOTECProperty<string>(this.owner, ab.ka(843483069), null, ab.
                ka(843482181));

            // Events are keyed by position in modes, and evaluateModes looks the index up in a
            // freshly built list, so both must see the same presets and features. An existing
            // event of the same id is removed before the new one is stored.
            for (i = 0; i < modes.Count; i++)
                {
                SOLNOTECEvent.Remove(this.owner, this.idMode(i));
                this.owner.Events[this.idMode(i)] = new SOLNOTECEvent(this.owner, this.idMode(i), ab.ka(843482236) + modes[i], true);
                }

            this.owner.Actions[ab.ka(843482221)] = new SOLNOTECAction(this.owner, ab.ka(843482221));

            this.owner.Actions[ab.ka(843482221)].AddParameter<string>(ab.ka(843507285), null, null, ab.ka(843482181));
            this.owner.Actions[ab.ka(843482221)].Create();
            this.owner.Actions[ab.ka(843482221)].onExecuted += this.handleActionMode;
            }

        /// <summary>
        /// Publishes the current compound mode and, when it changed after the first evaluation, triggers that mode's event.
        /// </summary>
        private void evaluateModes()
            {
            int index;

            // The mode property is published on every Update, whether or not the mode changed.
            string mode = currentMode(this.device);
            ((SOLNOTECProperty<string>) this.owner.Properties[ab.ka(843483069)]).Value = mode;
            if (mode == this.lastMode)
                {
                return;
                }

            bool seeding;
            seeding = this.lastMode == string.Empty;
            this.lastMode = mode;

            // So the event fires only for changes after the first evaluation, not for the state
            // found when linking.
            if (seeding)
                {
                return;
                }

            index = CPLLCSDKDeviceFanModel.modes(this.device).IndexOf(mode);

            if (index >= 0 && this.owner.Events.ContainsKey(this.idMode(index)))
                {
                this.owner.Events[this.idMode(index)].Trigger();
                }
            }
        #endregion
        #region UPDATE
        #region POLL

        /// <summary>
        /// Handle initialization is called once for each device upon initilaization of the device layer.
        /// This will be after License state change is called, but prior to Link being called.
        /// </summary>
        public void handleInitialization()
            {
            try
                {
                this.onConsole?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843491299));

                this.owner.startPolling();
                }

            catch (Exception e)
                {
                this.onException?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843491299), e);
                }
            }

        private bool hasProperty(string name)
            {
            return this.owner.Properties.ContainsKey(name);
            }

        /// <summary>
        /// Update
        /// </summary>
        public void Update()
            {
            string message;
            message = string.Format(ab.ka(843482143), ab.ka(843481357), this.device.Name, this.owner.isLicensed, 
                this.device.isOn, this.device.speed.value, this.device.isReverse, this.device.preset, 
                this.device.isAvailable);
            this.onConsole?.Invoke(message);

            // While unlicensed nothing is published, not even availability, so the flag keeps its
            // last value.
            if (!this.owner.isLicensed)
                {
                return;
                }

            try
                {
                // Changes are batched. Leaving the block, including through the early return
                // below, ends the batch.
                using (this.owner.Entity.PropertyChangeTracker.StartBatchedUpdate())
                    {
                    ((SOLNOTECProperty<bool>) this.owner.Properties[ab.ka(843492821)]).Value = this.device.isAvailable;

                    // An unavailable device keeps its other properties at their last values.
                    if (!this.device.isAvailable)
                        {
                        return;
                        }

                    ((SOLNOTECProperty<bool>) this.owner.Properties[ab.ka(843481595)]).Value = this.device.isOn;

                    // A feature flag can be set while Link failed before adding its property, so
                    // the property's presence is checked as well.
                    if (this.hasSpeeds && this.hasProperty(ab.ka(843482635)))
                        {
                        ((SOLNOTECProperty<FanSpeed>) this.owner.Properties[ab.ka(843482635)]).Value = this.currentSpeed();
                        }

                    if (this.device.hasDirection && this.hasProperty(ab.ka(843482825)))
                        {
                        ((SOLNOTECProperty<bool>) this.owner.Properties[ab.ka(843482825)]).Value =
                            this.device.isReverse;
                        }

                    if (this.device.hasEco && this.hasProperty(ab.ka(843482977)))
                        {
                        ((SOLNOTECProperty<bool>) this.owner.Properties[ab.ka(843482977)]).Value = this.device.eco;
                        }

                    if (this.hasModes && this.hasProperty(ab.ka(843483069)))
                        {
                        this.evaluateModes();
                        }
                    }
                }

            catch (Exception e)
                {
                this.onException?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843494801), e);
                }
            }
        #endregion POLL
        #endregion UPDATE
        #region ACTIONS
        private void handleActionFanReverseON(string action, IDictionary<string, DriverEntityValue> parms)
            {
            this.handleDirectionSet(true);
            }

        private void handleActionFanReverseOFF(string action, IDictionary<string, DriverEntityValue> parms)
            {
            this.handleDirectionSet(false);
            }

        private void handleActionEcoON(string action, IDictionary<string, DriverEntityValue> parms)
            {
            this.handleEcoSet(true);
            }

        private void handleActionEcoOFF(string action, IDictionary<string, DriverEntityValue> parms)
            {
            this.handleEcoSet(false);
            }

        private void handleActionSpeed(string action, IDictionary<string, DriverEntityValue> parms)
            {
            try
                {
                FanSpeed speed = SOLNOTECAction.getType<FanSpeed>(parms, ab.ka(843497391));

                string message;
                message = string.Format(ab.ka(843482307), ab.ka(843481357), this.device.Name, ab.ka(843482683),
                    speed, this.owner.isLicensed);
                this.onConsole?.Invoke(message);

                this.handleSpeedSet(speed);
                }

            catch (Exception e)
                {
                this.onException?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843482336), e);
                }
            }

        private void handleActionMode(string name, IDictionary<string, DriverEntityValue> parms)
            {
            try
                {
                string mode = SOLNOTECAction.getString(parms, ab.ka(843507285));

                string message;
                message = string.Format(ab.ka(843482307), ab.ka(843481357), this.device.Name, ab.ka(843482221),
                    mode, this.owner.isLicensed);
                this.onConsole?.Invoke(message);

                if (!this.isEventAllowed())
                    {
                    return;
                    }

                // applyMode sends commands on a device; otherwise it changes the state in place
                // and Update publishes it. A mode that decodes to nothing is ignored.
                if (CPLLCSDKDeviceFanModel.applyMode(this.device, mode, this.settings.isDevice) && !this.settings.isDevice)
                    {
                    this.Update();
                    }
                }

            catch (Exception e)
                {
                this.onException?.Invoke(ab.ka(843481376) + this.device.Name + ab.ka(843482271), e);
                }
            }
        #endregion ACTIONS
        }
    }
