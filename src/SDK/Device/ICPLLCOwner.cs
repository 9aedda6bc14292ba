using SOLNOTEC.SDK.Extension;
using System.Collections.Generic;
using static Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The extension that a device wrapper belongs to, as the wrapper sees it.
    /// </summary>
    public interface ICPLLCOwner
    {
        CPLLCSDKDeviceSettings Settings { get; }
        CPLLCSDKConfiguration Config { get; }
        bool isLicensed { get; }

        void toConsole(string text);
        void show(Dictionary<string, string> properties);
        void onInitialize();
        void onUpdate();
        void establishConfiguration(ApplyConfigurationItemValuesFunc func);
    }
}
