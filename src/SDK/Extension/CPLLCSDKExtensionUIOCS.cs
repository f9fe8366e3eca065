/*
 * Models an open/close/stop cover with three child buttons and a boolean `Value` that is true when
 * closed. Presses, toggle, click and `command` feed `handleComplete` as non-final requests.
 * Outside `useOnlyFeedback` mode, that moves `Value` at once; in that mode, it leaves `Value`
 * unchanged and marks the cover as waiting until `setValue` or `setFeedback` report the device
 * state. When the device is an open/close/stop device with a non-zero transition time, an external
 * request starts a timer that marks `isMoving` until `handleElapsed` ends the move. `syncRoot`
 * guards the timer and the disposed flag against the timer callback. `internalEvent` filters
 * repeated events. `Link` must run before presses reach this class, because it installs the child
 * handlers that the constructor's `!` assumes exist.
 */
using System;
#region SOLNOTEC
using SOLNOTEC;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
#endregion
namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// implements <see cref="CPLLCSDKExtensionUIBase"/>.
    /// </summary>
    public class CPLLCSDKExtensionUIOCS
    : CPLLCSDKExtensionUIBase
    {
        /// <summary />
        public const int totalIDs = 3;

        /// <summary>
        /// initialize the instance.
        /// </summary>
        public CPLLCSDKExtensionUIOCS(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open, CPLLCSDKUIXButton stop, bool isList = false, bool alwaysTrigger = false)
        : base()
        {
            this.establishConfiguration(owner);
            this.establishConfiguration(device);
            this.establishConfiguration(settings);
            // `coverType` is read from the settings established on the line before, so that order
            // must stay.
            this.establishConfiguration(this.getSettings().coverType);
            this.establishConfiguration(id);
            this.establishConfiguration(isList);
            // With `alwaysTrigger` set, `shouldRaise` lets the same event kind fire twice in a
            // row.
            this.setAlways(alwaysTrigger);

            //------------------------------
            this.Prefix = "Pos";

            //------------------------------
            this.Open = open;
            this.Close = close;
            this.Stop = stop;

            //------------------------------
            this.applyValue(this.getDevice().isOn);

            //------------------------------
            this.setOpen(new CPLLCSDKExtensionUIButton(this.getOwner(), this.Key, id, this.Open));
            // The three children take consecutive ids in the order Open `id`, Stop `id + 1`, Close
            // `id + 2`, matching `totalIDs` of 3.
            this.setStop(new CPLLCSDKExtensionUIButton(this.getOwner(), this.Key, id + 1, this.Stop));
            this.setClose(new CPLLCSDKExtensionUIButton(this.getOwner(), this.Key, id + 2, this.Close));
        }
        /// <summary>
        /// a control button Open.
        /// </summary>
        public CPLLCSDKUIXButton Open
        {
            get; set;
        }
        /// <summary>
        /// a control button Close.
        /// </summary>
        public CPLLCSDKUIXButton Close
        {
            get; set;
        }
        /// <summary>
        /// a control button Stop.
        /// </summary>
        public CPLLCSDKUIXButton Stop
        {
            get; set;
        }
        /// <summary>
        /// the cover state, true when closed.
        /// </summary>
        public bool Value
        {
            get; private set;
        }
        /// <summary>
        /// Keeps `Value` and the state stored under the feedback key in step; every change of
        /// position goes through here.
        /// </summary>
        private void applyValue(bool closed)
        {
            this.Value = closed;
            //------------------------------
            this.setState(this.feedback_key(), closed);
        }
        /// <summary />
        public bool isWaiting
        {
            get; private set;
        }
        private void setWaiting(bool b)
        {
            this.isWaiting = b;
        }
        /// <summary />
        public bool isMoving
        {
            get; private set;
        }
        private void setMoving(bool b)
        {
            this.isMoving = b;
        }
        /// <summary />
        public bool wasStopped
        {
            get; private set;
        }
        private void setStopped(bool b)
        {
            this.wasStopped = b;
        }

        #region fields
        private CPLLCSDKExtensionUIButton? openButton;
        private CPLLCSDKExtensionUIButton? stopButton;
        private CPLLCSDKExtensionUIButton? closeButton;
        #endregion
        #region methods
        private CPLLCSDKExtensionUIButton? getOpen()
        {
            return this.openButton;
        }

        private void setOpen(CPLLCSDKExtensionUIButton? b)
        {
            this.openButton = b;
        }

        private CPLLCSDKExtensionUIButton? getStop()
        {
            return this.stopButton;
        }

        private void setStop(CPLLCSDKExtensionUIButton? b)
        {
            this.stopButton = b;
        }

        private CPLLCSDKExtensionUIButton? getClose()
        {
            return this.closeButton;
        }

        private void setClose(CPLLCSDKExtensionUIButton? b)
        {
            this.closeButton = b;
        }

        #endregion
        #region field
        /// <summary>
        /// Serializes timer replacement and the disposed flag between callers and the timer
        /// callback.
        /// </summary>
        private readonly object syncRoot = new();
        private SOLNOTECTimer? movingTimer;
        private bool disposed;
        /// <summary>
        /// Time at which waiting began; `setValue` measures its 30-second grace period from here.
        /// </summary>
        private DateTime movingOn;
        private bool alwaysTrigger;
        /// <summary>
        /// True only while `initializeUI` replays the current state, and it makes `shouldRaise`
        /// suppress every event.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Direction of the last external request: true when moving toward closed.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Last event kind offered to `shouldRaise`: 1 opening, 2 opened, 3 closing, 4 closed;
        /// `handleStop` resets it to 0.
        /// </summary>
        private int internalEvent;
        /// <summary>
        /// Last position reported to `setValue`, recorded even when that report is ignored.
        /// </summary>
        private bool? lastFeedback;
        /// <summary>
        /// Snapshot of `lastFeedback` taken at stop time, so that `setValue` can ignore the same
        /// reading afterwards.
        /// </summary>
        private bool? stoppedFeedback;
        #endregion
        #region method
        private SOLNOTECTimer? getMovingTimer()
        {
            return this.movingTimer;
        }
        private void setMovingTimer(SOLNOTECTimer? b)
        {
            this.movingTimer = b;
        }
        private bool getDisposed()
        {
            return this.disposed;
        }
        private void setDisposed(bool b)
        {
            this.disposed = b;
        }
        private DateTime getMovingOn()
        {
            return this.movingOn;
        }
        private void setMovingOn(DateTime b)
        {
            this.movingOn = b;
        }
        private bool getAlways()
        {
            return this.alwaysTrigger;
        }
        private void setAlways(bool b)
        {
            this.alwaysTrigger = b;
        }
        private bool getBusy()
        {
            return this.busy;
        }
        private void setBusy(bool b)
        {
            this.busy = b;
        }
        private bool getClosing()
        {
            return this.closing;
        }
        private void setClosing(bool b)
        {
            this.closing = b;
        }
        private int getInternalEvent()
        {
            return this.internalEvent;
        }
        private void setInternalEvent(int b)
        {
            this.internalEvent = b;
        }
        private bool? getLastFeedback()
        {
            return this.lastFeedback;
        }
        private void setLastFeedback(bool? b)
        {
            this.lastFeedback = b;
        }
        private bool? getStoppedFeedback()
        {
            return this.stoppedFeedback;
        }
        private void setStoppedFeedback(bool? b)
        {
            this.stoppedFeedback = b;
        }
        private string fieldValue()
        {
            return $"{this.getFieldPrefix()}Open";
        }
        private string fieldTitle()
        {
            return $"{this.getFieldPrefix()}Title";
        }
        private string fieldStop()
        {
            return $"{this.getFieldPrefix()}Stop";
        }
        private string action_toggle()
        {
            return $"{this.getFieldPrefix()}_Toggle";
        }
        private string feedback_key()
        {
            return $"{this.getFieldPrefix()}_open";
        }
        private string event_close()
        {
            return $"{this.getFieldPrefix()}_Close";
        }
        private string event_open()
        {
            return $"{this.getFieldPrefix()}_Open";
        }
        private string fieldIcon(string state)
        {
            return $"{this.getFieldPrefix()}_{state}icon";
        }
        private string fieldText(string state)
        {
            return $"{this.getFieldPrefix()}_{state}covertext";
        }
        private string fieldFeedback(string state)
        {
            return $"{this.getFieldPrefix()}_{state}statustext";
        }
        private string fieldMoving(string state)
        {
            return $"{this.getFieldPrefix()}_{state}moving_text";
        }
        #endregion
        /// <summary />
        public string getLabel()
        {
            // When open (`Value` false) the label is the Open button's text, otherwise the Close
            // button's.
            if (!this.Value)
            {
                return this.Open.uiText;
            }
            //------------------------------
            return this.Close.uiText;
        }
        /// <summary />
        public string getIcon()
        {
            // Both moving and waiting show the "moving" icon; an idle cover that was stopped shows
            // the Open icon whatever `Value` is.
            if (!this.isMoving && !this.isWaiting)
            {
                if (!this.Value || this.wasStopped)
                {
                    return this.Open.icon;
                }
                //------------------------------
                return this.Close.icon;
            }
            //------------------------------
            return "moving";
        }
        /// <summary />
        public string getFB()
        {
            if (this.isMoving)
            {
                // Opening (closing false) shows `Close.uiMoving`, which `retrieveAttributes` fills
                // from the "open" moving field; closing shows `Open.uiMoving`.
                return !this.getClosing() ? this.Close.uiMoving : this.Open.uiMoving;
            }
            if (this.isWaiting)
            {
                // `Value` still holds the old position while waiting, because `handleComplete`
                // skips `handleValue` in `useOnlyFeedback` mode. A cover that was closed therefore
                // shows `Open.uiFeedback` inside the "(waiting)" text.
                return "Mastered " + (this.Value ? this.Open.uiFeedback : this.Close.uiFeedback) + " (waiting)";
            }
            if (this.wasStopped)
            {
                return this.Stop.uiFeedback;
            }
            //------------------------------
            var value = this.Value ? this.Close.uiFeedback : this.Open.uiFeedback;
            if (string.IsNullOrEmpty(this.getSettings().statusDetail))
            {
                return value;
            }
            // Leading '^' characters are stripped, then the detail is added after a carriage
            // return; "^Closed" with detail "50%" gives "Closed\r50%". A null feedback becomes
            // just "\r" plus the detail.
            return (value ?? string.Empty).TrimStart(new char[] { '^' }) + "\r" + this.getSettings().statusDetail;
        }
        /// <summary />
        public eTriStateType getType()
        {
            // Stopped takes priority over moving, and moving takes priority over the resting
            // position.
            if (this.wasStopped)
            {
                return eTriStateType.Stopped;
            }
            if (this.isMoving)
            {
                return !this.getClosing() ? eTriStateType.Opening : eTriStateType.Closing;
            }
            if (!this.Value)
            {
                return eTriStateType.Opened;
            }
            //------------------------------
            return eTriStateType.Closed;
        }
        /// <summary />
        public bool State()
        {
            // Reports not-closed for the whole time a move is in progress.
            if (this.isMoving)
            {
                return false;
            }
            //------------------------------
            return this.Value;
        }

        #region abstract
        /// <summary />
        public Action<string, string>? onStateChanged;
        /// <summary />
        public Action<bool>? onValueChanged;
        /// <summary />
        public Action? onButtonPressed;
        /// <summary />
        public Action? onStopPressed;
        /// <summary />
        public Action? onTransitionStarted;
        /// <summary />
        public Action? onTransitionStopped;
        /// <summary />
        public Action? onTransitionStoppedClosing;
        /// <summary />
        public Action? onTransitionStoppedOpening;
        /// <summary />
        public override void Dispose()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.Dispose");
            // Setting the flag under the lock makes a concurrent `handleInternal` give up before
            // it creates a new timer.
            lock (this.syncRoot)
            {
                this.setDisposed(true);
            }
            // Any running timer is removed before the children are disposed.
            this.cancelTransition();
            this.getOpen()?.Dispose();
            this.getStop()?.Dispose();
            this.getClose()?.Dispose();
        }
        /// <summary />
        public override void Link(bool isTesting = false)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.Link {isTesting}");
            base.Link(isTesting);

            //------------------------------
            this.getOpen()!.onConsole = this.onConsole;
            this.getOpen()!.onException = this.onException;
            // Open presses become `handlePress(false)` and Close presses `handlePress(true)`.
            this.getOpen()!.onButtonPressed = this.handleOpen;
            //------------------------------
            this.getClose()!.onConsole = this.onConsole;
            this.getClose()!.onException = this.onException;
            this.getClose()!.onButtonPressed = this.handleClose;
            //------------------------------
            this.getStop()!.onConsole = this.onConsole;
            this.getStop()!.onException = this.onException;
            // Stop presses go to `handleStop`, which also ends a move started by the timer or a
            // waiting state.
            this.getStop()!.onButtonPressed = this.handleStop;
        }
        /// <summary />
        public override void establishAttributes()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishAttributes {this.getSettings().promptFields}");
            //------------------------------
            this.addSaved<string>(this.fieldValue(), "open");
            // The Stop-enable field is offered only when prompting for it and when Stop is not
            // already forced on.
            if (this.getSettings().promptStop && !this.getSettings().forceStop)
            {
                this.getOwner().fields.addBoolean(this.fieldStop(), "Enable Stop Button", "Has Stop", this.getSettings().defStop, true, false);
            }
            if (!this.getSettings().promptFields)
            {
                return;
            }
            // A list entry has no title field of its own.
            if (!this.getIsList())
            {
                var title = CPLLCIO.checkTranslation(this.getSettings().uiTitle);
                this.getOwner().fields.addString(this.fieldTitle(), "UI Title", "", title, true, false);
            }
            //------------------------------
            this.getOwner().fields.addString(this.fieldIcon("open"), this.Key + " " + this.Close.uiText + " Open", " [open] " + this.Close.uiText, this.Close.icon, true, false);
            // The "open" fields default to the Close button's values and the "close" fields to the
            // Open button's; `retrieveAttributes` writes them back into the same buttons.
            this.getOwner().fields.addString(this.fieldText("open"), this.Key + " " + this.Close.uiText + " Open Status", " [open] " + this.Close.uiText + " status", this.Close.uiText, true, false);
            this.getOwner().fields.addString(this.fieldFeedback("open"), this.Key + " " + this.Close.uiText + " (waiting)", "Opening " + this.Close.uiText, this.Close.uiFeedback, true, false);
            this.getOwner().fields.addString(this.fieldMoving("open"), this.Key + " " + this.Close.uiText + " Transition " + this.Open.uiText, " [moving] " + this.Open.uiText, this.Close.uiMoving, true, false);

            //------------------------------
            this.getOwner().fields.addString(this.fieldIcon("close"), this.Key + " " + this.Open.uiText + " Open", " [open] " + this.Open.uiText, this.Open.icon, true, false);
            this.getOwner().fields.addString(this.fieldText("close"), this.Key + " " + this.Open.uiText + " Open Status", " [open] " + this.Open.uiText + " status", this.Open.uiText, true, false);
            this.getOwner().fields.addString(this.fieldFeedback("close"), this.Key + " " + this.Open.uiText + " (waiting)", "Closing " + this.Open.uiText, this.Open.uiFeedback, true, false);
            this.getOwner().fields.addString(this.fieldMoving("close"), this.Key + " " + this.Open.uiText + " Transition " + this.Close.uiText, " [moving] " + this.Close.uiText, this.Open.uiMoving, true, false);
        }
        /// <summary />
        public override void retrieveAttributes()
        {
            // Only the saved string "close" counts as closed; any other value means open.
            var isClose = this.getSaved<string>(this.fieldValue(), "open") == "close";
            // A configured, initialized device wins over the saved string.
            this.applyValue(this.getSettings().isDevice && this.getDevice() != null && this.getDevice().isInitialized
            ? this.getDevice().isOn
            : isClose);

            //------------------------------
            this.Stop.active = this.getSettings().forceStop || this.getOwner().fields.getBool(this.fieldStop());
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.retrieveAttributes {this.Value}! {this.Stop.active} {this.getSettings().forceStop} {this.getSettings().promptFields}");
            // Forcing Stop also turns on `hasStop` on an open/close/stop device.
            if (this.getSettings().forceStop)
            {
                if (this.getDevice() is SOLNOTECBaseDeviceOpenCloseStop coverDevice)
                {
                    coverDevice.hasStop = true;
                }
            }

            //------------------------------
            if (!this.getSettings().promptFields)
            {
                // Without prompted fields, the buttons keep the texts and icons given to the
                // constructor.
                return;
            }
            if (!this.getIsList())
            {
                this.getSettings().uiTitle = this.getOwner().fields.getString(this.fieldTitle());
                // Copying the title into `coverType` changes the names later used for the state,
                // the toggle action and the event labels.
                this.getSettings().coverType = this.getSettings().uiTitle;
            }

            //------------------------------
            this.Close.icon = this.getOwner().fields.getString(this.fieldIcon("open"));
            this.Close.uiText = this.getOwner().fields.getString(this.fieldText("open"));
            this.Close.uiFeedback = this.getOwner().fields.getString(this.fieldFeedback("open"));
            // Close's plain text is set from `uiText` on the unnumbered line below, as Open's is
            // further down.
            this.Close.uiMoving = this.getOwner().fields.getString(this.fieldMoving("open"));

            //------------------------------
            this.Close.text = this.Close.uiText;

            //------------------------------
            this.Open.icon = this.getOwner().fields.getString(this.fieldIcon("close"));
            this.Open.uiText = this.getOwner().fields.getString(this.fieldText("close"));
            this.Open.uiFeedback = this.getOwner().fields.getString(this.fieldFeedback("close"));
            this.Open.uiMoving = this.getOwner().fields.getString(this.fieldMoving("close"));

            //------------------------------
            this.Open.text = this.Open.uiText;
        }
        /// <summary />
        public override void establishProperties()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishProperties");
            //------------------------------
            this.getClose().establishProperties();
            this.getStop().establishProperties();
            this.getOpen().establishProperties();
            //------------------------------
            this.addState(this.feedback_key(), friendlyName(this.getSettings().coverType, "Cover"), this.Value, null);
        }
        /// <summary />
        public override void establishActions()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishActions {this.getSettings().hasActions}");
            //------------------------------
            this.getClose().usePress = false;
            this.getClose().hasSequence = this.getSettings().hasActions;
            this.getClose().establishActions();
            //------------------------------
            this.getOpen().usePress = false;
            this.getOpen().hasSequence = this.getSettings().hasActions;
            this.getOpen().establishActions();
            //------------------------------
            this.getStop().usePress = false;
            this.getStop().hasSequence = this.getSettings().hasActions;
            this.getStop().establishActions();
            //------------------------------
            this.removeAction(this.action_toggle());
            if (this.getSettings().hasActions)
            {
                this.addSequenceAction(this.action_toggle(), friendlyName(this.getSettings().coverType, "Toggle"), this.handleToggle);
            }
            this.addUIAction("Click", this.handleClick);
        }
        private void handleClick()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.handleClick {this.getSettings().hasClick} {this.getSettings().eatClick} {this.isMoving}");
            // A click does nothing if clicks are off, eaten, or a pin is in use.
            if (!this.getSettings().hasClick || this.getSettings().eatClick || this.getSettings().hasPin)
            {
                return;
            }
            // A click during a move acts as Stop: it fires the Stop button's event, then ends the
            // move.
            if (this.isMoving)
            {
                this.getStop().triggerEvent();
                this.handleStop();
                return;
            }
            //------------------------------
            this.toggle();
        }
        /// <summary />
        protected virtual void handlePress(bool closed)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.handlePress {closed}");
            // Requests are ignored while the control is inactive; the same check repeats in
            // `handleComplete`.
            if (!this.isActive)
            {
                return;
            }

            //------------------------------
            this.onButtonPressed?.Invoke();

            //------------------------------
            this.setStopped(false);

            //------------------------------
            this.handleComplete(closed, false, false);
        }
        /// <summary />
        protected virtual void handleStop()
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.handleStop");
            if (!this.isActive)
            {
                return;
            }

            // Stop while idle only notifies listeners; the position and flags stay unchanged.
            if (!this.isMoving && !this.isWaiting)
            {
                this.onStopPressed?.Invoke();
                return;
            }

            // The direction is read before the state is cleared, so the right stopped-closing or
            // stopped-opening callback fires.
            var wasClosing = this.getClosing();
            this.cancelTransition();
            this.setMoving(false);
            this.setWaiting(false);
            this.setStopped(true);
            // Later `setValue` calls repeating this reading are ignored until a different one
            // arrives.
            this.setStoppedFeedback(this.getLastFeedback());
            this.setInternalEvent(0);
            // A stop always records the cover as open. With `wasStopped` set, the internal
            // completion that follows does not wait, raises no opening/opened/closing/closed event
            // and skips `onValueChanged`.
            this.applyValue(false);
            this.handleComplete(this.Value, false, true);

            //------------------------------
            this.onStopPressed?.Invoke();

            //------------------------------
            if (wasClosing)
            {
                this.onTransitionStoppedClosing?.Invoke();
            }
            else
            {
                this.onTransitionStoppedOpening?.Invoke();
            }
        }
        /// <summary />
        public void toggle()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.handleToggle {this.Value}! {this.isMoving}");
            if (!this.isActive)
            {
                return;
            }
            // Toggle is ignored during a timed move, but not while only waiting.
            if (this.isMoving)
            {
                return;
            }

            //------------------------------
            this.setStopped(false);

            //------------------------------
            this.onButtonPressed?.Invoke();

            //------------------------------
            this.handleComplete(!this.Value, false, false);
        }

        /// <summary />
        public void command(bool closed)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.command {closed}");

            //------------------------------
            this.cancelTransition();
            // Clearing the moving and stopped flags keeps the moving guard in `handleComplete`
            // from dropping the command.
            this.setMoving(false);
            this.setStopped(false);

            //------------------------------
            this.handleComplete(closed, false, false);
        }
        /// <summary />
        public void setFeedback(bool closed)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.setFeedback {closed}");

            //------------------------------
            this.cancelTransition();
            // As a final report, this sets `Value` directly and raises opened or closed.
            this.handleComplete(closed, true, false);
        }
        /// <summary />
        public void setValue(bool closed)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.setValue {closed}! {this.isMoving} {this.wasStopped} {this.getStoppedFeedback()}");
            // Recorded before any early return, so a later stop can snapshot the newest reading.
            this.setLastFeedback(closed);
            if (this.isMoving)
            {
                return;
            }
            if (this.wasStopped)
            {
                // After a stop, only a reading that differs from the snapshot goes on to complete.
                if (closed == this.getStoppedFeedback())
                {
                    return;
                }
            }
            // A grace period. For a close request (closing true) on a cover that was open, a
            // reading of open matches `Value` but not the direction, so it is ignored within 30
            // seconds of `movingOn`. After that, it falls through to a final completion that
            // settles the cover as open.
            if (this.isWaiting && closed == this.Value)
            {
                if (closed != this.getClosing())
                {
                    if ((DateTime.UtcNow - this.getMovingOn()).TotalSeconds < 30)
                    {
                        return;
                    }
                }
            }
            // An unchanged reading while idle only refreshes the UI and state text; no events
            // fire.
            if (!this.isWaiting && !this.wasStopped && closed == this.Value)
            {
                if (!this.isActive)
                {
                    return;
                }
                // Property changes inside the block are batched into one update.
                using (this.getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    this.updateUI(true, true);
                    //------------------------------
                    this.onStateChanged?.Invoke(this.getIcon(), this.getFB());
                }
                return;
            }

            //------------------------------
            this.handleComplete(closed, true, false);
        }
        private void handleComplete(bool closed, bool isFinal, bool isInternal)
        {
            try
            {
                //------------------------------
                this.onConsole?.Invoke($"{this.Id}.{this.Key}.handleComplete {closed}! {this.isMoving} {isFinal} {this.getSettings().useOnlyFeedback} ({isInternal})");
                if (!this.isActive)
                {
                    return;
                }
                // During a timed move, only final reports get through.
                if (this.isMoving)
                {
                    if (!isFinal)
                    {
                        return;
                    }
                }
                // Any running timer is dropped before a final result or a new move.
                this.cancelTransition();

                //------------------------------
                using (this.getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // A final report clears waiting, moving and stopped, stores the position and
                    // raises opened or closed through the event filter.
                    if (isFinal)
                    {
                        this.setWaiting(false);
                        this.setMoving(false);
                        this.setStopped(false);
                        this.handleValue(closed);
                        this.updateUI(true, true);

                        //------------------------------
                        this.onStateChanged?.Invoke(this.getIcon(), this.getFB());

                        //------------------------------
                        if (closed)
                        {
                            this.raiseClosed();
                            this.onTransitionStoppedClosing?.Invoke();
                        }
                        else
                        {
                            this.raiseOpened();
                            this.onTransitionStoppedOpening?.Invoke();
                        }
                        return;
                    }
                    var wasWaiting = this.isWaiting;
                    // Waiting is entered only in `useOnlyFeedback` mode, and never right after a
                    // stop.
                    this.setWaiting(this.getSettings().useOnlyFeedback && !this.wasStopped);
                    if (this.isWaiting)
                    {
                        // An internal re-entry while already waiting keeps the original
                        // `movingOn`, so the 30 seconds count from the request.
                        if (!(wasWaiting && isInternal))
                        {
                            this.setMovingOn(DateTime.UtcNow);
                        }
                    }
                    // Outside `useOnlyFeedback` mode, the requested position is stored
                    // immediately.
                    if (!this.getSettings().useOnlyFeedback)
                    {
                        this.handleValue(closed);
                    }
                    // Only external requests set the direction and may start the transition timer.
                    if (!isInternal)
                    {
                        this.setClosing(closed);
                        this.handleInternal(closed);
                    }
                    this.updateUI(true, true);
                    //------------------------------
                    this.onStateChanged?.Invoke(this.getIcon(), this.getFB());
                    if (this.isMoving)
                    {
                        this.onTransitionStarted?.Invoke();
                    }
                }
                // While moving or waiting, this raises opening/closing; otherwise it raises
                // opened/closed. A stopped cover raises neither.
                if (!this.wasStopped)
                {
                    if (closed)
                    {
                        if (this.isMoving || this.isWaiting)
                        {
                            this.raiseClosing();
                        }
                        else
                        {
                            this.raiseClosed();
                        }
                    }
                    else
                    {
                        if (this.isMoving || this.isWaiting)
                        {
                            this.raiseOpening();
                        }
                        else
                        {
                            this.raiseOpened();
                        }
                    }
                }
                // Internal completions from `handleStop` and `handleElapsed` do not notify value
                // listeners.
                if (!isInternal)
                {
                    this.onValueChanged?.Invoke(closed);
                }
            }
            catch (Exception ex)
            {
                this.onException?.Invoke($"{this.Id}.{this.Key}.handleComplete!", ex);
            }
        }
        private void handleValue(bool closed)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.handleValue {closed}");
            this.applyValue(closed);

            //------------------------------
            this.storeSaved<string>(this.fieldValue(), this.Value ? "close" : "open");
        }
        private void handleInternal(bool closed)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.handleInternal {closed}");
            if (this.getDevice() is SOLNOTECBaseDeviceOpenCloseStop coverDevice)
            {
                // A transition time of 0 starts no timer, so the cover never enters the moving
                // state.
                var duration = closed ? coverDevice.transitionClose : coverDevice.transitionOpen;
                if (duration == 0)
                {
                    return;
                }
                lock (this.syncRoot)
                {
                    // The old timer is replaced under the lock; after `Dispose`, no new timer is
                    // made.
                    this.getMovingTimer()?.Dispose();
                    this.setMovingTimer(default);
                    if (this.getDisposed())
                    {
                        return;
                    }
                    SOLNOTECTimer? timer = default;
                    // The lambda captures the `timer` variable, which is assigned before it can
                    // fire, so `handleElapsed` can recognize a timer that has since been replaced.
                    timer = new SOLNOTECTimer(() => this.handleElapsed(timer), duration, false, true);
                    this.setMovingTimer(timer);
                    this.setClosing(closed);
                    this.setMoving(true);
                }
            }
        }
        private void cancelTransition()
        {
            lock (this.syncRoot)
            {
                this.getMovingTimer()?.Dispose();
                this.setMovingTimer(default);
            }
        }
        private void handleElapsed(SOLNOTECTimer? sender)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.afterTransition {this.getSettings().useOnlyFeedback} {this.isWaiting}");
            lock (this.syncRoot)
            {
                // A callback from a timer that was already replaced or cancelled is ignored.
                if (sender != this.getMovingTimer())
                {
                    return;
                }
                this.getMovingTimer()?.Dispose();
                this.setMovingTimer(default);
                this.setMoving(false);
            }
            using (this.getOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                this.onTransitionStopped?.Invoke();
                if (this.getClosing())
                {
                    this.onTransitionStoppedClosing?.Invoke();
                }
                else
                {
                    this.onTransitionStoppedOpening?.Invoke();
                }
                //------------------------------
                this.onStateChanged?.Invoke(this.getIcon(), this.getFB());
                // While waiting for feedback, only the UI is refreshed, and the cover stays
                // waiting.
                if (this.getSettings().useOnlyFeedback && this.isWaiting)
                {
                    this.updateUI(true, true);
                    return;
                }
                // Otherwise this completes internally at the current `Value`. Since the cover is
                // no longer moving or waiting, it raises opened or closed, without
                // `onValueChanged`.
                this.handleComplete(this.Value, false, true);
            }
        }
        /// <summary />
        public override void establishEvents()
        {
            try
            {
                this.onConsole?.Invoke($"{this.Id}.{this.Key}.establishEvents");
                //------------------------------
                this.getClose().usePressed = false;
                this.getClose().triggerOnPress = false;
                this.getClose().establishEvents();
                // The `_Close` event is labeled with `Open.uiMoving`, the text filled from the
                // "close" moving field.
                this.addEvent(this.event_close(), this.getSettings().coverType + " " + this.Open.uiMoving);
                //------------------------------
                this.getStop().usePressed = false;
                // Only the Stop button triggers its event on press.
                this.getStop().triggerOnPress = true;
                this.getStop().establishEvents();
                this.addEvent(this.event_open(), this.getSettings().coverType + " " + this.Close.uiMoving);
                //------------------------------
                this.getOpen().usePressed = false;
                this.getOpen().triggerOnPress = false;
                this.getOpen().establishEvents();
                // Events are always enabled here, which opens the first condition in
                // `shouldRaise`.
                this.setHasEvent(true);
            }
            catch (Exception ex)
            {
                this.onException?.Invoke($"{this.Id}.{this.Key}.establishEvents", ex);
            }
        }
        private bool shouldRaise(int eventKind)
        {
            // An event fires only when events are on, the control is not busy, and the kind
            // differs from the last one or `alwaysTrigger` is set. The kind is recorded even when
            // suppressed, so two `raiseClosed` calls in a row fire once, and a `raiseOpening` in
            // between lets the second one fire.
            var value = this.getHasEvent() && !this.getBusy() && (this.getInternalEvent() != eventKind || this.getAlways());
            this.setInternalEvent(eventKind);
            return value;
        }
        private void raiseOpening()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.eventOpenNow");
            if (this.shouldRaise(1))
            {
                this.raiseEvent(this.event_open());
            }
        }
        private void raiseOpened()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.eventOpenBegin");
            if (this.shouldRaise(2))
            {
                // Opened and closed fire the child buttons' events, while opening and closing fire
                // this control's own events.
                this.getOpen().triggerEvent();
            }
        }
        private void raiseClosing()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.eventCloseNow");
            if (this.shouldRaise(3))
            {
                this.raiseEvent(this.event_close());
            }
        }
        private void raiseClosed()
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.eventCloseBegin");
            if (this.shouldRaise(4))
            {
                this.getClose().triggerEvent();
            }
        }
        /// <summary />
        public override string createUI(int indent = 15)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.createUI {indent}");

            //------------------------------
            return CPLLCSDKUIX.uiButtonGroupBegin(indent) +
                this.getOpen().createUI(indent + 3) +
                this.getStop().createUI(indent + 3) +
                this.getClose().createUI(indent + 3) +
                CPLLCSDKUIX.uiButtonGroupEnd(indent);
        }
        #endregion

        #region UI
        /// <summary />
        public override void initializeUI()
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.initializeUI");

            //------------------------------
            this.getClose().initializeUI();
            this.getStop().initializeUI();
            this.getOpen().initializeUI();

            //------------------------------
            this.setMoving(false);
            // `busy` suppresses events during the replay below, though `shouldRaise` still records
            // the event kind.
            this.setBusy(true);
            try
            {
                // Replaying the current `Value` as a final report brings the flags, UI and stored
                // value back in line.
                this.setFeedback(this.Value);
            }
            finally
            {
                this.setBusy(false);
            }
        }
        /// <summary />
        public override void updateUI(bool visible = true, bool enabled = true)
        {
            //------------------------------
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.updateUI {this.Value}! {this.isMoving} {this.Stop.active}");

            //------------------------------
            this.getClose().updateUI(this.Close.active, (!this.Value || this.wasStopped) && !this.isMoving);
            // Close and Open are enabled only when not moving: Close when open or stopped, Open
            // when closed or stopped. Stop is enabled only during a timed move.
            this.getStop().updateUI(this.Stop.active, this.isMoving);
            this.getOpen().updateUI(this.Open.active, (this.Value || this.wasStopped) && !this.isMoving);

            //------------------------------
            if (!this.getIsList())
            {
                this.setProperty("Title", this.getSettings().uiTitle);
            }
            //------------------------------
            this.setProperty("icon", this.getIcon());
            this.setProperty("covertext", this.getFB());
            // The cover text and the status text both show the same `getFB` result.
            this.setProperty("statustext", this.getFB());
        }
        #endregion

        private void handleOpen()
        {
            this.handlePress(false);
        }
        private void handleClose()
        {
            this.handlePress(true);
        }
        private void handleToggle()
        {
            // Unlike `toggle`, this does not check `isMoving`, but `handleComplete` still drops
            // the request during a timed move.
            this.handlePress(!this.Value);
        }
    }
}
