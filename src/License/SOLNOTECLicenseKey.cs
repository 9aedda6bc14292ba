/*
 * Derives a per-device key from a sku and a MAC. Both are uppercased and joined with "|", encoded
 * as UTF-16, and passed to CPLLCMD5.computeHex. The first 28 characters are then grouped into
 * seven dash-separated blocks of four. MAC and getKey catch exceptions and return an empty string
 * instead.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using System;
using System.Text;
using static Crestron.SimplSharp.CrestronEthernetHelper;

namespace SOLNOTEC.License
{
   public static class SOLNOTECLicenseKey
   {
      public static Action<string> onConsole;
      public static Action<string, Exception> onException;

      public static string MAC()
      {
         onConsole?.Invoke($"MAC");
         try
         {
            var value = (CrestronEthernetHelper.GetEthernetParameter(ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
            // An empty MAC is logged and returned as is.
            if (value == string.Empty) { onConsole?.Invoke("MAC onEthernetLinkDown"); }
            return value;
         }
         catch (Exception ex) { onException?.Invoke($"MAC", ex); }
         return string.Empty;
      }

      public static string getKey(string dll, string mac)
      {
         onConsole?.Invoke($"getKey {dll}");
         try
         {
            return stripKey(licenseKey(dll, mac));
         }
         catch (Exception ex) { onException?.Invoke("getKey", ex); }
         return string.Empty;
      }

      private static string stripKey(string uppercase)
      {
         onConsole?.Invoke("stripKey");

         var value = new StringBuilder();
         // Reads characters 0-27 in seven groups of four, giving 34 characters such as
         // "AAAA-BBBB-...-GGGG". Input shorter than 28 characters throws here, and getKey turns
         // that into an empty string.
         for (var i = 0; i < 28; i += 4)
         {
            var j = 0;
            for (j = i; j < (4 + i); j++)
            {
               value.Append(uppercase[j]);
            }

            // Stops after the seventh group so no trailing dash is added.
            if (j == 28) break;
            value.Append('-');
         }
         return value.ToString();
      }

      /// <summary>
      /// this driver key integrity feature - prevent end user from using a friend's key on his or her device
      /// </summary>
      private static string licenseKey(string sku, string mac)
      {
         onConsole?.Invoke($"licenseKey {sku}");

         var combined = sku.ToUpperInvariant() + "|" + mac.ToUpperInvariant();
         var encoder = Encoding.Unicode.GetEncoder();
         // Encoding.Unicode is UTF-16 little-endian with two bytes per character, so this buffer
         // fits exactly.
         var bytes = new byte[combined.Length * 2];
         encoder.GetBytes(combined.ToCharArray(), 0, combined.Length, bytes, 0, true);

         return CPLLCMD5.computeHex(bytes, true);
      }
   }
}
