/*
 * Reads the control system's OS version by sending "version -v" to the console and matching "Home
 * OS vX.Y" or "Home System vX.Y". The version text and its major and minor numbers are cached in
 * static fields. All access goes through one lock. A failed read is retried on the next call, but
 * after three tries only once per minute.
 */
using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
   /// <summary>
   /// helper verify the currently installed Home OS version number
   /// </summary>
   public static class SOLNOTECHomeVersion
   {
      public static Action<string> onConsole;
      public static Action<string, Exception> onException;

      private static int major, minor;
      /// <summary>
      /// tries and tickZero throttle repeated failed reads in readOnce.
      /// </summary>
      private static int tries, tickZero;
      private static readonly object locker = new object();
      private static string value = string.Empty;

      /// <summary>
      /// Friday, July 21, 2023 3:04:59 PM /html/display.html?v=4.17
      /// Home OS v4.17 build 3442 Rev.A © Crestron Electronics, Inc.
      /// 9.15
      /// </summary>
      public static string version()
      {
         onConsole?.Invoke("version");

         lock (locker)
         {
            readOnce();
            return value;
         }
      }

      public static bool atLeast(int major, int minor, bool unknown = false)
      {
         onConsole?.Invoke($"atLeast {major}.{minor}");

         lock (locker)
         {
            readOnce();
            // Returns the caller's chosen answer while the version is still unknown.
            if (value == String.Empty) return unknown;
            // With version 4.17, atLeast(4, 15) is true, atLeast(4, 17) is true and atLeast(5, 0)
            // is false.
            return SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && SOLNOTECHomeVersion.minor >= minor);
         }
      }

      private static void readOnce()
      {
         if (value != string.Empty) { return; }

         // After three tries, a new attempt happens only once 60000 ms have passed since the
         // previous one. tries keeps counting past three.
         if (tries >= 3 && Environment.TickCount - tickZero < 60 * 1000) { return; }
         tries++;
         tickZero = Environment.TickCount;
         onConsole?.Invoke($"readOnce {tries}");

         try
         {
            var response = string.Empty;
            var sent = CrestronConsole.SendControlSystemCommand("version -v", ref response);
            var match = matchVersion(response);
            onConsole?.Invoke($"CrestronConsole {sent} {match.Success}");

            if (!match.Success) return;

            // Group 1 holds the text such as "4.17", and groups 2 and 3 hold its two numbers.
            major = int.Parse(match.Groups[2].Value);
            minor = int.Parse(match.Groups[3].Value);
            value = match.Groups[1].Value;
         }
         catch (Exception ex) { onException?.Invoke("readOnce", ex); }
      }

      private static Match matchVersion(string response)
      {
         onConsole?.Invoke("matchVersion");

         var products = new[] { "Home OS", "Home System" };
         var match = Match.Empty;
         foreach (var product in products)
         {
            // Matches the escaped product name, whitespace, "v", then digits, a dot and digits.
            // The first product that matches wins.
            match = Regex.Match(response ?? string.Empty, Regex.Escape(product) + @"\s+v((\d+)\.(\d+))");
            if (match.Success) break;
         }
         return match;
      }
   }
}
