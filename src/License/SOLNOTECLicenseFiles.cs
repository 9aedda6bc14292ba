/*
 * Builds, sanitizes and parses license entry file names of the form
 * key~sku[~id[~version[~bundle]]]. It also wraps the file operations on the license folders. Keys
 * are limited to hex digits and dashes, ids to at most 32 alphanumerics, versions to at most 16
 * digits and dots, and bundles to the known names. parse reverses this layout for the names
 * returned by list. The file and resource helpers catch exceptions, report them through
 * onException and fall back to empty or false results.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
   public static class SOLNOTECLicenseFiles
   {
      public static Action<string> onConsole;
      public static Action<string, Exception> onException;

      public static void ensureDirs()
      {
         onConsole?.Invoke("ensureDirs");

         try
         {
            SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cForce);
            SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
         }
         catch (Exception ex) { onException?.Invoke("ensureDirs", ex); }
      }

      public static void clearFolder(string folder)
      {
         onConsole?.Invoke($"clearFolder {folder}");

         try
         {
            // cAll is passed to List as its selector for entries in the folder.
            foreach (var name in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cAll))
            {
               delete(folder, name);
            }
         }
         catch (Exception ex) { onException?.Invoke("clear", ex); }
      }

      public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
      {
         onConsole?.Invoke($"entryName {sku}/{id}/{version}/{bundle}");

         return fileName(fileKey(key), sku, id, version, bundle);
      }
      private static string fileName(string key, string sku, string id, string version, string bundle)
      {
         onConsole?.Invoke($"fileName {sku}/{id}/{version}/{bundle}");

         // Every name starts with key~sku. The optional parts below are appended only as far as
         // the last non-empty one.
         var right = $"{key}{SOLNOTECLicensePaths.cSep}{sku}";

         var cleanId = fileId(id);
         var cleanVersion = fileVersion(version);
         var cleanBundle = isBundle(bundle) ? bundle : string.Empty;

         // With key "AB-12" and sku "X", id "" with version "1.2" gives "AB-12~X~~1.2". An empty
         // id still keeps its slot. Id "d1", version "1.0" and bundle "Toolkit" gives
         // "AB-12~X~d1~1.0~Toolkit".
         if (cleanBundle != String.Empty) { return $"{right}{SOLNOTECLicensePaths.cSep}{cleanId}{SOLNOTECLicensePaths.cSep}{cleanVersion}{SOLNOTECLicensePaths.cSep}{cleanBundle}"; }
         if (cleanVersion != String.Empty) { return $"{right}{SOLNOTECLicensePaths.cSep}{cleanId}{SOLNOTECLicensePaths.cSep}{cleanVersion}"; }
         if (cleanId != String.Empty) { return $"{right}{SOLNOTECLicensePaths.cSep}{cleanId}"; }
         return right;
      }

      public static string fileVersion(string version)
      {
         onConsole?.Invoke("fileVersion");

         var clean = string.Empty;
         var dirty = (version ?? string.Empty).Trim();

         for (var i = 0; i < dirty.Length; i++)
         {
            var dirt = dirty[i];
            // The length check runs before appending, so the result never exceeds 16 characters.
            // For example, " v1.0.45-beta " gives "1.0.45".
            if (clean.Length == 16) break;

            // 1.0.45
            if (dirt == '.' || (dirt >= '0' && dirt <= '9'))
            {
               clean += dirt.ToString();
            }
         }
         return clean;
      }

      public static string fileId(string id)
      {
         onConsole?.Invoke("fileId");

         var clean = string.Empty;
         var dirty = (id ?? string.Empty).Trim();

         for (var i = 0; i < dirty.Length; i++)
         {
            var dirt = dirty[i];
            // At most 32 characters are kept. For example, "ab:cd-12" gives "abcd12".
            if (clean.Length == 32) break;

            if ((dirt >= '0' && dirt <= '9') ||
                (dirt >= 'A' && dirt <= 'Z') ||
                (dirt >= 'a' && dirt <= 'z'))
            {
               clean += dirt.ToString();
            }
         }
         return clean;
      }

      public static string fileKey(string key)
      {
         onConsole?.Invoke("fileKey");

         // An empty key becomes cNoKey. Longer than 64 characters, or any character other than
         // 0-9, A-F or '-', gives cBadKey. For example, "ab12-cd" gives "AB12-CD", while "xyz"
         // gives cBadKey.
         var value = (key ?? string.Empty).Trim().ToUpper();
         if (value == String.Empty) return SOLNOTECLicensePaths.cNoKey;
         if (value.Length > 64) return SOLNOTECLicensePaths.cBadKey;

         foreach (var dirt in value)
            if (dirt != '-')
               if (dirt < '0' || dirt > '9')
                  if (dirt < 'A' || dirt > 'F')
                     return SOLNOTECLicensePaths.cBadKey;
         return value;
      }

      public static string freeName(string sku, string id = "", string version = "")
      {
         onConsole?.Invoke($"freeName {sku}/{id}/{version}");

         // Free entries use the literal cFreeKey and skip fileKey.
         return fileName(SOLNOTECLicensePaths.cFreeKey, sku, id, version, string.Empty);
      }

      public static bool isFree(SkuKey sk)
      {
         onConsole?.Invoke($"isFree {sk.sku}");

         // Requires a well-formed entry and an exact, case-sensitive FREE key.
         return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal);
      }

      public static string siteName(string key)
      {
         onConsole?.Invoke("siteName");

         return entryName(SOLNOTECLicensePaths.cSiteSku, key);
      }

      public static bool isBundle(string bundle)
      {
         onConsole?.Invoke($"isBundle {bundle}");

         if (string.IsNullOrEmpty(bundle)) return false;
         // Exact, case-sensitive match against cBundles.
         return Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
      }

      public static string bundleSku(string bundle)
      {
         onConsole?.Invoke($"bundleSku {bundle}");

         if (!isBundle(bundle)) return string.Empty;
         // For example, "Toolkit" gives "SOLNOTEC.SOLNOTEC.Toolkit".
         return SOLNOTECLicensePaths.cBundlePrefix + bundle;
      }

      public static string bundleOfSku(string sku)
      {
         onConsole?.Invoke($"bundleOfSku {sku}");

         foreach (var bundle in SOLNOTECLicensePaths.cBundles)
         {
            if (string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + bundle, StringComparison.Ordinal)) return bundle;
         }
         return string.Empty;
      }

      public static string bundleName(string bundle, string key)
      {
         onConsole?.Invoke($"bundleName {bundle}");

         // An unknown bundle yields an empty sku, so the name becomes just the key followed by the
         // separator.
         return entryName(bundleSku(bundle), key);
      }

      public static void writeFlag(string folder, string name)
      {
         onConsole?.Invoke($"writeFlag {folder}/{name}");

         forceFile(folder, name);
      }

      private static void forceFile(string folder, string name)
      {
         onConsole?.Invoke($"forceFile {folder}/{name}");

         try
         {
            // An existing file is left untouched; otherwise an empty file is written.
            if (SOLNOTECFile.Exists(folder, name)) return;

            SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
         }
         catch (Exception ex) { onException?.Invoke("forceFile", ex); }
      }

      public static void delete(string folder, string name)
      {
         onConsole?.Invoke($"delete {folder}/{name}");

         try
         {
            SOLNOTECFile.Delete(folder, name);
         }
         catch (Exception ex) { onException?.Invoke("delete", ex); }
      }

      public static SkuKey parse(string name)
      {
         onConsole?.Invoke($"parse {name}");

         var text = (name ?? string.Empty).Split('~');
         // Two to five segments form an entry. Otherwise the whole name becomes the sku with an
         // empty key and isEntry false. For example, "NO-KEY~X~d1" gives key "", sku "X" and id
         // "d1".
         var fine = (text.Length >= 2 && text.Length <= 5);

         var key = fine && text[0] != SOLNOTECLicensePaths.cNoKey
            ? text[0]
            : string.Empty;

         var sku = fine ? text[1] : name ?? string.Empty;
         var id = fine && text.Length >= 3 ? text[2] : string.Empty;
         var version = fine && text.Length >= 4 ? text[3] : string.Empty;
         var bundle = fine && text.Length == 5 ? text[4] : string.Empty;

         return new SkuKey() { sku = sku, key = key, id = id, version = version, bundle = bundle, isEntry = fine };
      }

      public static List<SkuKey> list(string folder)
      {
         onConsole?.Invoke($"list {folder}");

         var list = new List<SkuKey>();
         try
         {
            foreach (var name in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cAll))
            {
               list.Add(parse(name));
            }
         }
         catch (Exception ex) { onException?.Invoke("list", ex); }
         return list;
      }

      public static string driverVersion(Assembly assembly)
      {
         onConsole?.Invoke("driverVersion");

         // Captures three digit groups after "driver-version:" in the embedded text; only the
         // first match is used.
         var match = Regex.Match(containedText(assembly), @"driver-version:\s*(\d+.\d+.\d+)");
         if (!match.Success) return string.Empty;
         return match.Groups[1].Value;
      }

      public static bool? licenseRequired(Assembly assembly)
      {
         onConsole?.Invoke($"licenseRequired");

         var match = Regex.Match(containedText(assembly), @"license-required:\s*(yes|no)", RegexOptions.IgnoreCase);
         if (!match.Success) return null;
         // Null when the line is absent; otherwise true only for "yes", in any case.
         return string.Equals(match.Groups[1].Value, "yes", StringComparison.OrdinalIgnoreCase);
      }

      private static string containedText(Assembly assembly)
      {
         onConsole?.Invoke($"containedText");

         try
         {
            // find contained embedded resource text
            var name = $"{assembly.GetName().Name}.SOLNOTEC.txt";

            foreach (var resource in assembly.GetManifestResourceNames())
            {
               if (resource.EndsWith(name, StringComparison.OrdinalIgnoreCase))
               {
                  using (var stream = assembly.GetManifestResourceStream(resource))
                  using (var reader = new StreamReader(stream))
                  {
                     return reader.ReadToEnd();
                  }
               }
            }
         }
         catch (Exception ex) { onException?.Invoke($"containedText", ex); }
         return string.Empty;
      }

      /// <summary>
      /// licensing-exempt file system in development mode
      /// </summary>
      public static bool isDevelopment()
      {
         onConsole?.Invoke("isDevelopment");

         try
         {
            return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
         }
         catch (Exception ex) { onException?.Invoke("isDevelopment", ex); }
         return false;
      }

      public static bool flagExists(string folder, string sku)
      {
         onConsole?.Invoke($"flagExists {folder}/{sku}");
         try
         {
            if (SOLNOTECFile.Exists(folder, sku)) { return true; }

            // A "debug" file in the folder counts as a flag for any sku.
            if (SOLNOTECFile.Exists(folder, "debug")) { return true; }
         }
         catch (Exception ex) { onException?.Invoke("flagExists", ex); }
         return false;
      }
   }
}
