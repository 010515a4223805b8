using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PelbeTro.IO
{
    /// <summary>
    /// The files of a zip archive. The archive is opened for each call, so it stays free between them.
    /// </summary>
    public class ZipFileSystem : FileSystem
    {
        /// <summary>
        /// Mounts the archive at <paramref name="uri"/>.
        /// </summary>
        public ZipFileSystem(Uri uri)
            : base(uri)
        {
        }

        /// <inheritdoc/>
        public override bool Find(string path)
        {
            using (ZipArchive archive = ZipFile.OpenRead(Uri.LocalPath))
            {
                return archive.GetEntry(ToEntryName(path)) != null;
            }
        }

        /// <inheritdoc/>
        public override Stream Read(string path)
        {
            using (ZipArchive archive = ZipFile.OpenRead(Uri.LocalPath))
            {
                ZipArchiveEntry entry = archive.GetEntry(ToEntryName(path));
                if (entry == null)
                    throw new FileNotFoundException(null, path);
                MemoryStream memory = new MemoryStream();
                using (Stream stream = entry.Open())
                {
                    stream.CopyTo(memory);
                }
                memory.Position = 0;
                return memory;
            }
        }

        /// <inheritdoc/>
        public override void Delete(string path)
        {
            using (ZipArchive archive = ZipFile.Open(Uri.LocalPath, ZipArchiveMode.Update))
            {
                ZipArchiveEntry entry = archive.GetEntry(ToEntryName(path));
                if (entry != null)
                    entry.Delete();
            }
        }

        /// <inheritdoc/>
        public override bool IsEmpty()
        {
            using (ZipArchive archive = ZipFile.OpenRead(Uri.LocalPath))
            {
                return archive.Entries.Count == 0;
            }
        }

        /// <inheritdoc/>
        public override string[] GetFilesWithDisplayNames(string path, string filter, bool recursive, ref string[] displayNames)
        {
            List<string> files = new List<string>();
            string folder = ToFolderName(path);
            foreach (string entry in GetEntries(folder))
            {
                string rest = entry.Substring(folder.Length);
                if ((recursive || rest.IndexOf('/') < 0) && !entry.EndsWith("/") && Matches(rest.Substring(rest.LastIndexOf('/') + 1), filter))
                    files.Add(entry);
            }
            displayNames = files.ToArray();
            return files.ToArray();
        }

        /// <inheritdoc/>
        public override string[] GetDirectoriesWithDisplayNames(string path, bool recursive, ref string[] displayNames)
        {
            List<string> dirs = new List<string>();
            string folder = ToFolderName(path);
            foreach (string entry in GetEntries(folder))
            {
                // Every '/' after the folder ends the path of a sub-folder.
                for (int slash = entry.IndexOf('/', folder.Length); slash > 0; slash = recursive ? entry.IndexOf('/', slash + 1) : -1)
                {
                    string dir = entry.Substring(0, slash);
                    if (!dirs.Contains(dir))
                        dirs.Add(dir);
                }
            }
            displayNames = dirs.ToArray();
            return dirs.ToArray();
        }

        /// <summary>
        /// The names of the entries below a folder name.
        /// </summary>
        private List<string> GetEntries(string folder)
        {
            List<string> entries = new List<string>();
            using (ZipArchive archive = ZipFile.OpenRead(Uri.LocalPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.FullName.Length > folder.Length && entry.FullName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        entries.Add(entry.FullName);
                }
            }
            return entries;
        }

        /// <summary>
        /// The entry name of a folder path: "" for the root, else ending with '/'.
        /// </summary>
        private static string ToFolderName(string path)
        {
            string name = ToEntryName(path);
            return name.Length == 0 ? name : name + "/";
        }

        /// <summary>
        /// The entry name of a file path.
        /// </summary>
        private static string ToEntryName(string path)
        {
            return path.Replace('\\', '/').Trim('/');
        }
    }
}
