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
        public System.Action onSetpointChanged { get; set; }
        public System.Action<string> onModeChanged { get; set; }

        //	INTERFACE PROPERTIES & METHODS
        public int totalIDs { get; set; } = 1;

        public T Min { get; set; }

        public T Max { get; set; }

        public T Step { get; set; }

        public T Value { get; set; }

        public T currentTemp { get; set; }
        //  ************************************************************************************************



        //  FIELDS
        //  ************************************************************************************************
        private SOLNOTEC.BaseClass.CPLLCHVACDevice _package;
        private string _context;
        private string _icon;

        private string _label;

        private double _future = double.NaN;

        private T _heat;
        private T _cool;
        private T _auto;

        private string _pending = string.Empty;
        private int _trigger;
        private int _tstatus;
        private bool _hSet;
        private bool _cSet;
        private bool _aSet;
        private string _modeId;

        private double _spMin = double.NegativeInfinity;
        private double _spMax = double.PositiveInfinity;
        private double _otMin = double.NegativeInfinity;
        private double _otMax = double.PositiveInfinity;
        //  ************************************************************************************************



        //  CONSTRUCTORS
        //  ************************************************************************************************
        public CPLLCSDKExtensionUIThermostat(ICPLLCOwner owner, SOLNOTEC.BaseClass.CPLLCHVACDevice device, CPLLCSDKDeviceSettings settings, int id)
        {
            this.setOwner(owner);
            this.setDevice(device);
            this.setSettings(settings);
            this.setCoverType(settings.coverType);
            this.setId(id);

            Prefix = "thermostat";

            this.settingsThermostat(device);
        }



        //  INTERNAL METHODS
        //  ************************************************************************************************
        private SOLNOTEC.BaseClass.CPLLCHVACDevice settingsThermostat()
        {
            return _package;
        }

        private void settingsThermostat(SOLNOTEC.BaseClass.CPLLCHVACDevice b)
        {
            _package = b;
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


        private string context()
        {
            return _context;
        }

        private void context(string b)
        {
            _context = b;
        }


        private double future()
        {
            return _future;
        }

        private void future(double b)
        {
            _future = b;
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


        private string pending()
        {
            return _pending;
        }

        private void pending(string b)
        {
            _pending = b;
        }


        private int trigger()
        {
            return _trigger;
        }

        private void trigger(int b)
        {
            _trigger = b;
        }


        private int tstatus()
        {
            return _tstatus;
        }

        private void tstatus(int b)
        {
            _tstatus = b;
        }


        private string modeId()
        {
            return _modeId;
        }

        private void modeId(string b)
        {
            _modeId = b;
        }


        private bool hSet()
        {
            return _hSet;
        }

        private void hSet(bool b)
        {
            _hSet = b;
        }


        private bool cSet()
        {
            return _cSet;
        }

        private void cSet(bool b)
        {
            _cSet = b;
        }


        private bool aSet()
        {
            return _aSet;
        }

        private void aSet(bool b)
        {
            _aSet = b;
        }



        private string heatSP()
        {
            return string.Format(heatSPFormat, ppVars());
        }

        private string coolSP()
        {
            return string.Format(coolSPFormat, ppVars());
        }

        private string autoSP()
        {
            return string.Format(autoSPFormat, ppVars());
        }

        private string modeID()
        {
            return string.Format(modeIDFormat, ppVars());
        }




        private string prHeatRange()
        {
            return string.Format(prHeatRangeFormat, ppVars());
        }

        private string prCoolRange()
        {
            return string.Format(prCoolRangeFormat, ppVars());
        }

        private string prHeatSP()
        {
            return string.Format(prHeatSPFormat, ppVars());
        }

        private string prCoolSP()
        {
            return string.Format(prCoolSPFormat, ppVars());
        }

        private string prAutoSP()
        {
            return string.Format(prAutoSPFormat, ppVars());
        }

        private string prCurrentTemp()
        {
            return string.Format(prCurrentTempFormat, ppVars());
        }

        private string prcDeviceLabel()
        {
            return string.Format(prcDeviceLabelFormat, ppVars());
        }

        private string prHeatModeSupported()
        {
            return string.Format(prHeatModeSupportedFormat, ppVars());
        }

        private string prCoolModeSupported()
        {
            return string.Format(prCoolModeSupportedFormat, ppVars());
        }

        private string prAutoModeSupported()
        {
            return string.Format(prAutoModeSupportedFormat, ppVars());
        }

        private string prcDeviceIcon()
        {
            return string.Format(prcDeviceIconFormat, ppVars());
        }

        private string prIcon()
        {
            return string.Format(prIconFormat, ppVars());
        }

        private string prState()
        {
            return string.Format(prStateFormat, ppVars());
        }

        private string prActMode()
        {
            return string.Format(prActModeFormat, ppVars());
        }


        // ACTIONS
        private string asHeatSP()
        {
            return string.Format(asHeatSPFormat, ppVars());
        }

        private string asCoolSP()
        {
            return string.Format(asCoolSPFormat, ppVars());
        }

        private string asAutoSP()
        {
            return string.Format(asAutoSPFormat, ppVars());
        }



        private string eTriggerOn()
        {
            return string.Format(eTriggerOnId, ppVars());
        }

        private string eTriggerOff()
        {
            return string.Format(eTriggerOffId, ppVars());
        }

        private string eTriggerUp()
        {
            return string.Format(eTriggerUpId, ppVars());
        }

        private string eTriggerDown()
        {
            return string.Format(eTriggerDownId, ppVars());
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
            return Convert.ToInt64(Value);
        }


        private bool isGenericIsLong()
        {
            return typeof(T) == typeof(long);
        }


        // SCALED-RANGE DEVICE ACCESS
        private CPLLCSDKHVACScaled scaledAccess()
        {
            return settingsThermostat() as CPLLCSDKHVACScaled;
        }

        private SOLNOTEC.BaseClass.CPLLCHVACDevice scaledThermostatDevice()
        {
            return scaledAccess()?.Device ?? settingsThermostat();
        }

        private bool isFahrenheitCPLLCSDK()
        {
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
            double heatVal = (double)this.scaledThermostatDevice().heat.value;
            double coolVal = (double)this.scaledThermostatDevice().cool.value;
            double autoVal = (double)this.scaledThermostatDevice().auto.value;
            string modeVal = this.scaledThermostatDevice().currentMode;

            this.onConsole?.Invoke($"{Id} = ESTABLISHATTRIBUTES {getName()} {"{"} heat: {heatVal} cool: {coolVal} auto: {autoVal} mode: {modeVal} {"}"}");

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
            
            this.addSaved(modeID(), modeVal);
        }


        public override void retrieveAttributes()
        {
            bool imp = this.getSettings().useSaveState;
            string mode = imp ? this.getSaved(modeID(), string.Empty) : this.settingsThermostat().currentMode;

            this.onConsole?.Invoke($"{Id} = RETRIEVEATTRIBUTES {getName()} {"{"} importing: {imp} mode: {mode} {"}"}");

            if (!imp)
            {
                // reset
                heat(makeGeneric(this.settingsThermostat().heat.value));
                cool(makeGeneric(this.settingsThermostat().cool.value));
                auto(makeGeneric(this.settingsThermostat().auto.value));
                this.setMode(mode, false);
            }
            else
            {
                // pull from saved state
                double importedHeatDevice = retrieveSavedSetpoint(heatSP());
                double importedCoolDevice = retrieveSavedSetpoint(coolSP());
                double importedAutoDevice = retrieveSavedSetpoint(autoSP());

                this.heat(makeGeneric(this.scaledAccess()?.toShownSetpoint(importedHeatDevice, this.scaledThermostatDevice().heat) ?? importedHeatDevice));
                this.cool(makeGeneric(this.scaledAccess()?.toShownSetpoint(importedCoolDevice, this.scaledThermostatDevice().cool) ?? importedCoolDevice));
                this.auto(makeGeneric(this.scaledAccess()?.toShownSetpoint(importedAutoDevice, this.scaledThermostatDevice().auto) ?? importedAutoDevice));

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

                string targetKey = this.settingsThermostat().modes.Keys.FirstOrDefault(key => string.Equals(key, mode, StringComparison.OrdinalIgnoreCase));

                if (targetKey != null)
                {
                    this.scaledThermostatDevice().currentMode = targetKey;
                    this.settingsThermostat().currentMode = targetKey;
                }

                this.setMode(mode, false);
            }
        }


        private static T hostGeneric(object importValue)
        {
            return (T)Convert.ChangeType(importValue, typeof(T));
        }

        private T makeGeneric(double value)
        {
            if (!this.isGenericIsLong())
            {
                return CPLLCSDKExtensionUIThermostat<T>.hostGeneric(value);
            }
            return CPLLCSDKExtensionUIThermostat<T>.hostGeneric((long)value);
        }

        private double retrieveSavedSetpoint(string b)
        {
            this.onConsole?.Invoke($"{Id} = RETRIEVESAVEDSETPOINT {getName()} {"{"} variable: {b} fahrenheit: {isFahrenheitCPLLCSDK()} {"}"}");

            if (!isFahrenheitCPLLCSDK())
            {
                return this.getSaved(b, 0d);
            }
            return this.getSaved(b, 0L);
        }

        private void saveSetpointDevice(string b, T d, SOLNOTEC.BaseClass.SOLNOTECRange e)
        {
            this.onConsole?.Invoke($"{Id} = SAVESETPOINTDEVICE {getName()} {"{"} variable: {b} shown: {d} {"}"}");

            double deviceSetpointValue = this.scaledAccess()?.toDevice(Convert.ToDouble(d), e) ?? Convert.ToDouble(d);

            if (isFahrenheitCPLLCSDK())
            {
                this.storeSaved(b, (long)Math.Round(deviceSetpointValue, MidpointRounding.AwayFromZero));
            }
            else
            {
                this.storeSaved(b, deviceSetpointValue);
            }
        }


        public void establishProperties(SOLNOTEC.BaseClass.SOLNOTECRange heat, SOLNOTEC.BaseClass.SOLNOTECRange cool)
        {
            this.onConsole?.Invoke($"{Id} = ESTABLISHPROPERTIES {getName()} {"{"} heat: {heat} cool: {cool} {"}"}");

            this.addProperty<DriverEntityValueRange>(this.prHeatRange());
            this.addProperty<DriverEntityValueRange>(this.prCoolRange());
            
            this.updateSetpointBounds(heat, cool);
            
            this.addProperty<string>(this.prcDeviceIcon());
            this.addProperty<string>(this.prIcon());
            this.addProperty<string>(this.prState());
            
            this.addProperty<T>(this.prHeatSP(), this.prHeatRange(), null, true, "\x000361a0 Action");
            this.addProperty<T>(this.prCoolSP(), this.prCoolRange(), null, true, "\x000361a0 Action");
            this.addProperty<T>(this.prAutoSP(), this.prHeatRange(), null, false);
            
            this.addProperty<bool>(this.prHeatModeSupported());
            this.addProperty<bool>(this.prCoolModeSupported());
            this.addProperty<bool>(this.prAutoModeSupported());
            
            this.addProperty<T>(this.prCurrentTemp(), this.prHeatRange(), null, true, "\x000361a0 Action");
            
            this.addProperty<string>(this.prActMode());
            
            base.establishProperties();
            
            this.addProperty<string>(this.prcDeviceLabel());
        }


        public void removeProperties()
        {
            onConsole?.Invoke($"{Id} = REMOVEPROPERTIES {getName()} {"{"} COMPLETE {"}"}");

            // Remove actions
            foreach (string b in new string[]
            {
                prHeatSP(),
                prCoolSP(),
                prAutoSP()
            })
            {
                this.removeAction(setCommand(b));
            }
            this.removeAction(asHeatSP());
            this.removeAction(asCoolSP());
            this.removeAction(asAutoSP());


            // Remove properties
            foreach (string b in new string[]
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
                this.removeProperty(b);
            }
        }



        private T constrainHeatAgainstLimits(T value)
        {
            return CPLLCSDKExtensionUIThermostat<T>.clampToBounds(value, this._spMin, this._spMax);
        }

        private T constrainCoolAgainstLimits(T value)
        {
            return CPLLCSDKExtensionUIThermostat<T>.clampToBounds(value, this._otMin, this._otMax);
        }

        private static T clampToBounds(T value, double minimum, double maximum)
        {
            double sourceValue = Convert.ToDouble(value);

            if (maximum < minimum)
            {
                return value;
            }
            if (sourceValue < minimum)
            {
                return CPLLCSDKExtensionUIThermostat<T>.hostGeneric(minimum);
            }
            if (sourceValue > maximum)
            {
                return CPLLCSDKExtensionUIThermostat<T>.hostGeneric(maximum);
            }
            return value;
        }

        private void updateSetpointBounds(SOLNOTEC.BaseClass.SOLNOTECRange heatRange, SOLNOTEC.BaseClass.SOLNOTECRange coolRange)
        {
            this.onConsole?.Invoke($"{Id} = UPDATESETPOINTBOUNDS {getName()} {"{"} heat: {heatRange} cool: {coolRange} {"}"}");

            var spCeiling = heatRange.max;
            var otCap = coolRange.min;

            if (!this.settingsThermostat().useSingleSetPoint)
            {
                if (spCeiling >= coolRange.max)
                {
                    spCeiling = coolRange.max - heatRange.step;
                }

                if (otCap <= heatRange.min)
                {
                    otCap = heatRange.min + coolRange.step;
                }
            }

            this._spMin = heatRange.min;
            this._spMax = spCeiling;
            this._otMin = otCap;
            this._otMax = coolRange.max;

            if (this.isGenericIsLong())
            {
                this.setProperty(this.prHeatRange(), new DriverEntityValueRange(new double?((long)heatRange.min), new double?((long)spCeiling), new double?((long)heatRange.step)));
                this.setProperty(this.prCoolRange(), new DriverEntityValueRange(new double?((long)otCap), new double?((long)coolRange.max), new double?((long)coolRange.step)));
                this.context("fahrenheit");
            }

            else
            {
                this.setProperty(this.prHeatRange(), new DriverEntityValueRange(new double?(heatRange.min), new double?(spCeiling), new double?(heatRange.step)));
                this.setProperty(this.prCoolRange(), new DriverEntityValueRange(new double?(otCap), new double?(coolRange.max), new double?(coolRange.step)));
                this.context("celsius");
            }
        }


        public override void establishActions()
        {
            this.onConsole?.Invoke($"{Id} = ESTABLISHACTIONS {getName()} {"{"} single: {this.settingsThermostat().useSingleSetPoint} {"}"}");

            bool single = this.settingsThermostat().useSingleSetPoint;

            this.removeAction(this.asHeatSP());

            if (this.settingsThermostat().modes.ContainsKey("heat") && !single)
            {
                this.addSequenceAction<T>(this.asHeatSP(), "\x00002668 Set Heat", "\x00002668 Set Heat", new System.Action<T>(this.handleHeatSetpoint), context(), this.prHeatRange());
            }

            this.removeAction(this.asCoolSP());

            if (this.settingsThermostat().modes.ContainsKey("cool") && !single)
            {
                this.addSequenceAction<T>(this.asCoolSP(), "\x00002745 Set Cool", "\x00002745 Set Cool", new System.Action<T>(this.handleCoolSetpoint), context(), this.prCoolRange());
            }

            this.removeAction(this.asAutoSP());

            if (this.settingsThermostat().modes.ContainsKey("auto") || single)
            {
                this.addSequenceAction<T>(this.asAutoSP(), single ? "\x000267b Set SP" : "\x000267b Set Auto", "\x000267b Set Auto", new System.Action<T>(this.handleAutoSetpoint), context(), this.prHeatRange());
            }

            this.addSetAction<T>(this.prHeatSP(), new System.Action<T>(this.applyHeatSetpointSurfaceValue));
            this.addSetAction<T>(this.prCoolSP(), new System.Action<T>(this.applyCoolSetpointSurfaceValue));
            this.addSetAction<T>(this.prAutoSP(), new System.Action<T>(this.applyAutoSetpointSurfaceValue));
        }


        private void applySetpointValue(bool supported, string handle, T baseline, T candidate, System.Action<T> handler)
        {
            this.onConsole?.Invoke($"{Id} = APPLYSETPOINTVALUE {getName()} {"{"} handle: {handle} candidate: {candidate} supported: {supported} {"}"}");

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

            if (!this.isActive)
            {
                return;
            }

            this.heat(value);
            this.Value = value;

            this.settingsThermostat().heat.value = this.getDouble();
            this.scaledAccess()?.pushHeat();

            this.saveSetpointDevice(this.heatSP(), this.heat(), this.scaledThermostatDevice().heat);

            using (((BaseDriverEntity)this.getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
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
            this._future = double.NaN;

            this.settingsThermostat().cool.value = this.getDouble();
            this.scaledAccess()?.pushCool();

            this.saveSetpointDevice(this.coolSP(), this.cool(), this.scaledThermostatDevice().cool);

            using (((BaseDriverEntity)this.getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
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

            this.settingsThermostat().auto.value = this.getDouble();
            this.scaledAccess()?.pushAuto();

            this.saveSetpointDevice(this.autoSP(), this.auto(), this.scaledThermostatDevice().auto);

            using (((BaseDriverEntity)this.getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
            {
                this.setProperty(this.prAutoSP(), this.constrainHeatAgainstLimits(this.auto()));
                onSetpointChanged?.Invoke();
                onAutoSetpointChanged?.Invoke();
                this.invalidateModeSupportState();
            }
        }

        private void invalidateModeSupportState()
        {
            this.onConsole?.Invoke($"{Id} = INVALIDATEMODESUPPORTSTATE {getName()} {"{"} mode: {modeId()} hasCurrentTemp: {this.settingsThermostat().hasCurrentTemp} {"}"}");

            if (this.settingsThermostat().hasCurrentTemp)
            {
                return;
            }

            bool single = this.settingsThermostat().useSingleSetPoint;
            string b = modeId();
            if (b == "heat" || b == "emergency heat")
            {
                this.Value = single ? auto() : heat();
            }
            else if (b == "cool")
            {
                this.Value = single ? auto() : cool();
            }
            else if (b == "auto")
            {
                this.Value = auto();
            }
            this.setProperty(this.prCurrentTemp(), this.Value);
        }


        // EVENTS
        public override void establishEvents()
        {
            this.onConsole?.Invoke($"{Id} = ESTABLISHEVENTS {getName()} {"{"} COMPLETE {"}"}");

            addEvent(eTriggerOn(), eTriggerOnLabel);
            addEvent(eTriggerOff(), eTriggerOffLabel);
            addEvent(eTriggerUp(), eTriggerUpLabel);
            addEvent(eTriggerDown(), eTriggerDownLabel);

            setEventsReady(true);
        }

        private void triggerThermostat()
        {
            this.onConsole?.Invoke($"{Id} = TRIGGERTHERMOSTAT {getName()} {"{"} mode: {modeId()} temp: {currentTemp} old: {trigger()} hasCurrentTemp: {this.settingsThermostat().hasCurrentTemp} {"}"}");

            if (!this.settingsThermostat().hasCurrentTemp)
            {
                return;
            }

            if (modeId() != pending())
            {
                pending(modeId());
                trigger(0);
            }

            bool single = this.settingsThermostat().useSingleSetPoint;
            double limit;
            string a = modeId();
            if (a == "heat" || a == "emergency heat")
            {
                limit = System.Convert.ToDouble(single ? auto() : heat());
            }
            else if (a == "cool")
            {
                limit = System.Convert.ToDouble(single ? auto() : cool());
            }
            else if (a == "auto")
            {
                limit = System.Convert.ToDouble(auto());
            }
            else
            {
                return;
            }

            double temp = System.Convert.ToDouble(currentTemp);

            int num = temp > limit ? 1 : (temp < limit ? -1 : 0);

            if (num == 0 || num == trigger())
            {
                return;
            }

            trigger(num);

            if (eventsReady())
            {
                this.raiseEvent((num > 0) ? eTriggerUp() : eTriggerDown());
            }
        }


        public void triggerOn()
        {
            this.onConsole?.Invoke($"{Id} = TRIGGERON {getName()} {"{"} COMPLETE {"}"}");

            if (tstatus() != 2 && eventsReady())
            {
                this.raiseEvent(eTriggerOn());
            }

            this.tstatus(2);
        }


        public void triggerOff()
        {
            this.onConsole?.Invoke($"{Id} = TRIGGEROFF {getName()} {"{"} COMPLETE {"}"}");

            if (tstatus() != 3 && eventsReady())
            {
                this.raiseEvent(eTriggerOff());
            }

            this.tstatus(3);
        }


        // ************ UI IMPLS

        /// <summary>
        /// Customize for HTML view.
        /// </summary>
        public override string createUI(int indent = 15)
        {
            onConsole?.Invoke($"{Id} = CREATEUI {getName()} {"{"} indent: {indent} context: {context()} {"}"}");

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

            if (string.IsNullOrEmpty(mode))
            {
                return;
            }

            bool single = this.settingsThermostat().useSingleSetPoint;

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
                    if (System.Convert.ToDouble(heat()) >= System.Convert.ToDouble(cool()))
                    {
                        this.cool(CPLLCSDKExtensionUIThermostat<T>.hostGeneric(System.Convert.ToDouble(cool()) + 1.0));
                        this.saveSetpointDevice(this.coolSP(), this.cool(), this.scaledThermostatDevice().cool);
                        this.setProperty(this.prCoolSP(), this.constrainCoolAgainstLimits(this.cool()));
                        this.refreshCoolFromDevice();
                    }
                    this.icon("alarm");
                    this.label("Mode: I-Sched");
                    this.updateSetpointEnabledStates(true, true, false);
                    break;
                default:
                    this.icon("alarm");
                    this.label(mode);
                    this.updateSetpointEnabledStates(false, false, false);
                    break;
            }

            this.storeSaved(this.modeID(), this.modeId());

            if (trigger)
            {
                this.onModeChanged?.Invoke(this.modeId());
            }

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
            this.onConsole?.Invoke($"{Id} = REFRESHCOOLFROMDEVICE {getName()} {"{"} cool: {cool()} future: {future()} active: {this.isActive} {"}"}");

            double currentCool = Convert.ToDouble(cool());
            if (!this.isActive || currentCool == future())
            {
                return;
            }

            this.future(currentCool);

            this.settingsThermostat().cool.value = currentCool;
            this.scaledAccess()?.pushCool();

            T savedValue = this.Value;
            this.Value = cool();
            this.onSetpointChanged?.Invoke();
            this.onCoolSetpointChanged?.Invoke();
            this.Value = savedValue;
        }


        private void updateSetpointEnabledStates(bool h, bool c, bool a)
        {
            onConsole?.Invoke($"{Id} = UPDATESETPOINTENABLEDSTATES {getName()} {"{"} h: {h} c: {c} a: {a} {"}"}");

            bool svc = this.settingsThermostat().useSingleSetPoint;
            bool v = (h || c || a) && (a || svc);

            this.hSet(h && !svc);
            this.cSet(c && !svc);
            this.aSet(v);

            using (((BaseDriverEntity)this.getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
            {
                this.setProperty(this.prHeatModeSupported(), h && !svc);
                this.setProperty(this.prCoolModeSupported(), c && !svc);
                this.setProperty(this.prAutoModeSupported(), v);
            }
        }


        public override void initializeUI()
        {
            this.onConsole?.Invoke($"{Id} = INITIALIZEUI {getName()} {"{"} context: {context()} value: {Value} {"}"}");

            this.setProperty(this.prcDeviceLabel(), this.context());
            this.setProperty(this.prActMode(), this.context());
            this.setProperty(this.prCurrentTemp(), this.Value);
            this.setProperty(this.prHeatSP(), constrainHeatAgainstLimits(heat()));
            this.setProperty(this.prCoolSP(), constrainCoolAgainstLimits(cool()));
            this.setProperty(this.prAutoSP(), constrainHeatAgainstLimits(auto()));

            this.initializeUICompleted(true);
        }


        public override void updateDeviceValues()
        {
            onConsole?.Invoke($"{Id} = UPDATEDEVICEVALUES {getName()} {"{"} COMPLETE {"}"}");

            this.currentTemp = CPLLCSDKExtensionUIThermostat<T>.hostGeneric(this.settingsThermostat().currentTemp);
            this.auto(CPLLCSDKExtensionUIThermostat<T>.hostGeneric(this.settingsThermostat().auto.value));
            this.heat(CPLLCSDKExtensionUIThermostat<T>.hostGeneric(this.settingsThermostat().heat.value));
            this.cool(CPLLCSDKExtensionUIThermostat<T>.hostGeneric(this.settingsThermostat().cool.value));
            
            this.setMode(this.settingsThermostat().currentMode, false);
            
            this.triggerThermostat();
        }


        public void setCurrentTemp(T value)
        {
            this.onConsole?.Invoke($"{Id} = SETCURRENTTEMP {getName()} {"{"} value: {value} {"}"}");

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

            this.setProperty(this.prCurrentTemp(), this.settingsThermostat().hasCurrentTemp ? currentTemp : Value);
            this.setProperty(this.prHeatSP(), constrainHeatAgainstLimits(heat()));
            this.setProperty(this.prCoolSP(), constrainCoolAgainstLimits(cool()));
            this.setProperty(this.prAutoSP(), constrainHeatAgainstLimits(auto()));

            string a = this.getIcon();
            string b = this.getLabel();

            this.setProperty(this.prcDeviceIcon(), a);
            this.setProperty(this.prIcon(), a);
            this.setProperty(this.prcDeviceLabel(), this.settingsThermostat().hasCurrentTemp ? b : "Setpoint");
            this.setProperty(this.prState(), b);

            if (this.multipleIDs())
            {
                return;
            }

            this.setProperty("icon", a);
            this.setProperty("active", b);
            this.setProperty("label", b);
        }


        private void applyHeatSetpointSurfaceValue(T b)
        {
            this.applySetpointValue(this.hSet(), this.prHeatSP(), constrainHeatAgainstLimits(heat()), b, handleHeatSetpoint);
        }


        private void applyCoolSetpointSurfaceValue(T b)
        {
            this.applySetpointValue(this.cSet(), this.prCoolSP(), constrainCoolAgainstLimits(cool()), b, handleCoolSetpoint);
        }


        private void applyAutoSetpointSurfaceValue(T b)
        {
            this.applySetpointValue(this.aSet(), this.prAutoSP(), constrainHeatAgainstLimits(auto()), b, handleAutoSetpoint);
        }
    }
}
