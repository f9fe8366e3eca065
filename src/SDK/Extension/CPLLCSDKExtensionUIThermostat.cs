/*
 * Presents an HVAC device as a thermostat extension whose setpoints and temperatures are held as
 * T, treated as whole numbers when T is long and as real numbers otherwise. Changes arrive through
 * the set and sequence actions registered in establishActions. They pass through the
 * apply*SurfaceValue gates, which check the current mode's support flags, and reach the
 * handle*Setpoint methods. Those methods update the cached value, push it to the device, save it
 * in device scale and republish the clamped UI property. updateDeviceValues pulls values back from
 * the device and re-runs setMode and the crossing check, while establishProperties registers the
 * properties that later setProperty calls write.
 */
using System;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Definitions;

namespace SOLNOTEC.SDK.Extension
{
    public partial class CPLLCSDKExtensionUIThermostat<T> : CPLLCSDKExtensionUIBase, IThermostat
    {
        //  PROPERTIES
        //  ************************************************************************************************
        public System.Action onHeatSetpointChanged { get; set; }
        public System.Action onCoolSetpointChanged { get; set; }
        public System.Action onAutoSetpointChanged { get; set; }
        /// <summary>
        /// Fired by each handle*Setpoint method and by refreshCoolFromDevice, together with the
        /// setpoint-specific callback; at that moment Value holds the setpoint that just changed,
        /// so listeners can read it.
        /// </summary>
        public System.Action onSetpointChanged { get; set; }
        /// <summary>
        /// Receives the lowercased mode id, and only when setMode is called with trigger true.
        /// </summary>
        public System.Action<string> onModeChanged { get; set; }

        //	INTERFACE PROPERTIES & METHODS
        public int totalIDs { get; set; } = 1;

        public T Min { get; set; }

        public T Max { get; set; }

        public T Step { get; set; }

        /// <summary>
        /// Holds the setpoint that matches the active mode, set by setMode and the handlers;
        /// getDouble and getLong convert it, and it stands in for the current temperature when the
        /// device reports none.
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Measured temperature, refreshed by updateDeviceValues or setCurrentTemp and compared
        /// against the active setpoint in triggerThermostat.
        /// </summary>
        public T currentTemp { get; set; }
        //  ************************************************************************************************



        //  FIELDS
        //  ************************************************************************************************
        private SOLNOTEC.BaseClass.CPLLCHVACDevice _hvacDevice;
        private string _scaleName;
        private string _icon;

        private string _label;

        /// <summary>
        /// NaN until refreshCoolFromDevice pushes a value; since NaN equals nothing, a NaN here
        /// lets the next refresh push.
        /// </summary>
        private double _lastPushedCool = double.NaN;

        private T _heat;
        private T _cool;
        private T _auto;

        /// <summary>
        /// Together with _crossing, records whether the measured temperature was last above (1),
        /// below (-1) or on neither side (0) of the active setpoint; the empty start value forces a
        /// reset on the first check.
        /// </summary>
        private string _crossingMode = string.Empty;
        private int _crossing;
        /// <summary>
        /// Is 2 after triggerOn, 3 after triggerOff and 0 before either, so repeated on or off
        /// calls raise their event only once.
        /// </summary>
        private int _lastOnOff;
        /// <summary>
        /// The three support flags gate the set actions in the apply*SurfaceValue methods;
        /// updateSetpointEnabledStates writes them.
        /// </summary>
        private bool _heatSupported;
        private bool _coolSupported;
        private bool _autoSupported;
        private string _modeId;

        /// <summary>
        /// Clamp bounds for published heat and cool values; they stay infinite until
        /// updateSetpointBounds runs, so clampToBounds leaves values unchanged before that.
        /// </summary>
        private double _heatMin = double.NegativeInfinity;
        private double _heatMax = double.PositiveInfinity;
        private double _coolMin = double.NegativeInfinity;
        private double _coolMax = double.PositiveInfinity;
        //  ************************************************************************************************



        //  CONSTRUCTORS
        //  ************************************************************************************************
        public CPLLCSDKExtensionUIThermostat(ICPLLCOwner owner, SOLNOTEC.BaseClass.CPLLCHVACDevice device, CPLLCSDKDeviceSettings settings, int id)
        {
            this.setOwner(owner);
            this.setDevice(device);
            this.setSettings(settings);
            // settings is dereferenced for coverType, so a null settings throws
            // NullReferenceException here.
            this.setCoverType(settings.coverType);
            this.setId(id);

            Prefix = "thermostat";

            // Keeps the HVAC device in a typed field; scaledAccess later checks whether it is the
            // scaled wrapper.
            this.hvacDevice(device);
        }



        //  INTERNAL METHODS
        //  ************************************************************************************************
        private SOLNOTEC.BaseClass.CPLLCHVACDevice hvacDevice()
        {
            return _hvacDevice;
        }

        private void hvacDevice(SOLNOTEC.BaseClass.CPLLCHVACDevice value)
        {
            _hvacDevice = value;
        }


        private string icon()
        {
            return _icon;
        }

        private void icon(string b)
        {
            _icon = b;
        }


        private string label()
        {
            return _label;
        }

        private void label(string b)
        {
            _label = b;
        }


        private string scaleName()
        {
            return _scaleName;
        }

        private void scaleName(string b)
        {
            _scaleName = b;
        }


        private double lastPushedCool()
        {
            return _lastPushedCool;
        }

        private void lastPushedCool(double b)
        {
            _lastPushedCool = b;
        }


        private T heat()
        {
            return _heat;
        }

        private void heat(T b)
        {
            _heat = b;
        }


        private T cool()
        {
            return _cool;
        }

        private void cool(T b)
        {
            _cool = b;
        }


        private T auto()
        {
            return _auto;
        }

        private void auto(T b)
        {
            _auto = b;
        }


        private string crossingMode()
        {
            return _crossingMode;
        }

        private void crossingMode(string b)
        {
            _crossingMode = b;
        }


        private int crossing()
        {
            return _crossing;
        }

        private void crossing(int b)
        {
            _crossing = b;
        }


        private int lastOnOff()
        {
            return _lastOnOff;
        }

        private void lastOnOff(int b)
        {
            _lastOnOff = b;
        }


        private string modeId()
        {
            return _modeId;
        }

        private void modeId(string b)
        {
            _modeId = b;
        }


        private bool heatSupported()
        {
            return _heatSupported;
        }

        private void heatSupported(bool b)
        {
            _heatSupported = b;
        }


        private bool coolSupported()
        {
            return _coolSupported;
        }

        private void coolSupported(bool b)
        {
            _coolSupported = b;
        }


        private bool autoSupported()
        {
            return _autoSupported;
        }

        private void autoSupported(bool b)
        {
            _autoSupported = b;
        }



        private string heatSP()
        {
            // The name builders fill format strings with formatArgs on every call; heatSP, coolSP,
            // autoSP and modeID are used only as keys for saved state, not as UI properties.
            return string.Format(heatSPFormat, formatArgs());
        }

        private string coolSP()
        {
            return string.Format(coolSPFormat, formatArgs());
        }

        private string autoSP()
        {
            return string.Format(autoSPFormat, formatArgs());
        }

        private string modeID()
        {
            return string.Format(modeIDFormat, formatArgs());
        }




        private string prHeatRange()
        {
            // pr* names identify the UI properties that establishProperties registers and
            // removeProperties removes.
            return string.Format(prHeatRangeFormat, formatArgs());
        }

        private string prCoolRange()
        {
            return string.Format(prCoolRangeFormat, formatArgs());
        }

        private string prHeatSP()
        {
            return string.Format(prHeatSPFormat, formatArgs());
        }

        private string prCoolSP()
        {
            return string.Format(prCoolSPFormat, formatArgs());
        }

        private string prAutoSP()
        {
            return string.Format(prAutoSPFormat, formatArgs());
        }

        private string prCurrentTemp()
        {
            return string.Format(prCurrentTempFormat, formatArgs());
        }

        private string prcDeviceLabel()
        {
            return string.Format(prcDeviceLabelFormat, formatArgs());
        }

        private string prHeatModeSupported()
        {
            return string.Format(prHeatModeSupportedFormat, formatArgs());
        }

        private string prCoolModeSupported()
        {
            return string.Format(prCoolModeSupportedFormat, formatArgs());
        }

        private string prAutoModeSupported()
        {
            return string.Format(prAutoModeSupportedFormat, formatArgs());
        }

        private string prcDeviceIcon()
        {
            return string.Format(prcDeviceIconFormat, formatArgs());
        }

        private string prIcon()
        {
            return string.Format(prIconFormat, formatArgs());
        }

        private string prState()
        {
            return string.Format(prStateFormat, formatArgs());
        }

        private string prActMode()
        {
            return string.Format(prActModeFormat, formatArgs());
        }


        // ACTIONS
        private string asHeatSP()
        {
            // as* names identify the sequence actions added in establishActions and removed in
            // removeProperties.
            return string.Format(asHeatSPFormat, formatArgs());
        }

        private string asCoolSP()
        {
            return string.Format(asCoolSPFormat, formatArgs());
        }

        private string asAutoSP()
        {
            return string.Format(asAutoSPFormat, formatArgs());
        }



        private string eTriggerOn()
        {
            // Event ids registered by establishEvents and raised by triggerOn, triggerOff and
            // triggerThermostat.
            return string.Format(eTriggerOnId, formatArgs());
        }

        private string eTriggerOff()
        {
            return string.Format(eTriggerOffId, formatArgs());
        }

        private string eTriggerUp()
        {
            return string.Format(eTriggerUpId, formatArgs());
        }

        private string eTriggerDown()
        {
            return string.Format(eTriggerDownId, formatArgs());
        }


        /// <summary>
        /// Spins icon for HTML view.
        /// </summary>
        public string getIcon()
        {
            return icon();
        }


        /// <summary>
        /// Spins label for HTML view.
        /// </summary>
        public string getLabel()
        {
            return label();
        }


        /// <summary>
        /// Converts Value to a double.
        /// </summary>
        public double getDouble()
        {
            return Convert.ToDouble(Value);
        }


        /// <summary>
        /// Converts Value to a long.
        /// </summary>
        public long getLong()
        {
            // Convert.ToInt64 rounds a double to the nearest whole number with ties to even, so
            // 72.5 becomes 72 and 73.5 becomes 74.
            return Convert.ToInt64(Value);
        }


        private bool isLongType()
        {
            // Selects whole-number handling: truncation in makeGeneric, long-cast ranges and the
            // fahrenheit scale name in updateSetpointBounds.
            return typeof(T) == typeof(long);
        }


        // SCALED-RANGE DEVICE ACCESS
        private CPLLCSDKHVACScaled scaledAccess()
        {
            // Null when the device is not the scaled wrapper, which makes each ?. call below fall
            // back to the unscaled value.
            return hvacDevice() as CPLLCSDKHVACScaled;
        }

        private SOLNOTEC.BaseClass.CPLLCHVACDevice scaledThermostatDevice()
        {
            // Falls back to the HVAC device both when there is no wrapper and when the wrapper's
            // Device is null.
            return scaledAccess()?.Device ?? hvacDevice();
        }

        private bool isFahrenheitCPLLCSDK()
        {
            // Fahrenheit is inferred from the device flag, independent of T; it decides whether
            // saved setpoints are stored as long or as double.
            return !scaledThermostatDevice().isCentigrade;
        }


        // EXTENSION-UI CONTRACT
        /// <summary>
        /// Reports disposal to the console.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{Id} = DISPOSE {getName()} {"{"} COMPLETE {"}"}");
        }


        public override void establishAttributes()
        {
            // Reads from the inner device, so the saved values are in device scale, which
            // retrieveAttributes later maps back with toShownSetpoint.
            double heatVal = this.scaledThermostatDevice().heat.value;
            double coolVal = this.scaledThermostatDevice().cool.value;
            double autoVal = this.scaledThermostatDevice().auto.value;
            string modeVal = this.scaledThermostatDevice().currentMode;

            this.onConsole?.Invoke($"{Id} = ESTABLISHATTRIBUTES {getName()} {"{"} heat: {heatVal} cool: {coolVal} auto: {autoVal} mode: {modeVal} {"}"}");

            // In Fahrenheit the values are cast to long, truncating toward zero (71.9 is saved as
            // 71), so the saved type matches the long read in retrieveSavedSetpoint.
            if (isFahrenheitCPLLCSDK())
            {
                this.addSaved(heatSP(), (long)heatVal);
                this.addSaved(coolSP(), (long)coolVal);
                this.addSaved(autoSP(), (long)autoVal);
            }
            else
            {
                this.addSaved(heatSP(), heatVal);
                this.addSaved(coolSP(), coolVal);
                this.addSaved(autoSP(), autoVal);
            }
            
            // The mode is stored as the device reports it, without the lowercasing that setMode
            // applies.
            this.addSaved(modeID(), modeVal);
        }


        public override void retrieveAttributes()
        {
            bool useSaved = this.getSettings().useSaveState;
            // With saved state on, the mode comes from the saved key with string.Empty as
            // fallback; an empty mode makes setMode return without changing anything.
            string mode = useSaved ? this.getSaved(modeID(), string.Empty) : this.hvacDevice().currentMode;

            this.onConsole?.Invoke($"{Id} = RETRIEVEATTRIBUTES {getName()} {"{"} importing: {useSaved} mode: {mode} {"}"}");

            if (!useSaved)
            {
                // reset
                heat(makeGeneric(this.hvacDevice().heat.value));
                // Setpoints come straight from the outer device without scaling; makeGeneric
                // truncates them when T is long.
                cool(makeGeneric(this.hvacDevice().cool.value));
                auto(makeGeneric(this.hvacDevice().auto.value));
                // trigger false keeps onModeChanged from firing while values are loaded.
                this.setMode(mode, false);
            }
            else
            {
                // pull from saved state
                double importedHeatDevice = retrieveSavedSetpoint(heatSP());
                // Saved values are in device scale; toShownSetpoint maps each into the UI scale
                // when a wrapper exists, otherwise the device value is used as is.
                double importedCoolDevice = retrieveSavedSetpoint(coolSP());
                double importedAutoDevice = retrieveSavedSetpoint(autoSP());

                this.heat(makeGeneric(this.scaledAccess()?.toShownSetpoint(importedHeatDevice, this.scaledThermostatDevice().heat) ?? importedHeatDevice));
                this.cool(makeGeneric(this.scaledAccess()?.toShownSetpoint(importedCoolDevice, this.scaledThermostatDevice().cool) ?? importedCoolDevice));
                this.auto(makeGeneric(this.scaledAccess()?.toShownSetpoint(importedAutoDevice, this.scaledThermostatDevice().auto) ?? importedAutoDevice));

                // The inner device gets the device-scale values while the wrapper below gets the
                // shown values, keeping both sides in step with what was saved.
                this.scaledThermostatDevice().heat.value = importedHeatDevice;
                this.scaledThermostatDevice().cool.value = importedCoolDevice;
                this.scaledThermostatDevice().auto.value = importedAutoDevice;

                var backing = this.scaledAccess();

                if (backing != null)
                {
                    backing.heat.value = Convert.ToDouble(this.heat());
                    backing.cool.value = Convert.ToDouble(this.cool());
                    backing.auto.value = Convert.ToDouble(this.auto());
                }

                // Matches the saved mode to a modes key ignoring case, so a saved Heat finds a
                // heat key; with no match the device mode is left as it was.
                string targetKey = this.hvacDevice().modes.Keys.FirstOrDefault(key => string.Equals(key, mode, StringComparison.OrdinalIgnoreCase));

                if (targetKey != null)
                {
                    this.scaledThermostatDevice().currentMode = targetKey;
                    this.hvacDevice().currentMode = targetKey;
                }

                // setMode runs even when no key matched, so the UI mode follows the saved value
                // although the device does not list it.
                this.setMode(mode, false);
            }
        }


        private static T toGeneric(object value)
        {
            // Convert.ChangeType from double to long rounds to nearest with ties to even, unlike
            // makeGeneric, which truncates first; a value outside T's range throws
            // OverflowException.
            return (T)Convert.ChangeType(value, typeof(T));
        }

        private T makeGeneric(double value)
        {
            // Example with T long: 71.9 is cast to 71 before conversion; with any other T the
            // double is converted directly.
            if (!this.isLongType())
            {
                return CPLLCSDKExtensionUIThermostat<T>.toGeneric(value);
            }
            return CPLLCSDKExtensionUIThermostat<T>.toGeneric((long)value);
        }

        private double retrieveSavedSetpoint(string key)
        {
            // Reads the saved value with the type it was written as, long in Fahrenheit and double
            // otherwise; the long result widens to double on return.
            this.onConsole?.Invoke($"{Id} = RETRIEVESAVEDSETPOINT {getName()} {"{"} variable: {key} fahrenheit: {isFahrenheitCPLLCSDK()} {"}"}");

            if (!isFahrenheitCPLLCSDK())
            {
                return this.getSaved(key, 0d);
            }
            return this.getSaved(key, 0L);
        }

        private void saveSetpointDevice(string key, T shown, SOLNOTEC.BaseClass.SOLNOTECRange range)
        {
            this.onConsole?.Invoke($"{Id} = SAVESETPOINTDEVICE {getName()} {"{"} variable: {key} shown: {shown} {"}"}");

            // Converts the shown value back to device scale through the wrapper, or keeps it as is
            // when there is none.
            double deviceSetpointValue = this.scaledAccess()?.toDevice(Convert.ToDouble(shown), range) ?? Convert.ToDouble(shown);

            if (isFahrenheitCPLLCSDK())
            {
                // Fahrenheit device values are rounded half away from zero before being stored as
                // long, so 71.5 is stored as 72 and -0.5 as -1.
                this.storeSaved(key, (long)Math.Round(deviceSetpointValue, MidpointRounding.AwayFromZero));
            }
            else
            {
                this.storeSaved(key, deviceSetpointValue);
            }
        }


        public void establishProperties(SOLNOTEC.BaseClass.SOLNOTECRange heat, SOLNOTEC.BaseClass.SOLNOTECRange cool)
        {
            this.onConsole?.Invoke($"{Id} = ESTABLISHPROPERTIES {getName()} {"{"} heat: {heat} cool: {cool} {"}"}");

            // Range properties are registered first because updateSetpointBounds writes them and
            // the setpoint properties below refer to them by name.
            this.addProperty<DriverEntityValueRange>(this.prHeatRange());
            this.addProperty<DriverEntityValueRange>(this.prCoolRange());
            
            this.updateSetpointBounds(heat, cool);
            
            this.addProperty<string>(this.prcDeviceIcon());
            this.addProperty<string>(this.prIcon());
            this.addProperty<string>(this.prState());
            
            this.addProperty<T>(this.prHeatSP(), this.prHeatRange(), null, true, "\x000361a0 Action");
            this.addProperty<T>(this.prCoolSP(), this.prCoolRange(), null, true, "\x000361a0 Action");
            // The auto setpoint is bound to the heat range, and its last argument is false where
            // heat, cool and current temperature pass true.
            this.addProperty<T>(this.prAutoSP(), this.prHeatRange(), null, false);
            
            this.addProperty<bool>(this.prHeatModeSupported());
            this.addProperty<bool>(this.prCoolModeSupported());
            this.addProperty<bool>(this.prAutoModeSupported());
            
            this.addProperty<T>(this.prCurrentTemp(), this.prHeatRange(), null, true, "\x000361a0 Action");
            
            this.addProperty<string>(this.prActMode());
            
            // Base properties are added between the thermostat properties and the device label.
            base.establishProperties();
            
            this.addProperty<string>(this.prcDeviceLabel());
        }


        public void removeProperties()
        {
            onConsole?.Invoke($"{Id} = REMOVEPROPERTIES {getName()} {"{"} COMPLETE {"}"}");

            // Remove actions
            foreach (string name in new string[]
            {
                prHeatSP(),
                prCoolSP(),
                prAutoSP()
            })
            {
                // Set actions are keyed by setCommand of each setpoint property name, matching the
                // addSetAction calls in establishActions.
                this.removeAction(setCommand(name));
            }
            this.removeAction(asHeatSP());
            this.removeAction(asCoolSP());
            this.removeAction(asAutoSP());


            // Remove properties
            foreach (string name in new string[]
            {
                prHeatRange(),
                prCoolRange(),
                prcDeviceIcon(),
                prIcon(),
                prState(),
                prHeatSP(),
                prCoolSP(),
                prAutoSP(),
                prHeatModeSupported(),
                prCoolModeSupported(),
                prAutoModeSupported(),
                prCurrentTemp(),
                prActMode(),
                prVisible,
                prEnable,
                prcDeviceLabel()
            })
            {
                // prVisible and prEnable are base names used directly instead of being built from
                // formatArgs.
                this.removeProperty(name);
            }
        }



        private T constrainHeatAgainstLimits(T value)
        {
            // The heat bounds also clamp the auto setpoint wherever it is published.
            return CPLLCSDKExtensionUIThermostat<T>.clampToBounds(value, this._heatMin, this._heatMax);
        }

        private T constrainCoolAgainstLimits(T value)
        {
            return CPLLCSDKExtensionUIThermostat<T>.clampToBounds(value, this._coolMin, this._coolMax);
        }

        private static T clampToBounds(T value, double minimum, double maximum)
        {
            double sourceValue = Convert.ToDouble(value);

            // An inverted range, with maximum below minimum, disables clamping and returns the
            // value unchanged.
            if (maximum < minimum)
            {
                return value;
            }
            // Example: bounds 60 to 84 turn 58 into 60 and 90 into 84; the bound passes through
            // toGeneric, so for long T a fractional bound rounds to nearest.
            if (sourceValue < minimum)
            {
                return CPLLCSDKExtensionUIThermostat<T>.toGeneric(minimum);
            }
            if (sourceValue > maximum)
            {
                return CPLLCSDKExtensionUIThermostat<T>.toGeneric(maximum);
            }
            return value;
        }

        private void updateSetpointBounds(SOLNOTEC.BaseClass.SOLNOTECRange heatRange, SOLNOTEC.BaseClass.SOLNOTECRange coolRange)
        {
            this.onConsole?.Invoke($"{Id} = UPDATESETPOINTBOUNDS {getName()} {"{"} heat: {heatRange} cool: {coolRange} {"}"}");

            // Unless the device uses one setpoint, the two ranges are pulled apart so the heat
            // maximum stays below the cool maximum and the cool minimum stays above the heat
            // minimum.
            var heatMax = heatRange.max;
            var coolMin = coolRange.min;

            if (!this.hvacDevice().useSingleSetPoint)
            {
                // Example: heat 60 to 90 step 1 and cool 60 to 85 step 1 give heatMax 84 and
                // coolMin 61, so heat is published as 60 to 84 and cool as 61 to 85.
                if (heatMax >= coolRange.max)
                {
                    heatMax = coolRange.max - heatRange.step;
                }

                if (coolMin <= heatRange.min)
                {
                    coolMin = heatRange.min + coolRange.step;
                }
            }

            // The stored bounds keep full precision even when T is long; only the published ranges
            // below are truncated.
            this._heatMin = heatRange.min;
            this._heatMax = heatMax;
            this._coolMin = coolMin;
            this._coolMax = coolRange.max;

            // The scale name follows T, not the device's isCentigrade flag, and feeds the sequence
            // actions and the context label set in initializeUI.
            if (this.isLongType())
            {
                this.setProperty(this.prHeatRange(), new DriverEntityValueRange(new double?((long)heatRange.min), new double?((long)heatMax), new double?((long)heatRange.step)));
                this.setProperty(this.prCoolRange(), new DriverEntityValueRange(new double?((long)coolMin), new double?((long)coolRange.max), new double?((long)coolRange.step)));
                this.scaleName("fahrenheit");
            }

            else
            {
                this.setProperty(this.prHeatRange(), new DriverEntityValueRange(new double?(heatRange.min), new double?(heatMax), new double?(heatRange.step)));
                this.setProperty(this.prCoolRange(), new DriverEntityValueRange(new double?(coolMin), new double?(coolRange.max), new double?(coolRange.step)));
                this.scaleName("celsius");
            }
        }


        public override void establishActions()
        {
            this.onConsole?.Invoke($"{Id} = ESTABLISHACTIONS {getName()} {"{"} single: {this.hvacDevice().useSingleSetPoint} {"}"}");

            bool single = this.hvacDevice().useSingleSetPoint;

            // Each sequence action is removed before it may be re-added, so a mode that is no
            // longer listed also loses its action.
            this.removeAction(this.asHeatSP());

            if (this.hvacDevice().modes.ContainsKey("heat") && !single)
            {
                this.addSequenceAction<T>(this.asHeatSP(), "\x00002668 Set Heat", "\x00002668 Set Heat", new System.Action<T>(this.handleHeatSetpoint), scaleName(), this.prHeatRange());
            }

            this.removeAction(this.asCoolSP());

            if (this.hvacDevice().modes.ContainsKey("cool") && !single)
            {
                this.addSequenceAction<T>(this.asCoolSP(), "\x00002745 Set Cool", "\x00002745 Set Cool", new System.Action<T>(this.handleCoolSetpoint), scaleName(), this.prCoolRange());
            }

            this.removeAction(this.asAutoSP());

            // In single-setpoint mode the auto action is the only setpoint action and gets the
            // alternate label.
            if (this.hvacDevice().modes.ContainsKey("auto") || single)
            {
                this.addSequenceAction<T>(this.asAutoSP(), single ? "\x000267b Set SP" : "\x000267b Set Auto", "\x000267b Set Auto", new System.Action<T>(this.handleAutoSetpoint), scaleName(), this.prHeatRange());
            }

            // Set actions go through the apply*SurfaceValue gates instead of calling the handlers
            // directly.
            this.addSetAction<T>(this.prHeatSP(), new System.Action<T>(this.applyHeatSetpointSurfaceValue));
            this.addSetAction<T>(this.prCoolSP(), new System.Action<T>(this.applyCoolSetpointSurfaceValue));
            this.addSetAction<T>(this.prAutoSP(), new System.Action<T>(this.applyAutoSetpointSurfaceValue));
        }


        private void applySetpointValue(bool supported, string handle, T baseline, T candidate, System.Action<T> handler)
        {
            this.onConsole?.Invoke($"{Id} = APPLYSETPOINTVALUE {getName()} {"{"} handle: {handle} candidate: {candidate} supported: {supported} {"}"}");

            // An unsupported write is answered by republishing the baseline, so the UI returns to
            // the current clamped value.
            if (supported)
            {
                handler(candidate);
                return;
            }

            this.setProperty(handle, baseline);
        }

        protected virtual void handleHeatSetpoint(T value)
        {
            this.onConsole?.Invoke($"{Id} = HANDLEHEATSETPOINT {getName()} {"{"} value: {value} active: {this.isActive} {"}"}");

            // Writes arriving while inactive are dropped without touching the cache, the device or
            // the UI.
            if (!this.isActive)
            {
                return;
            }

            this.heat(value);
            // Value is set before getDouble, which reads it; reversing the two would push the
            // previous setpoint.
            this.Value = value;

            this.hvacDevice().heat.value = this.getDouble();
            // Only the wrapper pushes; for a plain device the write is just the assignment above.
            this.scaledAccess()?.pushHeat();

            // Saved state receives the device-scale value derived from the shown heat setpoint.
            this.saveSetpointDevice(this.heatSP(), this.heat(), this.scaledThermostatDevice().heat);

            // The property, callbacks and current-temperature refresh share one batched update;
            // the published value is clamped while the cached heat keeps the raw value.
            using (this.getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                this.setProperty(this.prHeatSP(), this.constrainHeatAgainstLimits(this.heat()));
                onSetpointChanged?.Invoke();
                onHeatSetpointChanged?.Invoke();
                this.invalidateModeSupportState();
            }
        }

        protected virtual void handleCoolSetpoint(T value)
        {
            this.onConsole?.Invoke($"{Id} = HANDLECOOLSETPOINT {getName()} {"{"} value: {value} active: {this.isActive} {"}"}");

            if (!this.isActive)
            {
                return;
            }

            this.cool(value);
            this.Value = value;
            // Clearing the last pushed value lets a later refreshCoolFromDevice push again even
            // when cool equals what it pushed before.
            this._lastPushedCool = double.NaN;

            this.hvacDevice().cool.value = this.getDouble();
            this.scaledAccess()?.pushCool();

            this.saveSetpointDevice(this.coolSP(), this.cool(), this.scaledThermostatDevice().cool);

            using (this.getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                this.setProperty(this.prCoolSP(), this.constrainCoolAgainstLimits(this.cool()));
                onSetpointChanged?.Invoke();
                onCoolSetpointChanged?.Invoke();
                this.invalidateModeSupportState();
            }
        }

        protected virtual void handleAutoSetpoint(T value)
        {
            this.onConsole?.Invoke($"{Id} = HANDLEAUTOSETPOINT {getName()} {"{"} value: {value} active: {this.isActive} {"}"}");

            if (!this.isActive)
            {
                return;
            }

            this.auto(value);
            this.Value = value;

            this.hvacDevice().auto.value = this.getDouble();
            this.scaledAccess()?.pushAuto();

            this.saveSetpointDevice(this.autoSP(), this.auto(), this.scaledThermostatDevice().auto);

            using (this.getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                // The auto setpoint is clamped against the heat bounds, matching its heat range
                // binding.
                this.setProperty(this.prAutoSP(), this.constrainHeatAgainstLimits(this.auto()));
                onSetpointChanged?.Invoke();
                onAutoSetpointChanged?.Invoke();
                this.invalidateModeSupportState();
            }
        }

        private void invalidateModeSupportState()
        {
            this.onConsole?.Invoke($"{Id} = INVALIDATEMODESUPPORTSTATE {getName()} {"{"} mode: {modeId()} hasCurrentTemp: {this.hvacDevice().hasCurrentTemp} {"}"}");

            // When the device measures temperature, the current-temperature property is left to
            // updateUI.
            if (this.hvacDevice().hasCurrentTemp)
            {
                return;
            }

            bool single = this.hvacDevice().useSingleSetPoint;
            string mode = modeId();
            // Example: mode cool, single false and cool 74 put 74 in Value and in the
            // current-temperature property; a mode such as fan republishes Value unchanged.
            if (mode == "heat" || mode == "emergency heat")
            {
                this.Value = single ? auto() : heat();
            }
            else if (mode == "cool")
            {
                this.Value = single ? auto() : cool();
            }
            else if (mode == "auto")
            {
                this.Value = auto();
            }
            this.setProperty(this.prCurrentTemp(), this.Value);
        }


        // EVENTS
        public override void establishEvents()
        {
            this.onConsole?.Invoke($"{Id} = ESTABLISHEVENTS {getName()} {"{"} COMPLETE {"}"}");

            // setEventsReady is called after all four events exist; triggerOn, triggerOff and
            // triggerThermostat raise nothing before it.
            addEvent(eTriggerOn(), eTriggerOnLabel);
            addEvent(eTriggerOff(), eTriggerOffLabel);
            addEvent(eTriggerUp(), eTriggerUpLabel);
            addEvent(eTriggerDown(), eTriggerDownLabel);

            setEventsReady(true);
        }

        private void triggerThermostat()
        {
            this.onConsole?.Invoke($"{Id} = TRIGGERTHERMOSTAT {getName()} {"{"} mode: {modeId()} temp: {currentTemp} old: {crossing()} hasCurrentTemp: {this.hvacDevice().hasCurrentTemp} {"}"}");

            // Without a measured temperature there is nothing to compare, so no up or down event
            // is raised.
            if (!this.hvacDevice().hasCurrentTemp)
            {
                return;
            }

            // A mode change resets the crossing, so the first side seen in the new mode raises an
            // event.
            if (modeId() != crossingMode())
            {
                crossingMode(modeId());
                crossing(0);
            }

            bool single = this.hvacDevice().useSingleSetPoint;
            double limit;
            string mode = modeId();
            if (mode == "heat" || mode == "emergency heat")
            {
                limit = System.Convert.ToDouble(single ? auto() : heat());
            }
            else if (mode == "cool")
            {
                limit = System.Convert.ToDouble(single ? auto() : cool());
            }
            else if (mode == "auto")
            {
                limit = System.Convert.ToDouble(auto());
            }
            else
            {
                // Modes without a setpoint, such as off or fan, leave the crossing state
                // untouched.
                return;
            }

            double temp = System.Convert.ToDouble(currentTemp);

            // Example: heat setpoint 70 and current 72 give 1; after -1 or 0 this records 1 and
            // raises the up event, a second 72 raises nothing, and exactly 70 returns early and
            // keeps 1.
            int newCrossing = temp > limit ? 1 : (temp < limit ? -1 : 0);

            if (newCrossing == 0 || newCrossing == crossing())
            {
                return;
            }

            crossing(newCrossing);

            // The crossing is recorded even when events are not ready, so staying on the same side
            // later raises nothing.
            if (eventsReady())
            {
                this.raiseEvent((newCrossing > 0) ? eTriggerUp() : eTriggerDown());
            }
        }


        public void triggerOn()
        {
            this.onConsole?.Invoke($"{Id} = TRIGGERON {getName()} {"{"} COMPLETE {"}"}");

            // lastOnOff is updated even when events are not ready, so an on recorded then
            // suppresses the event on the next on call.
            if (lastOnOff() != 2 && eventsReady())
            {
                this.raiseEvent(eTriggerOn());
            }

            this.lastOnOff(2);
        }


        public void triggerOff()
        {
            this.onConsole?.Invoke($"{Id} = TRIGGEROFF {getName()} {"{"} COMPLETE {"}"}");

            if (lastOnOff() != 3 && eventsReady())
            {
                this.raiseEvent(eTriggerOff());
            }

            this.lastOnOff(3);
        }


        // ************ UI IMPLS

        /// <summary>
        /// Customize for HTML view.
        /// </summary>
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke($"{Id} = CREATEUI {getName()} {"{"} indent: {indent} context: {scaleName()} {"}"}");

            // Builds the binding text line by line, each line pairing keys with property names;
            // every line after the first is indented by indent plus 3, and only the last passes
            // true to uiEndofLine and includes uiCommon.
            return CPLLCSDKUIX.uiBeginOfLine("\"td-mini-card-header-3\": ", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiBound("label", prcDeviceIcon()) + CPLLCSDKUIX.uiBound("icon", prState()) + CPLLCSDKUIX.uiEndofLine(false) +

            CPLLCSDKUIX.uiBeginOfLine(indent + 3) + CPLLCSDKUIX.uiBound("\"setTemp\": ", prHeatSP()) + CPLLCSDKUIX.uiBound("\"setTempLevel\": ", prHeatModeSupported()) + CPLLCSDKUIX.uiEndofLine(false) +

            CPLLCSDKUIX.uiBeginOfLine(indent + 3) + CPLLCSDKUIX.uiBound("\"setsTemp\": ", prCoolSP()) + CPLLCSDKUIX.uiBound("\"setsTempLevel\": ", prCoolModeSupported()) + CPLLCSDKUIX.uiEndofLine(false) +

            CPLLCSDKUIX.uiBeginOfLine(indent + 3) + CPLLCSDKUIX.uiBound("\"setsFanTemp\": ", prAutoSP()) + CPLLCSDKUIX.uiBound("\"setsFanLevel\": ", prAutoModeSupported()) + CPLLCSDKUIX.uiEndofLine(false) +

            CPLLCSDKUIX.uiBeginOfLine(indent + 3) + CPLLCSDKUIX.uiBound("\"isCurrentTemp\": ", prCurrentTemp()) + CPLLCSDKUIX.uiBound("\"context\": ", prcDeviceLabel()) + CPLLCSDKUIX.uiBound("\"fbActiveOnDevice\": ", prActMode()) + CPLLCSDKUIX.uiEndofLine(false) +

            CPLLCSDKUIX.uiBeginOfLine(indent + 3) + CPLLCSDKUIX.uiBound("\"isMode\": ", prIcon()) + this.uiCommon() + CPLLCSDKUIX.uiEndofLine(true);
            
        }



        /// <summary>
        /// Sets thermostat mode.
        /// </summary>
        public void setMode(string mode, bool trigger = true)
        {
            this.onConsole?.Invoke($"{Id} = SETMODE {getName()} {"{"} mode: {mode} trigger: {trigger} {"}"}");

            // Null or empty modes are ignored entirely: no icon, label, save or on and off event.
            if (string.IsNullOrEmpty(mode))
            {
                return;
            }

            bool single = this.hvacDevice().useSingleSetPoint;

            // The mode is lowercased so the switch and the mode checks elsewhere match regardless
            // of case; the default label below still shows the original text.
            this.modeId(mode.ToLower());

            switch (modeId())
            {
                case "off":
                    this.icon("shuffle");
                    this.label("Mode: I-Off");
                    this.updateSetpointEnabledStates(false, false, false);
                    break;
                case "heat":
                    this.icon("flare");
                    this.label("Mode: I-Heat");
                    // In single-setpoint mode heat, cool and emergency heat all show the auto
                    // setpoint.
                    this.Value = single ? auto() : heat();
                    this.updateSetpointEnabledStates(true, false, false);
                    break;
                case "cool":
                    this.icon("ac_unit");
                    this.label("Mode: I-Cool");
                    this.Value = single ? auto() : cool();
                    this.updateSetpointEnabledStates(false, true, false);
                    break;
                case "fan":
                    this.icon("mode_fan");
                    this.label("Mode: I-Fan");
                    this.updateSetpointEnabledStates(false, false, false);
                    break;
                case "emergency heat":
                    this.icon("local_fire_department");
                    this.label("Mode: I-Heat-Emer");
                    this.Value = single ? auto() : heat();
                    this.updateSetpointEnabledStates(true, false, false);
                    break;
                case "auto":
                    this.icon("alarm");
                    this.label("auto");
                    this.Value = auto();
                    this.updateSetpointEnabledStates(false, false, true);
                    break;
                case "resume schedule":
                    // Keeps cool above heat: with heat 72 and cool 72, cool becomes 73 and is
                    // saved, published clamped and pushed; only cool moves, by 1 whatever the
                    // step.
                    if (System.Convert.ToDouble(heat()) >= System.Convert.ToDouble(cool()))
                    {
                        this.cool(CPLLCSDKExtensionUIThermostat<T>.toGeneric(System.Convert.ToDouble(cool()) + 1.0));
                        this.saveSetpointDevice(this.coolSP(), this.cool(), this.scaledThermostatDevice().cool);
                        this.setProperty(this.prCoolSP(), this.constrainCoolAgainstLimits(this.cool()));
                        this.refreshCoolFromDevice();
                    }
                    this.icon("alarm");
                    this.label("Mode: I-Sched");
                    // Heat and cool stay editable here, and auto is editable only when the device
                    // uses a single setpoint.
                    this.updateSetpointEnabledStates(true, true, false);
                    break;
                default:
                    this.icon("alarm");
                    this.label(mode);
                    this.updateSetpointEnabledStates(false, false, false);
                    break;
            }

            // The lowercased mode is saved every time a non-empty mode is set, including loads
            // with trigger false.
            this.storeSaved(this.modeID(), this.modeId());

            if (trigger)
            {
                this.onModeChanged?.Invoke(this.modeId());
            }

            // On and off events fire regardless of trigger; triggerOn and triggerOff suppress
            // repeats.
            if (this.modeId() == "off")
            {
                this.triggerOff();
            }
            else
            {
                this.triggerOn();
            }
        }

        private void refreshCoolFromDevice()
        {
            this.onConsole?.Invoke($"{Id} = REFRESHCOOLFROMDEVICE {getName()} {"{"} cool: {cool()} future: {lastPushedCool()} active: {this.isActive} {"}"}");

            double currentCool = Convert.ToDouble(cool());
            // Returns when inactive or when cool equals the last pushed value, so the same cool
            // value is not pushed twice in a row unless handleCoolSetpoint cleared it.
            if (!this.isActive || currentCool == lastPushedCool())
            {
                return;
            }

            this.lastPushedCool(currentCool);

            this.hvacDevice().cool.value = currentCool;
            this.scaledAccess()?.pushCool();

            // Value holds cool only while the callbacks run, so listeners reading Value see the
            // cool setpoint and the mode's setpoint is restored afterwards.
            T savedValue = this.Value;
            this.Value = cool();
            this.onSetpointChanged?.Invoke();
            this.onCoolSetpointChanged?.Invoke();
            this.Value = savedValue;
        }


        private void updateSetpointEnabledStates(bool heatOn, bool coolOn, bool autoOn)
        {
            onConsole?.Invoke($"{Id} = UPDATESETPOINTENABLEDSTATES {getName()} {"{"} h: {heatOn} c: {coolOn} a: {autoOn} {"}"}");

            bool single = this.hvacDevice().useSingleSetPoint;
            // Example: single setpoint with heat on gives heat false, cool false and auto true;
            // two setpoints with heat on give heat true only; all off gives all false.
            bool autoEnabled = (heatOn || coolOn || autoOn) && (autoOn || single);

            this.heatSupported(heatOn && !single);
            this.coolSupported(coolOn && !single);
            this.autoSupported(autoEnabled);

            using (this.getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                this.setProperty(this.prHeatModeSupported(), heatOn && !single);
                this.setProperty(this.prCoolModeSupported(), coolOn && !single);
                this.setProperty(this.prAutoModeSupported(), autoEnabled);
            }
        }


        public override void initializeUI()
        {
            this.onConsole?.Invoke($"{Id} = INITIALIZEUI {getName()} {"{"} context: {scaleName()} value: {Value} {"}"}");

            // Both the label and the active-mode properties start with the scale name; updateUI
            // later replaces the label.
            this.setProperty(this.prcDeviceLabel(), this.scaleName());
            this.setProperty(this.prActMode(), this.scaleName());
            this.setProperty(this.prCurrentTemp(), this.Value);
            this.setProperty(this.prHeatSP(), constrainHeatAgainstLimits(heat()));
            this.setProperty(this.prCoolSP(), constrainCoolAgainstLimits(cool()));
            this.setProperty(this.prAutoSP(), constrainHeatAgainstLimits(auto()));

            // updateUI checks isInitializeUICompleted before deciding to call initializeUI.
            this.initializeUICompleted(true);
        }


        public override void updateDeviceValues()
        {
            onConsole?.Invoke($"{Id} = UPDATEDEVICEVALUES {getName()} {"{"} COMPLETE {"}"}");

            // Reads the outer device directly; toGeneric rounds to nearest for long T, unlike
            // makeGeneric used by retrieveAttributes.
            this.currentTemp = CPLLCSDKExtensionUIThermostat<T>.toGeneric(this.hvacDevice().currentTemp);
            this.auto(CPLLCSDKExtensionUIThermostat<T>.toGeneric(this.hvacDevice().auto.value));
            this.heat(CPLLCSDKExtensionUIThermostat<T>.toGeneric(this.hvacDevice().heat.value));
            this.cool(CPLLCSDKExtensionUIThermostat<T>.toGeneric(this.hvacDevice().cool.value));
            
            // The mode is applied after the setpoints so Value picks the fresh setpoint, and
            // triggerThermostat runs last so it compares against them.
            this.setMode(this.hvacDevice().currentMode, false);
            
            this.triggerThermostat();
        }


        public void setCurrentTemp(T value)
        {
            this.onConsole?.Invoke($"{Id} = SETCURRENTTEMP {getName()} {"{"} value: {value} {"}"}");

            // Only stores the value; the UI and the crossing check see it on the next updateUI or
            // updateDeviceValues.
            this.currentTemp = value;
        }


        public override void updateUI(bool visible = true, bool enabled = true)
        {
            this.onConsole?.Invoke($"{Id} = UPDATEUI {getName()} {"{"} value: {Value} visible: {visible} {"}"}");

            if (!this.isInitializeUICompleted())
            {
                this.initializeUI();
            }

            base.updateUI(visible, enabled);

            // Without a measured temperature the current-temperature property shows Value, the
            // active setpoint, and the label below reads Setpoint.
            this.setProperty(this.prCurrentTemp(), this.hvacDevice().hasCurrentTemp ? currentTemp : Value);
            this.setProperty(this.prHeatSP(), constrainHeatAgainstLimits(heat()));
            this.setProperty(this.prCoolSP(), constrainCoolAgainstLimits(cool()));
            this.setProperty(this.prAutoSP(), constrainHeatAgainstLimits(auto()));

            string currentIcon = this.getIcon();
            string currentLabel = this.getLabel();

            this.setProperty(this.prcDeviceIcon(), currentIcon);
            this.setProperty(this.prIcon(), currentIcon);
            this.setProperty(this.prcDeviceLabel(), this.hvacDevice().hasCurrentTemp ? currentLabel : "Setpoint");
            this.setProperty(this.prState(), currentLabel);

            // The generic icon, active and label properties are written only when this extension
            // is the sole id.
            if (this.multipleIDs())
            {
                return;
            }

            this.setProperty("icon", currentIcon);
            this.setProperty("active", currentLabel);
            this.setProperty("label", currentLabel);
        }


        private void applyHeatSetpointSurfaceValue(T value)
        {
            // The baseline is the clamped cached heat, republished when heat is not editable in
            // the current mode.
            this.applySetpointValue(this.heatSupported(), this.prHeatSP(), constrainHeatAgainstLimits(heat()), value, handleHeatSetpoint);
        }


        private void applyCoolSetpointSurfaceValue(T value)
        {
            this.applySetpointValue(this.coolSupported(), this.prCoolSP(), constrainCoolAgainstLimits(cool()), value, handleCoolSetpoint);
        }


        private void applyAutoSetpointSurfaceValue(T value)
        {
            this.applySetpointValue(this.autoSupported(), this.prAutoSP(), constrainHeatAgainstLimits(auto()), value, handleAutoSetpoint);
        }
    }
}
