/*
 * Calls onTimedout on a one-shot timer that is set again when each tick ends, so ticks never
 * overlap. Failed doubles the interval up to backoffMaximum and Succeeded restores it.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        #region " Public Fields Management "
        public Action<string>            onConsole;
        public Action<string, Exception> onException;
        public Action                    onTimedout;
        /// <summary>Longest interval, in seconds, that Failed backs off to.</summary>
        public int                       backoffMaximum = 300;
        #endregion

        #region " Private Fields "
        private readonly object sync    = new object();
        private readonly object ticking = new object();
        private Timer           timer;
        private int             seconds;
        private int             interval;
        private volatile bool   disposed;
        #endregion

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling:Start " + seconds);

            lock (sync)
            {
                this.seconds = interval = Math.Max(1, seconds);
                if (timer == null) timer = new Timer(tick);
                schedule(interval);
            }
        }

        public void Failed()
        {
            lock (sync) interval = Math.Min(interval * 2, Math.Max(seconds, backoffMaximum));
            onConsole?.Invoke("SOLNOTECPolling:Failed next in " + interval);
        }

        public void Succeeded()
        {
            lock (sync) interval = seconds;
        }

        /// <summary>Runs a tick at once, or right after the one that is running.</summary>
        public void PollNow()
        {
            lock (sync) schedule(0);
        }

        private void schedule(int delay)
        {
            if (!disposed && timer != null) timer.Change(delay * 1000, Timeout.Infinite);
        }

        private void tick(object state)
        {
            lock (ticking)
            {
                if (disposed) return;

                try   { onTimedout?.Invoke(); }
                catch (Exception ex) { onException?.Invoke("SOLNOTECPolling", ex); }

                lock (sync) schedule(interval);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
