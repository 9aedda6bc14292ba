/*
 * Decides whether this extension is licensed. A key counts when it equals the key derived from a
 * SKU (the ID set, or the bundle's SKU) and this controller's MAC, and it was either applied in
 * this run or is stored as an entry. setID, setBundle and applyKey each change one input and then
 * call read, as does the polling timer started in the constructor. read recomputes the state under
 * a lock and raises onLicensed only when the state flips.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SOLNOTEC.License
{
   /// <summary>
   /// licensed only while a stored or applied key is the key of this ID (or its bundle) for this
   /// controller's MAC; the state is read again on a timer and onLicensed tells of a change
   /// </summary>
   public class LicenseKey : IDisposable
   {
      public Action<string> onConsole;
      public Action<string, Exception> onException;
      public Action onLicensed;

      private readonly string name;
      private readonly SOLNOTECPolling checker;
      private readonly object locker = new object();

      private string id = string.Empty;
      private string bundle = string.Empty;
      private string applied = string.Empty;

      public LicenseKey(Assembly assembly, int seconds)
      {
         name = assembly.GetName().Name;

         checker = new SOLNOTECPolling();
         checker.onException = (s, ex) => onException?.Invoke(s, ex);
         checker.onTimedout = read;
         // The timer runs from construction, so read can fire before setID; with no ID and no
         // bundle, skus is empty and the state stays unlicensed.
         checker.Start(seconds);
      }

      public bool isLicensed { get; private set; }

      public void setID(string value)
      {
         onConsole?.Invoke($"setID {name} {value}");

         id = value ?? string.Empty;
         read();
      }

      public void setBundle(string value)
      {
         onConsole?.Invoke($"setBundle {value}");

         bundle = value ?? string.Empty;
         read();
      }

      /// <summary>
      /// a changed key is kept when it is the right one, and stored as an entry
      /// </summary>
      public void applyKey(bool hasKey, bool changed, string key)
      {
         onConsole?.Invoke($"applyKey {hasKey} {changed}");

         if (hasKey && changed)
         {
            var value = SOLNOTECLicenseFiles.fileKey(key);
            // The key given is compared with every SKU's expected key, so a bundle key is accepted
            // too; a key that matches none is neither kept nor stored.
            var sku = skus().FirstOrDefault(s => expected(s) == value);

            if (sku != null)
            {
               applied = value;
               SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cExtensions, SOLNOTECLicenseFiles.entryName(sku, value));
            }
         }
         read();
      }

      public void Dispose()
      {
         onConsole?.Invoke("Dispose");
         checker.Dispose();
      }

      private void read()
      {
         bool value;
         lock (locker)
         {
            var stored = SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions);
            value = skus().Any(sku =>
            {
               var key = expected(sku);
               return key != string.Empty && (applied == key || stored.Any(e => e.isEntry && e.sku == sku && e.key == key));
            });

            // Returning here skips onLicensed, so listeners hear only of changes; isLicensed
            // starts false, so a first unlicensed read raises nothing.
            if (value == isLicensed) return;
            isLicensed = value;
         }
         onConsole?.Invoke($"licensed {value}");
         onLicensed?.Invoke();
      }

      private List<string> skus()
      {
         var list = new List<string>();
         if (id != string.Empty) list.Add(id);
         if (SOLNOTECLicenseFiles.isBundle(bundle)) list.Add(SOLNOTECLicenseFiles.bundleSku(bundle));
         return list;
      }

      private static string expected(string sku)
      {
         var mac = SOLNOTECLicenseKey.MAC();
         // Without a MAC no key is expected, and read then counts that SKU as unlicensed.
         return mac == string.Empty ? string.Empty : SOLNOTECLicenseKey.getKey(sku, mac);
      }
   }
}
