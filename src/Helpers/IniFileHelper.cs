using System;
using System.IO;

namespace ElmeZa.UI.Helpers
{
    /// <summary>
    /// Reads keys of an ini file. Lines starting with ';' or '#' are comments.
    /// </summary>
    public class IniFileHelper
    {
        private readonly string _path;

        public IniFileHelper(string path)
        {
            _path = path;
        }

        /// <summary>
        /// A null section reads the keys before the first [section]. A missing file, section or key
        /// gives defaultValue.
        /// </summary>
        public string ReadString(string key, string defaultValue, string section)
        {
            if (!File.Exists(_path)) return defaultValue;

            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(_path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator <= 0) continue;
                bool inSection = section == null
                    ? currentSection == null
                    : string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase);
                if (inSection && string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(separator + 1).Trim();
                }
            }
            return defaultValue;
        }
    }
}
