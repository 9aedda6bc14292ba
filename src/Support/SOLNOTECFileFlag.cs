using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while a file of that name exists in the folder. Start looks at it at once
    /// and then every second, and raises onChanged when it turns; a missing folder is simply not set.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string _folder;
        private readonly string _name;
        private Timer _timer;

        public SOLNOTECFileFlag(string folder, string name)
        {
            _folder = folder;
            _name = name;
        }

        public bool isSet { get; private set; }

        public void Start()
        {
            look(null);
            _timer = new Timer(look, null, 1000, 1000);
        }

        public void Dispose()
            => _timer?.Dispose();

        private void look(object unused)
        {
            try
            {
                bool value = SOLNOTECFile.Exists(_folder, _name);

                if (value == isSet)
                    return;

                isSet = value;
                onChanged?.Invoke(value);
            }
            catch (Exception ex)
            {
                onException?.Invoke("flag " + _name, ex);
            }
        }
    }
}
