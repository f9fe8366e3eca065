/*
 * Adapts a cover device object to the driver's entity model as a shade or drape. Link builds the
 * owner's properties and actions from the device's capabilities, and the Exec handlers turn UI and
 * action calls into open, close, position, stop, tilt, jog and speed commands. When the device
 * cannot report intermediate positions, movement is simulated by a timed linear transition. Its
 * start, endpoints and duration live in private fields, and getCurrentValue interpolates between
 * them. Update reads device and transition state and republishes the properties in one batched
 * update, raising onStateChanged when the shade newly reaches closed or opened. Link must run
 * first, because Update and the actions cast properties that Link and its helpers create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.Collections;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Updater;
using Crestron.DeviceDrivers.SDK.Logging;
using SimplSharpHelperInterface;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Device
{
    /// <summary> An SDK device unit that represents a SOLNOTECDevice - SOLNOTECCoverDevice object implementing a ICPLLCOwner.Item_Driver interface. </summary>
    public class CPLLCSDKDeviceShade : ICPLLCDevice {

        #region Variable Container

        private ICPLLCOwner itsOwner;
        private CPLLCSDKDeviceSettings itsSettings;
        private SOLNOTECCoverDevice itsDevice;
        private Action<string> itsOnConsole;
        /// <summary>
        /// Receives a context message and the exception from each catch block in this class.
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// Update invokes this with true when the shade becomes closed and with false when it
        /// becomes opened, and only when the stored state code actually changes.
        /// </summary>
        public Action<bool> onStateChanged;
        /// <summary>
        /// Its callback ends a simulated transition. Transition and ExecActionStop dispose any
        /// previous instance before replacing or clearing it.
        /// </summary>
        private SOLNOTECTimer itsTransitionTimer;
        /// <summary>
        /// UTC start of the current transition; together with the duration it drives the
        /// interpolation in getCurrentValue.
        /// </summary>
        private DateTime itsTransitionStart;
        private double itsTransitionFromValue;
        private double itsTransitionToValue;
        /// <summary>
        /// Transition length in milliseconds. A value above zero is what marks a transition as in
        /// progress, and ClearTransitionedPosition resets it to zero.
        /// </summary>
        private long itsTransitionDuration;
        /// <summary>
        /// Last code given to compareStates. It starts at 0, which Update never passes, so the
        /// first closed or opened state always counts as a change.
        /// </summary>
        private int itsLastStateCode = 0;
        private ShadeType itsType;
        /// <summary>
        /// Direction of the most recent opening or closing move. Update sets it and it is published
        /// as LastDirection; it starts as Open.
        /// </summary>
        private ShadePositionLastMovementDirection itsLastDirection = ShadePositionLastMovementDirection.Open;
        /// <summary>
        /// True only while a partial move has been sent as a plain open or close command, so the
        /// timer callback knows to send a stop once the simulated target is reached.
        /// </summary>
        private bool itsTransitionIsMoving = false;
        /// <summary>
        /// Open or closed state last commanded or seen. UpdateLastPosition compares device reports
        /// against it, so a report that matches it does not snap the position again.
        /// </summary>
        private SOLNOTECMoveState? itsLastPositionState = null;
        private ShadeMovementDirection? itsDirection;
        /// <summary>
        /// Tilt assumed after an open/close style tilt command; profileTilt uses it only when the
        /// device has no positional tilt.
        /// </summary>
        private double itsTiltValue;
        /// <summary>
        /// Signature of the last published speed list and default speed, used to skip republishing
        /// an unchanged collection.
        /// </summary>
        private string itsSpeeds;
        #endregion

        #region Constructor

        /// <summary> Constructor for a CPLLCSDKDeviceShade. </summary>
        public CPLLCSDKDeviceShade(ICPLLCOwner owner, SOLNOTECCoverDevice device)
        {
            itsOwner = owner;
            itsSettings = owner.Settings;
            itsDevice = device;
            // hasUi is cleared before any linking. The category switch then picks the shade type
            // and the coverType label.
            itsSettings.hasUi = false;

            // Only the shade and curtain categories map directly. Any other category becomes
            // ShadeType.Other but keeps the Shade label for coverType.
            switch (itsDevice.Category)
            {
                case SOLNOTECCoverCat.shade:
                    Type = ShadeType.Shade;
                    itsSettings.coverType = "Shade";
                    break;

                case SOLNOTECCoverCat.curtain:
                    Type = ShadeType.Drape;
                    itsSettings.coverType = "Drape";
                    break;

                default:
                    Type = ShadeType.Other;
                    itsSettings.coverType = "Shade";
                    break;
            }
        }

        #endregion

        /// <summary> Event to emit deubg strings, tied automatically to the debug setting of the driver for ease of passing a delegate. </summary>
        public Action<string> onConsole { get { return (itsOwner?.isTesting ?? true) ? itsOnConsole : null; } set { itsOnConsole = value; } }

        /// <summary>
        /// Type Get / Set for CPLLCSDKDeviceShade
        /// </summary>
        public ShadeType Type { get { return itsType; } set { itsType = value; } }

        /// <summary>
        /// Direction Get / Set for CPLLCSDKDeviceShade
        /// </summary>
        public ShadeMovementDirection? Direction { get { return itsDirection; } set { itsDirection = value; } }

        /// <summary>
        /// hasPosition Get / Set for CPLLCSDKDeviceShade
        /// </summary>
        public bool hasPosition { get; set; } = false;
        /// <summary>
        /// Internal accessors that expose the device, owner and settings to other classes in the
        /// assembly.
        /// </summary>
        internal SOLNOTECCoverDevice mcDevice => itsDevice;
        internal ICPLLCOwner mcOwner => itsOwner;
        internal CPLLCSDKDeviceSettings mcSettings => itsSettings;
        private SOLNOTECTimer mTransitionTimer { get { return itsTransitionTimer; } set { itsTransitionTimer = value; } }
        private DateTime mTransitionStart { get { return itsTransitionStart; } set { itsTransitionStart = value; } }
        private double mTransitionFromValue { get { return itsTransitionFromValue; } set { itsTransitionFromValue = value; } }
        private double mTransitionToValue { get { return itsTransitionToValue; } set { itsTransitionToValue = value; } }
        private long mTransitionDurationValue { get { return itsTransitionDuration; } set { itsTransitionDuration = value; } }
        private int mLastStateCode { get { return itsLastStateCode; } set { itsLastStateCode = value; } }
        private ShadePositionLastMovementDirection mLastDirection { get { return itsLastDirection; } set { itsLastDirection = value; } }
        private bool mIsMoving { get { return itsTransitionIsMoving; } set { itsTransitionIsMoving = value; } }
        private SOLNOTECMoveState? mLastPositionState { get { return itsLastPositionState; } set { itsLastPositionState = value; } }
        /// <summary>
        /// Tilt support counts as present when the device reports positional tilt or either a
        /// dedicated tilt-open or tilt-close command.
        /// </summary>
        private bool hasTilt => (itsDevice.hasTilt || itsDevice.hasOpenTilt || itsDevice.hasCloseTilt);
        private double mTiltValue { get { return itsTiltValue; } set { itsTiltValue = value; } }
        /// <summary>
        /// True when isDevice is false, or when the device has neither multiple states nor
        /// feedback-only mode. When false, the position is left to device feedback and
        /// ExecActionLevel returns before starting a transition.
        /// </summary>
        private bool useAttributeUps => !itsSettings.isDevice || (!itsSettings.hasMultiState && !itsSettings.useOnlyFeedback);
        /// <summary>
        /// Level properties are created and used when the device reports its own position, or when
        /// a timed transition can be simulated. These are Position, Transition and the fully-open
        /// and fully-closed flags.
        /// </summary>
        private bool useLevel => hasPosition || (itsDevice.hasTransition && useAttributeUps);
        /// <summary>
        /// A transition is in progress exactly while its stored duration is above zero.
        /// </summary>
        private bool mIsTransitioning => (mTransitionDurationValue > 0);
        private string mSpeeds { get { return itsSpeeds; } set { itsSpeeds = value; } }


        #region ICPLLCDevice Interface
        /// <summary>
        /// Link Function for CPLLCSDKDeviceShade. Constructs UI components based on device procedural rules.
        /// Constructs drape property and directional attributes if UI is present.
        /// </summary>
        public void Link()
        {
            // Properties are created before the handlers register against them and before Update
            // runs, because Update casts several of them by name.
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.Link(): Type={Type}, hasPosition={hasPosition}, hasTilt={hasTilt}, isDevice={itsSettings.isDevice}");
            try
            {
                // Create license property
                itsOwner.Properties[SOLNOTECProperty.property_available] = new SOLNOTECProperty<bool>(itsOwner, SOLNOTECProperty.property_available) { };

                // Entity Properties
                itsOwner.Properties["UI"] = new SOLNOTECProperty<bool>(owner: itsOwner, id: "UI") { Value = true };
                establishEntityProperties();
                
                // Create wrapper for ShadeBase
                if (useLevel)
                {
                    establishLevelHandler();
                }

                // Create hand for ShadeTilt
                if (hasTilt)
                {
                    establishTiltHandler();
                }

                // Create hand for ShadeJog
                if (itsDevice.hasJog)
                {
                    establishJogHandler();
                }

                // Create hand for Speed
                if (itsDevice.hasSpeed)
                {
                    establishSpeedHandler();
                }

                // The definition change is raised once, after all properties and actions exist.
                // Update then publishes initial values, and polling starts last.
                itsOwner.Entity.RaiseDefinitionChangedEvent();
                Update();
                itsOwner.startPolling();
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.Link() -> Exception", e); }
        }

        /// <summary> Sets the internal License property value from the driver license response. </summary>
        public void licenseStateChanged(bool state)
        {
            ((SOLNOTECProperty<bool>)itsOwner.Properties[SOLNOTECProperty.property_available]).Value = (state && itsDevice.isAvailable);
        }

        /// <summary> NOOP. </summary>
        public void RetrieveAttributes()
        {
            // Only logs; attributes are not read here.
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.RetrieveAttributes()");
        }

        /// <summary> Scheduler disposal called by driver. </summary>
        public void Dispose()
        {
            // Disposes any pending transition timer and stops the owner's polling.
            mTransitionTimer?.Dispose();
            itsOwner.stopPolling();
        }

        /// <summary> Sets the DateDrivenConfigurationController variables. </summary>
        /// <param name="func">See Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc</param>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                // Nothing is added to the configuration unless the device polls or at least one
                // prompt setting is on; in that case func is never passed on.
                if (!itsDevice.hasPolling && !itsSettings.promptTransition && !itsSettings.promptShadeTime && !itsSettings.promptDrapeType && !itsSettings.promptShadeStop)
                    return;
                onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishAttributes(): testing:{itsOwner.isTesting} :Model={itsDevice.Model}, Id={itsDevice.ID}, {itsOwner};");
                
                // The configuration step and its entries are added between beginExtension and
                // endExtension, and endExtension is the only place func is handed on.
                itsOwner.beginExtension(false, false);
                itsOwner.nd.addStep("Drape and Shade Configuration");


                if (itsDevice.hasPolling)
                {
                    itsOwner.nd.addPolling(itsDevice, false); //Poll Time
                }
                // Either the transition prompt or the shade-time prompt adds the same single
                // transition entry.
                if (itsSettings.promptTransition || itsSettings.promptShadeTime)
                {
                    itsOwner.nd.addShadeTransition(5);
                }
                if (itsSettings.promptDrapeType)
                {
                    itsOwner.nd.addDrapeType(itsSettings.defDrapeType);
                }
                if (itsSettings.promptShadeStop)
                {
                    itsOwner.nd.addStop(itsSettings.defStop);
                }

                itsOwner.endExtension(func);
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishAttributes() -> Exception", e); }
        }
        #endregion

        private void establishEntityProperties()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishEntityProperties()");

            // Create /Device Properties/
            itsOwner.Properties[TagType.MoveType.ToString()] = new SOLNOTECProperty<ShadeMovementState?>(owner: itsOwner, id: TagType.MoveType.ToString());
            // Type is published once here with the value the constructor chose from the device
            // category.
            itsOwner.Properties[TagType.Type.ToString()] = new SOLNOTECProperty<ShadeType>(owner: itsOwner, id: TagType.Type.ToString()) { Value=Type};

            if (itsSettings.promptDrapeType)
            {
                // Direction is read from stored configuration only when the drape-type prompt is
                // on. Otherwise it keeps whatever was set through the public Direction property,
                // and no Direction property is created while that is null.
                Direction = getDirection();
            }
            if (Direction!=null)
            {
                itsOwner.Properties[TagType.Direction.ToString()] = new SOLNOTECProperty<ShadeMovementDirection>(owner: itsOwner, id: TagType.Direction.ToString()) { Value = Direction.Value };
            }

            // The Up, Down and Stop UI actions map to full open, full close and stop through the
            // overloads near the end of the class.
            SOLNOTECAction.UI(itsOwner, TagType.Up.ToString()).onExecuted += ExecActionUp;

            SOLNOTECAction.UI(itsOwner, TagType.Down.ToString()).onExecuted += ExecActionDown;

            SOLNOTECAction.UI(itsOwner, TagType.Stop.ToString()).onExecuted += ExecActionStop;
        }

        private ShadeMovementDirection getDirection()
        {
            // A configured drape-type string takes priority; a null or empty one falls back to the
            // settings default. Only the two exact strings below give a one-way direction, and
            // anything else yields LeftRightToCenter.
            string direction = itsOwner.nd.getString(NDefTagStrings.DefStringDrapeType);

            if (string.IsNullOrEmpty(direction))
                direction = itsSettings.defDrapeType;

            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishEntityProperties(): direction={direction}");
            switch (direction)
            {
                case "Left/Right":
                    {
                        return ShadeMovementDirection.LeftToRight;
                    }
                case "Right/Left":
                    {
                        return ShadeMovementDirection.RightToLeft;
                    }
                default:
                    {
                        return ShadeMovementDirection.LeftRightToCenter;
                    }
            }
        }


        //Called by Custom UI
        private bool canExecute => (itsOwner.isLicensed && ((SOLNOTECProperty<bool>)itsOwner.Properties[SOLNOTECProperty.property_available]).Value);
        /// <summary>
        /// Moves the shade to value on a 0..1 scale, where 0 is closed and 1 is open. Device
        /// commands are sent only when isDevice is set; the position shown through properties is
        /// then simulated by Transition, unless feedback alone drives it.
        /// </summary>
        private void ExecActionLevel(double value)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionLevel(): {value}, {itsDevice.position},isLicensed={itsOwner.isLicensed}");
            if (!canExecute)
                return;
            try
            {
                // Mid-move, the interpolated value is used, so a new target starts from where the
                // shade appears to be rather than from the position held before the earlier move.
                double currentValue = (itsDevice.isMoving||mIsTransitioning)?getCurrentValue():getCurrentPos();

                // mark as went to requested position out of License check
                mIsMoving = false;

                // Commands are chosen in order. Endpoints become a plain open or close, a device
                // with position support gets the exact value, and otherwise a partial move is
                // approximated by opening or closing toward the target.
                if (itsSettings.isDevice)
                {
                    if (value >= 1) // Is the level >= 100%?
                    {
                        mLastPositionState = SOLNOTECMoveState.opened;
                        itsDevice.setOpen();
                    }
                    else if (value <= 0) // Is the level <= 0%?
                    {
                        mLastPositionState = SOLNOTECMoveState.closed;
                        itsDevice.setClose();
                    }
                    else if (hasPosition) // No Transition or has position attribute ups
                    {
                        itsDevice.setPosition(value);
                    }
                    else
                    {
                        // For example, moving from 0.2 to 0.7 sends open and sets mIsMoving, so
                        // the timer callback sends stop when the simulated 0.7 is reached. An
                        // equal value sends nothing.
                        if (value!= currentValue) // Set Direction
                        {
                            mLastPositionState = (value > currentValue) ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
                            mIsMoving = true;
                            if (value > currentValue)
                            {
                                itsDevice.setOpen();
                            }
                            else
                            {
                                itsDevice.setClose();
                            }
                        }
                    }

                    // No Transition, dependant on attributes state, early out
                    if (!useAttributeUps)
                    {
                        return;
                    }
                }

                // Transition to value
                Transition(value, currentValue);
                // Publishes the new move state and, when level properties exist, the starting
                // position of the transition.
                Update();
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionLevel() -> Exception", e); }
        }

        /// <summary>
        /// Stops a move in progress and freezes the simulated position where the interpolation
        /// currently puts it. When the stop prompt is on, stops are ignored unless the stored stop
        /// option is true.
        /// </summary>
        private void ExecActionStop()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionStop(): isMoving={itsDevice.isMoving}, isLicensed={itsOwner.isLicensed}");
            if (!canExecute)
                return;

            if (itsSettings.promptShadeStop && !itsOwner.nd.getBool(NDefTagStrings.DefTagBoolShadeStop)) // Use Stop
            {
                onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionStop(): NOT ALLOWED.");
                return;
            }
            // Stop Ops
            try
            {
                // Both values are captured before anything is cleared. Once
                // ClearTransitionedPosition zeroes the duration, getCurrentValue would return the
                // stored device position, which Transition leaves unchanged during a move.
                bool isTransitioning = mIsTransitioning;
                double currentValue = getCurrentValue();
                if (itsSettings.isDevice) // Handshake to device.
                {
                    // Without attribute updates, the stop is sent unconditionally and the position
                    // is left to device feedback.
                    if (!useAttributeUps) // No Transition, handoff on evaluate case Attribute_Position
                    {
                        itsDevice.setStop();
                        return;
                    }

                    if (isTransitioning || itsDevice.isMoving)
                    {
                        itsDevice.setStop();
                    }
                }

                // With neither a simulated transition nor device-reported movement, there is no
                // local position to freeze.
                if (!isTransitioning && !itsDevice.isMoving) // Remote stop asserted - early exit
                {
                    return;
                }

                mTransitionTimer?.Dispose();
                mTransitionTimer = null;
                mIsMoving = false;
                // For example, a transition from 0.2 to 0.7 over 10000 ms that is stopped after
                // 4000 ms leaves position 0.4 with state stopped.
                itsDevice.position = currentValue;
                itsDevice.state = SOLNOTECMoveState.stopped;

                ClearTransitionedPosition();

                Update();
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionStop() -> Exception", e); }
        }

        /// <summary>
        /// Starts a simulated move from currentValue to value, or jumps straight to value when no
        /// transition time applies.
        /// </summary>
        private void Transition(double value, double currentValue)
        {
            // The duration scales the per-direction full-travel time by the distance moved. With
            // transitionOpen at 20000, moving from 0.2 to 0.7 gives round(20000 × 0.5) = 10000 ms.
            // Devices without transition support always get 0.
            long transitionDuration = itsDevice.hasTransition ? (long)Math.Round(((value > currentValue) ? itsDevice.transitionOpen : itsDevice.transitionClose) * Math.Abs(value - currentValue)) : 0;
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.transition(): FromValue={currentValue}, ToValue={value}, Transition={transitionDuration}");

            // Dispose of the old timer in case it is running.
            mTransitionTimer?.Dispose();
            // The previous timer is disposed and cleared even when the move below finishes at
            // once.
            mTransitionTimer = null;
            // If no transition, or no value change go to value directly
            if (transitionDuration <= 0 || currentValue == value)
            {
                SetTransitionedPosition(value);
                return;
            }

            mTransitionStart = DateTime.UtcNow;
            mTransitionFromValue = currentValue;
            mTransitionToValue = value;
            mTransitionDurationValue = transitionDuration;
            // isOn is true only for a move toward fully closed; getCurrentPos reads isOn true as
            // the closed state.
            itsDevice.isOn = (value <= 0);
            // Update does not read this state while the transition runs; it derives the same
            // direction from the stored endpoints.
            itsDevice.state = (value > currentValue) ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;

            // The Transition property receives the target, duration and start value. It exists
            // only when level properties were created.
            if (useLevel)
            {
                ((SOLNOTECProperty<LevelTransition>)itsOwner.Properties["Transition"]).Value = new LevelTransition(value, transitionDuration, currentValue);
            }

            //Update transition interval
            mTransitionTimer = new SOLNOTECTimer(ExecTransitionTimerCallback, transitionDuration, false, true);
        }

        /// <summary>
        /// Ends any transition by setting the final position and deriving isOn and state from it.
        /// Values of 0 or below give closed, 1 or above give opened, and anything between gives
        /// stopped; for example, 0.7 gives stopped with isOn false.
        /// </summary>
        private void SetTransitionedPosition(double value)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.SetTransitionedPosition(): Pos={value}, hasPosition={mIsMoving}");

            itsDevice.position = value;
            itsDevice.isOn = value <= 0;
            itsDevice.state = value <= 0 ? SOLNOTECMoveState.closed : value >= 1 ? SOLNOTECMoveState.opened : SOLNOTECMoveState.stopped;

            ClearTransitionedPosition();
        }

        /// <summary>
        /// Interpolates linearly between the stored endpoints by elapsed time, capped at the
        /// target. From 0.2 to 0.7 over 10000 ms, 4000 ms in gives 0.2 + 0.5 × 0.4 = 0.4. Any time
        /// past 10000 ms gives 0.7 until the timer callback finishes the move.
        /// </summary>
        private double getCurrentValue()
        {
            if (mIsTransitioning)
            {
                double percent = Math.Min(1, (DateTime.UtcNow - mTransitionStart).TotalMilliseconds / mTransitionDurationValue);
                return mTransitionFromValue + (((mTransitionToValue - mTransitionFromValue) * percent));
            }
            else
            {
                return getCurrentPos();
            }
        }
        /// <summary>
        /// Without level support, the position is reduced to 0 or 1 from the move state. For any
        /// other state it falls back to isOn, where true reads as closed.
        /// </summary>
        private double getCurrentPos()
        {
            if (useLevel) //Remote State Keeps last postion
            {
                return itsDevice.position;
            }
            
            if (itsDevice.state == SOLNOTECMoveState.closed)
            {
                return 0;
            }
            else if (itsDevice.state == SOLNOTECMoveState.opened)
            {
                return 1;
            }
            else
            {
                return itsDevice.isOn?0:1;
            }
        }
        /// <summary>
        /// Snaps the stored position to 1 or 0 when the device reports a fully opened or closed
        /// state that differs from the one last recorded. ExecActionLevel records the commanded
        /// endpoint beforehand, so a report matching that command does not reset the position
        /// again.
        /// </summary>
        private void UpdateLastPosition()
        {
            if (itsDevice.state != SOLNOTECMoveState.opened && itsDevice.state != SOLNOTECMoveState.closed)
            {
                return;
            }
            if (itsDevice.state == mLastPositionState)
            {
                // No change, skip
                return;
            }

            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.UpdateLastPosition(): LastState={itsDevice.state}, CurrentState={mLastPositionState}");

            mLastPositionState = itsDevice.state;
            SetTransitionedPosition(itsDevice.state == SOLNOTECMoveState.opened ? 1 : 0);
        }

        /// <summary>
        /// Zeroing the duration is what ends the transition for mIsTransitioning and
        /// getCurrentValue. The Transition property is touched only if it exists and still holds a
        /// value.
        /// </summary>
        private void ClearTransitionedPosition()
        {
            mTransitionDurationValue = 0;
            if (!useLevel) // Not using Level Attribute, clear it ref.
                return;

            SOLNOTECProperty<LevelTransition> result = (SOLNOTECProperty<LevelTransition>)itsOwner.Properties["Transition"];
            if (result.Value != null)
            {
                result.Value = null;
            }
        }


        /// <summary>
        /// Creates the level properties and the ActionLevel action, where PositionDelta gives
        /// Position and the value parameter a relative step of 0.01. The handler subscribed here is
        /// the overload taking id and argument, which clamps before calling the numeric overload.
        /// </summary>
        private void establishLevelHandler()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishLevelHandler()");
            itsOwner.Properties["PositionDelta"] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(owner: itsOwner, id: "PositionDelta") { Value = new DriverEntityValueRelativeRange(0.01) };
            itsOwner.Properties["Position"] = new SOLNOTECProperty<double>(owner: itsOwner, id: "Position", relativeRange: "PositionDelta");
            itsOwner.Properties["IsFullyOpened"] = new SOLNOTECProperty<bool>(owner: itsOwner, id: "IsFullyOpened");
            itsOwner.Properties["IsFullyClosed"] = new SOLNOTECProperty<bool>(owner: itsOwner, id: "IsFullyClosed");
            // LastDirection starts from the stored direction, which is Open until Update sees a
            // move.
            itsOwner.Properties["LastDirection"] = new SOLNOTECProperty<ShadePositionLastMovementDirection>(owner: itsOwner, id: "LastDirection") { Value = mLastDirection };
            itsOwner.Properties["Transition"] = new SOLNOTECProperty<LevelTransition>(owner: itsOwner, id: "Transition");
            itsOwner.Actions["ActionLevel"] = new SOLNOTECAction(owner: itsOwner, id: "ActionLevel");
            itsOwner.Actions["ActionLevel"].AddParameter<double>(name: "value", linkId: "PositionDelta");
            itsOwner.Actions["ActionLevel"].Create();
            itsOwner.Actions["ActionLevel"].onExecuted += ExecActionLevel;
        }

        /// <summary>
        /// Mirrors the level handler for tilt: three UI actions for open, close and stop, plus an
        /// ActionTilt action whose value uses a 0.01 relative step. Creating the Tilt property here
        /// is what lets profileTilt publish.
        /// </summary>
        private void establishTiltHandler()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishTiltHandler(): hasOpenTilt={itsDevice.hasOpenTilt}, hasCloseTilt={itsDevice.hasCloseTilt}");

            SOLNOTECAction.UI(itsOwner, TagType.TiltOpen.ToString()).onExecuted += ExecActionTiltOpen;
            SOLNOTECAction.UI(itsOwner, TagType.TiltClose.ToString()).onExecuted += ExecActionTiltClose;
            SOLNOTECAction.UI(itsOwner, TagType.TiltStop.ToString()).onExecuted += ExecActionTiltStop;

            itsOwner.Properties["TiltDelta"] = new SOLNOTECProperty<DriverEntityValueRelativeRange>(owner: itsOwner, id: "TiltDelta") { Value = new DriverEntityValueRelativeRange(0.01) };
            itsOwner.Properties["Tilt"] = new SOLNOTECProperty<double>(owner: itsOwner, id: "Tilt", relativeRange: "TiltDelta");
            itsOwner.Properties["IsTiltFullyOpened"] = new SOLNOTECProperty<bool>(owner: itsOwner, id: "IsTiltFullyOpened");
            itsOwner.Properties["IsTiltFullyClosed"] = new SOLNOTECProperty<bool>(owner: itsOwner, id: "IsTiltFullyClosed");
            itsOwner.Actions["ActionTilt"] = new SOLNOTECAction(owner: itsOwner, id: "ActionTilt");
            itsOwner.Actions["ActionTilt"].AddParameter<double>(name: "value", linkId: "TiltDelta");
            itsOwner.Actions["ActionTilt"].Create();
            itsOwner.Actions["ActionTilt"].onExecuted += ExecActionTiltDouble;
        }

        /// <summary>
        /// Like the jog handlers, tilt commands go to the device only when isDevice is set;
        /// otherwise they do nothing after the license check.
        /// </summary>
        private void ExecActionTiltOpen(string id, IDictionary<string, DriverEntityValue> argument)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionTiltOpen()");
            if (!canExecute)
                return;
            if (itsSettings.isDevice)
            {
                ExecActionTilt(1);
            }
        }
        private void ExecActionTiltClose(string id, IDictionary<string, DriverEntityValue> argument)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionTiltClose()");
            if (!canExecute)
                return;
            if (itsSettings.isDevice)
            {
                ExecActionTilt(0);
            }
        }
        /// <summary>
        /// Tilt stop sends the same setStop used to stop shade movement.
        /// </summary>
        private void ExecActionTiltStop(string id, IDictionary<string, DriverEntityValue> argument)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionTiltStop()");
            if (!canExecute)
                return;
            if (itsSettings.isDevice)
            {
                itsDevice.setStop();
            }
            
        }
        private void ExecActionTiltDouble(string id, IDictionary<string, DriverEntityValue> argument)
        {
            try
            {
                // The requested tilt is clamped to 0..1, so 1.4 becomes 1 and -0.3 becomes 0.
                double value = Math.Max(0, Math.Min(1, SOLNOTECAction.getDouble(argument, "value")));
                onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionTilt(): value={value}");
                if (!canExecute)
                    return;
                if (itsSettings.isDevice)
                {
                    ExecActionTilt(value);
                }
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionTiltDouble() -> Exception", e); }
        }

        /// <summary>
        /// Picks the most specific tilt command the device supports, in this order: a dedicated
        /// open at exactly 1, a dedicated close at exactly 0, a positional tilt, then a dedicated
        /// open or close chosen by whether value is at least 0.5. For example, 0.3 on a device with
        /// only a close command sends setTiltClose, while positional tilt sends
        /// setTiltPosition(0.3).
        /// </summary>
        private void ExecActionTilt(double value)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionTilt(): {value}, hasTilt={itsDevice.hasTilt}, hasOpenTilt={itsDevice.hasOpenTilt}, hasCloseTilt={itsDevice.hasCloseTilt}");
            bool isUp = value >= 0.5;
            if (isUp && value >= 1 && itsDevice.hasOpenTilt) // Is the Tilt >= 1?
            {
                itsDevice.setTiltOpen();
            }
            else if (!isUp && value <= 0 && itsDevice.hasCloseTilt) // Is the tilt <= 0?
            {
                itsDevice.setTiltClose();
            }
            else if (itsDevice.hasTilt)
            {
                itsDevice.setTiltPosition(value);
            }
            else if (isUp && itsDevice.hasOpenTilt)
            {
                itsDevice.setTiltOpen();
            }
            else if (!isUp && itsDevice.hasCloseTilt)
            {
                itsDevice.setTiltClose();
            }
            else
            {
                // When no command fits, the stored tilt and the published properties stay
                // unchanged.
                return;
            }

            // The stored tilt is rounded to 1 or 0 by the 0.5 threshold. It only affects what is
            // published when the device lacks positional tilt, since profileTilt otherwise reads
            // the device's own tilt.
            mTiltValue = (isUp) ? 1d : 0d;
            profileTilt();
        }

        /// <summary>
        /// Publishes the clamped tilt and the fully-open and fully-closed tilt flags. It returns
        /// early when establishTiltHandler never ran, which keeps the unconditional call in Update
        /// from reaching absent properties.
        /// </summary>
        private void profileTilt()
        {
            if (!itsOwner.Properties.ContainsKey("Tilt"))
                return;
            //hasTilt and has (Open|Close) Attribute UPs

            double tilt = Math.Max(0, Math.Min(1, itsDevice.hasTilt ? itsDevice.tilt : mTiltValue));
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.profileTilt(): tilt={tilt}");

            ((SOLNOTECProperty<double>)itsOwner.Properties["Tilt"]).Value = tilt;
            ((SOLNOTECProperty<bool>)itsOwner.Properties["IsTiltFullyOpened"]).Value = tilt >= 1;
            ((SOLNOTECProperty<bool>)itsOwner.Properties["IsTiltFullyClosed"]).Value = tilt <= 0;
        }

        /// <summary>
        /// Jog exposes only UI actions and no state property. Its handlers send single jog commands
        /// to the device.
        /// </summary>
        private void establishJogHandler()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishJogHandler()");

            SOLNOTECAction.UI(itsOwner, TagType.JogOpen.ToString()).onExecuted += ExecActionJogUp;
            SOLNOTECAction.UI(itsOwner, TagType.JogClose.ToString()).onExecuted += ExecActionJogDown;

        }

        /// <summary>
        /// Creates the speed properties and fills the collection and default through
        /// establishSpeedProperty, then creates the ActionSpeed action with a long value.
        /// </summary>
        private void establishSpeedHandler()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishModeHandler(): rpm={itsDevice.rpm}, defaultRpm={itsDevice.defaultRpm}, collection={itsDevice.speeds.Count}");
            itsOwner.Properties["CurrentRpm"] = new SOLNOTECProperty<long>(owner: itsOwner, id: "CurrentRpm") { Value = itsDevice.rpm };
            itsOwner.Properties["RpmCollection"] = new SOLNOTECProperty<ICollection<long>>(owner: itsOwner, id: "RpmCollection");
            itsOwner.Properties["DefaultRpm"] = new SOLNOTECProperty<long>(owner: itsOwner, id: "DefaultRpm");
            establishSpeedProperty();
            itsOwner.Actions["ActionSpeed"] = new SOLNOTECAction(owner: itsOwner, id: "ActionSpeed");
            itsOwner.Actions["ActionSpeed"].AddParameter<long>(name: "value");
            itsOwner.Actions["ActionSpeed"].Create();
            itsOwner.Actions["ActionSpeed"].onExecuted += ExecActionSpeed;
        }

        private void establishSpeedProperty()
        {
            // The signature joins the speed list and the default with commas. Speeds 10 and 20
            // with default 15 give 10,20,15, and an empty list gives ,15.
            string newSpeedList = $"{string.Join(",", itsDevice.speeds)},{itsDevice.defaultRpm}";
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.setSpeedProperty(): newSpeedList={newSpeedList}, mSpeeds={mSpeeds}");
            if (newSpeedList == mSpeeds) // Skip handling if we already have this collection saved
                return;
            mSpeeds = newSpeedList;
            ((SOLNOTECProperty<ICollection<long>>)itsOwner.Properties["RpmCollection"]).Value = new List<long>(itsDevice.speeds);
            ((SOLNOTECProperty<long>)itsOwner.Properties["DefaultRpm"]).Value = itsDevice.defaultRpm;
        }

        /// <summary>
        /// Only logs; the actions are created by the handlers that Link calls.
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishActions()");
        }

        /// <summary>
        /// Calls SOLNOTECEvent.Remove for the move state, level, available state and current state
        /// tags; no events are added here.
        /// </summary>
        public void establishEvents()
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.establishEvents()");

            SOLNOTECEvent.Remove(itsOwner, TagType.MoveState.ToString());
            SOLNOTECEvent.Remove(itsOwner, TagType.ShadeLevel.ToString());
            SOLNOTECEvent.Remove(itsOwner, TagType.ShadeAvailableState.ToString());
            SOLNOTECEvent.Remove(itsOwner, TagType.CurrentState.ToString());
        }

        /// <summary>
        /// Stores the new state code and reports whether it differs from the previous one. Update
        /// passes 1 for closed, 2 closing, 3 opening, 4 opened and 5 for a partial position, and
        /// acts on the result only for 1 and 4.
        /// </summary>
        private bool compareStates(int input)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.compateState(): input={input}, lastState={itsLastStateCode}");
            bool result = (itsLastStateCode != input);
            itsLastStateCode = input;

            return result;
        }

        #region Event Delegates

        /// <summary> Starts polling when the driver is initialized. </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.handleInitialization():");
                // Polling is started both here and at the end of Link.
                itsOwner.startPolling();
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.handleInitialization() -> Exception", e); }
        }


        /// <summary> Event delegate for notifying the driver of state changes. Apply internal attributes. </summary>
        public void Update()
        {
            // Republishes device and transition state to the owner's properties; nothing is
            // published while the owner is unlicensed.
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.Update(): isLicensed={itsOwner.isLicensed}, moveState={itsDevice.state}, position={itsDevice.position}, isOn={itsDevice.isOn}, isAvailable={itsDevice.isAvailable}");
            if (!itsOwner.isLicensed)
                return;
            try
            {
                // All property writes are batched. The finally block closes the batch even on the
                // early return for an unavailable device.
                IDisposable disposable = itsOwner.Entity.PropertyChangeTracker.StartBatchedUpdate(false);
                try
                {
                    // Device State
                    ((SOLNOTECProperty<bool>)itsOwner.Properties[SOLNOTECProperty.property_available]).Value = itsDevice.isAvailable;
                    // For an unavailable device, only availability is published and the other
                    // properties keep their last values.
                    if (!itsDevice.isAvailable)
                    {
                        return;
                    }

                    // Internal Attributes
                    if (itsSettings.promptDrapeType && itsOwner.Properties.ContainsKey(TagType.Direction.ToString()))
                    {
                        // The drape direction is reread on every update, so a changed
                        // configuration reaches the Direction property.
                        Direction = getDirection();
                        ((SOLNOTECProperty<ShadeMovementDirection>)itsOwner.Properties[TagType.Direction.ToString()]).Value = Direction.Value;
                    }


                    // Endpoint snapping from device state applies only with isDevice set, no
                    // position reports and attribute updates on, and never mid-transition, where
                    // the simulated value is used instead.
                    if (!mIsTransitioning && useAttributeUps && itsSettings.isDevice && !hasPosition)
                    {
                        UpdateLastPosition();
                    }

                    // While a transition runs, its direction comes from the stored endpoints
                    // rather than from device state, so a move from 0.2 to 0.7 reads as opening.
                    SOLNOTECMoveState state = mIsTransitioning ? (itsTransitionFromValue < itsTransitionToValue) ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing : itsDevice.state;

                    // Move State
                    ShadeMovementState moveState = ShadeMovementState.Idle;
                    // Only opening and closing change LastDirection; every other state reports
                    // Idle and keeps the previous direction.
                    switch (state)
                    {

                        case SOLNOTECMoveState.opening:
                            moveState = ShadeMovementState.Opening;
                            mLastDirection = ShadePositionLastMovementDirection.Open;
                            break;
                        case SOLNOTECMoveState.closing:
                            moveState = ShadeMovementState.Closing;
                            mLastDirection = ShadePositionLastMovementDirection.Close;
                            break;
                        default:
                            break;
                    }

                    ((SOLNOTECProperty<ShadeMovementState?>)itsOwner.Properties[TagType.MoveType.ToString()]).Value = moveState;
                    if (itsDevice.hasSpeed)
                    {
                        ((SOLNOTECProperty<long>)itsOwner.Properties["CurrentRpm"]).Value = itsDevice.rpm;
                        // The speed list is checked on every update, but establishSpeedProperty
                        // republishes it only when its signature changes.
                        establishSpeedProperty();
                    }
                    profileTilt();

                    // Implied Attributes. isPositioned IsFullyClosed, IsFullyOpen, LastDirection
                    bool isClosed = false;
                    bool isOpened = false;

                    if (useLevel) // Has Transition or Has Position
                    {
                        // Position is the interpolated value mid-transition and the device
                        // position otherwise. It is clamped to 0..1, so 1.2 publishes as 1 and
                        // counts as fully opened.
                        double value = Math.Max(0, Math.Min(1, (mIsTransitioning) ? getCurrentValue() : itsDevice.position));
                        isClosed = (value <= 0);
                        isOpened = (value >= 1);

                        ((SOLNOTECProperty<double>)itsOwner.Properties["Position"]).Value = value;
                        ((SOLNOTECProperty<bool>)itsOwner.Properties["IsFullyOpened"]).Value = isOpened;
                        ((SOLNOTECProperty<bool>)itsOwner.Properties["IsFullyClosed"]).Value = isClosed;
                        ((SOLNOTECProperty<ShadePositionLastMovementDirection>)itsOwner.Properties["LastDirection"]).Value = mLastDirection;
                    }
                    else // Simple State
                    {
                        // Without level properties, the shade is treated as either closed or open
                        // with no partial state, so isOpened is simply the opposite of isClosed.
                        isClosed = (getCurrentPos() <= 0);
                        isOpened = !isClosed;
                    }

                    // Final State
                    switch (moveState)
                    {
                        case ShadeMovementState.Opening:
                            // Moving states still record their code, so reaching closed or opened
                            // afterwards registers as a change.
                            compareStates(3);
                            break;
                        case ShadeMovementState.Closing:
                            compareStates(2);
                            break;
                        default:
                            // onStateChanged fires once per change, with true on entering closed
                            // and false on entering opened. Repeated updates in the same state get
                            // false from compareStates. A partial position records 5, so closing
                            // again after it fires again.
                            if (isClosed)
                            {
                                if (compareStates(1)) { onStateChanged?.Invoke(true); } // Shade Closed
                            }
                            else if (isOpened)
                            {
                                if (compareStates(4)) { onStateChanged?.Invoke(false); } // Shade Opened
                            }
                            else
                            {
                                compareStates(5);
                            }
                            break;
                    }
                }
                finally
                {
                    disposable?.Dispose();
                }
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.Update() -> Exception", e); }
        }

        private void ExecActionUp(string id, IDictionary<string, DriverEntityValue> argument)
        {
            // Up and Down are full-travel level requests, 1 and 0, through the same path as
            // ActionLevel, including its license check.
            ExecActionLevel(1);
        }

        private void ExecActionDown(string id, IDictionary<string, DriverEntityValue> argument)
        {
            ExecActionLevel(0);
        }

        private void ExecActionStop(string id, IDictionary<string, DriverEntityValue> argument)
        {
            // The UI stop action ignores its arguments and runs the shared stop logic.
            ExecActionStop();
        }

        /// <summary>
        /// Runs when a simulated transition's time is up. It sets the target as the final position
        /// and, if the move was a partial one sent as a plain open or close, sends stop so the
        /// device halts there. Update runs outside the try, so properties are republished even if
        /// that stop throws.
        /// </summary>
        private void ExecTransitionTimerCallback()
        {
            try
            {
                bool changed = mIsMoving;
                mIsMoving = false;
                SetTransitionedPosition(mTransitionToValue);
                // No stop is sent if the license or availability has been lost in the meantime.
                if (changed && itsSettings.isDevice && canExecute)
                {
                    itsDevice.setStop();
                }
            } catch(Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionJogDown() -> Exception", e); }
            Update();
        }

        /// <summary>
        /// Entry point for the ActionLevel action. It clamps the value to 0..1, so 1.3 becomes 1
        /// and -0.2 becomes 0, before calling the numeric overload.
        /// </summary>
        private void ExecActionLevel(string id, IDictionary<string, DriverEntityValue> argument)
        {
            try
            {
                double value = Math.Max(0, Math.Min(1, SOLNOTECAction.getDouble(argument, "value")));
                onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionLevel(): value={value}");
                ExecActionLevel(value);
            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionLevel() -> Exception", e); }
        }

        /// <summary>
        /// Jog commands carry no position, so the simulated position and the transition are left
        /// untouched.
        /// </summary>
        private void ExecActionJogUp(string id, IDictionary<string, DriverEntityValue> argument)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionJogUp()");
            if (!canExecute)
                return;

            if (itsSettings.isDevice)
            {
                itsDevice.setJogOpen();
            }
        }
        private void ExecActionJogDown(string id, IDictionary<string, DriverEntityValue> argument)
        {
            onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionJogDown()");
            if (!canExecute)
                return;

            if (itsSettings.isDevice)
            {
                itsDevice.setJogClose();
            }
        }
        /// <summary>
        /// Only a value from the device's speed list is accepted; for example, 25 is ignored when
        /// the list is 10 and 20. The rpm is stored and published even when isDevice is false, so
        /// the published speed follows the request without a device command.
        /// </summary>
        private void ExecActionSpeed(string id, IDictionary<string, DriverEntityValue> argument)
        {
            try
            {
                long value = SOLNOTECAction.getLong(argument, "value");
                onConsole?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ActionSpeed(): value={value}, isLicensed={itsOwner.isLicensed}");
                if (!canExecute || !itsDevice.speeds.Contains(value))
                    return;

                itsDevice.rpm = value;
                if (itsSettings.isDevice)
                {
                    itsDevice.setRpm(value);
                }
                ((SOLNOTECProperty<long>)itsOwner.Properties["CurrentRpm"]).Value = itsDevice.rpm;

            }
            catch (Exception e) { onException?.Invoke($"{itsOwner.Name}.{itsDevice.Name}.ExecActionSpeed() -> Exception", e); }
        }
        #endregion
    }
}
