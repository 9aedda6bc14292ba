// Stand-in for the host's SDK (Crestron Home OS): not the host, only what the extension calls,
// written from its callers so that the extension builds and runs outside a controller.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    /// <summary>The control system's console: lines go to standard output.</summary>
    public static class CrestronConsole
    {
        /// <summary>The control system's answer to a console command, set by the host side; null: no answer.</summary>
        public static Func<string, string> answer;

        public static void PrintLine(string message)
            => Console.Out.WriteLine(message);

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = answer?.Invoke(command);
            return response != null;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>This machine's MAC address, as aa:bb:cc:dd:ee:ff, from its first network adapter that has one.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var bytes = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6 && b.Any(x => x != 0))
                .Skip(adapter)
                .FirstOrDefault();

            return bytes == null ? string.Empty : string.Join(":", bytes.Select(b => b.ToString("x2")));
        }
    }
}
