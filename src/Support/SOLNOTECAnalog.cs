/*
 * Holds one 16-bit analog value clamped to Min..Max and changes it by press-and-hold stepping
 * (Raise and Lower), timed ramps (Ramp), or a direct set (updateAnalog). Each write goes through
 * setValue, which bumps changeStamp, and onChanged then delivers the latest value to onAnalog
 * subscribers outside the lock, one delivering thread at a time. At most one timer exists;
 * cancelTimer bumps analogStamp so any callback from a replaced timer sees its captured stamp is
 * stale and does nothing. Static helpers convert between percentages and the 0 to 65535 analog
 * scale.
 */
using System;
using System.Threading;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.Support
{
    /// <summary>Reports the new analog value.</summary>
    public delegate void SOLNOTECAnalogChanged(ushort analog);

    public class SOLNOTECAnalog : IDisposable
    {
        #region Events    

        private SOLNOTECAnalogChanged _onAnalog;

        /// <summary>
        /// Subscribe and unsubscribe swap the delegate with a CompareExchange retry loop, so
        /// concurrent subscriptions do not overwrite each other without taking a lock.
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog
        {
            add
            {
                SOLNOTECAnalogChanged newMethod, origMethod;
                do
                {
                    origMethod = _onAnalog;
                    newMethod = (SOLNOTECAnalogChanged)Delegate.Combine(origMethod, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _onAnalog, newMethod, origMethod) != origMethod);
            }
            remove
            {
                SOLNOTECAnalogChanged newMethod, origMethod;
                do
                {
                    origMethod = _onAnalog;
                    newMethod = (SOLNOTECAnalogChanged)Delegate.Remove(origMethod, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _onAnalog, newMethod, origMethod) != origMethod);
            }
        }
        #endregion

        #region Callbacks
        /// <summary>
        /// Callback for exceptions
        /// </summary>
        public Action<string, Exception> onException;
        #endregion


        #region Constants
        /// <summary>
        /// minimum scaled analog value
        /// </summary>
        public const ushort Crestron0Percent   = 0;

        /// <summary>
        /// 1 percent scaled analog value
        /// </summary>
        public const ushort Crestron1Percent   = 658;

        /// <summary>
        /// 99 percent scaled analog value
        /// </summary>
        public const ushort Crestron99Percent  = 65142;

        /// <summary>
        /// maximum scaled analog value
        /// </summary>
        public const ushort Crestron100Percent = 65535;
        #endregion

        #region Properties
        /// <summary>
        /// Minimum percentage
        /// </summary>
        public ushort Min { get; set; }

        /// <summary>
        /// Maximum percentage
        /// </summary>
        public ushort Max { get; set; }

        /// <summary>
        /// Ramp speed
        /// </summary>
        public ushort incrementTimer { get; set; }

        /// <summary>
        /// Ramp start speed
        /// </summary>
        public ushort startTimer { get; set; }

        /// <summary>
        /// Guards _uShortValue, timer, analogStamp, changeStamp and changeLatch; subscribers are
        /// always invoked outside it.
        /// </summary>
        private readonly object lockObject = new object();

        private ushort _uShortValue;

        /// <summary>
        /// Cached Analog Value Stored in Ushort
        /// </summary>
        public ushort uShortValue
        {
            get { lock (lockObject) { return _uShortValue; } }
            set { lock (lockObject) { _uShortValue = value; } }
        }

        #endregion

        #region SOLNOTECAnalog

        public SOLNOTECAnalog()
        {
            // Min and Max bound the raw value, so by default stepping and ramping stay within 0 to
            // 100 rather than the full 0 to 65535 range.
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            // Delay in milliseconds between repeats while Raise or Lower is held.
            startTimer = 250;
        }
        #endregion

        #region Methods

        /// <summary>
        /// To String override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{base.ToString()}.{uShortValue}";

        }

        /// <summary>
        /// Raise the value
        /// </summary>
        /// <param name="press"></param>
        public void Raise(bool press)
        {
            if (press)
            {
                stepAndRepeat(true);
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Lower the value
        /// </summary>
        /// <param name="press"></param>
        public void Lower(bool press)
        {
            if (press)
            {
                stepAndRepeat(false);
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Updates the Analog Value and raises onAnalog
        /// </summary>
        /// <param name="analog"></param>
        public void updateAnalog(ushort analog)
        {
            lock (lockObject)
            {
                // A running ramp or repeat is not cancelled here, so it continues from this new
                // value on its next tick.
                setValue(analog);
            }
            onChanged();
        }

        public void Stop()
        {
            lock (lockObject)
            {
                // Stop cancels any ramp or repeat without raising onAnalog, because the value
                // itself does not change.
                cancelTimer();
            }

        }

        public void Dispose()
        {
            Stop();
        }

        private System.Timers.Timer timer;
        /// <summary>
        /// analogStamp is the timer generation, changeStamp counts value writes, changeLatch is the
        /// changeStamp last delivered, and pendingCount is 1 while a thread is delivering changes.
        /// </summary>
        private int analogStamp;
        private int changeStamp;
        private int changeLatch;
        private int pendingCount;

        public void Ramp(ushort target)
        {
            bool changed = false;
            lock (lockObject)
            {
                cancelTimer();

                var current = _uShortValue;
                if (target == current)
                {
                    // Even when the value is already at target, setValue bumps changeStamp so
                    // subscribers still receive the value.
                    setValue(target);
                    changed = true;
                }
                else
                {
                    // The ramp is spread over about 2000 ms: for a range of 10, each step is 200
                    // ms; for a range of 50, 2000/50 gives 40 ms, under the 150 ms floor, so
                    // increment becomes Math.Round(3.75) + 1 = 5 steps per 150 ms tick.
                    var range = Math.Abs(target - current);
                    var millis = 2000.0 / range;

                    var increment = 1;
                    if (millis < 150)
                    {
                        increment = (int) Math.Round(150.0 / millis) + 1;
                        millis = 150;
                    }

                    var rising = target > current;
                    // The stamp is captured after cancelTimer, so any later cancelTimer, Ramp or
                    // Stop call makes this timer dispose itself on its next tick.
                    var stamp = analogStamp;
                    timer = new System.Timers.Timer( millis) { AutoReset = true };
                    timer.Elapsed += (s, e) => { 
                        bool ticked = false;
                        lock (lockObject)
                        {
                        if (stamp != analogStamp) // kill requested or the device changed
                        {
                            ((System.Timers.Timer)s).Dispose();
                        }
                        else 
                        {
                            // Each tick moves up to increment single steps, clamped to Min or Max,
                            // and ends the ramp when it reaches the target or the bound; a target
                            // beyond Max stops at Max.
                            for (var i = 0; i < increment; i++) 
                            {
                                var value = _uShortValue;
                                var next = rising ? 
                                    value < Max ? (ushort) (value + 1) : Max
                                    :
                                    value > Min ? (ushort) (value - 1) : Min;
                                setValue( next);
                                if (next == target || next == (rising ? Max : Min))
                                {
                                    cancelTimer();
                                    break;
                                }
                            }
                            ticked = true;
                        }
                        }
                        // Subscribers are notified after the lock is released, so a handler that
                        // calls back into this object cannot deadlock the timer thread.
                        if (ticked)
                        {
                            onChanged();
                        }
                    };
                    timer.Start();
                }
            }
            if (changed)
            {
                onChanged();
            }
        }


        /// <summary>
        /// Scales the percentage to the Crestron Analog (65535) value.
        /// </summary>
        /// <param name="percentage"></param>
        public static ushort ToCrestron(int percentage)
        {
            // Values at or below 0 give 0 and values at or above 100 give 65535; otherwise the
            // result is percentage times 658, e.g. 50 gives 32900 and 99 gives 65142.
            if (percentage <= Crestron0Percent)
            {
                return Crestron0Percent;
            }
            return percentage >= 100 ? Crestron100Percent : (ushort)(percentage * Crestron1Percent);
        }


        /// <summary>
        /// Scales from Crestron Analog (65535) to a percentage.
        /// </summary>
        /// <param name="percentage"></param>
        /// <returns></returns>
        public static ushort FromCrestron(ushort percentage)
        {
            // We need 100%
            if (percentage == Crestron100Percent)
            {
                return 100;
            }
            // Round to the nearest percentage
            return (ushort)((percentage / (float)Crestron1Percent) + 0.5f);
        }

        /// <summary>
        /// Scales an analog value between two bytes
        /// </summary>
        /// <param name="value"></param>
        /// <param name="inLow"></param>
        /// <param name="inHigh"></param>
        /// <param name="outLow"></param>
        /// <param name="outHigh"></param>
        /// <returns></returns>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            // Equal input bounds would divide by zero, so outLow is returned instead.
            if (inHigh == inLow)
            {
                return outLow;
            }
            // Linear mapping truncated toward zero and not clamped, e.g. Scale(5, 0, 10, 0, 100)
            // gives 50, and an out-of-range value maps past the output bounds.
            return (short)((((float)(value - inLow) / (float)(inHigh - inLow)) * (outHigh - outLow)) + outLow);
        }

        /// <summary>
        /// increment crestron percentage
        /// </summary>
        /// <param name="percentage"></param>
        /// <returns></returns>
        public ushort IncrementCrestron(ushort percentage)
        {
            // The value is clamped at this instance's Max, not at 65535, so with the default Max
            // it never passes 100.
            if (percentage < Max)
            {
                percentage++;
            }
            return percentage;
        }

        /// <summary>
        /// decrement crestron percentage
        /// </summary>
        /// <param name="percentage"></param>
        /// <returns></returns>
        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min)
            {
                percentage--;
            }
            return percentage;
        }

        /// <summary>
        /// Takes one step now and, while room remains, schedules a one-shot timer that calls this
        /// method again after startTimer ms, so holding a press repeats until the bound, Stop, or
        /// another timer start.
        /// </summary>
        private void stepAndRepeat(bool polarity)
        {
            lock (lockObject)
            {
                cancelTimer();
                var stamp = analogStamp;
                if (increment( polarity))
                {
                    // At least 1 ms, because System.Timers.Timer rejects an interval of zero.
                    timer = new System.Timers.Timer(Math.Max(startTimer, (ushort)1)) { AutoReset = false };
                    timer.Elapsed += (s, e) => {
                        if (stamp == analogStamp)
                        {
                            stepAndRepeat(polarity);
                        }
                    };
                    timer.Start();
                }
            }
            onChanged();
        }

        private bool increment( bool polarity)
        {
            var current = _uShortValue;
            var adjusted = polarity ? 
                current < Max ? (ushort) (current+1) : Max 
                : 
                current > Min ? (ushort) (current-1) : Min;
            setValue( adjusted);
            // Returns whether more room remains in that direction: with Max 100, stepping up from
            // 99 sets 100 and returns false, so no repeat is scheduled.
            return polarity ? adjusted < Max : adjusted > Min;
        }

        /// <summary>
        /// Callers hold lockObject; changeStamp is what onChanged compares against changeLatch to
        /// find undelivered writes.
        /// </summary>
        private void setValue(ushort analog)
        {            
            _uShortValue = analog;
            changeStamp++;
        }

        private void cancelTimer()
        {
            // The stamp is bumped even when no timer exists, invalidating any callback that has
            // already fired and is waiting for the lock.
            analogStamp++;
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        private void onChanged()
        {
            // Only the thread that moves pendingCount from 0 to 1 delivers; others return at once
            // and rely on it. Writes made between deliveries are coalesced, so subscribers get the
            // latest value rather than every step.
            while (Interlocked.CompareExchange(ref pendingCount, 1, 0) == 0)
            {
                try
                {
                    for (;;)
                    {
                        ushort analog;
                        lock (lockObject)
                        {
                            if (changeStamp == changeLatch)
                            {
                                // changeStamp has not moved -> any changes fired
                                break;
                            }
                            changeLatch = changeStamp;
                            analog = _uShortValue;
                        }
                        try
                        {
                            // Invoked outside the lock; a throwing subscriber is reported through
                            // onException and delivery continues.
                            _onAnalog?.Invoke(analog);
                        }
                        catch (Exception e)
                        {
                            if (onException != null)
                            {
                                onException(EX_AREA.ON_CHANGED, e);
                            }
                        }
                    }
                }
                finally
                {
                    // Released in finally so an exception from onException cannot leave delivery
                    // blocked; the check below then catches any write made just before the
                    // release.
                    Interlocked.Exchange(ref pendingCount, 0);
                }
                // a change might have occurred between the test break and the release count.
                lock (lockObject)
                {
                    if (changeStamp == changeLatch)
                    {
                        // changeStamp has not moved -> any changes fired
                        break;
                    }
                }

            }
        }
        #endregion
    }
}
