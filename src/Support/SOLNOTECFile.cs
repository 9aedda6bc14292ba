using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Plain files in a folder, by name; a missing folder holds no files.
    /// </summary>
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string folder)
            => Directory.CreateDirectory(folder);

        /// <summary>The names of the files in the folder: all of them for "ALL", else those that match the pattern.</summary>
        public static List<string> List(string folder, string pattern)
        {
            if (!Directory.Exists(folder))
                return new List<string>();

            return Directory.GetFiles(folder, pattern == "ALL" ? "*" : pattern)
                            .Select(Path.GetFileName)
                            .OrderBy(name => name)
                            .ToList();
        }

        public static bool Exists(string folder, string name)
            => File.Exists(Path.Combine(folder, name));

        /// <summary>Writes a temporary file beside the target and moves it over, so readers never see half a file.</summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            EnsureDirectory(folder);

            string path = Path.Combine(folder, name);
            string temporary = path + ".tmp";

            File.WriteAllText(temporary, text);
            File.Move(temporary, path, true);
        }

        public static string Read(string folder, string name)
            => Exists(folder, name) ? File.ReadAllText(Path.Combine(folder, name)) : null;

        public static void Delete(string folder, string name)
            => File.Delete(Path.Combine(folder, name));
    }
}
