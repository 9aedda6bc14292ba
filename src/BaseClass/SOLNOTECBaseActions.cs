using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What a device service reports to its user: its devices as they come and change, errors,
    /// and the bounds of each link.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onInvalidToken;
        public Action onBegin;
        public Action onEnd;

        public bool isLinked;
        public bool isOnline;
        public int pollingSeconds;

        public abstract void Dispose();
    }
}
