/*
 * Shows a listable device through an owner. The constructor keeps the owner and device, routes
 * onConsole to the owner's console, and builds the list through the virtual newList so a subclass
 * can choose its kind.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Shows a device as a list of buttons; a subclass chooses the kind of list in newList.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly CPLLCSDKExtensionUIButtonList _list;

        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            onConsole = owner.toConsole;

            // newList runs inside this base constructor, so an override sees _owner and _device
            // set, but not anything its own constructor body assigns.
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
            => new CPLLCSDKExtensionUIButtonList(_owner, item, number);

        public SOLNOTECListButtonsDevice getDevice()
            => _device;

        public ICPLLCOwner getOwner()
            => _owner;

        public CPLLCSDKDeviceSettings getSettings()
            => _owner.Settings;
    }
}
