/*
 * Holds the light's shared names and the logic that moves level or colour temperature one step per
 * timer tick. Each tick, a jog timer calls onJogTimer with a step function, jogLevel or
 * jogTemperature. That function sends one clamped step and reports whether there is room for
 * another. Under jogTimerLock, onJogTimer shares jogTimer, jogTimerStop and its own counters with
 * other code. It disposes a timer once it is no longer the current one, has been stopped, or has
 * used up its steps or ticks.
 */
using System;
using SOLNOTEC.Constants;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceLight
    {
        /// <summary>Saved item keeping the light's last state: on/off, splitter, intensity.</summary>
        private const string saveKey_level = "SavedLevel";
        private const string restoreStringOn = "On";
        private const string restoreStringOff = "Off";
        private const string restoreSplitter = "|";
        /// <summary>
        /// Formats an intensity with at most four decimals and no trailing zeros, e.g. 0.5 gives
        /// "0.5" and 0.123456 gives "0.1235".
        /// </summary>
        private const string intensityFormat = "0.####";

        /// <summary>Relative range properties of hue and saturation.</summary>
        private const string hueDelta = "HueDelta";
        private const string saturationDelta = "SaturationDelta";

        /// <summary>Units of colour temperatures and of transition times.</summary>
        private const string temperatureUnits = "K";
        private const string timeUnits = "ms";

        /// <summary>
        /// The timer the tick and step counts below belong to; a tick from a different timer resets
        /// both to zero, so each jog counts from its own start.
        /// </summary>
        private SOLNOTECTimer jogCounted;
        private int jogTicks;
        private int jogSteps;

        /// <summary>Entity property and action names of the light.</summary>
        internal static class API
        {
            public const string PNAME_levelBinary = "IsOn";
            public const string PNAME_level = "Level";
            public const string PNAME_continuousLevel = "LevelDelta";
            public const string PNAME_levelTransition = "LevelTransition";
            public const string PNAME_hueTransition = "HueTransition";
            public const string PNAME_saturationTransition = "SaturationTransition";
            public const string PNAME_colorHue = "Hue";
            public const string PNAME_colorSaturation = "Saturation";
            public const string PNAME_colorTemperature = "ColorTemperature";
            public const string PNAME_colorTemperatureRange = "ColorTemperatureRange";
            public const string PNAME_colorTemperatureTransition = "ColorTemperatureTransition";
            public const string PNAME_temperature = "Temperature";
            public const string PNAME_temperatureRange = "TemperatureRange";
            public const string PNAME_temperatureTransition = "TemperatureTransition";
            public const string PNAME_tuningMode = "TuningMode";
            public const string PNAME_warmDim = "WarmDim";

            public const string NAME_setLevel = "SetLevel";
            public const string NAME_setContinuousLevel = "SetContinuousLevel";
            public const string NAME_levelUp = "LevelUp";
            public const string NAME_levelDown = "LevelDown";
            public const string NAME_setHue = "SetHue";
            public const string NAME_setSaturation = "SetSaturation";
            public const string NAME_setTuningMode = "SetTuningMode";
            public const string NAME_setColorTemperature = "SetColorTemperature";
            public const string NAME_setTemperature = "SetTemperature";
            public const string NAME_colorTemperatureUp = "ColorTemperatureUp";
            public const string NAME_colorTemperatureDown = "ColorTemperatureDown";
            public const string NAME_temperatureUp = "TemperatureUp";
            public const string NAME_temperatureDown = "TemperatureDown";
        }

        /// <summary>One jog tick: runs a step while the steps last, stops after limit steps or maxTicks ticks.</summary>
        private void onJogTimer(SOLNOTECTimer timer, Func<bool> step, int maxTicks, int limit)
        {
            lock (jogTimerLock)
            {
                // A tick from a timer that was replaced or stopped only disposes that timer, so a
                // late tick after a new jog begins never steps the light.
                if (jogTimer != timer || jogTimerStop)
                {
                    timer.Dispose();
                    return;
                }
                if (jogCounted != timer)
                {
                    jogCounted = timer;
                    jogTicks = 0;
                    jogSteps = 0;
                }
                jogTicks++;
            }

            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::onJogTimer: {1} tick: {2} steps: {3}", Globals.consoleHeading, lightD.Name, jogTicks, jogSteps));

            bool more = false;
            // The step runs outside the lock, so jogTimerLock is not held while the light is
            // stepped; an exception leaves more false, which ends the jog.
            try
            {
                more = step();
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::onJogTimer", ex);
            }

            lock (jogTimerLock)
            {
                // jogSteps only grows when the step reported more, and the jog ends at limit steps
                // or maxTicks ticks: with limit 3, the third successful step makes jogSteps 3 and
                // stops. jogTimer is cleared only if it still points at this timer.
                if (more && ++jogSteps < limit && jogTicks < maxTicks)
                    return;
                if (jogTimer == timer)
                    jogTimer = null;
                timer.Dispose();
            }
        }

        /// <summary>One level step up or down; false when the end is reached.</summary>
        private bool jogLevel(bool up)
        {
            // Nothing is stepped while unlicensed, or when going down while the light is off.
            if (!parent.isLicensed || (!up && !lightD.isOn))
                return false;

            double level = (lightD.isOn || up) ? currentLevel : 0;
            // The level is clamped to 0..1: with level 0.95 and a step of 0.1, next is 1, which is
            // sent and ends the jog because next < 1 is false; an unchanged value sends nothing.
            double next = up ? Math.Min(1, level + levelStepSize()) : Math.Max(0, level - levelStepSize());
            if (next == level)
                return false;

            setContinuousLevel(next, null);
            return up ? next < 1 : next > 0;
        }

        /// <summary>One colour temperature step within min..max; false when the end is reached.</summary>
        private bool jogTemperature(bool up, long step, double cctMin, double cctMax)
        {
            if (!parent.isLicensed || !lightD.isOn)
                return false;

            // The sum is clamped to cctMin..cctMax as a double and then truncated to long: with
            // temperature 6400, step 200 and cctMax 6500, next is 6500, which is sent and returns
            // false so the jog stops at the end.
            long next = (long)Math.Max(cctMin, Math.Min(cctMax, (double)(temperature + step)));
            if (next == temperature)
                return false;

            handleAction_cctContinuous(next, null);
            return up ? next < cctMax : next > cctMin;
        }
    }
}
