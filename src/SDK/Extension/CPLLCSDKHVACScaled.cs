/*
 * Presents a wrapped HVAC device in a chosen temperature scale: Celsius when the celsius flag is
 * true and Fahrenheit otherwise. Readings are converted outward and setpoints are converted back.
 * The constructor copies identity and mode lists from the wrapped device, then calls refresh,
 * which pulls every state value across and converts and rounds temperatures with toShown and the
 * setpoint helpers. Setpoint setters go the other way through toDevice, snapping to the device's
 * step and clamping to its range before calling the wrapped device. Other commands pass through
 * unchanged, and the push methods write this object's values straight into the wrapped device's
 * fields.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKHVACScaled : CPLLCHVACDevice
    {
        /// <summary>
        /// The wrapped device; every read in refresh and every command in this class goes to it.
        /// </summary>
        private CPLLCHVACDevice device;
        /// <summary>
        /// Only consulted by testConsole to decide whether log lines are written.
        /// </summary>
        private ICPLLCOwner owner;

        public CPLLCSDKHVACScaled(ICPLLCOwner owner, CPLLCHVACDevice device, bool celsius)
        {
            setOwner(owner);
            setDevice(device);
            isCentigrade = celsius;
            ID = device.ID;
            Name = device.Name;
            Manufacturer = device.Manufacturer;
            Model = device.Model;
            modes = device.modes;
            fanModes = device.fanModes;
            swingModes = device.swingModes;
            smartModes = device.smartModes;
            // Must follow the isCentigrade assignment, since refresh converts with it.
            refresh();
        }

        public CPLLCHVACDevice Device
        {
            get => device;
        }

        private void setDevice(CPLLCHVACDevice b)
        {
            device = b;
        }

        private ICPLLCOwner getOwner()
        {
            return owner;
        }

        private void setOwner(ICPLLCOwner value)
        {
            owner = value;
        }

        /// <summary>
        /// Returns onConsole when the owner is missing or reports isTesting, otherwise null, so the
        /// callers' ?.Invoke skips the log line entirely.
        /// </summary>
        private System.Action<string> testConsole()
        {
            return getOwner()?.isTesting ?? true
                ? this.onConsole
                : null;
        }

        /// <summary>
        /// Rounding step in the shown scale: half a degree for Celsius, one degree for Fahrenheit.
        /// </summary>
        private double smallStep()
        {
            return isCentigrade
                ? 0.5f
                : 1f;
        }

        public void refresh()
        {
            testConsole()?.Invoke("--- HVAC Refresh " + Name + ": " + Device);

            isOn = Device.isOn;
            isAvailable = Device.isAvailable;
            isInitialized = Device.isInitialized;
            hasThermostat = Device.hasThermostat;
            hasSync = Device.hasSync;
            hasCurrentTemp = Device.hasCurrentTemp;
            hasHumidity = Device.hasHumidity;
            useSingleSetPoint = Device.useSingleSetPoint;
            humidity = Device.humidity;
            hasSlab = Device.hasSlab;
            hasSlabSwitch = Device.hasSlabSwitch;
            slabOn = Device.slabOn;
            hasFloorTemp = Device.hasFloorTemp;
            // Readings are only converted and rounded to one decimal, not snapped to a step; the
            // setpoints below are snapped.
            floorTemp = System.Math.Round(toShown(Device.floorTemp), 1);
            fanSpeed = Device.fanSpeed;
            currentMode = Device.currentMode;
            currentFanMode = Device.currentFanMode;
            currentSwing = Device.currentSwing;
            currentSmart = Device.currentSmart;
            currentTemp = System.Math.Round(toShown(Device.currentTemp), 1);

            // These pass ranges, so they take the private range overload, which converts min, max
            // and value together.
            heat = toShownSetpoint(Device.heat);
            cool = toShownSetpoint(Device.cool);
            auto = toShownSetpoint(Device.auto);
            slab = toShownSetpoint(Device.slab);
            // Keeps the auto value inside the heat range, so this must run after heat and auto
            // have been converted.
            auto.value = System.Math.Min(System.Math.Max(auto.value, heat.min), heat.max);
        }

        /// <summary>
        /// Converts a device-scale value to the shown scale, unchanged when both scales match.
        /// Shown Fahrenheit from device Celsius: 20 gives 20 * 9 / 5 + 32 = 68. Shown Celsius from
        /// device Fahrenheit: 68 gives (68 - 32) * 5 / 9 = 20.
        /// </summary>
        public double toShown(double value)
        {
            if (isCentigrade == Device.isCentigrade)
            {
                return value;
            }

            if (isCentigrade == false)
            {
                return (value * 9f / 5f) + 32f;
            }

            return (value - 32f) * 5f / 9f;
        }

        /// <summary>
        /// Inverse of toShown: turns a shown-scale value into the device's scale, unchanged when
        /// both scales match.
        /// </summary>
        public double toDevice(double value)
        {
            if (isCentigrade == Device.isCentigrade)
            {
                return value;
            }

            if (isCentigrade == false)
            {
                return ((value - 32f) * 5f) / 9f;
            }

            return ((value * 9f) / 5f) + 32f;
        }

        /// <summary>
        /// Converts a shown value for a device setpoint and rounds it to the range's step. When
        /// that step is zero or negative, it uses 0.5 or 1 by the device's own scale instead. The
        /// result is then clamped to the range's min and max. Shown Fahrenheit 71 on a Celsius
        /// device with step 0.5: 21.67 rounds to 21.5, then is clamped.
        /// </summary>
        public double toDevice(double value, SOLNOTECRange range)
        {
            double step = range.step > 0
                ? range.step
                : Device.isCentigrade
                    ? 0.5f
                    : 1f;
            return System.Math.Min(System.Math.Max(round(toDevice(value), step), range.min), range.max);
        }

        /// <summary>
        /// Converts a device value and snaps it to smallStep; a Celsius view of 71 F gives 21.67,
        /// which rounds to 21.5.
        /// </summary>
        public double toShownSetpoint(double value)
        {
            return round(toShown(value), smallStep());
        }

        /// <summary>
        /// With a null range the snapped value is returned unclamped; otherwise it is clamped to
        /// the range converted into the shown scale.
        /// </summary>
        public double toShownSetpoint(double value, SOLNOTECRange range)
        {
            double result = toShownSetpoint(value);
            if (range == null)
            {
                return result;
            }

            SOLNOTECRange shownRange = toShownSetpoint(range);
            return System.Math.Min(System.Math.Max(result, shownRange.min), shownRange.max);
        }

        /// <summary>
        /// Builds a new range in the shown scale without touching the input. min rounds up and max
        /// rounds down to whole steps, so the shown limits stay inside the device's limits. The
        /// 0.000001 nudge stops floating noise from pushing an exact step a full step away. Device
        /// Celsius 16 to 30 shown in Fahrenheit: 60.8 rounds up to 61 and 86 stays 86.
        /// </summary>
        private SOLNOTECRange toShownSetpoint(SOLNOTECRange range)
        {
            double step = smallStep();
            double min = System.Math.Ceiling((toShown(range.min) / step) - 0.000001) * step;
            double max = System.Math.Floor((toShown(range.max) / step) + 0.000001) * step;
            // If a narrow range holds no whole step, max is raised to min rather than ending up
            // below it.
            max = System.Math.Max(min, max);
            double value = System.Math.Min(System.Math.Max(toShownSetpoint(range.value), min), max);
            return new SOLNOTECRange()
            {
                min = min,
                max = max,
                step = step,
                value = value
            };
        }

        /// <summary>
        /// Rounds to the nearest multiple of step, with halves away from zero, then to two decimals
        /// to drop binary noise. 21.75 with step 0.5 gives 43.5, then 44, then 22. Callers always
        /// pass a positive step.
        /// </summary>
        private static double round(double value, double step)
        {
            return System.Math.Round(System.Math.Round(value / step, System.MidpointRounding.AwayFromZero) * step, 2);
        }

        /// <summary>
        /// Mode, fan, swing and smart commands carry no temperature, so they reach the wrapped
        /// device as given.
        /// </summary>
        public override void sendModeCommand(string mode)
        {
            testConsole()?.Invoke("--- sendModeCommand " + Name + " " + mode);
            Device.sendModeCommand(mode);
        }

        public override void sendFanCommand(string command)
        {
            testConsole()?.Invoke("--- sendFanCommand " + Name + " " + command);
            Device.sendFanCommand(command);
        }

        public override void sendSwingCommand(string command)
        {
            testConsole()?.Invoke("--- sendSwingCommand " + Name + " " + command);
            Device.sendSwingCommand(command);
        }

        public override void sendSmartCommand(string command)
        {
            testConsole()?.Invoke("--- sendSmartCommand " + Name + " " + command);
            Device.sendSmartCommand(command);
        }

        /// <summary>
        /// temp is in the shown scale; it is converted, stepped and clamped against the wrapped
        /// device's heat range, which is in the device's scale. The cool, auto and slab setters
        /// below do the same with their own ranges.
        /// </summary>
        public override void setHeatTemp(double temp)
        {
            testConsole()?.Invoke($"--- setHeatTemp {Name} {temp}");
            Device.setHeatTemp(toDevice(temp, Device.heat));
        }

        public override void setCoolTemp(double temp)
        {
            testConsole()?.Invoke($"--- setCoolTemp {Name} {temp}");
            Device.setCoolTemp(toDevice(temp, Device.cool));
        }

        public override void setAutoTemp(double temp)
        {
            testConsole()?.Invoke($"--- setAutoTemp {Name} {temp}");
            Device.setAutoTemp(toDevice(temp, Device.auto));
        }

        public override void setSlabTemp(double temp)
        {
            testConsole()?.Invoke($"--- setSlabTemp {Name} {temp}");
            Device.setSlabTemp(toDevice(temp, Device.slab));
        }

        public override void setSlabOn(bool on)
        {
            testConsole()?.Invoke($"--- setSlabOn {Name} {on}");
            Device.setSlabOn(on);
        }

        public override void setFanSpeed(int speed)
        {
            testConsole()?.Invoke($"--- setFanSpeed {Name} {speed}");
            Device.setFanSpeed(speed);
        }

        public override void sync()
        {
            testConsole()?.Invoke("--- sync " + Name + " setting all values");
            Device.sync();
        }

        /// <summary>
        /// Writes the shown heat value, converted and clamped, directly into the wrapped device's
        /// heat range instead of calling its setHeatTemp; pushCool and pushAuto do the same for
        /// their ranges.
        /// </summary>
        public void pushHeat()
        {
            testConsole()?.Invoke($"--- pushHeat {Name} {heat.value}");
            Device.heat.value = toDevice(heat.value, Device.heat);
        }

        public void pushCool()
        {
            testConsole()?.Invoke($"--- pushCool {Name} {cool.value}");
            Device.cool.value = toDevice(cool.value, Device.cool);
        }

        public void pushAuto()
        {
            testConsole()?.Invoke($"--- pushAuto {Name} {auto.value}");
            Device.auto.value = toDevice(auto.value, Device.auto);
        }

        /// <summary>
        /// Copies the mode name as is, assigning the field rather than calling sendModeCommand.
        /// </summary>
        public void pushMode()
        {
            testConsole()?.Invoke("--- pushMode " + Name + " " + currentMode);
            Device.currentMode = currentMode;
        }
    }
}
