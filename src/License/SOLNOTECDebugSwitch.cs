/*
 * Decides whether debug logging is on for one assembly. It is on when constructed with atStart,
 * when a flag file named after the assembly or a "debug" flag file under the root folder is set,
 * or when the optional alsoOn callback returns true. Start creates both file watchers and, if
 * alsoOn is assigned, a poll started with 30. Every change funnels into stateRead, which
 * recomputes the combined state under a lock, starts or stops the logger, then raises onChanged.
 * Dispose sets isStopped so later callbacks do nothing.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
   public class SOLNOTECDebugSwitch : IDisposable
   {
      public Action<bool> onChanged;
      public Action<string, Exception> onException;
      public Action<string> onConsole;
      /// <summary>
      /// alsoOn must be assigned before Start; otherwise it is never polled.
      /// </summary>
      public Func<bool> alsoOn;

      private bool _isOn;

      private SOLNOTECLogger _logger = new SOLNOTECLogger();

      private Assembly assembly;
      private string module;
      private string _driverVersion = "0.0.0";

      private bool atStart;
      private SOLNOTECFileFlag alwaysFile;
      private SOLNOTECFileFlag debugFile;
      private SOLNOTECPolling checker;

      private bool isStopped;
      /// <summary>
      /// Last value returned by alsoOn, so stateRead runs only when that value changes.
      /// </summary>
      private bool hiddenIsOn;

      private object locker = new object();

      public SOLNOTECDebugSwitch(
         Assembly assembly, string module, bool atStart)
      {
         this.assembly = assembly;
         this.module = module;
         this.atStart = atStart;

         _isOn = atStart;
         // With atStart, the logger starts in the constructor, before Start is called.
         if (isOn) { begin(); }
      }

      public SOLNOTECLogger Logger { get { return _logger; } }

      public bool isOn { get { return _isOn; } }

      public string driverVersion { get { return _driverVersion; } }

      public void Dispose()
      {
         onConsole?.Invoke("Dispose");

         isStopped = true;

         checker?.Dispose();

         alwaysFile?.Dispose();
         debugFile?.Dispose();

         Logger?.Stop();
      }

      public void Start()
      {
         var name = assembly.GetName().Name;
         _driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
         // Falls back to "0.0.0" when the embedded resource carries no version.
         if (driverVersion == string.Empty) { _driverVersion = "0.0.0"; }

         onConsole?.Invoke("start " + name);
         if (atStart) { CrestronConsole.PrintLine($@"{module} v{driverVersion} start"); }

         alwaysFile = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cRoot, name);
         debugFile = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cRoot, "debug");
         foreach (var flag in new[] { alwaysFile, debugFile })
         {
            flag.onException = exceptionWrite;
            flag.onChanged = stateRead;
            flag.Start();
         }

         // Without alsoOn, no poller is created and only the flag files drive the state.
         if (this.alsoOn == null) return;
         checker = new SOLNOTECPolling();
         checker.lowPriority = false;
         checker.onException = pollException;
         checker.onTimedout = alsoRead;
         checker.Start(30);

         // Reads once right away instead of waiting for the first poll.
         alsoRead();
      }

      private void alsoRead()
      {
         if (isStopped) return;

         var value = false;
         // A throwing callback counts as false.
         try { value = alsoOn?.Invoke() ?? false; }
         catch (Exception ex) { onException?.Invoke("state", ex); }
         if (value == hiddenIsOn) return;

         hiddenIsOn = value;
         stateRead();
      }

      public void Log(string message) { Logger.Log(message); }

      private void stateRead()
      {
         onConsole?.Invoke("state-read");
         if (isStopped) return;

         bool value;
         lock (locker)
         {
            var always = alwaysFile?.isSet ?? false;
            var debug = debugFile?.isSet ?? false;
            // Because atStart is part of the OR, a switch built with atStart can never be turned
            // off.
            value = atStart || hiddenIsOn || always || debug;
            // Returning inside the lock means nothing is printed and no event fires when the state
            // is unchanged.
            if (value == isOn) return;

            CrestronConsole.PrintLine($"{module} v{driverVersion} debug {(value ? "on" : "off")}");

            _isOn = value;
            if (value) { begin(); } else { Logger.Stop(); }
         }
         // onChanged is raised after the lock is released.
         onChanged?.Invoke(value);
      }

      private void begin()
      {
         Logger.Start();
         // A displayMessage already set by a caller is kept.
         if (Logger.displayMessage == null)
         {
            Logger.displayMessage = printDebug;
         }
      }

      private void exceptionWrite(string s, Exception ex) { onException?.Invoke(s, ex); }
      private void stateRead(bool unused) { stateRead(); }
      private void pollException(string s, Exception ex) { onException?.Invoke(s, ex); }
      private void printDebug(string message) { CrestronConsole.PrintLine($@"{module} {message}"); }
   }
}
