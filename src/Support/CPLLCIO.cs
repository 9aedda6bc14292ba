using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Configuration input and output shared by the extensions.
    /// </summary>
    public static class CPLLCIO
    {
        public static Action<string> onConsole;

        /// <summary>Testing while the debug folder holds a flag for this library, or the general debug flag.</summary>
        public static bool isTesting()
        {
            onConsole?.Invoke("isTesting");
            return SOLNOTECLicenseFiles.flagExists(SOLNOTECLicensePaths.cDebug, Assembly.GetExecutingAssembly().GetName().Name);
        }

        /// <summary>An item without a label shows its id.</summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            onConsole?.Invoke("fillIn " + items.Count);

            foreach (ConfigurationItem item in items.Where(i => string.IsNullOrEmpty(i.Label)))
                item.Label = item.Id;
        }

        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKConfiguration config)
            => invalid(eDict, config, "The IP address is not valid or does not answer.");

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKConfiguration config)
            => invalid(eDict, config, "The username or password is not valid.");

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKConfiguration config)
            => invalid(eDict, config, "The token is not valid.");

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKConfiguration config)
            => invalid(eDict, config, "The URL is not valid or does not answer.");

        /// <summary>The error goes on the configuration's first field.</summary>
        private static void invalid(Dictionary<string, string> eDict, CPLLCSDKConfiguration config, string error)
        {
            onConsole?.Invoke("invalid " + error);
            eDict[config.firstKey] = error;
        }
    }
}
