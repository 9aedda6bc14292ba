using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands each logged line to displayMessage while started; a stopped logger drops them.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private volatile bool _started;

        public void Start()
            => _started = true;

        public void Stop()
            => _started = false;

        public void Log(string text)
        {
            if (_started)
                displayMessage?.Invoke(text);
        }
    }
}
