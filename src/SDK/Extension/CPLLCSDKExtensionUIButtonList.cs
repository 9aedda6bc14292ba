using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>A list of number buttons, named item, that the host shows.</summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            Owner = owner;
            Item = item;
            Number = number;
        }

        public ICPLLCOwner Owner { get; }
        public string Item { get; }
        public int Number { get; }
    }

    /// <summary>A button list of which one mode at a time is the current one.</summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly object _locker = new object();
        private string _current;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int percent, string item, int number)
        : base(owner, item, number)
        {
            CoverType = coverType;
            Percent = percent;
        }

        public string CoverType { get; }
        public int Percent { get; }

        /// <summary>The current mode; null before a choice.</summary>
        public string Current
        {
            get { lock (_locker) return _current; }
        }

        public void setMode(string mode)
        {
            Owner.toConsole("setMode " + Item + " " + mode);

            lock (_locker)
                _current = mode;
        }
    }
}
