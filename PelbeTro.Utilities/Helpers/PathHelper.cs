using System;
using System.IO;
using System.Reflection;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Path helpers.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Returns the directory of the program's executable assembly.
        /// </summary>
        public static string EntryDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }
    }
}
