using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Utilities
{
    /// <summary>
    /// Display names of files in the user's language, read from a catalog file of
    /// "file name=display name" lines.
    /// </summary>
    public class Catalog
    {
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads a catalog file given relative to the program's folder, from the folder of the
        /// current UI culture first, else from the program's folder. False when there is none.
        /// </summary>
        public bool Load(string path)
        {
            string entryDirectory = PathHelper.EntryDirectory();
            string file = Path.Combine(Path.Combine(entryDirectory, CultureInfo.CurrentUICulture.Name), path);
            if (!File.Exists(file))
                file = Path.Combine(entryDirectory, path);
            if (!File.Exists(file))
                return false;

            foreach (string line in File.ReadAllLines(file))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    _names[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return true;
        }

        /// <summary>
        /// The display name of <paramref name="name"/>, or <paramref name="defaultName"/> when the
        /// catalog has none.
        /// </summary>
        public string Localize(string name, string defaultName)
        {
            string localized;
            return _names.TryGetValue(name, out localized) ? localized : defaultName;
        }
    }
}
