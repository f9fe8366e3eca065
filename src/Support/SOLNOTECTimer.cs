/*
 * Wraps System.Timers.Timer to run a delegate once or repeatedly after an interval given in
 * seconds or milliseconds, starting as soon as it is constructed. Each tick runs either the
 * constructor callback or, when none was given, onTimedout, with SOLNOTECPolling.ambient set to
 * the value captured when this object was created and restored afterwards. Dispose stops further
 * ticks, and ticks that arrive after it are ignored.
 */
using System;
using System.Timers;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private Timer timer;
        private SOLNOTECTimer.onElapsed callback;
        private volatile bool disposed;
        /// <summary>
        /// Captured when the object is created, since field initializers run before the constructor
        /// body.
        /// </summary>
        private readonly object ambientGate = SOLNOTEC.Support.SOLNOTECPolling.ambient;

        /// <summary>
        /// The callback given here takes precedence over onTimedout. Because the timer starts
        /// inside the constructor, onTimedout must be assigned before the first tick.
        /// </summary>
        public SOLNOTECTimer(SOLNOTECTimer.onElapsed callback, double seconds, bool autoReset = false, bool ms = false)
        {
            this.callback = callback;
            Start(seconds, autoReset, ms);
        }

        public SOLNOTECTimer(double seconds, bool autoReset = false, bool ms = false)
        {
            Start(seconds, autoReset, ms);
        }

        /// <summary>
        /// The timer field is cleared first so only this call disposes it. A tick already running
        /// on another thread may still finish.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            onConsole?.Invoke("SOLNOTECTimer: Dispose");

            var currentTimer = timer;
            timer = null;

            if (currentTimer == null)
                return;

            // Stop future ticks.
            currentTimer.Enabled = false;
            currentTimer.Dispose();
        }

        private void Start(double seconds, bool autoReset, bool ms)
        {
            // Without ms, 2.5 becomes 2500 ms. With ms set, the same value means 2.5 ms.
            var interval = ms ? seconds : seconds * 1000.0;

            // Zero, negative and NaN intervals all fail this test, and then no timer is created
            // and nothing ever fires.
            if (!(interval > 0))
                return;

            // System.Timers.Timer supports at most Int32.MaxValue milliseconds.
            if (interval > Int32.MaxValue)
                interval = Int32.MaxValue;

            // With AutoReset false the timer fires once. With true it keeps firing every interval.
            timer = new Timer(interval)
            {
                AutoReset = autoReset,
            };

            timer.Elapsed += OnTimerElapsed;
            timer.Enabled = true;
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs args)
        {
            // Drops ticks that were already queued when Dispose ran.
            if (disposed)
                return;
            // Saves the previous value and restores it in finally, so the value left on return is
            // the same even when the callback throws.
            var savedAmbientContext = SOLNOTECPolling.ambient;
            SOLNOTECPolling.ambient = ambientGate;
            try
            {
                if (callback != null)
                    callback();
                else
                    onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTimer: OnTimerElapsed", ex);
            }
            finally
            {
                SOLNOTECPolling.ambient = savedAmbientContext;
            }
        }

        public delegate void onElapsed();
    }
}
