using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace PelbeTro.Net
{
    /// <summary>
    /// Updates of the program's files. <see cref="CheckUpdate"/> downloads the newer versions
    /// into <see cref="TemporaryUpdatePath"/>, with a list of the files they replace; at the next
    /// start, <see cref="DoUpdate"/> puts them in place before the files are loaded.
    /// </summary>
    public static class Update
    {
        private const string ListName = "Update.txt";

        private static string s_temporaryUpdatePath;

        /// <summary>
        /// Gets or sets the folder where updates are staged.
        /// </summary>
        public static string TemporaryUpdatePath
        {
            get { return s_temporaryUpdatePath; }
            set { s_temporaryUpdatePath = value; }
        }

        /// <summary>
        /// Applies the staged update, if there is one: copies each staged file over the file it
        /// replaces, empties the staging folder and starts the program <paramref name="exePath"/>
        /// again, so that the caller ends. Returns false when nothing is staged.
        /// </summary>
        public static bool DoUpdate(string exePath)
        {
            string list = Path.Combine(s_temporaryUpdatePath, ListName);
            if (!File.Exists(list))
                return false;
            foreach (string destination in File.ReadAllLines(list))
            {
                if (destination.Length > 0)
                    Copy(Path.Combine(s_temporaryUpdatePath, Path.GetFileName(destination)), destination);
            }
            Directory.Delete(s_temporaryUpdatePath, true);
            try
            {
                Process.Start(exePath).Dispose();
            }
            catch (Win32Exception)
            {
                // The update is in place; it shows at the next start.
            }
            return true;
        }

        /// <summary>
        /// Looks at <paramref name="url"/> (a folder on a web server or a disk) for newer versions
        /// of the files in <paramref name="folder"/> that match <paramref name="pattern"/>, by file
        /// version, and stages them. Returns true when it staged any, so the program restarts.
        /// </summary>
        public static bool CheckUpdate(string url, string folder, string pattern)
        {
            bool staged = false;
            Directory.CreateDirectory(s_temporaryUpdatePath);
            foreach (string file in Directory.GetFiles(folder, pattern))
            {
                string name = Path.GetFileName(file);
                string download = Path.Combine(s_temporaryUpdatePath, name);
                try
                {
                    using (WebClient client = new WebClient())
                        client.DownloadFile(url.TrimEnd('/') + "/" + Uri.EscapeDataString(name), download);
                }
                catch (WebException)
                {
                    // Not on the server, or the server cannot be reached.
                    continue;
                }
                if (GetVersion(download) > GetVersion(file))
                {
                    File.AppendAllText(Path.Combine(s_temporaryUpdatePath, ListName), Path.GetFullPath(file) + Environment.NewLine);
                    staged = true;
                }
                else
                    File.Delete(download);
            }
            return staged;
        }

        private static Version GetVersion(string file)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// Copies a file, waiting a few seconds while the destination is still held by the
        /// program's previous run, which is closing.
        /// </summary>
        private static void Copy(string source, string destination)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(source, destination, true);
                    return;
                }
                catch (IOException)
                {
                    if (attempt == 50)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }
    }
}
