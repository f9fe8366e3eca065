using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///     A repeating poll on a <see cref="SOLNOTECTimer"/>. Failed() backs the interval off, doubling it up to
    ///     backoffMaximum seconds; Succeeded() returns it to the started interval. Each poller belongs to a scope
    ///     (by default the ambient one of the thread that made it) and release(scope) stops them all.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        /// <summary>
        /// Each thread has its own value; a thread that never set it sees null, so pollers made
        /// there all share the null scope.
        /// </summary>
        [ThreadStatic] private static object _ambient;
        /// <summary>
        /// Holds every started, undisposed poller. Stop leaves a poller here, so release still
        /// reaches a stopped one; only Dispose removes it.
        /// </summary>
        private static readonly List<SOLNOTECPolling> live = new List<SOLNOTECPolling>();

        /// <summary>The scope of the code running on this thread; timers and queues carry it to their callbacks.</summary>
        public static object ambient { get { return _ambient; } set { _ambient = value; } }

        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>The owner that release() stops this poller with.</summary>
        public object scope = ambient;

        /// <summary>The longest interval, in seconds, that Failed() backs off to.</summary>
        public int backoffMaximum;

        private readonly object _sync = new object();
        private SOLNOTECTimer _timer;
        private int _seconds;
        private int _interval;
        private int _armed;
        private bool _disposed;

        /// <summary>Polls every <paramref name="seconds"/>; a running poll is restarted.</summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling: Start " + seconds);
            lock (_sync)
            {
                if (_disposed) return;
                // Zero or negative seconds become 1. _seconds keeps the started interval that
                // Succeeded restores.
                _seconds = _interval = Math.Max(1, seconds);
                lock (live) { if (!live.Contains(this)) live.Add(this); }
                arm(_interval);
            }
        }

        /// <summary>Stops polling until the next Start.</summary>
        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECPolling: Stop");
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>Polls at once and restarts the interval from now.</summary>
        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling: PollNow");
            lock (_sync)
            {
                // A stopped or never-started poller stays stopped; PollNow does not start it.
                if (_disposed || _timer == null) return;
                arm(0);
            }
        }

        /// <summary>The poll worked: the polls after the next come at the started interval again.</summary>
        public void Succeeded()
        {
            lock (_sync) { _interval = _seconds; }
        }

        /// <summary>The poll failed: the polls after the next come later, up to backoffMaximum seconds apart.</summary>
        public void Failed()
        {
            lock (_sync)
            {
                // Doubles, capped at backoffMaximum, and never shrinks. From 5 with a maximum of
                // 60 it goes 10, 20, 40, 60, 60. With backoffMaximum at or below the interval, it
                // stays put.
                _interval = Math.Max(_interval, Math.Min(_interval * 2, backoffMaximum));
                onConsole?.Invoke("SOLNOTECPolling: Failed, then every " + _interval);
            }
        }

        /// <summary>Stops every poller of <paramref name="scope"/>.</summary>
        public static void release(object scope)
        {
            List<SOLNOTECPolling> gone;
            // Dispose runs outside the live lock. Start takes _sync then live, so taking _sync
            // while holding live would reverse that order.
            lock (live) { gone = live.FindAll(p => ReferenceEquals(p.scope, scope)); }
            foreach (SOLNOTECPolling p in gone) p.Dispose();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling: Dispose");
            lock (_sync)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
            lock (live) { live.Remove(this); }
        }

        // Caller holds _sync. The first tick comes after "first" seconds, then every _interval.
        private void arm(int first)
        {
            _timer?.Dispose();
            object saved = ambient;
            // The timer is made under the poller's scope so its callback runs in it.
            ambient = scope;
            try
            {
                // Each arm gets a new number, so a tick from a replaced timer sees a different
                // _armed and does nothing.
                int armed = ++_armed;
                // A first delay of zero is passed as a thousandth of a second.
                _timer = new SOLNOTECTimer(() => tick(armed), first > 0 ? first : 0.001, false, false);
                _timer.onException = onException;
            }
            finally { ambient = saved; }
        }

        // One poll at a time: the next is armed when this one is done, unless PollNow or Stop re-armed it meanwhile.
        private void tick(int armed)
        {
            lock (_sync) { if (_disposed || _timer == null || armed != _armed) return; }
            // Runs outside _sync so Stop, PollNow, Succeeded and Failed on other threads are not
            // held up by a slow poll.
            try { onTimedout?.Invoke(); }
            catch (Exception e) { onException?.Invoke("SOLNOTECPolling: onTimedout", e); }
            // Uses _interval as it stands after the callback, so Succeeded or Failed called there
            // set the gap to the following tick.
            lock (_sync) { if (!_disposed && _timer != null && armed == _armed) arm(_interval); }
        }
    }
}
