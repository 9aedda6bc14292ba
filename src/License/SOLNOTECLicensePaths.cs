/*
 * Constants for the license folders under cRoot, the fixed file names, the '~' separator that
 * joins name parts, and the placeholder keys used in place of missing, invalid or free keys.
 */
namespace SOLNOTEC.License
{
   /// <summary>
   /// license folders and file prefixes and strings
   /// </summary>
   public static class SOLNOTECLicensePaths
   {
      public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
      public const string cToolkit = "Toolkit";
      /// <summary>
      /// isBundle and bundleOfSku accept only the names in this array.
      /// </summary>
      public static readonly string[] cBundles = new[] { cToolkit };

      // paths

      public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
      public const string cExtensions = cRoot + "/extensions";
      public const string cForce = cRoot + "/force";
      public const string cDebug = cRoot + "/debug";

      public const string cDevelopment = "SOLNOTEC.Development.flag";
      public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";

      // slots

      public const string cAll = "ALL";
      /// <summary>
      /// Must match the '~' literal that SOLNOTECLicenseFiles.parse splits on.
      /// </summary>
      public const char cSep = '~';

      // key

      public const string cBadKey = "INVALID-KEY";
      public const string cNoKey = "NO-KEY"; // flag files without key
      public const string cFreeKey = "FREE"; // freemium key
   }
}
