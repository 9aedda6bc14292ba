/*
 * Runs the link delegate on a new background thread and, while it throws, tries again after 1, 2,
 * 4, 8, 16, 32 and then every 60 seconds. Each call to linkInBackground, linkDone or Dispose bumps
 * a run number, and a thread whose captured number no longer matches stops, so only the newest
 * link keeps trying. While retrying, the owner's eDict holds cs(1126) on the configuration's first
 * field; linkDone removes it and records linkedKey.
 */
using System;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Runs an extension's link off the caller's thread and retries it, waiting longer each time,
    /// while it throws, until linkDone or Dispose. While it retries, the configuration carries the
    /// retrying error.
    /// </summary>
    public class CPLLCSDKLinker : IDisposable
    {
        public const int cMaximumSeconds = 60;

        /// <summary>
        /// Called for each message to fetch the current sink, so the sink can change after
        /// construction.
        /// </summary>
        public Func<Action<string>> console;
        public Action<string, Exception> onException;

        private readonly CPLLCSDKExtensionBase _owner;
        private readonly string _name;
        private readonly object _locker = new object();
        private readonly ManualResetEventSlim _stop = new ManualResetEventSlim(false);
        private int _run;
        private string _key = string.Empty;

        public CPLLCSDKLinker(CPLLCSDKExtensionBase owner, string name, string module)
        {
            _owner = owner;
            _name = name + " " + module;
        }

        public string linkedKey { get; private set; } = string.Empty;

        public bool isRetrying { get; private set; }

        public void linkInBackground(string key, Action link)
        {
            console?.Invoke()?.Invoke(string.Format("{0} linkInBackground {1}", _name, key));

            int run;

            lock (_locker)
            {
                _key = key ?? string.Empty;
                run = ++_run;
                isRetrying = false;
            }

            new Thread(() => attempt(run, link)) { IsBackground = true, Name = _name }.Start();
        }

        /// <summary>Links again with the key last asked for.</summary>
        public void linkAgain(Action link)
            => linkInBackground(_key, link);

        public void linkDone()
        {
            console?.Invoke()?.Invoke(string.Format("{0} linkDone {1}", _name, _key));

            lock (_locker)
            {
                // A link that returns without throwing only ends its attempts; linkedKey changes
                // here alone.
                linkedKey = _key;
                isRetrying = false;
                _run++;
            }

            retrying(false);
        }

        public void Dispose()
        {
            lock (_locker)
                _run++;

            _stop.Set();
        }

        private void attempt(int run, Action link)
        {
            for (int seconds = 1; !_stop.IsSet; seconds = Math.Min(cMaximumSeconds, seconds * 2))
            {
                lock (_locker)
                    if (run != _run)
                        return;

                try
                {
                    link();
                    return;
                }
                catch (Exception caught)
                {
                    onException?.Invoke(_name, caught);
                }

                // Checked again after the failure: if linkDone or a newer link came while link
                // ran, this stale thread stops without putting the retrying error back.
                lock (_locker)
                {
                    if (run != _run)
                        return;

                    isRetrying = true;
                }

                retrying(true);
                // Dispose sets _stop, which ends this wait at once and then the loop.
                _stop.Wait(TimeSpan.FromSeconds(seconds));
            }
        }

        private void retrying(bool on)
        {
            lock (_owner.eDict)
            {
                // On, puts cs(1126) on the first field; off, removes every entry holding that
                // value, whatever field it sits on.
                if (on)
                    _owner.eDict[_owner.Config.firstKey] = cs(1126);
                else
                    foreach (string key in _owner.eDict.Where(e => e.Value == cs(1126)).Select(e => e.Key).ToList())
                        _owner.eDict.Remove(key);
            }
        }
    }
}
