using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace PelbeTro.Utilities.Extensions
{
    /// <summary>
    /// The temporary files that the libraries make while the program runs, removed when it closes.
    /// </summary>
    public static class ApplicationExtensions
    {
        private static List<string> s_temporaryFiles = new List<string>();

        /// <summary>
        /// Records a temporary file to delete when the program closes.
        /// </summary>
        public static void AddTemporaryFile(this Application application, string path)
        {
            lock (s_temporaryFiles)
                s_temporaryFiles.Add(path);
        }

        /// <summary>
        /// Deletes the recorded temporary files; a file still in use stays.
        /// </summary>
        public static void DeleteTemporaryFiles(this Application application)
        {
            lock (s_temporaryFiles)
            {
                foreach (string path in s_temporaryFiles)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                s_temporaryFiles.Clear();
            }
        }
    }
}
