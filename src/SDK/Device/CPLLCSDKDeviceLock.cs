/*
 * Exposes a lock device object to the driver entity model: it registers properties, actions and
 * events on the owner's dictionaries, turns action calls into device calls, and pushes device
 * state back into those properties. Link wires actions and events, raises the definition-changed
 * event and runs Update, which reads properties that establishProperties creates, so
 * establishProperties has to run first. Lock and unlock commands go through startMoving, which
 * records the target state under actingLock and arms a timeout timer plus a timer bound to Update.
 * Update maps the device flags to a LockState and calls stateReached, which compares the observed
 * state with the pending target to choose a remote or local lock event. User management checks
 * license, PIN, capacity and schedule, calls the device, mirrors the result into the local users
 * list, and republishes the users property only when a serialized snapshot changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Behaviors;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Device
{
    using Behaviors = Crestron.DeviceDrivers.EntityModel.Behaviors;
    public partial class CPLLCSDKDeviceLock : ICPLLCDevice
    {
        /// <summary>
        /// Backing delegate for onConsole. establishActions and establishUserActions hand this
        /// field straight to the actions, so they receive it whatever the testing flag says.
        /// </summary>
        Action<String> consoleHandler;
        public Action<string> onConsole
        {
            get
            {
                // With an owner present and isTesting false this returns null, so every
                // onConsole?.Invoke call in the class logs nothing; with no owner, the `?? true`
                // makes the check pass and the handler is returned.
                if (!(ownerReference?.isTesting ?? true)) return null;
                return consoleHandler;
            }
            set
            {
                consoleHandler = value;
            }
        }
        /// <summary>
        /// Called from every catch block here and also attached to several actions; exceptions are
        /// reported through it and not rethrown.
        /// </summary>
        public Action<String, Exception> onException;
        public Action<Boolean> onStateChanged;
        public Action<Boolean> onMoving;
        internal SOLNOTECLockDevice _device { get; set; }
        /// <summary>
        /// Supplies the Properties, Actions and Events dictionaries, the licensing flag and
        /// start/stop of polling that every method below depends on.
        /// </summary>
        internal ICPLLCOwner ownerReference { get; set; }
        internal CPLLCSDKDeviceSettings settings { get; set; }

        /// <summary>
        /// Timer bound to Update. Each startMoving disposes and replaces it, and Dispose disposes
        /// it; stopMoving leaves it alone.
        /// </summary>
        SOLNOTECTimer movingTimer;
        /// <summary>
        /// True from a lock/unlock command until stateReached sees the target state, the timeout
        /// fires, or Update cancels it. Read and written only under actingLock.
        /// </summary>
        Boolean _isActing;
        /// <summary>
        /// Target of the pending command: true for lock, false for unlock, null when nothing is
        /// pending.
        /// </summary>
        Boolean? _actedState;
        /// <summary>
        /// Last state that stateReached recorded for event reporting; null until the first poll
        /// with tracking, which only seeds it and raises no event.
        /// </summary>
        Boolean? _actedMovingState;
        /// <summary>
        /// Set 30 seconds after a command; stateReached treats a pending command past this moment
        /// as not pending.
        /// </summary>
        DateTime _actedExpiration;
        /// <summary>
        /// Timeout timer of the current command. stopMoving compares against it to ignore callbacks
        /// from timers a later command has replaced.
        /// </summary>
        SOLNOTECTimer _actedTimer;
        /// <summary>
        /// Guards the acting fields and both timers against concurrent timer callbacks, action
        /// handlers and Dispose.
        /// </summary>
        readonly Object actingLock = new Object();
        /// <summary>
        /// Set by Dispose; once true, startMoving returns before creating any new timer.
        /// </summary>
        Boolean _disposing;

        /// <summary>
        /// Takes its settings object from the owner and clears hasUi on that shared settings
        /// object.
        /// </summary>
        public CPLLCSDKDeviceLock(ICPLLCOwner owner, SOLNOTECLockDevice device)
        {
            ownerReference = owner;
            settings = owner.Settings;
            _device = device;

            settings.hasUi = false;
        }

        /// <summary>
        /// Arms the state machine after a lock or unlock command has been sent: marks a pending
        /// target, sets a 30 second expiry, and replaces both timers under the lock so no timer
        /// from an earlier command is left running.
        /// </summary>
        void startMoving(Boolean state)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.startMoving(isOn: {state}, movingTimeoutMs: {250})");
            lock (actingLock)
            {
                // Once disposed, a late command must not recreate timers that Dispose has already
                // released.
                if (_disposing) return;
                _isActing = true;
                _actedState = state;
                _actedExpiration = DateTime.UtcNow.AddSeconds(30);
                _actedTimer?.Dispose();
                // The variable is declared before the timer is built so the lambda captures the
                // timer itself; stopMoving then receives the instance that fired and can tell
                // whether it is still the current one.
                SOLNOTECTimer timer = null;
                timer = new SOLNOTECTimer(() => stopMoving(timer, "timeout"), 30d, false, false);
                _actedTimer = timer;
                movingTimer?.Dispose();
                movingTimer = new SOLNOTECTimer(Update, 250, false, true);

            }
        }

        /// <summary>
        /// Clears the pending command. A null timer (from Update on unavailable or jammed) clears
        /// unconditionally; a non-null timer clears only if it is still _actedTimer.
        /// </summary>
        void stopMoving(SOLNOTECTimer timer, string comment)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.stopMoving(comment: {comment}, isActing: {_isActing}, actedState: {_actedState})");
            lock (actingLock)
            {
                // Example: lock at t=0 creates timer T1; unlock at t=5 disposes T1 and creates T2.
                // If T1's callback still runs, T1 != T2 and it returns, so the unlock stays
                // pending.
                if (timer != null && timer != _actedTimer) return;
                _isActing = false;
                _actedState = null;
                _actedTimer?.Dispose();
                _actedTimer = null;
            }
        }

        /// <summary>
        /// Called by Update on every poll where the device is idle. It closes a pending command
        /// once the device shows its target, and writes a lockEvent when tracking is supported and
        /// the state is new or came from a command.
        /// </summary>
        void stateReached(Boolean state)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.stateReached(state: {state}, movingState: {_actedMovingState}, isActing: {_isActing})");
            Boolean acting;
            lock (actingLock)
            {
                acting = _isActing;
                // A command older than its 30 second expiry no longer counts, so the state is
                // handled as a local change and the stale target is cleared below.
                if (acting && DateTime.UtcNow >= _actedExpiration)
                {
                    acting = false;
                }
                // The device is idle but not yet at the target (for example, unlock sent and the
                // device still reads locked); return without clearing so a later poll can confirm
                // it.
                if (acting && _actedState.HasValue && state != _actedState.Value) return;

                // From here the pending command is resolved, either reached or expired, so the
                // flag, target and timeout timer are all released.
                _isActing = false;
                _actedState = null;
                _actedTimer?.Dispose();
                _actedTimer = null;
                // The lockEvent property exists only when hasTracking is set, so without tracking
                // there is nothing more to do.
                if (!_device.hasTracking) return;
                // The first observation only seeds the remembered state; no event is raised for
                // the state found at startup.
                if (!acting && !_actedMovingState.HasValue)
                {
                    _actedMovingState = state;
                    return;
                }
                // A poll that repeats the remembered state without a command is not a change. A
                // confirmed command still passes this check and reports even when the state was
                // already the same.
                if (!acting && _actedMovingState == state) return;
                _actedMovingState = state;

            }
            // Example: setLock leads to startMoving(true); a later idle poll with isOn true finds
            // acting with target true and reports LockedRemotely. A manual unlock seen later has
            // acting false and remembered true, so it reports Unlocked. The property is written
            // after the lock is released.
            var reportedState = acting ? (
                state ? LockEventType.LockedRemotely : LockEventType.UnlockedRemotely
            ) : (
                state ? LockEventType.Locked : LockEventType.Unlocked
            );
            ((SOLNOTECProperty<LockEvent>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockEvent]).Value = new LockEvent(reportedState, null);
        }

        /// <summary>
        /// Both the owner license and the deviceLicensed property must be true. Update sets that
        /// property to isAvailable, so an unavailable device also makes every action answer with a
        /// failure code.
        /// </summary>
        Boolean isLicensed => ownerReference.isLicensed && ((SOLNOTECProperty<Boolean>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.deviceLicensed]).Value;

        /// <summary>
        /// Converts a device range into the SDK range type. The step is raised to at least 1, so a
        /// step of 0 is published as 1.
        /// </summary>
        static DriverEntityValueRange SOLNOTECRangeToDriverRange(SOLNOTECRange range) => new DriverEntityValueRange((long)range.min, (long)range.max, (long)Math.Max(1, range.step));

        /// <summary>
        /// Clamps an incoming value into [min, max] and does not snap it to the step. Example: min
        /// 0, max 180; 300 gives 180 and -5 gives 0.
        /// </summary>
        static long SOLNOTECDriverRangeToValue(long value, SOLNOTECRange range) => (long)Math.Max(range.min, Math.Min(range.max, value));

        /// <summary>
        /// Copies the device's current configuration into the matching properties. Each write is
        /// guarded by the same capability flag that created the property in establishProperties,
        /// because otherwise that property was never added. Update calls it on each poll, and each
        /// configuration action calls it after changing the device.
        /// </summary>
        void Configuration()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.Configuration(autoLockEnabled: {_device.autoLockEnabled}, autoLockDelay: {_device.autoLockDelay.value}, privacyModeEnabled: {_device.privacyModeEnabled}, wrongPinCodeLimit: {_device.wrongPinCodeLimit.value}, volume: {_device.volume.value})");
            if (_device.hasAutoLock)
            {
                ((SOLNOTECProperty<Boolean>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.autoLockEnabled]).Value = _device.autoLockEnabled;
                ((SOLNOTECProperty<Int64>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.autoLockDelay]).Value = (long)_device.autoLockDelay.value;
            }
            if (_device.hasPrivacyMode)
            {
                ((SOLNOTECProperty<Boolean>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.privacyMode]).Value = _device.privacyModeEnabled;
            }
            if (_device.hasPinCodes)
            {
                ((SOLNOTECProperty<Int64>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.wrongPinCodeLimit]).Value = (long)_device.wrongPinCodeLimit.value;
            }
            if (_device.hasVolume)
            {
                ((SOLNOTECProperty<Int64>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.volume]).Value = (long)_device.volume.value;
            }
        }

        #region ICPLLCDevice

        /// <summary>
        /// Registers actions and events, then raises the definition-changed event so the entity
        /// sees them, then runs Update once to fill the initial state. Any failure is logged
        /// through onException and stops the remaining steps.
        /// </summary>
        public void Link()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.Link(isTesting: {settings.isTesting})");
            try
            {
                establishActions();
                establishEvents();
                ownerReference.Entity.RaiseDefinitionChangedEvent();
                Update();
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} initialization failed", ex);
            }
        }

        /// <summary>
        /// Sets deviceLicensed to the license state only if the device is available; the next
        /// Update with the owner licensed overwrites it with isAvailable.
        /// </summary>
        public void licenseStateChanged(Boolean state)
        {
            ((SOLNOTECProperty<Boolean>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.deviceLicensed]).Value = state && _device.isAvailable;
        }

        /// <summary>
        /// Stops owner polling first, then under the lock marks the object as disposing and
        /// releases both timers, so startMoving cannot arm new ones afterwards.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name} in disposing mode");
            ownerReference.stopPolling();
            lock (actingLock)
            {
                _disposing = true;
                _isActing = false;
                _actedState = null;
                movingTimer?.Dispose();
                _actedTimer?.Dispose();
                movingTimer = null;
                _actedTimer = null;
            }
        }

        /// <summary>
        /// Runs the owner's extension sequence for attributes (begin, add a loading step, standard
        /// prompts, end with the supplied apply function); errors are logged rather than rethrown.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($@"{logPrefix}{_device.Name}.establishAttributes(isTesting: {ownerReference.isTesting}, Model: {_device.Model}, ID: {_device.ID}, ownerReference: {ownerReference})");

                ownerReference.beginExtension(false, false);
                ownerReference.nd.addStep("loading attributes");

                ownerReference.standardPromptsExtension();
                ownerReference.endExtension(func);
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} attributes setup failed", ex);
            }
        }

        public void RetrieveAttributes()
        {
        }

        /// <summary>
        /// Creates the properties the rest of the class reads. deviceLicensed, deviceOnline and
        /// lockState always exist; the others depend on the device's capability flags, which
        /// Configuration, Update and the actions check the same way.
        /// </summary>
        public void establishProperties()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.establishProperties(ownerReference: {ownerReference})");

            ownerReference.Properties[CPLLCSDKDefinitions.Properties.deviceLicensed] = new SOLNOTECProperty<Boolean>(ownerReference, CPLLCSDKDefinitions.Properties.deviceLicensed, null) { Value = true };
            ownerReference.Properties[CPLLCSDKDefinitions.Properties.deviceOnline] = new SOLNOTECProperty<Boolean>(ownerReference, CPLLCSDKDefinitions.Properties.deviceOnline, null) { Value = true };
            // Starts without a value; Update sets Locked, Unlocked, Locking, Unlocking or Jammed.
            ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState] = new SOLNOTECProperty<LockState?>(ownerReference, CPLLCSDKDefinitions.Properties.lockState, null);

            if (_device.hasAutoLock)
            {
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.autoLockEnabled] = new SOLNOTECProperty<Boolean>(ownerReference, CPLLCSDKDefinitions.Properties.autoLockEnabled, null);
            }
            if (_device.hasPrivacyMode)
            {
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.privacyMode] = new SOLNOTECProperty<Boolean>(ownerReference, CPLLCSDKDefinitions.Properties.privacyMode, null);
            }
            if (_device.hasTracking)
            {
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockEvent] = new SOLNOTECProperty<LockEvent>(ownerReference, CPLLCSDKDefinitions.Properties.lockEvent, null);
                // Lists exactly the four event types that stateReached can produce.
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockEventSupport] = new SOLNOTECProperty<ICollection<LockEventType>>(ownerReference, CPLLCSDKDefinitions.Properties.lockEventSupport, null)
                {
                    Value = new List<LockEventType>()
                    {
                        LockEventType.Locked,
                        LockEventType.LockedRemotely,
                        LockEventType.Unlocked,
                        LockEventType.UnlockedRemotely,
                    }
                };
            }
            if (_device.hasAutoLock)
            {
                // The range property is created before the value property, which names it by key
                // as its range.
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.autoLockDelayRange] = new SOLNOTECProperty<DriverEntityValueRange>(ownerReference, CPLLCSDKDefinitions.Properties.autoLockDelayRange, null)
                {
                    Value = SOLNOTECRangeToDriverRange(_device.autoLockDelay)
                };
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.autoLockDelay] = new SOLNOTECProperty<Int64>(ownerReference, CPLLCSDKDefinitions.Properties.autoLockDelay, CPLLCSDKDefinitions.Properties.autoLockDelayRange);
            }
            if (_device.hasPinCodes)
            {
                // Published as false here; nothing else in this class changes it.
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.wrongPinCodeLock] = new SOLNOTECProperty<Boolean>(ownerReference, CPLLCSDKDefinitions.Properties.wrongPinCodeLock, null) { Value = false };
                // Range property first, then the value property that refers to it by key.
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.wrongPinCodeLimitRange] = new SOLNOTECProperty<DriverEntityValueRange>(ownerReference, CPLLCSDKDefinitions.Properties.wrongPinCodeLimitRange, null)
                {
                    Value = SOLNOTECRangeToDriverRange(_device.wrongPinCodeLimit)
                };
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.wrongPinCodeLimit] = new SOLNOTECProperty<Int64>(ownerReference, CPLLCSDKDefinitions.Properties.wrongPinCodeLimit, CPLLCSDKDefinitions.Properties.wrongPinCodeLimitRange);

                // User properties are only meaningful when PIN codes are supported; this also
                // publishes the initial user list.
                establishUserProperties();
            }
            if (_device.hasVolume)
            {
                // Same range-then-value order as the other configurable values.
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.volumeRange] = new SOLNOTECProperty<DriverEntityValueRange>(ownerReference, CPLLCSDKDefinitions.Properties.volumeRange, null) { Value = SOLNOTECRangeToDriverRange(_device.volume) };
                ownerReference.Properties[CPLLCSDKDefinitions.Properties.volume] = new SOLNOTECProperty<Int64>(ownerReference, CPLLCSDKDefinitions.Properties.volume, CPLLCSDKDefinitions.Properties.volumeRange);
            }
        }

        /// <summary>
        /// Registers the entity actions and wires each to its handler. setLock and setUnlock are
        /// always present; the rest follow the device capability flags.
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.establishActions(ownerReference: {ownerReference})");
            // If setLock already exists, the whole registration has run before, so repeated Link
            // calls skip it instead of subscribing handlers twice.
            if (ownerReference.Actions.ContainsKey(CPLLCSDKDefinitions.Actions.setLock)) return;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setLock] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.setLock, null);
            // The delegate is captured as it is now; a later assignment to onConsole does not
            // reach this action. Unlike the user actions, these two subscribe with += instead of
            // replacing.
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setLock].onConsole += consoleHandler;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setLock].onException += onException;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setLock].AddReturn<LockErrorCode>(null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setLock].Create(false, false);
            // The handler is attached after Create; it reports its result through the action's
            // returnedValue.
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setLock].onExecuted += actionExecuteSetLock;

            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setUnlock] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.setUnlock, null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setUnlock].onConsole += consoleHandler;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setUnlock].onException += onException;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setUnlock].AddReturn<LockErrorCode>(null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setUnlock].Create(false, false);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setUnlock].onExecuted += actionExecuteSetUnlock;

            if (_device.hasAutoLock)
            {
                // The configuration actions below get no console or exception handlers, unlike
                // setLock and setUnlock.
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLock] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.setAutoLock, null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLock].AddParameter<Boolean>(CPLLCSDKDefinitions.Parameters.autoLockEnabledValue, null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLock].AddReturn<LockErrorCode>(null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLock].Create(false, false);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLock].onExecuted += actionExecuteSetAutoLock;

                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLockDelay] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.setAutoLockDelay, null);
                // The delay parameter is tied to the autoLockDelayRange property and labelled in
                // seconds; the handler clamps it to the device range again.
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLockDelay].AddParameter<Int64>(CPLLCSDKDefinitions.Parameters.autoLockDelayValue, CPLLCSDKDefinitions.Properties.autoLockDelayRange, null, null, false, false, "seconds");
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLockDelay].AddReturn<LockErrorCode>(null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLockDelay].Create(false, false);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLockDelay].onExecuted += actionExecuteSetAutoLockDelay;
            }
            if (_device.hasPrivacyMode)
            {
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setPrivacyMode] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.setPrivacyMode, null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setPrivacyMode].AddParameter<Boolean>(CPLLCSDKDefinitions.Parameters.privacyModeOn, null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setPrivacyMode].AddReturn<LockErrorCode>(null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setPrivacyMode].Create(false, false);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setPrivacyMode].onExecuted += actionExecuteSetPrivacyMode;
            }
            if (_device.hasPinCodes)
            {
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setWrongPinCodeLimit] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.setWrongPinCodeLimit, null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setWrongPinCodeLimit].AddParameter<Int64>(CPLLCSDKDefinitions.Parameters.wrongPinCodeLimitValue, CPLLCSDKDefinitions.Properties.wrongPinCodeLimitRange);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setWrongPinCodeLimit].AddReturn<LockErrorCode>(null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setWrongPinCodeLimit].Create(false, false);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setWrongPinCodeLimit].onExecuted += actionExecuteSetWrongPinCodeLimit;

                // Add, remove and modify user actions exist only on devices with PIN codes.
                establishUserActions();
            }
            if (_device.hasVolume)
            {
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setVolume] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.setVolume, null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setVolume].AddParameter<Int64>(CPLLCSDKDefinitions.Parameters.volumeValue, CPLLCSDKDefinitions.Properties.volumeRange);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setVolume].AddReturn<LockErrorCode>(null);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setVolume].Create(false, false);
                ownerReference.Actions[CPLLCSDKDefinitions.Actions.setVolume].onExecuted += actionExecuteSetVolume;
            }
        }

        void actionExecuteIsOn(Boolean isOn)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteIsOn(isOn: {_device.isOn}, isMoving: {_device.isMoving}, state: {isOn}, isLicensed: {ownerReference.isLicensed})");
            _device.isOn = isOn;
            ((SOLNOTECProperty<LockState?>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState]).Value = _device.isOn ? LockState.Locked : LockState.Unlocked;
            onConsole?.Invoke($@"Lock isOn: {_device.isOn} state: {((SOLNOTECProperty<LockState?>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState]).Value}");
        }

        /// <summary>
        /// Sends a lock command. The return code is set before the license check, so a refused call
        /// answers LOCK_OTHER; LOCK_SUCCEEDED means only that the command was sent, and the real
        /// outcome shows up later through lockState and lockEvent.
        /// </summary>
        void actionExecuteSetLock(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteSetLock()");
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setLock].returnedValue = isLicensed ? LockErrorCode.LOCK_SUCCEEDED : LockErrorCode.LOCK_OTHER;
            if (!isLicensed) return;
            _device.setLock();
            // Marks lock as the pending target so the confirming poll reports LockedRemotely
            // rather than Locked.
            startMoving(true);
        }

        /// <summary>
        /// Same flow as lock with the unlock target, so confirmation reports UnlockedRemotely.
        /// </summary>
        void actionExecuteSetUnlock(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteSetUnlock()");
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setUnlock].returnedValue = isLicensed ? LockErrorCode.LOCK_SUCCEEDED : LockErrorCode.LOCK_OTHER;
            if (!isLicensed) return;
            _device.setUnlock();
            startMoving(false);
        }

        /// <summary>
        /// The parameter is read before the license check, but the device is only changed when
        /// licensed. The local field is set before the device call so that Configuration
        /// republishes the new value right away.
        /// </summary>
        void actionExecuteSetAutoLock(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteSetAutoLock()");
            var autoLockEnabled = SOLNOTECAction.getBool(parameters, CPLLCSDKDefinitions.Parameters.autoLockEnabledValue);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLock].returnedValue = isLicensed ? LockErrorCode.LOCK_SUCCEEDED : LockErrorCode.LOCK_OTHER;
            if (!isLicensed) return;
            _device.autoLockEnabled = autoLockEnabled;
            _device.setAutoLock(autoLockEnabled);
            Configuration();
        }
        /// <summary>
        /// Clamps the requested delay into the device's range before storing it locally, sending
        /// it, and republishing the configuration.
        /// </summary>
        void actionExecuteSetAutoLockDelay(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteSetAutoLockDelay()");

            // Example: range 0 to 180 and a request of 500 stores and sends 180.
            var autoLockDelayValue = SOLNOTECDriverRangeToValue(SOLNOTECAction.getLong(parameters, CPLLCSDKDefinitions.Parameters.autoLockDelayValue), _device.autoLockDelay);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setAutoLockDelay].returnedValue = isLicensed ? LockErrorCode.LOCK_SUCCEEDED : LockErrorCode.LOCK_OTHER;
            if (!isLicensed) return;
            _device.autoLockDelay.value = autoLockDelayValue;
            _device.setAutoLockDelay(autoLockDelayValue);
            Configuration();
        }

        /// <summary>
        /// Same pattern as auto-lock: read the flag, answer by license, update the local field,
        /// call the device, republish.
        /// </summary>
        void actionExecuteSetPrivacyMode(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteSetPrivacyMode()");
            var privacyModeState = SOLNOTECAction.getBool(parameters, CPLLCSDKDefinitions.Parameters.privacyModeOn);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setPrivacyMode].returnedValue = isLicensed ? LockErrorCode.LOCK_SUCCEEDED : LockErrorCode.LOCK_OTHER;
            if (!isLicensed) return;
            _device.privacyModeEnabled = privacyModeState;
            _device.setPrivacyMode(privacyModeState);
            Configuration();
        }

        /// <summary>
        /// The limit is clamped into the device's wrongPinCodeLimit range before being stored and
        /// sent.
        /// </summary>
        void actionExecuteSetWrongPinCodeLimit(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteSetWrongPinCodeLimit()");
            var wrongPinCodeLimit = SOLNOTECDriverRangeToValue(SOLNOTECAction.getLong(parameters, CPLLCSDKDefinitions.Parameters.wrongPinCodeLimitValue), _device.wrongPinCodeLimit);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setWrongPinCodeLimit].returnedValue = isLicensed ? LockErrorCode.LOCK_SUCCEEDED : LockErrorCode.LOCK_OTHER;
            if (!isLicensed) return;
            _device.wrongPinCodeLimit.value = wrongPinCodeLimit;
            _device.setWrongPinCodeLimit(wrongPinCodeLimit);
            Configuration();
        }

        /// <summary>
        /// The volume is clamped into the device's volume range before being stored and sent.
        /// </summary>
        void actionExecuteSetVolume(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.actionExecuteSetVolume()");
            var volume = SOLNOTECDriverRangeToValue(SOLNOTECAction.getLong(parameters, CPLLCSDKDefinitions.Parameters.volumeValue), _device.volume);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.setVolume].returnedValue = isLicensed ? LockErrorCode.LOCK_SUCCEEDED : LockErrorCode.LOCK_OTHER;
            if (!isLicensed) return;
            _device.volume.value = volume;
            _device.setVolume(volume);
            Configuration();
        }

        /// <summary>
        /// Builds a user from the action parameters: a missing name becomes an empty string, a
        /// missing enabled flag becomes true, and a missing schedule stays null.
        /// </summary>
        object actionAddUser(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            var user = new SOLNOTECLockUser()
            {
                name = SOLNOTECAction.getType<String>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserUserName) ?? string.Empty,
                enabled = SOLNOTECAction.getType<Boolean?>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserEnabled).GetValueOrDefault(true),
                schedule = SOLNOTECScheduleFromSDKSchedule(SOLNOTECAction.getType<EntryUserManagementSchedule>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserSchedule))
            };
            var error = addUser(user, SOLNOTECAction.getType<String>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserPin));
            // The new id is returned only on Ok; addUser requires the device call to have filled
            // user.id.
            return new EntryUserManagementAddUserResult(error == EntryUserManagementErrorCode.Ok ? user.id : null, error);
        }

        /// <summary>
        /// Returns the error code boxed as the action's result.
        /// </summary>
        object actionRemoveUser(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            return removeUser(SOLNOTECAction.getType<String>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementRemoveUserUserId));
        }

        /// <summary>
        /// The user id comes from the remove-user parameter key and the other values from the
        /// add-user keys, matching the parameters registered for modify in establishUserActions. A
        /// null for name, PIN, schedule or enabled leaves that field unchanged in modifyUser.
        /// </summary>
        object actionModifyUser(String identifier, IDictionary<String, DriverEntityValue> parameters)
        {
            return modifyUser(
                SOLNOTECAction.getType<String>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementRemoveUserUserId),
                SOLNOTECAction.getType<String>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserUserName),
                SOLNOTECAction.getType<String>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserPin),
                SOLNOTECScheduleFromSDKSchedule(SOLNOTECAction.getType<EntryUserManagementSchedule>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserSchedule)),
                SOLNOTECAction.getType<Boolean?>(parameters, CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserEnabled));
        }

        /// <summary>
        /// Publishes the user management capabilities (PIN length range, maximum users, supported
        /// access types) and creates the users property, which updateUserProperties fills.
        /// </summary>
        void establishUserProperties()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.establishUserProperties(users: {_device.users.Count}, maxUsers: {_device.maxUsers})");

            ownerReference.Properties[CPLLCSDKDefinitions.Properties.entryUserManagementPincodeLengthRange] = new SOLNOTECProperty<DriverEntityValueRange>(ownerReference, CPLLCSDKDefinitions.Properties.entryUserManagementPincodeLengthRange, null) { Value = SOLNOTECRangeToDriverRange(_device.pinLength) };
            ownerReference.Properties[CPLLCSDKDefinitions.Properties.entryUserManagementMaxUsers] = new SOLNOTECProperty<Int64>(ownerReference, CPLLCSDKDefinitions.Properties.entryUserManagementMaxUsers, null) { Value = _device.maxUsers };
            // Access types are mapped by name with Enum.Parse; a device access value with no SDK
            // enum member of the same name throws ArgumentException here.
            ownerReference.Properties[CPLLCSDKDefinitions.Properties.entryUserManagementAccessTypeSupport] = new SOLNOTECProperty<ICollection<EntryUserManagementAccessType>>(ownerReference, CPLLCSDKDefinitions.Properties.entryUserManagementAccessTypeSupport, null) { Value = _device.scheduleTypes.Select(CPLLCSDKDeviceLock.SOLNOTECAccessToSDKAccess).ToList() };
            ownerReference.Properties[CPLLCSDKDefinitions.Properties.entryUserManagementUsers] = new SOLNOTECProperty<ICollection<EntryUserManagementUser>>(ownerReference, CPLLCSDKDefinitions.Properties.entryUserManagementUsers, null);

            updateUserProperties();
        }

        /// <summary>
        /// Registers add, remove and modify user actions. The console, exception and execute hooks
        /// are assigned with =, replacing any earlier handler instead of adding one.
        /// </summary>
        void establishUserActions()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.establishUserActions()");
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.entryUserManagementAddUser, null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].onConsole = consoleHandler;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].onException = onException;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].AddParameter<String>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserUserName, null, null, null, true, false);
            // The PIN parameter is tied to the PIN length range property published in
            // establishUserProperties.
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].AddParameter<String>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserPin, CPLLCSDKDefinitions.Properties.entryUserManagementPincodeLengthRange);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].AddParameter<EntryUserManagementSchedule>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserSchedule, null, null, null, true, false);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].AddParameter<Boolean>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserEnabled, null, null, null, true, false);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].AddReturn<EntryUserManagementAddUserResult>(null);

            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].Create(false, false);
            // The handler returns its result object instead of setting returnedValue as the lock
            // actions do.
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementAddUser].onExecute = actionAddUser;

            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser, null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser].onConsole = consoleHandler;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser].onException = onException;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser].AddParameter<String>(CPLLCSDKDefinitions.Parameters.entryUserManagementRemoveUserUserId, null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser].AddReturn<EntryUserManagementErrorCode>(null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser].Create(false, false);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementRemoveUser].onExecute = actionRemoveUser;

            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser] = new SOLNOTECAction(ownerReference, CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser, null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].onConsole = consoleHandler;
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].onException = onException;
            // Modify identifies the user with the same parameter key that remove uses.
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].AddParameter<String>(CPLLCSDKDefinitions.Parameters.entryUserManagementRemoveUserUserId, null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].AddParameter<String>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserUserName, null, null, null, true, true);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].AddParameter<String>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserPin, CPLLCSDKDefinitions.Properties.entryUserManagementPincodeLengthRange, null, null, false, true);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].AddParameter<EntryUserManagementSchedule>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserSchedule, null, null, null, true, true);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].AddParameter<Boolean>(CPLLCSDKDefinitions.Parameters.entryUserManagementAddUserEnabled, null, null, null, true, true);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].AddReturn<EntryUserManagementErrorCode>(null);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].Create(false, false);
            ownerReference.Actions[CPLLCSDKDefinitions.Actions.entryUserManagementModifyUser].onExecute = actionModifyUser;
        }


        /// <summary>
        /// Adds a user after local checks, in this order: license (Other), PIN (InvalidPin),
        /// capacity (MaxUserLimitReached), schedule (Other). Example: maxUsers 10 with 10 users
        /// listed returns MaxUserLimitReached without contacting the device.
        /// </summary>
        EntryUserManagementErrorCode addUser(SOLNOTECLockUser user, string pin)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.addUser(name: {user.name}, pinLength: {pin?.Length}, enabled: {user.enabled}, accessType: {user.schedule?.access}, devices.users: {_device.users.Count}, maxUsers: {_device.maxUsers}, isLicensed: {ownerReference.isLicensed})");
            try
            {
                if (!isLicensed) return EntryUserManagementErrorCode.Other;

                if (!isValidPin(pin)) return EntryUserManagementErrorCode.InvalidPin;
                if (_device.users.Count >= _device.maxUsers) return EntryUserManagementErrorCode.MaxUserLimitReached;
                if (!validSchedule(user.schedule)) return EntryUserManagementErrorCode.Other;

                // Device errors are mapped to SDK codes by name; a name the SDK enum lacks throws
                // and ends in the catch, returning Other.
                var error = SOLNOTECErrorToSDKError(_device.addUser(user, pin));
                if (error != EntryUserManagementErrorCode.Ok) return error;

                // Without an id the user can't be listed or removed later, so a device success
                // that leaves no id is reported as Other.
                if (string.IsNullOrEmpty(user.id)) return EntryUserManagementErrorCode.Other;

                // Added to the local list only if no entry with that id exists, which avoids a
                // duplicate if the device call already listed it.
                if (getUser(user.id) == null)
                    _device.users.Add(user);

                // Republishes the users property; it is only written if the snapshot string
                // changed.
                updateUserProperties();

                return error;
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} add user failed", ex);
                return EntryUserManagementErrorCode.Other;
            }
        }

        /// <summary>
        /// Removes a user known to the local list. An unknown id returns UserNotFound without a
        /// device call, and the local entry is removed only after the device reports success.
        /// </summary>
        EntryUserManagementErrorCode removeUser(string userId)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.removeUser(userId: {userId}, isLicensed: {ownerReference.isLicensed})");
            try
            {
                if (!isLicensed) return EntryUserManagementErrorCode.Other;
                if (getUser(userId) == null) return EntryUserManagementErrorCode.UserNotFound;

                var error = SOLNOTECErrorToSDKError(_device.removeUser(userId));
                if (error != EntryUserManagementErrorCode.Ok) return error;

                // RemoveAll drops every local entry with this id, so duplicates are removed too.
                _device.users.RemoveAll(x => x.id == userId);

                updateUserProperties();

                return error;
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} remove user failed", ex);
                return EntryUserManagementErrorCode.Other;
            }
        }

        /// <summary>
        /// Changes only the supplied fields. A null PIN or schedule skips its check, and the device
        /// gets the same nulls to leave those fields as they are.
        /// </summary>
        EntryUserManagementErrorCode modifyUser(string userId, String name, string pin, SOLNOTECLockSchedule schedule, bool? enabled)
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.modifyUser(userId: {userId}, name: {name}, pinLength: {pin?.Length}, schedule: {schedule?.access}, enabled: {enabled}, isLicensed: {ownerReference.isLicensed})");
            try
            {
                if (!isLicensed) return EntryUserManagementErrorCode.Other;
                if (getUser(userId) == null) return EntryUserManagementErrorCode.UserNotFound;

                if (pin != null && !isValidPin(pin)) return EntryUserManagementErrorCode.InvalidPin;
                // validSchedule also accepts null, so the null check here only skips a lookup.
                if (schedule != null && !validSchedule(schedule)) return EntryUserManagementErrorCode.Other;

                var error = SOLNOTECErrorToSDKError(_device.modifyUser(userId, name, pin, schedule, enabled));
                if (error != EntryUserManagementErrorCode.Ok) return error;

                //Update local user object
                var userObject = getUser(userId);
                // Only name, schedule and enabled are mirrored locally; the PIN is never stored in
                // the local user object.
                if (userObject != null)
                {
                    if (name != null)
                        userObject.name = name;
                    if (schedule != null)
                        userObject.schedule = schedule;
                    if (enabled.HasValue)
                        userObject.enabled = enabled.Value;
                }

                updateUserProperties();

                return error;
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} modify user failed", ex);
                return EntryUserManagementErrorCode.Other;
            }
        }

        /// <summary>
        /// Returns the first local user with this id, or null when there is none (including a null
        /// id that matches no user).
        /// </summary>
        SOLNOTECLockUser getUser(string userId)
        {
            return _device.users.FirstOrDefault(x => x.id == userId);
        }

        /// <summary>
        /// Length must lie within pinLength, inclusive, and every character must be a digit.
        /// Example: range 4 to 8 accepts "1234" and rejects "123" and "12a4". char.IsDigit also
        /// accepts Unicode decimal digits outside 0 to 9.
        /// </summary>
        bool isValidPin(string pin)
        {
            return pin != null &&
                pin.Length >= _device.pinLength.min &&
                pin.Length <= _device.pinLength.max &&
                pin.All(x => char.IsDigit(x));
        }

        /// <summary>
        /// A null schedule is accepted; otherwise its access type must be one the device lists in
        /// scheduleTypes.
        /// </summary>
        bool validSchedule(SOLNOTECLockSchedule schedule)
        {
            return schedule == null || _device.scheduleTypes.Contains(schedule.access);
        }

        /// <summary>
        /// Snapshot of the last published user list; starting as null makes the first call publish
        /// even an empty list, since string.Join gives an empty string.
        /// </summary>
        String lastKnownUserString;
        /// <summary>
        /// Serializes the local users and rewrites the users property only when the serialized form
        /// differs from the last one published, so repeated polls do not rewrite an unchanged list.
        /// </summary>
        private void updateUserProperties()
        {
            Func<SOLNOTECLockUser, object> formatUser;
            // Each user is written as id|name|enabled|schedule and joined with commas, so a change
            // in any of these fields triggers a republish.
            formatUser = _ => $"{_.id}|{_.name}|{_.enabled}|{SOLNOTECScheduleToString(_.schedule)}";
            var userString =  string.Join(",", _device.users.Select(formatUser));
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.updateUserProperties(users: {_device.users.Count}, changed: {userString != lastKnownUserString})");
            if (userString == lastKnownUserString) return;
            lastKnownUserString = userString;

            ((SOLNOTECProperty<ICollection<EntryUserManagementUser>>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.entryUserManagementUsers]).Value = _device.users.Select(SDKUserFromSOLNOTECUser).ToList();
        }

        /// <summary>
        /// Text form of a schedule, used by updateUserProperties to detect changes; a null schedule
        /// gives an empty string. Values are inserted without escaping.
        /// </summary>
        static String SOLNOTECScheduleToString(SOLNOTECLockSchedule schedule)
        {
            if (schedule == null) return string.Empty;
            return $@"{{""access"": ""{schedule.access}"", ""days"": ""{string.Join(",", schedule.days)}"", ""startMinutes"": {schedule.startMinutes}, ""stopMinutes"": {schedule.stopMinutes}, ""start"": ""{schedule.start}"", ""stop"": ""{schedule.stop}""}}";
        }
        /// <summary>
        /// none maps to Ok; every other value is matched by name, ignoring case. An unmatched name
        /// throws ArgumentException, which the user methods catch and turn into Other.
        /// </summary>
        static EntryUserManagementErrorCode SOLNOTECErrorToSDKError(SOLNOTECLockError error) => error == SOLNOTECLockError.none ? EntryUserManagementErrorCode.Ok : (EntryUserManagementErrorCode)Enum.Parse(typeof(EntryUserManagementErrorCode), error.ToString(), true);

        /// <summary>
        /// Name-based, case-insensitive mapping in the SDK direction; it throws when no member has
        /// the same name.
        /// </summary>
        static EntryUserManagementAccessType SOLNOTECAccessToSDKAccess(SOLNOTECLockAccess access) => (EntryUserManagementAccessType)Enum.Parse(typeof(EntryUserManagementAccessType), access.ToString(), true);

        /// <summary>
        /// Reverse mapping used when reading schedules from action parameters, with the same
        /// name-matching rule.
        /// </summary>
        static SOLNOTECLockAccess SDKAccessToSOLNOTECAccess(EntryUserManagementAccessType access) => (SOLNOTECLockAccess)Enum.Parse(typeof(SOLNOTECLockAccess), access.ToString(), true);

        /// <summary>
        /// Copies id, name and enabled and converts the schedule, which stays null when absent.
        /// </summary>
        static EntryUserManagementUser SDKUserFromSOLNOTECUser(SOLNOTECLockUser user) => new EntryUserManagementUser(user.id, user.name, user.enabled, SOLNOTECScheduleToSDKSchedule(user.schedule));


        /// <summary>
        /// Builds the SDK schedule: the weekly part exists only for weekly and weeklyWithDuration
        /// access, the time interval only for weeklyWithDuration and temporary. Days are converted
        /// by name from System.DayOfWeek to the SDK's DayOfWeek.
        /// </summary>
        static EntryUserManagementSchedule SOLNOTECScheduleToSDKSchedule(SOLNOTECLockSchedule schedule)
        {
            if (schedule == null) return null;
            var isWeekly = schedule.access == SOLNOTECLockAccess.weekly || schedule.access == SOLNOTECLockAccess.weeklyWithDuration;
            var isTemporary = schedule.access == SOLNOTECLockAccess.weeklyWithDuration || schedule.access == SOLNOTECLockAccess.temporary;
            var days = schedule.days.Select(x => (Behaviors.DayOfWeek)Enum.Parse(typeof(Behaviors.DayOfWeek), x.ToString(), true)).ToList();
            return new EntryUserManagementSchedule(SOLNOTECAccessToSDKAccess(schedule.access),
                isWeekly ? new EntryUserManagementWeeklyAccessTime(days, schedule.startMinutes, schedule.stopMinutes) : null,
                isTemporary ? new EntryUserManagementTimeInterval(schedule.start, schedule.stop) : null);
        }
        /// <summary>
        /// Reverse conversion from an action parameter. Missing parts leave the schedule's defaults
        /// in place, missing active days become an empty list, and null start or stop times become
        /// empty strings.
        /// </summary>
        static SOLNOTECLockSchedule SOLNOTECScheduleFromSDKSchedule(EntryUserManagementSchedule userSchedule)
        {
            if (userSchedule == null) return null;

            var schedule = new SOLNOTECLockSchedule()
            {
                access = SDKAccessToSOLNOTECAccess(userSchedule.AccessType),
            };

            if (userSchedule.WeeklyAccessSchedule != null)
            {
                var activeDays = (userSchedule.WeeklyAccessSchedule.ActiveDays ?? new List<Behaviors.DayOfWeek>());
                schedule.days = activeDays.Select(x => (System.DayOfWeek)Enum.Parse(typeof(System.DayOfWeek), x.ToString(), true)).ToList();
                schedule.startMinutes = userSchedule.WeeklyAccessSchedule.StartTimeInMinutes;
                schedule.stopMinutes = userSchedule.WeeklyAccessSchedule.StopTimeInMinutes;
            }
            if (userSchedule.TimeInterval != null)
            {
                schedule.start = userSchedule.TimeInterval.StartTime ?? string.Empty;
                schedule.stop = userSchedule.TimeInterval.StopTime ?? string.Empty;
            }
            return schedule;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Declares the doorbell and override events when supported, plus one event per local user
        /// keyed by user id and labelled with the user's name. Each is removed before it is added
        /// so that repeated calls replace the event instead of duplicating it.
        /// </summary>
        public void establishEvents()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.addEvent(ownerReference: {ownerReference}, devices.users: {_device.users.Count})");
            if (_device.hasDoorbell)
            {
                SOLNOTECEvent.Remove(ownerReference, CPLLCSDKDefinitions.Events.rindingEvent);
                ownerReference.Events[CPLLCSDKDefinitions.Events.rindingEvent] = new SOLNOTECEvent(ownerReference, CPLLCSDKDefinitions.Events.rindingEvent, "Doorbell", true);
            }
            if (_device.hasOverride)
            {
                SOLNOTECEvent.Remove(ownerReference, CPLLCSDKDefinitions.Events.overrideEvent);
                ownerReference.Events[CPLLCSDKDefinitions.Events.overrideEvent] = new SOLNOTECEvent(ownerReference, CPLLCSDKDefinitions.Events.overrideEvent, "Override", true);
            }
            // Users added later through addUser get an event only when this method runs again.
            foreach (var user in _device.users)
            {
                SOLNOTECEvent.Remove(ownerReference, user.id);
                ownerReference.Events[user.id] = new SOLNOTECEvent(ownerReference, user.id, user.name, true);
            }
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Starts owner polling; Dispose stops it. Errors are logged only.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke($@"{logPrefix}{_device.Name} Startup.");
                ownerReference.startPolling();
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} Startup.", ex);
            }
        }
        #endregion

        #region Update

        /// <summary>
        /// Only logs the current isOn value; all property work happens in Update.
        /// </summary>
        public void update()
        {
            try
            {
                onConsole?.Invoke($@"{logPrefix}{_device.Name}.update(isOn: {_device.isOn})");
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} Update failed", ex);
            }
        }

        /// <summary>
        /// Called by Link, by movingTimer and presumably by the owner's polling. It refreshes
        /// availability, configuration and users, then derives lockState from the device flags in
        /// order: jammed, then moving, then idle.
        /// </summary>
        public void Update()
        {
            onConsole?.Invoke($@"{logPrefix}{_device.Name}.Update(isTesting: {_device.Name}, isLicensed: {ownerReference.isLicensed}, isOn: {_device.isOn}, isMoving: {_device.isMoving}, isAvailable: {_device.isAvailable}, isJammed: {_device.isJammed})");
            // With the owner unlicensed nothing is refreshed, including deviceLicensed.
            if (!ownerReference.isLicensed)
            {
                return;
            }
            try
            {
                ((SOLNOTECProperty<Boolean>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.deviceLicensed]).Value = _device.isAvailable;
                // An unavailable device cancels any pending command unconditionally, so a later
                // confirmation can't be reported as remote.
                if (!_device.isAvailable)
                {
                    stopMoving(null, "unavailable");
                    return;
                }

                Configuration();
                if (_device.hasPinCodes)
                {
                    updateUserProperties();
                }
                // Jammed takes priority over moving and idle, and it also cancels the pending
                // command.
                if (_device.isJammed)
                {
                    ((SOLNOTECProperty<LockState?>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState]).Value = LockState.Jammed;
                    stopMoving(null, "jamming");
                    return;
                }
                if (_device.isMoving)
                {
                    // While moving, isOn selects the direction. Example: isMoving true and isOn
                    // true publishes Locking; stateReached is not called until the device is idle.
                    if (_device.isOn)
                        ((SOLNOTECProperty<LockState?>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState]).Value = LockState.Locking;
                    else
                        ((SOLNOTECProperty<LockState?>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState]).Value = LockState.Unlocking;
                }
                else
                {
                    // Idle: publish the settled state and let stateReached confirm a pending
                    // command or report a local change.
                    if (_device.isOn)
                    {
                        ((SOLNOTECProperty<LockState?>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState]).Value = LockState.Locked;
                        stateReached(true);
                    }
                    else
                    {
                        ((SOLNOTECProperty<LockState?>)ownerReference.Properties[CPLLCSDKDefinitions.Properties.lockState]).Value = LockState.Unlocked;
                        stateReached(false);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($@"{logPrefix}{_device.Name} poll monitoring failed", ex);
            }
        }
        #endregion

    }
}
