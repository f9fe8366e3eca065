/*
 * Connects the light object held in lightD to the driver entity owned by parent. Link registers
 * the properties and actions that match the light's dimmable, CCT, color and warm-dim flags. The
 * action handlers push each command to lightD and then copy lightD's fields back into those
 * properties, while Update republishes the whole state. Level fades of 2000 ms or more are also
 * played locally by a repeating timer that moves the level property from its start toward its stop
 * value, and a per-property timer clears each LevelTransition property once its fade time ends.
 * When keepState is set, the on state and intensity are stored through a debounce timer and loaded
 * back once by restore. Three locks, plus the animationTimers dictionary used as its own lock,
 * guard the save timer, the jog timer and the animation state, because action handlers and timer
 * callbacks reach that state from different threads.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Constants;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.Support;
using SOLNOTEC.SwitchPort;
using System;
using System.Collections.Generic;
using System.Globalization;


namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceLight : ICPLLCDevice
    {
        /// <summary>
        /// Called from updateIntensity with lightD.I. It is not called while the state still
        /// matches the state loaded by restore. Once a differing update clears that captured state,
        /// every later updateIntensity that reaches the end calls it.
        /// </summary>
        public Action<double> onIntensityChanged;

        /// <summary>
        /// Guards levelTimer and the isDisposing check, so a save cannot be scheduled after Dispose
        /// has begun.
        /// </summary>
        private readonly object levelTimerLock = new object();
        /// <summary>
        /// Guards jogTimer and jogTimerStop.
        /// </summary>
        private readonly object jogTimerLock = new object();
        /// <summary>
        /// Holds one pending clear-timer for each transition property name that has a fade running.
        /// The dictionary is its own lock object, separate from animationLock.
        /// </summary>
        private readonly Dictionary<string, SOLNOTECTimer> animationTimers = new Dictionary<string, SOLNOTECTimer>();
        /// <summary>
        /// Guards the local level animation fields below: the timer, its endpoints, the start time,
        /// the duration and the key.
        /// </summary>
        private readonly object animationLock = new object();

        private LightTypeVariant variant;
        public LightTypeVariant Variant { get { return variant; } set { variant = value; } }

        private bool isUtility = false;
        public bool IsUtility { get { return isUtility; } set { isUtility = value; } }

        /// <summary>
        /// Turns on saving and restoring of the on state and intensity. establishSaved,
        /// RetrieveAttributes and saveLevel each check it.
        /// </summary>
        public bool keepState { get; set; } = false;

        /// <summary>
        /// Optional extra attribute setup that establishAttributes runs inside its extension block.
        /// When this is null and the light has no polling, establishAttributes does nothing.
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// Set at the very start of restore, even if the saved value then fails to parse. saveLevel
        /// stores nothing until it is set, so a store cannot overwrite a saved value that has not
        /// yet been read.
        /// </summary>
        private bool didRestore = false;
        /// <summary>
        /// True only while restore replays the loaded state through Update. It stops saveLevel from
        /// storing the state that was just loaded.
        /// </summary>
        private bool isRestoring = false;

        /// <summary>
        /// The save string of the state that restore loaded. While the current state still produces
        /// the same string, updateIntensity skips onIntensityChanged. The first differing update
        /// sets it to null.
        /// </summary>
        private string intensityProgressingDestinationSaveString;
        /// <summary>
        /// The last intensity above zero. restore clamps it to 0..1. When the light sits at
        /// intensity 0, this value goes into the save string in place of the 0, so the level to
        /// return to is kept.
        /// </summary>
        private double lastCommandedIntensity;

        /// <summary>
        /// One-shot debounce timer for saving. saveLevel replaces it on each change, and
        /// onLevelTimeout performs the store.
        /// </summary>
        private SOLNOTECTimer levelTimer;
        /// <summary>
        /// Once Dispose sets this, saveLevel schedules no further saves.
        /// </summary>
        private bool isDisposing = false;
        private Action<string> consoleAction;
        /// <summary>
        /// The getter returns the console callback only when parent is testing, or when parent is
        /// null. For a non-testing parent, logging is off, and every onConsole?.Invoke skips
        /// building its arguments.
        /// </summary>
        public Action<string> onConsole {
            get { return (parent?.isTesting ?? true) ? consoleAction : null; } set { consoleAction = value; }
        }

        public Action<string, Exception> onException;
        /// <summary>
        /// Called by setLevelBinary with the requested on/off value after the command has been sent
        /// to lightD.
        /// </summary>
        public Action<bool> onStateChanged;

        private SOLNOTECLightDevice lightDevice = null;
        internal SOLNOTECLightDevice lightD { get => lightDevice; set => lightDevice = value; }
        private ICPLLCOwner parentOwner = null;
        internal ICPLLCOwner parent { get => parentOwner; set => parentOwner = value; }

        /// <summary>
        /// A repeating jog timer built with 250 that drives start/stop level or temperature ramps
        /// on lights without a built-in ramp.
        /// </summary>
        private SOLNOTECTimer jogTimer = null;
        /// <summary>
        /// Set only by Dispose. After that, jogTimerStart and animateLevel both refuse to start
        /// anything new.
        /// </summary>
        private bool jogTimerStop = false;

        /// <summary>
        /// While this is not null, a local level animation is running. Every read and write happens
        /// under animationLock.
        /// </summary>
        private SOLNOTECTimer animationTimer = null;
        /// <summary>
        /// Start and stop levels of the running animation. onLevelAnimationTick interpolates
        /// between them linearly.
        /// </summary>
        private double animationStartI = 0.0;
        private double animationStopI = 0.0;
        /// <summary>
        /// Start time (UTC) and duration in milliseconds of the running animation. The elapsed
        /// fraction is computed from them.
        /// </summary>
        private DateTime animationStart = DateTime.MinValue;
        private long animationTime = 0;
        /// <summary>
        /// Key of the command that started the running animation. It lets an identical repeated
        /// command be recognised, and that command is then applied at once instead of fading again.
        /// </summary>
        private string activeAnimationKey = null;

        /// <summary>
        /// The level that step commands start from and that level transitions report as their start
        /// value. updateIntensity sets it from lightD.I, and an animation stopped without ramping
        /// sets it from the level property's mid-fade value.
        /// </summary>
        private double currentLevel;

        /// <summary>
        /// Stores the owner and the device, and sets hasUi to false on the owner's settings when
        /// those settings exist. owner is dereferenced here, so it must not be null.
        /// </summary>
        public CPLLCSDKDeviceLight(ICPLLCOwner owner, SOLNOTECLightDevice device)
        {
            parent = owner;
            lightD = device;
            if (owner.Settings != null)
                owner.Settings.hasUi = false;
        }


        /// <summary>
        /// Built from lightD.cct with a step of 100 in configureProperty_continuousLevel_cct. It
        /// stays null on lights that are not CCT, so every temperature path depends on that method
        /// having run.
        /// </summary>
        private DriverEntityValueRange cctRange = null;
        /// <summary>
        /// The last temperature copied from lightD.T. It is the base for temperature steps and the
        /// start value of temperature transitions.
        /// </summary>
        private long temperature = 0;
        /// <summary>
        /// These names are chosen in configureProperty_continuousLevel_cct from either the
        /// color-temperature set or the plain-temperature set, so the same temperature code serves
        /// both kinds of light.
        /// </summary>
        private string temperatureRangeProperty = null;
        private string temperatureProperty = null;
        private string actionTemperatureSet = null;
        private string actionTemperatureUp = null;
        private string actionTemperatureDown = null;
        private string temperatureTransitionProperty = null;
        private string actionTemperatureParameter = null;

        /// <summary>
        /// Builds the entity's properties and actions once, from the light's capability flags. It
        /// then raises the definition-changed event, publishes the current state through Update and
        /// starts polling. An exception at any step skips the rest and is reported through
        /// onException.
        /// </summary>
        public void Link()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::Link: {1} dim: {2} color: {3} CCT: {4}", Globals.consoleHeading, lightD.Name, lightD.isDimmable, lightD.isColor, lightD.isCCT));
            try
            {
                // Created with no value. Update and licenseStateChanged fill it in.
                parent.Properties[SOLNOTECProperty.property_available] = 
                    new SOLNOTECProperty<bool>(parent, SOLNOTECProperty.property_available);

                parent.Properties[SOLNOTECProperty.property_partsLink] =
                    new SOLNOTECProperty<bool>(parent, SOLNOTECProperty.property_partsLink) { Value = true };

                parent.Properties[SOLNOTECProperty.property_variant] =
                    new SOLNOTECProperty<LightTypeVariant>(parent, SOLNOTECProperty.property_variant) { Value = Variant };

                parent.Properties[SOLNOTECProperty.property_utility] =
                    new SOLNOTECProperty<bool>(parent, SOLNOTECProperty.property_utility) { Value = IsUtility };

                // The binary level property and the on/off UI actions are registered for every
                // light, including lights that are only switched.
                configureProperty_level();

                if (lightD.isDimmable)
                    configureProperty_continuousLevel_dim();

                if (lightD.isCCT)
                    configureProperty_continuousLevel_cct();

                if (lightD.isColor)
                    configureProperty_continuousLevel_color();

                if (lightD.hasWarmDim)
                    configureProperty_warmDim();

                // Tuning mode, the combined setLevel action and the resend hook exist only on
                // lights that can tune color temperature or color.
                if (lightD.isCCT || lightD.isColor)
                {
                    parent.Properties[API.PNAME_tuningMode] =
                        new SOLNOTECProperty<LightTunableTuningMode>(parent, API.PNAME_tuningMode) { Value = determineTuningMode() };
                    parent.Properties[SOLNOTECProperty.property_supportedTuningModes] =
                        new SOLNOTECProperty<List<LightTunableTuningMode>>(parent, SOLNOTECProperty.property_supportedTuningModes) { Value = determineTuningModes() };

                    configureAction_setLevel();
                    configureAction_setTuningMode();

                    // When the base resends, resent pushes the values of the current tuning mode
                    // again.
                    parent.Base.onResent = resent;
                }
                // Raised only after every property and action is registered, so the definition is
                // complete before Update writes any values.
                parent.Entity.RaiseDefinitionChangedEvent();
                Update();
                parent.startPolling();
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + this.lightD.Name + " Failed to initialize: ", ex);
            }
        }
        /// <summary>
        /// Sets available to true only when the license state is true and lightD reports itself
        /// available. The property must already exist, so Link must run first.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            ((SOLNOTECProperty<bool>)parent.Properties[SOLNOTECProperty.property_available]).Value = state && lightD.isAvailable;
        }

        /// <summary>
        /// Runs restore at most once, because restore sets didRestore before it does anything else.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::RetrieveAttributes: {1} keepState: {2} didRestore: {3}", Globals.consoleHeading, lightD.Name, keepState, didRestore));
            if (keepState && !didRestore)
                restore();
        }

        /// <summary>
        /// Registers the save slot with an empty default. restore treats that empty default as
        /// "nothing saved".
        /// </summary>
        public void establishSaved()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::establishSaved: {1} keepState: {2}", Globals.consoleHeading, lightD.Name, keepState));
            if(keepState)
                parent.nd.addSaved<string>(saveKey_level, string.Empty);
        }

        /// <summary>
        /// Loads the saved state. The string is split on '|' and must give exactly two parts: an
        /// on/off token and an intensity. An empty default splits into one part and leaves the
        /// light unchanged, as does a failed parse.
        /// </summary>
        private void restore()
        {
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::restore");
            try
            {
                // Set before parsing, so saving is enabled even when nothing usable was stored.
                didRestore = true;

                string[] split = (parent.nd.getSaved<string>(saveKey_level, string.Empty) ?? string.Empty).Split('|');
                if (split.Length != 2)
                    return;

                // Parsed with the invariant culture, matching how
                // calculateIntensityDestinationSaveString formats the number.
                if (!double.TryParse(split[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double intensity))
                    return;

                // Out-of-range values are clamped. For example, 1.7 becomes 1 and -0.2 becomes 0.
                lastCommandedIntensity = Math.Max(0, Math.Min(1, intensity));

                lightD.I = lastCommandedIntensity;
                // Any token other than restoreStringOn restores the light as off.
                lightD.isOn = split[0] == restoreStringOn;

                // Captured so that the Update below, whose state produces the same string, does
                // not call onIntensityChanged.
                intensityProgressingDestinationSaveString = calculateIntensityDestinationSaveString();

                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::restore: {1} on: {2} i: {3}", Globals.consoleHeading, lightD.Name, lightD.isOn, lightD.I));

                // Blocks saveLevel while Update replays the loaded state. The finally block clears
                // the flag even if Update throws.
                isRestoring = true;
                try
                {
                    Update();
                }
                finally
                {
                    isRestoring = false;
                }

            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::restore", ex);
            }
        }

        /// <summary>
        /// Schedules a save of the current state. Each call disposes the pending timer and starts a
        /// new one, so a burst of changes, such as a jog stepping every 250 ms, leads to one store
        /// after the last change.
        /// </summary>
        private void saveLevel()
        {
            if (!keepState || !didRestore || isRestoring)
                return;

            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::saveLevel: {1} on: {2} level: {3} lastLevel: {4}", Globals.consoleHeading, lightD.Name, lightD.isOn, lightD.I, lastCommandedIntensity));

            // A zero intensity does not overwrite lastCommandedIntensity. Turning the light off at
            // 0 therefore still saves the last real level.
            if(lightD.I > 0.0)
                lastCommandedIntensity = lightD.I;

            lock (levelTimerLock)
            {
                // Once Dispose has begun, no new timer is created.
                if (isDisposing)
                    return;

                levelTimer?.Dispose();
                levelTimer = new SOLNOTECTimer(onLevelTimeout, 2.0, false, false);
            }
        }

        /// <summary>
        /// Stores the save string when a save is pending. Only the caller that finds levelTimer set
        /// and clears it under the lock goes on to store. When no timer is pending, it returns
        /// without storing. Dispose calls it to flush a pending save.
        /// </summary>
        private void onLevelTimeout()
        {
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::onLevelTimeout");

            lock (levelTimerLock)
            {
                if (levelTimer == null)
                    return;
                levelTimer.Dispose();
                levelTimer = null;
            }
            try
            {
                // The store happens outside the lock, so a slow store does not block saveLevel.
                parent.nd.storeSaved<string>(saveKey_level, calculateIntensityDestinationSaveString(), null);
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::onLevelTimeout", ex);
            }
        }

        /// <summary>
        /// Returns the on/off token, restoreSplitter and the intensity, formatted with the
        /// invariant culture. lightD.I is used when it is above 0, otherwise
        /// lastCommandedIntensity. For example, an off light with I 0 and a last level of 0.6 saves
        /// restoreStringOff, the splitter, then 0.6 formatted with intensityFormat.
        /// </summary>
        private string calculateIntensityDestinationSaveString()
        {
            double value = lightD.I > 0 ? lightD.I : lastCommandedIntensity;
            return (lightD.isOn ? restoreStringOn : restoreStringOff) + restoreSplitter + value.ToString(intensityFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shuts down in this order: stop polling, set isDisposing so no new save is scheduled,
        /// flush any pending save, stop the jog timer and block new jogs and animations, dispose
        /// the transition timers, then stop the animation.
        /// </summary>
        public void Dispose()
        {
            parent.stopPolling();

            lock (levelTimerLock)
                isDisposing = true;

            // The pending save is flushed after isDisposing is set, so this store is the final
            // one.
            onLevelTimeout();

            lock (jogTimerLock)
            {
                jogTimerStop = true;
                jogTimer?.Dispose();
                jogTimer = null;
            }

            // The clear-timers are disposed without firing, so any LevelTransition property values
            // they would have cleared keep their current values.
            lock (animationTimers)
            {
                foreach (SOLNOTECTimer timer in animationTimers.Values)
                    timer.Dispose();
                animationTimers.Clear();
            }

            lock (animationLock)
            {
                animationTimer?.Dispose();
                animationTimer = null;
            }
        }

        /// <summary>
        /// Publishes a fade on a transition property and schedules that property to be cleared when
        /// the fade ends. The call is ignored when the property is not registered; levelTransition,
        /// for example, exists only on dimmable lights. For the level transition it also starts or
        /// stops the local level animation. With time 3000, the property receives
        /// LevelTransition(value, 3000, startValue) and a one-shot timer built with 3000 later
        /// clears it.
        /// </summary>
        private void handleAction_trigger(string transitionProperty, double value, long? time, double? startValue)
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::handleAction_trigger: {1} caller: {2} value: {3} time: {4}", Globals.consoleHeading, lightD.Name, transitionProperty, value, SOLNOTECAction.getLongDisplay(time)));

            if (!parent.Properties.ContainsKey(transitionProperty))
                return;

            if(transitionProperty == API.PNAME_levelTransition)
                animateLevel(value, time);

            // Cancels any earlier clear-timer for this property and sets its value to null.
            // Without this, the older timer could fire later and wipe the new transition. When
            // time is missing or 0 or less, the property is left null.
            cancelAnimate(transitionProperty, null);

            if (!time.HasValue || time <= 0)
                return;

            (parent.Properties[transitionProperty] as SOLNOTECProperty<LevelTransition>).Value = new LevelTransition(value, (long)time, startValue);

            // Declared before the lambda so the closure sees the new timer instance. cancelAnimate
            // compares against that instance to tell whether it is still the current timer.
            SOLNOTECTimer timer = null;
            lock (animationTimers)
            {
                timer = new SOLNOTECTimer(() => cancelAnimate(transitionProperty, timer), (double)time.Value, false, true);
                animationTimers[transitionProperty] = timer;
            }
        }

        /// <summary>
        /// With a null timer, the pending fade on the property is cancelled unconditionally. With a
        /// timer, the fade is cancelled only if that timer is still the one registered. A stale
        /// timer firing after a newer fade has replaced it therefore changes nothing.
        /// </summary>
        private void cancelAnimate(string transitionProperty, SOLNOTECTimer timer)
        {
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::cancelAnimate: " + transitionProperty);

            lock (animationTimers)
            {
                if (animationTimers.TryGetValue(transitionProperty, out SOLNOTECTimer current))
                {
                    // Returns before the property is cleared, so the newer transition stays
                    // published.
                    if (timer != null && current != timer)
                        return;
                    current.Dispose();
                    animationTimers.Remove(transitionProperty);
                }
            }

            // The property must exist. handleAction_trigger has already checked this before it
            // calls here.
            SOLNOTECProperty<LevelTransition> property = parent.Properties[transitionProperty] as SOLNOTECProperty<LevelTransition>;
            if (property.Value != null)
                property.Value = null;
        }


        /// <summary>
        /// Starts a local animation of the level property. Any running animation is stopped first
        /// without ramping. Fades shorter than 2000 ms, and parents whose settings have
        /// hasMultiState set, are not animated. For example, a fade from 0.2 to 0.8 over 4000 ms
        /// publishes 0.35, 0.5 and 0.65 at roughly 1000, 2000 and 3000 ms, then ends at 0.8.
        /// </summary>
        private void animateLevel(double level, long? time)
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::doP1: {1} fadeTime: {2} fadeTimeLong: {3}", Globals.consoleHeading, lightD.Name, level, SOLNOTECAction.getLongDisplay(time)));

            animationDone(null, false);

            if (time.GetValueOrDefault() < 2000 || parent.Settings?.hasMultiState == true)
                return;

            // The start is read from the published level property, so an interrupted fade
            // continues from the value it showed.
            double startLevel = (parent.Properties[API.PNAME_level] as SOLNOTECProperty<double>).Value;

            lock (animationLock)
            {
                // No animation is started after Dispose has set jogTimerStop.
                if (jogTimerStop)
                    return;

                animationStartI = startLevel;
                animationStopI = level;
                animationTime = time.Value;
                animationStart = DateTime.UtcNow;

                SOLNOTECTimer timer = new SOLNOTECTimer(1000, true, true);
                timer.onException = onException;
                timer.onTimedout = () => onLevelAnimationTick(timer);
                animationTimer = timer;
            }
        }

        /// <summary>
        /// True only while an animation is running and beginAnimating tagged it with this same key.
        /// A repeat of the same command with the same fade is then applied immediately.
        /// </summary>
        private bool stillAnimating(string key) {
            lock (animationLock)
            {
                return animationTimer != null && activeAnimationKey == key;
            }
        }
        /// <summary>
        /// Tags the animation that handleAction_trigger has just started. If that call did not
        /// start one, for example because the fade was under 2000 ms, the key stays null.
        /// </summary>
        private void beginAnimating(string key)
        {
            lock (animationLock)
            {
                if (animationTimer != null)
                    activeAnimationKey = key;
            }
        }

        /// <summary>
        /// Advances the animation by one tick. A timer that is no longer the current animation
        /// disposes itself and returns.
        /// </summary>
        private void onLevelAnimationTick(SOLNOTECTimer timer)
        {
            bool done = false;

            lock (animationLock)
            {
                if (animationTimer != timer)
                {
                    timer.Dispose();
                    return;
                }

                // The elapsed fraction of the fade. animationTime is at least 2000 here, so the
                // division is safe. At 1000 ms of a 4000 ms fade, pct is 0.25.
                double pct = (DateTime.UtcNow - animationStart).TotalMilliseconds / animationTime;

                done = pct >= 1;

                if (!done)
                {
                    double value = animationStartI + (animationStopI - animationStartI) * pct;
                    onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::onP1Timer: {1} intensity: {2}", Globals.consoleHeading, lightD.Name, value));
                    (parent.Properties[API.PNAME_level] as SOLNOTECProperty<double>).Value = value;
                }
            }
            // Called outside the lock, because animationDone takes the lock itself and then calls
            // updateIntensity. The timer is passed so that an animation which has already been
            // replaced is not ended.
            if (done)
                animationDone(timer, true);
        }

        /// <summary>
        /// Ends the running animation; with a timer argument it ends only that timer's animation,
        /// and with no animation running nothing changes. Without ramp, for example when a fade is
        /// interrupted, currentLevel takes the level property's current value. With ramp, which
        /// happens when a fade completes, the destination is written to lightD and published
        /// through updateIntensity.
        /// </summary>
        private void animationDone(SOLNOTECTimer timer, bool ramp = false)
        {
            double intensity;

            lock (animationLock)
            {
                if (animationTimer == null) return;
                if (timer != null && animationTimer != timer) return;
                animationTimer.Dispose();
                animationTimer = null;
                activeAnimationKey = null;
                intensity = animationStopI;
            }
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::animationDone: {1} ramp: {2} intensity: {3}", Globals.consoleHeading, lightD.Name, ramp, intensity));
            if (!ramp)
            {
                currentLevel = (parent.Properties[API.PNAME_level] as SOLNOTECProperty<double>).Value;
                return;
            }

            lightD.I = intensity;
            // Finishing a fade at 0 turns the light off. Any value above 0 turns it on.
            lightD.isOn = intensity > 0;

            updateIntensity();
        }

        /// <summary>
        /// Turns a device scale into a relative step of one device unit. A scale of 0..255 gives
        /// 1/255. A range of 0 or less gives 0.01.
        /// </summary>
        private static DriverEntityValueRelativeRange convertScale(SOLNOTECScale scale)
        {
            double range = scale.deviceMax - scale.deviceMin;

            return new DriverEntityValueRelativeRange(range > 0 ? 1.0 / range : 0.01);
        }


        /// <summary>
        /// Does nothing unless the light polls or addAttributes is set. Otherwise it runs, in
        /// order: begin the extension, record a step, add polling, run addAttributes, then end the
        /// extension with func. An exception is reported through onException.
        /// </summary>
        public void establishAttributes(Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                if(!lightD.hasPolling && addAttributes == null)
                    return;

                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::establishAttributes: {1} isTesting: {2} model: {3} id: {4} parent: {5}", Globals.consoleHeading, lightD.Name, parent.isTesting, lightD.Model, lightD.ID, parent));

                parent.beginExtension(false, false);
                parent.nd.addStep("CPLLCSDKDeviceLight::establishAttributes");

                if (lightD.hasPolling)
                    parent.nd.addPolling(lightD, false);

                addAttributes?.Invoke();

                parent.endExtension(func);
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + this.lightD.Name + " Failed to resolve light attributes: ", ex);
            }
        }

        /// <summary>
        /// Does nothing. The light's actions are registered by Link.
        /// </summary>
        public void establishActions()
        {
        }
        public void establishEvents()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::establishEvents: {1} parent: {2}", Globals.consoleHeading, lightD.Name, parent));
        }

        /// <summary>
        /// Starts polling and reports any exception through onException.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::handleInitialization");
                parent.startPolling();
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + this.lightD.Name + " CPLLCSDKDeviceLight::handleInitialization", ex);
            }
        }

        /// <summary>
        /// Only logs. The state is published by Update.
        /// </summary>
        public void update()
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::update: {1} on: {2}", Globals.consoleHeading, lightD.Name, lightD.isOn));
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + this.lightD.Name + " Failed to do light actions: ", ex);
            }

        }

        /// <summary>
        /// Republishes the light's state to the entity. Nothing happens while parent is unlicensed.
        /// Available is written first, and an unavailable light publishes nothing else. What
        /// follows depends on the category: switched lights publish only the binary level, while
        /// color-tunable lights publish either color or temperature depending on lightD.Mode. Warm
        /// dim is published last.
        /// </summary>
        public void Update()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::Update: {1} category: {2} intensity: {3} isLicensed: {4} isOn: {5} mode: {6} available: {7}", Globals.consoleHeading, lightD.Name, lightD.LightCategory, lightD.I, parent.isLicensed, lightD.isOn, lightD.Mode, lightD.isAvailable));

            if (!parent.isLicensed)
                return;

            try
            {
                // Groups all property changes into one batch. Because of the using block, the
                // batch also ends on the early return for an unavailable light.
                using (parent.Entity.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    (parent.Properties[SOLNOTECProperty.property_available] as SOLNOTECProperty<bool>).Value = lightD.isAvailable;

                    if (!lightD.isAvailable)
                        return;

                    // A category not listed here publishes nothing beyond available and warm dim.
                    switch (lightD.LightCategory)
                    {
                        case SOLNOTECLightCat.switched:
                            (parent.Properties[API.PNAME_levelBinary] as SOLNOTECProperty<bool>).Value = lightD.isOn;
                            break;

                        case SOLNOTECLightCat.dimmable:
                            updateIntensity();
                            break;

                        case SOLNOTECLightCat.dimmableTunable:
                            updateIntensity();
                            updateTemperature();
                            break;

                        case SOLNOTECLightCat.colorHSV:
                            updateIntensity();
                            doColorHSLevel();
                            doColorHSV();
                            break;

                        case SOLNOTECLightCat.colorHSVTunable:
                            // On a color-tunable light in any mode other than hsv or cct, neither
                            // intensity nor color is published.
                            switch (lightD.Mode)
                            {
                                case SOLNOTECLightMode.hsv:
                                    updateIntensity();
                                    doColorHSLevel();
                                    doColorHSV();
                                    break;

                                case SOLNOTECLightMode.cct:
                                    updateIntensity();
                                    updateTemperature();
                                    break;
                            }
                            break;
                    }

                    if (lightD.hasWarmDim)
                        (parent.Properties[API.PNAME_warmDim] as SOLNOTECProperty<bool>).Value = lightD.warmDim;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " Failed to setup device entity.", ex);
            }
        }

        // Action - setLevel

        private void configureAction_setLevel()
        {
            // Builds the combined setLevel action that color and CCT lights use. Hue and
            // saturation are added only for color, and they take their steps from the delta
            // properties. The level is tied to continuousLevel, and the temperature for CCT is
            // tied to the range property. A time parameter is always added, and warm dim only when
            // supported.
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::configureAction_setLevel.");

            parent.Actions[API.NAME_setLevel] = new SOLNOTECAction(parent, API.NAME_setLevel);

            if (lightD.isColor)
            {
                parent.Actions[API.NAME_setLevel].AddParameter<double>(SCRIPT_API.SAPIC.hueParameter, null, hueDelta, null, true, true);
                parent.Actions[API.NAME_setLevel].AddParameter<double>(SCRIPT_API.SAPIC.saturationParameter, null, saturationDelta, null, true, true);
            }

            parent.Actions[API.NAME_setLevel].AddParameter<double>(SCRIPT_API.SAPIC.deviceLevelParameter, null, API.PNAME_continuousLevel, null, true, true);

            if (lightD.isCCT)
                parent.Actions[API.NAME_setLevel].AddParameter<long>(actionTemperatureParameter, temperatureRangeProperty, null, null, true, true, temperatureUnits);

            parent.Actions[API.NAME_setLevel].AddParameter<long>(SCRIPT_API.SAPIC.onTimeParameter, null, null, null, true, true, timeUnits);


            if (lightD.hasWarmDim)
                parent.Actions[API.NAME_setLevel].AddParameter<bool>(SCRIPT_API.SAPIC.warmDimParameter, null, null, null, true, true);

            // Created before the handler is attached, as with every action built here.
            parent.Actions[API.NAME_setLevel].Create(false, false);
            parent.Actions[API.NAME_setLevel].onExecuted += handleAction_setLevel;
        }

        // Property warmDim

        private void configureProperty_warmDim()
        {
            // Registers the warmDim property with the light's current flag, and attaches the UI on
            // and off actions to setWarmDim.
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::configureProperty_warmDim.");

            parent.Properties[API.PNAME_warmDim] = new SOLNOTECProperty<bool>(parent, API.PNAME_warmDim) { Value = lightD.warmDim };

            SOLNOTECAction.UI(parent, SCRIPT_API.SAPIC.warmDimUIOn).onExecuted += handleAction_warmDimUIOn;
            SOLNOTECAction.UI(parent, SCRIPT_API.SAPIC.warmDimUIOff).onExecuted += handleAction_warmDimUIOff;
        }

        /// <summary>
        /// Ignored while parent is unlicensed or unavailable. Otherwise it sets the flag on lightD,
        /// sends it, and publishes lightD.warmDim as it reads after the send.
        /// </summary>
        private void setWarmDim(bool on)
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::handleAction_warmDimUIOn: {1} caller: {2} isLicensed: {3}", Globals.consoleHeading, lightD.Name, on, parent.isLicensed));
            if (!parent.isLicensed || !(parent.Properties[SOLNOTECProperty.property_available] as SOLNOTECProperty<bool>).Value)
                return;

            lightD.warmDim = on;
            lightD.setWarmDim(on);
            (parent.Properties[API.PNAME_warmDim] as SOLNOTECProperty<bool>).Value = lightD.warmDim;
        }

        // Property continuousLevel - color

        private void configureProperty_continuousLevel_color()
        {
            // Registers hue and saturation. Each has a delta property holding a relative step
            // taken from lightD's H or S scale, and each value property refers to its delta for
            // stepping. It also adds a transition property for each, plus setHue and setSaturation
            // actions with an optional time.
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::configureProperty_continuousLevel_color.");

            parent.Properties[hueDelta] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(parent, hueDelta) { Value = convertScale(lightD.HScale) };
            parent.Properties[saturationDelta] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(parent, saturationDelta) { Value = convertScale(lightD.SScale) };
            parent.Properties[API.PNAME_colorSaturation] = new SOLNOTECProperty<double>(parent, API.PNAME_colorSaturation, null, null, null, null, false, true, false, null, saturationDelta);
            parent.Properties[API.PNAME_colorHue] = new SOLNOTECProperty<double>(parent, API.PNAME_colorHue, null, null, null, null, false, true, false, null, hueDelta);


            parent.Properties[API.PNAME_hueTransition] = new SOLNOTECProperty<LevelTransition>(parent, API.PNAME_hueTransition);
            parent.Properties[API.PNAME_saturationTransition] = new SOLNOTECProperty<LevelTransition>(parent, API.PNAME_saturationTransition);

            parent.Actions[API.NAME_setSaturation] = new SOLNOTECAction(parent, API.NAME_setSaturation);
            parent.Actions[API.NAME_setSaturation].AddParameter<double>(SCRIPT_API.SAPIC.actionLevelParameter, null, saturationDelta, null, false, false);
            parent.Actions[API.NAME_setSaturation].AddParameter<long>(SCRIPT_API.SAPIC.onTimeParameter, null, null, null, true, true, timeUnits);
            parent.Actions[API.NAME_setSaturation].Create(false, false);
            parent.Actions[API.NAME_setSaturation].onExecuted += handleAction_setSaturation;

            parent.Actions[API.NAME_setHue] = new SOLNOTECAction(parent, API.NAME_setHue);
            parent.Actions[API.NAME_setHue].AddParameter<double>(SCRIPT_API.SAPIC.actionLevelParameter, null, hueDelta, null, false, false);
            parent.Actions[API.NAME_setHue].AddParameter<long>(SCRIPT_API.SAPIC.onTimeParameter, null, null, null, true, true, timeUnits);
            parent.Actions[API.NAME_setHue].Create(false, false);
            parent.Actions[API.NAME_setHue].onExecuted += handleAction_setHue;
        }

        /// <summary>
        /// Publishes saturation only while the light is on, so an off light keeps its last shown
        /// saturation. The tuning mode is always set to Color.
        /// </summary>
        private void doColorHSV()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::doColorHSV: {1} saturation: {2} on: {3} isLicensed: {4} isOn: {5}", Globals.consoleHeading, lightD.Name, lightD.S, lightD.isOn, parent.isLicensed, lightD.isOn));

            if (lightD.isOn)
                (parent.Properties[API.PNAME_colorSaturation] as SOLNOTECProperty<double>).Value = lightD.S;
            (parent.Properties[API.PNAME_tuningMode] as SOLNOTECProperty<LightTunableTuningMode>).Value = LightTunableTuningMode.Color;
        }

        /// <summary>
        /// Resends the values that belong to the current tuning mode, then the tuning mode itself.
        /// The ContainsKey checks skip properties that this light never registered.
        /// </summary>
        private void resent()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::resent: {1} supportedTuningMode: {2}", Globals.consoleHeading, lightD.Name, determineTuningMode()));

            if (determineTuningMode() == LightTunableTuningMode.White)
            {
                if (temperatureProperty != null && parent.Properties.ContainsKey(temperatureProperty))
                    parent.Properties[temperatureProperty].Resend();
            }
            else
            {
                if (parent.Properties.ContainsKey(API.PNAME_colorHue))
                    parent.Properties[API.PNAME_colorHue].Resend();
                if (parent.Properties.ContainsKey(API.PNAME_colorSaturation))
                    parent.Properties[API.PNAME_colorSaturation].Resend();
            }

            if (parent.Properties.ContainsKey(API.PNAME_tuningMode))
                parent.Properties[API.PNAME_tuningMode].Resend();
        }

        // Property tuningMode
        private LightTunableTuningMode determineTuningMode()
        {
            // A color-only light is Color, and a light that is neither color nor CCT is White. A
            // CCT-only light is White. A light that is both follows lightD.Mode, with cct giving
            // White and any other mode giving Color.
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::determineTuningMode: {1} isColor: {2} isCCT: {3} mode: {4}", Globals.consoleHeading, lightD.Name, lightD.isColor, lightD.isCCT, lightD.Mode));

            if (!lightD.isColor)
                return LightTunableTuningMode.White;
            if (!lightD.isCCT)
                return LightTunableTuningMode.Color;
            if (lightD.Mode == SOLNOTECLightMode.cct)
                return LightTunableTuningMode.White;
            return LightTunableTuningMode.Color;
        }

        // Property supportedTuningModes
        private List<LightTunableTuningMode> determineTuningModes()
        {
            // A color light supports Color and White. A CCT-only light supports White alone. A
            // light that is neither gives an empty list, and then every setTuningMode request is
            // rejected.
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::determineTuningModes: {1} isColor: {2} isCCT: {3}", Globals.consoleHeading, lightD.Name, lightD.isColor, lightD.isCCT));

            List<LightTunableTuningMode> tuningModes = new List<LightTunableTuningMode>();

            if (lightD.isColor)
                tuningModes.Add(LightTunableTuningMode.Color);

            if (lightD.isCCT || lightD.isColor)
                tuningModes.Add(LightTunableTuningMode.White);

            return tuningModes;
        }

        // Action configureAction_setTuningMode

        private void configureAction_setTuningMode()
        {
            // Registers setTuningMode with one required mode parameter.
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::configureAction_setTuningMode.");

            parent.Actions[API.NAME_setTuningMode] = new SOLNOTECAction(parent, API.NAME_setTuningMode);
            parent.Actions[API.NAME_setTuningMode].AddParameter<LightTunableTuningMode>(SCRIPT_API.SAPIC.tuningModeParameter, null, null, null, false, false);
            parent.Actions[API.NAME_setTuningMode].Create(false, false);
            parent.Actions[API.NAME_setTuningMode].onExecuted += handleAction_setTuningMode;
        }

        // Property colorLevel

        private void doColorHSLevel()
        {
            // Publishes hue only while the light is on. The tuning mode is always set to Color.
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::doColorHSLevel: {1} hue: {2} isOn:  {3} isLicensed: {4} isOn: {5}", Globals.consoleHeading, lightD.Name, lightD.H, lightD.isOn, parent.isLicensed, lightD.isOn));

            if (lightD.isOn)
                (parent.Properties[API.PNAME_colorHue] as SOLNOTECProperty<double>).Value = lightD.H;
            (parent.Properties[API.PNAME_tuningMode] as SOLNOTECProperty<LightTunableTuningMode>).Value = LightTunableTuningMode.Color;
        }

        // Property continuousLevel - dim

        private void configureProperty_continuousLevel_dim()
        {
            // Registers continuousLevel, whose relative range uses levelStepSize as its step. It
            // also registers the level property that refers to continuousLevel, the level
            // transition, and the setContinuousLevel, levelUp and levelDown actions.
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::configureProperty_continuousLevel_dim.");

            parent.Properties[API.PNAME_continuousLevel] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(parent, API.PNAME_continuousLevel) { Value = new DriverEntityValueRelativeRange(levelStepSize()) };
            parent.Properties[API.PNAME_level] = new SOLNOTECProperty<double>(parent, API.PNAME_level, null, null, null, null, false, true, false, null, API.PNAME_continuousLevel);
            parent.Properties[API.PNAME_levelTransition] = new SOLNOTECProperty<LevelTransition>(parent, API.PNAME_levelTransition);

            parent.Actions[API.NAME_setContinuousLevel] = new SOLNOTECAction(parent, API.NAME_setContinuousLevel);
            parent.Actions[API.NAME_setContinuousLevel].AddParameter<double>(SCRIPT_API.SAPIC.actionLevelParameter, null, API.PNAME_continuousLevel, null, false, false);
            parent.Actions[API.NAME_setContinuousLevel].AddParameter<long>(SCRIPT_API.SAPIC.onTimeParameter, null, null, null, true, true, timeUnits);
            parent.Actions[API.NAME_setContinuousLevel].Create(false, false);
            parent.Actions[API.NAME_setContinuousLevel].onExecuted += handleAction_setContinuousLevel;

            parent.Actions[API.NAME_levelUp] = new SOLNOTECAction(parent, API.NAME_levelUp);
            parent.Actions[API.NAME_levelUp].AddEnumParameter<CommandFunction>(SCRIPT_API.SAPIC.commandFunctionParameter, SCRIPT_API.SAPIC.commandFunctionDescription);
            parent.Actions[API.NAME_levelUp].Create(false, false);
            parent.Actions[API.NAME_levelUp].onExecuted += handleAction_levelUp;

            parent.Actions[API.NAME_levelDown] = new SOLNOTECAction(parent, API.NAME_levelDown);
            parent.Actions[API.NAME_levelDown].AddEnumParameter<CommandFunction>(SCRIPT_API.SAPIC.commandFunctionParameter, SCRIPT_API.SAPIC.commandFunctionDescription);
            parent.Actions[API.NAME_levelDown].Create(false, false);
            parent.Actions[API.NAME_levelDown].onExecuted += handleAction_levelDown;
        }

        /// <summary>
        /// Handles step, start and stop for levelUp and levelDown. Any running animation is
        /// cancelled first, which keeps currentLevel at its mid-fade value, and an off light counts
        /// as level 0. A step up from off with a step of 0.01 gives 0.01, and a step down while off
        /// is ignored. Any other function string does nothing.
        /// </summary>
        private void doContinuousLevelStep(string function, bool up)
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::doContinuousLevelStep: {1} function: {2} up: {3} isOn: {4} level: {5}", Globals.consoleHeading, lightD.Name, function, up, lightD.isOn, currentLevel));

            if (!parent.isLicensed)
                return;

            animationDone(null, false);

            double level = lightD.isOn ? currentLevel : 0;

            // Steps are clamped to the range 0..1. The step is sent without a fade.
            if (function == SCRIPT_API.SAPIC.commandStep)
            {
                if (up)
                {
                    setContinuousLevel(Math.Min(1, level + levelStepSize()), null);
                    return;
                }
                if (!lightD.isOn)
                    return;
                setContinuousLevel(Math.Max(0, level - levelStepSize()), null);
            }
            else if (function == SCRIPT_API.SAPIC.commandStart)
            {
                if (!up && !lightD.isOn)
                    return;

                // Lights that have their own intensity ramp are told to ramp, and no local jog is
                // started.
                if (lightD.hasIntRamp)
                {
                    if (up)
                        lightD.setIntUp();
                    else
                        lightD.setIntDown();
                    return;
                }

                stopJogTimer();

                // An off light is first switched on at one step, so the jog has a level to climb
                // from.
                if (up && !lightD.isOn)
                    setContinuousLevel(levelStepSize(), null);

                // Enough steps to cover the full range. A step of 0.01 gives ceil(100) = 100.
                jogTimerStart((int)Math.Ceiling(1 / levelStepSize()), () => jogLevel(up));
            }
            else if (function == SCRIPT_API.SAPIC.commandStop)
            {
                if (lightD.hasIntRamp)
                {
                    lightD.setIntStop();
                    return;
                }
                stopJogTimer();
            }
        }

        /// <summary>
        /// Replaces any running jog with a repeating timer built with 250 that calls step on each
        /// tick. Nothing starts after Dispose. For example, 100 steps gives limit 105 and maxTicks
        /// 420, and both are passed to onJogTimer.
        /// </summary>
        private void jogTimerStart(int steps, Func<bool> step)
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::jogTimerStart: {1} steps: {2}", Globals.consoleHeading, lightD.Name, steps));

            lock (jogTimerLock)
            {
                jogTimer?.Dispose();
                jogTimer = null;

                if (jogTimerStop)
                    return;

                int limit = steps + 5;
                int maxTicks = (steps + 5) * 4;

                SOLNOTECTimer timer = new SOLNOTECTimer(250, true, true);
                timer.onException = onException;
                timer.onTimedout = () => onJogTimer(timer, step, maxTicks, limit);
                jogTimer = timer;
            }
        }

        /// <summary>
        /// Stops the jog. It does not set jogTimerStop, so later jogs can still start.
        /// </summary>
        private void stopJogTimer()
        {
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::stopJogTimer");

            lock (jogTimerLock)
            {
                jogTimer?.Dispose();
                jogTimer = null;
            }
        }

        /// <summary>
        /// Publishes intensity from lightD. While an animation is running, only the binary level is
        /// written, set from whether either endpoint is above 0, and the level is left to the
        /// animation. The exception is a report that the light is off arriving 2000 ms or more into
        /// the fade: the animation is then cancelled and normal publishing continues. That
        /// publishing writes the level (0 when off), writes the binary level as on-and-above-0,
        /// sets currentLevel, saves, and then calls onIntensityChanged.
        /// </summary>
        public void updateIntensity()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::updateIntensity: {1} intensity: {2} isLicensed: {3} isOn: {4}", Globals.consoleHeading, lightD.Name, lightD.I, parent.isLicensed, lightD.isOn));

            bool animating;
            bool doInterrupt = false;
            bool lastState = false;
            lock (animationLock)
            {
                animating = animationTimer != null;
                if (animating)
                {
                    if ((DateTime.UtcNow - animationStart).TotalMilliseconds >= 2000)
                        doInterrupt = !lightD.isOn;
                    lastState = animationStartI > 0 || animationStopI > 0;
                }
            }
            if (animating && doInterrupt)
                animationDone(null, false);
            else if(animating)
            {
                (parent.Properties[API.PNAME_levelBinary] as SOLNOTECProperty<bool>).Value = lastState;
                return;
            }

            if(lightD.isOn)
                (parent.Properties[API.PNAME_level] as SOLNOTECProperty<double>).Value = lightD.I;
            else
                (parent.Properties[API.PNAME_level] as SOLNOTECProperty<double>).Value = 0;

            (parent.Properties[API.PNAME_levelBinary] as SOLNOTECProperty<bool>).Value = lightD.isOn && lightD.I > 0;
            // Set from lightD.I even when the light is off, so a step up from an off light still
            // starts at 0 through the isOn check in doContinuousLevelStep.
            currentLevel = lightD.I;
            saveLevel();

            // skip any processing if intensity is unchanged from pass-by property.
            if (intensityProgressingDestinationSaveString != null && intensityProgressingDestinationSaveString == calculateIntensityDestinationSaveString())
                return;

            intensityProgressingDestinationSaveString = null;
            onIntensityChanged?.Invoke(lightD.I);
        }

        /// <summary>
        /// Step size in the 0..1 intensity space, from IScale, which defaults to 0..100. Only
        /// ranges strictly between 0 and 100 give 1/range; 0..50, for example, gives 0.02. Ranges
        /// of 100 or more, 0 or less, or NaN give 0.01, so 0..255 also steps by 0.01.
        /// </summary>
        private double levelStepSize()
        {
            double range = (lightD.IScale?.deviceMax ?? 100) - (lightD.IScale?.deviceMin ?? 0);
            if (!(range > 0) || !(range < 100))
                return 0.01;
            return 1 / range;
        }

        /// <summary>
        /// Runs after a level command. When lightD.I is within 0.0005 of the requested intensity,
        /// nothing happens. Otherwise any animation is cancelled and intensity is republished, and
        /// then the level property is resent.
        /// </summary>
        private void confirmLevel(double newIntensity)
        {
            if (Math.Abs(lightD.I - newIntensity) < 0.0005)
                return;

            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::confirmLevel: {1} newIntensity: {2} oldIntensity: {3}", Globals.consoleHeading, lightD.Name, newIntensity, lightD.I));

            bool animating;
            lock (animationLock)
            {
                animating = animationTimer != null;
            }
            if (animating)
            {
                animationDone(null, false);
                updateIntensity();
            }

            parent.Properties[API.PNAME_level].Resend();
        }

        /// <summary>
        /// Sends a level with an optional fade in milliseconds. The key is the level and time
        /// joined by a colon, for example 0.5 and 3000. If that same command is already animating,
        /// the fade is dropped and the level is applied at once.
        /// </summary>
        private void setContinuousLevel(double newIntensity, long? fadeTimeLong)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::handleAction: {1} key: {2} value: {3} time: {4} isLicensed: {5}", Globals.consoleHeading, lightD.Name, API.NAME_setContinuousLevel, SOLNOTECAction.getDoubleDisplay(newIntensity), SOLNOTECAction.getLongDisplay(fadeTimeLong), parent.isLicensed));

                string animationKey = string.Format("{0}:{1}", newIntensity, fadeTimeLong);
                if (fadeTimeLong.GetValueOrDefault() > 0 && stillAnimating(animationKey))
                    fadeTimeLong = 0;

                // Must come before beginAnimating, because this call starts the animation that
                // beginAnimating then tags. currentLevel is reported as the fade's start.
                handleAction_trigger(API.PNAME_levelTransition, newIntensity, fadeTimeLong, currentLevel);
                beginAnimating(animationKey);

                lightD.I = newIntensity;
                // A missing fade time is sent as 0, which means immediate.
                lightD.TT = fadeTimeLong.GetValueOrDefault();
                lightD.setI();

                updateIntensity();
                confirmLevel(newIntensity);
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLight::setContinuousLevel failed", ex);
            }
        }

        // Property level

        private void configureProperty_level()
        {
            // Registers the binary level property and attaches the UI on and off actions to
            // setLevelBinary.
            onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::configureProperty_level.");

            parent.Properties[API.PNAME_levelBinary] = new SOLNOTECProperty<bool>(parent, API.PNAME_levelBinary);

            SOLNOTECAction.UI(parent, SCRIPT_API.SAPIC.levelUIOn).onExecuted += handleAction_levelUIOn;
            SOLNOTECAction.UI(parent, SCRIPT_API.SAPIC.levelUIOff).onExecuted += handleAction_levelUIOff;
        }

        /// <summary>
        /// Switches the light on or off immediately. The call is ignored while the light is
        /// unavailable or unlicensed. The requested value is published before the command is sent,
        /// and any animation is cancelled without ramping. Dimmable lights then republish through
        /// updateIntensity, which also saves. Switched lights only save.
        /// </summary>
        private void setLevelBinary(bool value)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::setLevelBinary: {1} key: {2} isOn: {3} value: {4} isLicensed: {5}", Globals.consoleHeading, lightD.Name, API.PNAME_levelBinary, lightD.isOn, value, parent.isLicensed));

                if (!(parent.Properties[SOLNOTECProperty.property_available] as SOLNOTECProperty<bool>).Value || !parent.isLicensed)
                    return;

                (parent.Properties[API.PNAME_levelBinary] as SOLNOTECProperty<bool>).Value = value;
                animationDone(null, false);
                // A transition time of 0 makes the switch immediate.
                lightD.TT = 0;
                if (value)
                    lightD.setOn();
                else
                    lightD.setOff();

                if (lightD.isDimmable)
                    updateIntensity();
                else
                    saveLevel();
                onStateChanged?.Invoke(value);
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " Failed to set level state.", ex);
            }
        }

        // Property continuousLevel - cct

        private void configureProperty_continuousLevel_cct()
        {
            // Picks the color or plain-temperature names, builds the range, and registers the
            // range, value and transition properties together with the set, up and down actions.
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::configureProperty_continuousLevel_cct: {1} isColor: {2}", Globals.consoleHeading, lightD.Name, lightD.isColor));

            bool isColor = lightD.isColor;
            temperatureRangeProperty = isColor ? API.PNAME_colorTemperatureRange : API.PNAME_temperatureRange;
            temperatureProperty = isColor ? API.PNAME_colorTemperature : API.PNAME_temperature;
            actionTemperatureSet = isColor ? API.NAME_setColorTemperature : API.NAME_setTemperature;
            actionTemperatureUp = isColor ? API.NAME_colorTemperatureUp : API.NAME_temperatureUp;
            actionTemperatureDown = isColor ? API.NAME_colorTemperatureDown : API.NAME_temperatureDown;
            temperatureTransitionProperty = isColor ? API.PNAME_colorTemperatureTransition : API.PNAME_temperatureTransition;
            actionTemperatureParameter = isColor ? SCRIPT_API.SAPIC.colorTemperatureParameter : SCRIPT_API.SAPIC.temperatureParameter;

            // The range runs from the light's CCT minimum to its maximum, cast to long, in steps
            // of 100. For example, 2700..6500 gives a range of 2700..6500 with step 100.
            cctRange = new DriverEntityValueRange((long)lightD.cct.min, (long)lightD.cct.max, 100);

            parent.Properties[temperatureRangeProperty] = new SOLNOTECProperty<DriverEntityValueRange>(parent, temperatureRangeProperty, null, null, temperatureUnits) { Value = cctRange };
            parent.Properties[temperatureProperty] = new SOLNOTECProperty<long>(parent, temperatureProperty, temperatureRangeProperty, null, temperatureUnits);

            parent.Properties[temperatureTransitionProperty] = new SOLNOTECProperty<LevelTransition>(parent, temperatureTransitionProperty);

            parent.Actions[actionTemperatureSet] = new SOLNOTECAction(parent, actionTemperatureSet);
            parent.Actions[actionTemperatureSet].AddParameter<long>(SCRIPT_API.SAPIC.actionLevelParameter, temperatureRangeProperty, null, null, false, false, temperatureUnits);
            parent.Actions[actionTemperatureSet].AddParameter<long>(SCRIPT_API.SAPIC.onTimeParameter, null, null, null, true, true, timeUnits);
            parent.Actions[actionTemperatureSet].Create(false, false);
            parent.Actions[actionTemperatureSet].onExecuted += handleAction_doCCT;

            parent.Actions[actionTemperatureUp] = new SOLNOTECAction(parent, actionTemperatureUp);
            parent.Actions[actionTemperatureUp].AddEnumParameter<CommandFunction>(SCRIPT_API.SAPIC.commandFunctionParameter, SCRIPT_API.SAPIC.commandFunctionDescription);
            parent.Actions[actionTemperatureUp].Create(false, false);
            parent.Actions[actionTemperatureUp].onExecuted += handleAction_temperatureUp;

            parent.Actions[actionTemperatureDown] = new SOLNOTECAction(parent, actionTemperatureDown);
            parent.Actions[actionTemperatureDown].AddEnumParameter<CommandFunction>(SCRIPT_API.SAPIC.commandFunctionParameter, SCRIPT_API.SAPIC.commandFunctionDescription);
            parent.Actions[actionTemperatureDown].Create(false, false);
            parent.Actions[actionTemperatureDown].onExecuted += handleAction_temperatureDown;
        }

        /// <summary>
        /// Handles step, start and stop for temperature up and down. Nothing happens while
        /// unlicensed, and while the light is off only stop is handled. Each step moves by the
        /// range's StepSize in the requested direction.
        /// </summary>
        private void doCctStep(string function, bool up)
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::doCctStep: {1} function: {2} up: {3} isOn: {4}", Globals.consoleHeading, lightD.Name, function, up, lightD.isOn));

            if (!parent.isLicensed)
                return;

            if (!lightD.isOn && function != SCRIPT_API.SAPIC.commandStop)
                return;

            long step = up ? (long)cctRange.StepSize.Value : -(long)cctRange.StepSize.Value;

            if (function == SCRIPT_API.SAPIC.commandStep)
            {
                double min = cctRange.Minimum ?? lightD.cct.min;
                // The new temperature is clamped into the range. For example, 6450 plus 100 with a
                // maximum of 6500 gives 6500. If the light is already at 6500, the value is
                // unchanged and nothing is sent.
                long newTemperature = (long)Math.Max(min, Math.Min(cctRange.Maximum ?? lightD.cct.max, (double)(temperature + step)));
                if (newTemperature == temperature)
                    return;

                handleAction_cctContinuous(newTemperature, null);
            }
            else if (function == SCRIPT_API.SAPIC.commandStart)
            {
                // Lights that have their own CCT ramp are told to ramp, and no local jog is
                // started.
                if (lightD.hasCCTRamp)
                {
                    if (up)
                        lightD.setCCTUp();
                    else
                        lightD.setCCTDown();
                    return;
                }

                double cctMin = cctRange.Minimum ?? lightD.cct.min;
                double cctMax = cctRange.Maximum ?? lightD.cct.max;

                // The number of steps needed to cross the range, capped at 1000. For example,
                // (6500 - 2700) / 100 gives 38. A step of 0 gives 0 steps.
                int stepCount = step != 0 ? (int)Math.Min(1000, Math.Abs((cctMax - cctMin) / step)) : 0;

                jogTimerStart(stepCount, () => jogTemperature(up, step, cctMin, cctMax));
            }
            else if (function == SCRIPT_API.SAPIC.commandStop)
            {
                if (lightD.hasCCTRamp)
                {
                    lightD.setCCTStop();
                    return;
                }
                stopJogTimer();
            }
        }

        /// <summary>
        /// Publishes the temperature only while the light is on, but always records it as the base
        /// for steps and fades. The tuning mode is always set to White.
        /// </summary>
        public void updateTemperature()
        {
            onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::updateTemperature: {1} temperature: {2} newTemperature: {3} isOn: {4} Min: {5} Max: {6} isLicensed: {7} isOn: {8}", Globals.consoleHeading, lightD.Name, temperature, lightD.T, lightD.isOn, cctRange.Minimum, cctRange.Maximum, parent.isLicensed, lightD.isOn));

            if (lightD.isOn)
                (parent.Properties[temperatureProperty] as SOLNOTECProperty<long>).Value = lightD.T;
            temperature = lightD.T;
            (parent.Properties[API.PNAME_tuningMode] as SOLNOTECProperty<LightTunableTuningMode>).Value = LightTunableTuningMode.White;
        }

        /// <summary>
        /// Sends a temperature with an optional fade in milliseconds. The transition is started
        /// from the recorded temperature. The new value is then published before lightD.setT sends
        /// it.
        /// </summary>
        private void handleAction_cctContinuous(long newTemperature, long? fadeTimeLong)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::handleAction_cctContinuous: {1} key: {2} newTemperature: {3} time: {4} isLicensed: {5}", Globals.consoleHeading, lightD.Name, temperatureProperty, newTemperature, SOLNOTECAction.getLongDisplay(fadeTimeLong), parent.isLicensed));

                handleAction_trigger(temperatureTransitionProperty, newTemperature, fadeTimeLong, temperature);

                lightD.T = (int) newTemperature;
                lightD.TT = fadeTimeLong.GetValueOrDefault();

                updateTemperature();

                lightD.setT();
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " Failed to set temperature.", ex);
            }
        }

        /// <summary>
        /// Applies the combined setLevel action. Hue, saturation and level are optional, and a
        /// temperature is read only on CCT lights. An exception is reported through onException.
        /// </summary>
        private void handleAction_setLevel(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            try
            {
                double? hue = SOLNOTECAction.getDoubleNull(argumentValues, SCRIPT_API.SAPIC.hueParameter);
                double? saturation = SOLNOTECAction.getDoubleNull(argumentValues, SCRIPT_API.SAPIC.saturationParameter);
                double? level = SOLNOTECAction.getDoubleNull(argumentValues, SCRIPT_API.SAPIC.deviceLevelParameter);
                long? colorTemperature = lightD.isCCT ? SOLNOTECAction.getLongNull(argumentValues, actionTemperatureParameter) : null;
                long? time = SOLNOTECAction.getLongNull(argumentValues, SCRIPT_API.SAPIC.onTimeParameter);

                if (parent.isTesting)
                {
                    string parameters = "hue: " + SOLNOTECAction.getDoubleDisplay(hue) + " saturation: " + SOLNOTECAction.getDoubleDisplay(saturation) + " level: " + SOLNOTECAction.getDoubleDisplay(level) + " temperature: " + SOLNOTECAction.getLongDisplay(colorTemperature) + " time: " + SOLNOTECAction.getLongDisplay(time) + " " + string.Format("isLicensed: {0}", parent.isLicensed);
                    onConsole?.Invoke(Globals.consoleHeading + lightD.Name + " CPLLCSDKDeviceLight::handleAction_setLevel: " + parameters + ".");
                }

                if (!parent.isLicensed)
                    return;

                if (!(parent.Properties[SOLNOTECProperty.property_available] as SOLNOTECProperty<bool>).Value)
                    return;

                // A request with an explicit time of 0 and level 0 while the light is off does
                // nothing. A missing time or level does not meet this test.
                if (time == 0 && level == 0 && !lightD.isOn)
                    return;

                using (parent.Entity.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // Warm dim is applied first, inside the same batch as the other changes.
                    bool? warmDim = lightD.hasWarmDim ? SOLNOTECAction.getBoolNull(argumentValues, SCRIPT_API.SAPIC.warmDimParameter) : null;
                    if (warmDim.HasValue)
                        setWarmDim(warmDim.Value);

                    // Same repeat rule as setContinuousLevel, with the key built from all five
                    // arguments. A repeated command that is still animating is applied without a
                    // fade.
                    string animationKey = string.Format("{0}:{1}:{2}:{3}:{4}", hue, saturation, level, colorTemperature, time);
                    if (time.GetValueOrDefault() > 0 && stillAnimating(animationKey))
                        time = 0;

                    lightD.TT = time.GetValueOrDefault();
                    // A missing level keeps the current intensity, which is sent with the other
                    // values.
                    lightD.I = level ?? lightD.I;

                    if (level.HasValue)
                        handleAction_trigger(API.PNAME_levelTransition, lightD.I, time, currentLevel);

                    if (level.HasValue)
                        beginAnimating(animationKey);

                    // The color branch runs only when there is no temperature. If both are given,
                    // the temperature branch wins and hue and saturation are ignored.
                    if ((hue.HasValue || saturation.HasValue) && !colorTemperature.HasValue)
                    {
                        if (hue.HasValue)
                            handleAction_trigger(API.PNAME_hueTransition, hue.Value, time, lightD.H);
                        if (saturation.HasValue)
                            handleAction_trigger(API.PNAME_saturationTransition, saturation.Value, time, lightD.S);

                        lightD.H = hue ?? lightD.H;
                        lightD.S = saturation ?? lightD.S;
                        lightD.setHSV();
                        doColorHSLevel();
                        doColorHSV();
                        updateIntensity();
                    }
                    else if (colorTemperature.HasValue)
                    {
                        handleAction_trigger(temperatureTransitionProperty, colorTemperature.Value, time, temperature);
                        lightD.T = (int)colorTemperature.Value;
                        lightD.setTV();
                        updateIntensity();
                        updateTemperature();
                    }
                    else
                    {
                        // With neither color nor temperature given, only the intensity is sent. It
                        // is confirmed when a level was supplied.
                        lightD.setI();
                        updateIntensity();
                        if (level.HasValue)
                            confirmLevel(level.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " Failed to handle action key: setLevel", ex);
            }
        }

        private void handleAction_warmDimUIOn(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            setWarmDim(true);
        }

        private void handleAction_warmDimUIOff(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            setWarmDim(false);
        }

        /// <summary>
        /// Sets saturation with an optional fade. Nothing happens while unlicensed. The transition
        /// starts from lightD.S, and the value is published before it is sent.
        /// </summary>
        private void handleAction_setSaturation(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            try
            {
                if (!parent.isLicensed)
                    return;

                double saturation = SOLNOTECAction.getDouble(argumentValues, SCRIPT_API.SAPIC.actionLevelParameter);
                long? colorTime = SOLNOTECAction.getLongNull(argumentValues, SCRIPT_API.SAPIC.onTimeParameter);

                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::handleAction: {1} key: {2} value: {3} time: {4} isLicensed: {5}", Globals.consoleHeading, lightD.Name, API.NAME_setSaturation, SOLNOTECAction.getDoubleDisplay(saturation), SOLNOTECAction.getLongDisplay(colorTime), parent.isLicensed));

                handleAction_trigger(API.PNAME_saturationTransition, saturation, colorTime, lightD.S);

                lightD.S = saturation;
                lightD.TT = colorTime.GetValueOrDefault();

                doColorHSV();
                lightD.setS();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLight::handleAction_doC3 failed", ex);
            }
        }

        /// <summary>
        /// Sets hue with an optional fade. Nothing happens while unlicensed. The transition starts
        /// from lightD.H, and the value is published before it is sent.
        /// </summary>
        private void handleAction_setHue(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            try
            {
                if (!parent.isLicensed)
                    return;

                double hue = SOLNOTECAction.getDouble(argumentValues, SCRIPT_API.SAPIC.actionLevelParameter);
                long? colorTime = SOLNOTECAction.getLongNull(argumentValues, SCRIPT_API.SAPIC.onTimeParameter);

                onConsole?.Invoke(string.Format("CPLLCSDKDeviceLight::handleAction_setColorHSLevel: {0} key: {1} hue: {2} colorTime: {3} isLicensed: {4}", lightD.Name, API.NAME_setHue, SOLNOTECAction.getDoubleDisplay(hue), SOLNOTECAction.getLongDisplay(colorTime), parent.isLicensed));

                handleAction_trigger(API.PNAME_hueTransition, hue, colorTime, lightD.H);

                lightD.H = hue;
                lightD.TT = colorTime.GetValueOrDefault();

                doColorHSLevel();
                lightD.setH();
            }
            catch (System.Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " Failed to handle action key: hue", ex);
            }
        }

        /// <summary>
        /// Switches between color and white. Modes that determineTuningModes does not list are
        /// ignored. The switch resends the light's current color or temperature and intensity with
        /// a transition time of 0, then publishes the new mode.
        /// </summary>
        private void handleAction_setTuningMode(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            try
            {
                LightTunableTuningMode mode = SOLNOTECAction.getType<LightTunableTuningMode>(argumentValues, SCRIPT_API.SAPIC.tuningModeParameter);

                onConsole?.Invoke(string.Format("{0} CPLLCSDKDeviceLight::handleAction_setTuningMode: {1} key: {2} mode: {3} isLicensed: {4}", Globals.consoleHeading, lightD.Name, API.NAME_setTuningMode, mode, parent.isLicensed));

                if (!parent.isLicensed || !determineTuningModes().Contains(mode))
                    return;

                if (mode == LightTunableTuningMode.Color)
                    lightD.setHSV(lightD.H, lightD.S, lightD.I, 0);
                else
                    lightD.setTV(lightD.T, lightD.I, 0);

                (parent.Properties[API.PNAME_tuningMode] as SOLNOTECProperty<LightTunableTuningMode>).Value = mode;
            }
            catch (System.Exception ex)
            {
                onException?.Invoke(Globals.consoleHeading + lightD.Name + " Failed to handle action key: setTuningMode", ex);
            }
        }

        /// <summary>
        /// Ignored while the light is unavailable or unlicensed. Otherwise it passes the level and
        /// optional time to setContinuousLevel.
        /// </summary>
        private void handleAction_setContinuousLevel(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            try
            {
                if (!(parent.Properties[SOLNOTECProperty.property_available] as SOLNOTECProperty<bool>).Value || !parent.isLicensed)
                    return;

                double intensity = SOLNOTECAction.getDouble(argumentValues, SCRIPT_API.SAPIC.actionLevelParameter);
                long? time = SOLNOTECAction.getLongNull(argumentValues, SCRIPT_API.SAPIC.onTimeParameter);

                setContinuousLevel(intensity, time);
            }
            catch (System.Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLight::handleAction_setContinuousLevel failed", ex);
            }
        }

        private void handleAction_levelUp(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            // The command function argument is turned into a string and compared with the
            // commandStep, commandStart and commandStop values.
            doContinuousLevelStep(argumentValues[SCRIPT_API.SAPIC.commandFunctionParameter].ToString(), true);
        }

        private void handleAction_levelDown(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            doContinuousLevelStep(argumentValues[SCRIPT_API.SAPIC.commandFunctionParameter].ToString(), false);
        }

        private void handleAction_levelUIOn(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            setLevelBinary(true);
        }

        private void handleAction_levelUIOff(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            setLevelBinary(false);
        }

        /// <summary>
        /// Ignored while unlicensed. Otherwise it passes the temperature and optional time to
        /// handleAction_cctContinuous.
        /// </summary>
        private void handleAction_doCCT(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            if (!parent.isLicensed)
                return;

            long level = SOLNOTECAction.getLong(argumentValues, SCRIPT_API.SAPIC.actionLevelParameter);
            long? time = SOLNOTECAction.getLongNull(argumentValues, SCRIPT_API.SAPIC.onTimeParameter);

            handleAction_cctContinuous(level, time);
        }

        private void handleAction_temperatureUp(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            // Same string conversion as for levelUp, here for a temperature step, start or stop.
            doCctStep(argumentValues[SCRIPT_API.SAPIC.commandFunctionParameter].ToString(), true);
        }

        private void handleAction_temperatureDown(string key, IDictionary<string, DriverEntityValue> argumentValues)
        {
            doCctStep(argumentValues[SCRIPT_API.SAPIC.commandFunctionParameter].ToString(), false);
        }
    }
}
