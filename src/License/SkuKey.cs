namespace SOLNOTEC.License
{
   /// <summary>
   /// one licence file name, taken apart
   /// </summary>
   public class SkuKey
   {
      public string sku = string.Empty;
      public string key = string.Empty;
      public string id = string.Empty;
      public string version = string.Empty;
      public string bundle = string.Empty;
      public bool isEntry;
   }
}
