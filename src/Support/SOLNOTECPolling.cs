/*
 * Runs onTimedout on its own background thread, waiting the current interval between calls, and
 * PollNow cuts a wait short. The caller reports each result through Succeeded or Failed, which set
 * the interval of the next wait. The static ambient value, read in the constructor, files each new
 * polling under that owner in a shared table, so release can dispose all pollings made while it
 * was set.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every interval on a thread of its own. Failed doubles the interval up to
    /// backoffMaximum, Succeeded goes back to the interval Start was given. Each polling belongs
    /// to the owner that was ambient when it was made, and release disposes that owner's pollings.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public static object ambient;

        private static readonly Dictionary<object, List<SOLNOTECPolling>> owned = new Dictionary<object, List<SOLNOTECPolling>>();

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        public int minimum = 1;
        public int backoffMaximum = 3600;
        public bool lowPriority = true;

        private readonly object _owner;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private volatile bool _disposed;
        private int _seconds;
        private int _interval;

        public SOLNOTECPolling()
        {
            _owner = ambient;

            if (_owner != null)
                lock (owned)
                {
                    if (!owned.TryGetValue(_owner, out List<SOLNOTECPolling> list))
                        owned[_owner] = list = new List<SOLNOTECPolling>();

                    list.Add(this);
                }
        }

        public bool isRunning { get; private set; }

        public void Start(int seconds)
        {
            onConsole?.Invoke("polling start " + seconds);

            // Clamped to minimum; a second Start while running only changes the intervals for the
            // next wait, and after Dispose no thread starts.
            _seconds = Math.Max(minimum, seconds);
            _interval = _seconds;

            if (isRunning || _disposed)
                return;

            isRunning = true;

            var thread = new Thread(run) { IsBackground = true, Name = "polling", Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
            thread.Start();
        }

        public void PollNow()
        {
            onConsole?.Invoke("polling now");
            _wake.Set();
        }

        public void Succeeded()
        {
            onConsole?.Invoke("polling succeeded");
            _interval = _seconds;
        }

        public void Failed()
        {
            onConsole?.Invoke("polling failed");
            // Doubles within minimum and backoffMaximum: from 10 seconds, three failures give 20,
            // 40, 80; from 3000, one failure gives 3600.
            _interval = Math.Max(minimum, Math.Min(backoffMaximum, _interval * 2));
        }

        public static void release(object owner)
        {
            List<SOLNOTECPolling> list;

            lock (owned)
            {
                // The list leaves the table before the pollings are disposed, so each Dispose
                // finds no entry and does not edit the list being walked.
                if (!owned.Remove(owner, out list))
                    return;
            }

            foreach (SOLNOTECPolling polling in list)
                polling.Dispose();
        }

        public void Dispose()
        {
            onConsole?.Invoke("polling dispose");

            _disposed = true;
            // Wakes the thread so it stops now, without a last onTimedout.
            _wake.Set();

            if (_owner != null)
                lock (owned)
                {
                    if (owned.TryGetValue(_owner, out List<SOLNOTECPolling> list))
                        list.Remove(this);
                }
        }

        private void run()
        {
            while (true)
            {
                // _interval is read anew each pass, so a Failed or Succeeded shows in the next
                // wait; being an AutoResetEvent, one PollNow ends one wait.
                _wake.WaitOne(TimeSpan.FromSeconds(_interval));

                if (_disposed)
                    break;

                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception ex)
                {
                    onException?.Invoke("polling", ex);
                }
            }

            isRunning = false;
        }
    }
}
