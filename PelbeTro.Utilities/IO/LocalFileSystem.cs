using System;
using System.Collections.Generic;
using System.IO;
using PelbeTro.Utilities;

namespace PelbeTro.IO
{
    /// <summary>
    /// A folder of this machine (a drive, a library folder, an asset folder).
    /// </summary>
    public class LocalFileSystem : FileSystem
    {
        private Catalog _catalog;

        /// <summary>
        /// Mounts the folder at <paramref name="uri"/>.
        /// </summary>
        public LocalFileSystem(Uri uri)
            : base(uri)
        {
        }

        /// <summary>
        /// The catalog that gives the files their display names; null shows the file names.
        /// </summary>
        public Catalog Catalog
        {
            get { return _catalog; }
            set { _catalog = value; }
        }

        /// <inheritdoc/>
        public override bool Find(string path)
        {
            return File.Exists(GetFullPath(path)) || Directory.Exists(GetFullPath(path));
        }

        /// <inheritdoc/>
        public override Stream Read(string path)
        {
            return File.OpenRead(GetFullPath(path));
        }

        /// <inheritdoc/>
        public override void Delete(string path)
        {
            File.Delete(GetFullPath(path));
        }

        /// <inheritdoc/>
        public override bool IsEmpty()
        {
            string root = GetFullPath("");
            return !Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).GetEnumerator().MoveNext();
        }

        /// <inheritdoc/>
        public override string[] GetFilesWithDisplayNames(string path, string filter, bool recursive, ref string[] displayNames)
        {
            List<string> files = new List<string>();
            List<string> names = new List<string>();
            string folder = GetFullPath(path);
            if (Directory.Exists(folder))
            {
                foreach (string file in Sorted(Directory.GetFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)))
                {
                    string name = System.IO.Path.GetFileName(file);
                    if (Matches(name, filter))
                    {
                        string relative = GetRelativePath(file);
                        files.Add(relative);
                        names.Add(_catalog == null ? relative : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(relative), _catalog.Localize(name, name)));
                    }
                }
            }
            displayNames = names.ToArray();
            return files.ToArray();
        }

        /// <inheritdoc/>
        public override string[] GetDirectoriesWithDisplayNames(string path, bool recursive, ref string[] displayNames)
        {
            List<string> dirs = new List<string>();
            string folder = GetFullPath(path);
            if (Directory.Exists(folder))
            {
                foreach (string dir in Sorted(Directory.GetDirectories(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)))
                {
                    dirs.Add(GetRelativePath(dir));
                }
            }
            displayNames = dirs.ToArray();
            return dirs.ToArray();
        }

        /// <summary>
        /// The paths in name order, which not every platform lists them in.
        /// </summary>
        private static string[] Sorted(string[] paths)
        {
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
            return paths;
        }

        /// <summary>
        /// The path on this machine of a path inside the folder.
        /// </summary>
        private string GetFullPath(string path)
        {
            char separator = System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.Combine(Uri.LocalPath, path.Replace('/', separator).Replace('\\', separator));
        }

        /// <summary>
        /// The path inside the folder of a path on this machine.
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            return fullPath.Substring(Uri.LocalPath.Length).TrimStart(System.IO.Path.DirectorySeparatorChar);
        }
    }
}
