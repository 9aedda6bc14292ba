/*
 * Loads, once in the constructor, a file of key: value lines from beside the given assembly;
 * getParameter returns a key's value or the caller's default, and with no file every lookup gives
 * the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Reads "key: value" lines from a file in the assembly's folder; a missing file or key gives
    /// the default.
    /// </summary>
    public class FillIns
    {
        public Action<string> onConsole;

        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public FillIns(Assembly assembly, string name)
        {
            string path = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? string.Empty, name);

            if (!File.Exists(path))
                return;

            foreach (string line in File.ReadAllLines(path))
            {
                int colon = line.IndexOf(':');

                // Splits at the first colon, so "a: b: c" gives key "a" and value "b: c"; a line
                // with no colon or a leading one is skipped, and a repeated key keeps its last
                // value.
                if (colon > 0)
                    _values[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
        }

        public string getParameter(string key, string value)
        {
            onConsole?.Invoke("getParameter " + key);

            return _values.TryGetValue(key, out string found) ? found : value;
        }
    }
}
