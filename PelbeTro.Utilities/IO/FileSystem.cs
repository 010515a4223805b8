using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PelbeTro.IO
{
    /// <summary>
    /// A tree of files mounted in the <see cref="FileManager"/> under a name. Paths given to its
    /// members are relative to its root; both '/' and '\' separate their parts.
    /// </summary>
    public abstract class FileSystem : IDisposable
    {
        private readonly Uri _uri;
        private string _name;
        private string _displayName;

        /// <summary>
        /// Creates a file system whose root is at <paramref name="uri"/>.
        /// </summary>
        protected FileSystem(Uri uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// Location of the root (a folder, an archive or a database file).
        /// </summary>
        public Uri Uri
        {
            get { return _uri; }
        }

        /// <summary>
        /// The name the file system is mounted under; paths to it start with "Name://".
        /// </summary>
        public string Name
        {
            get { return _name; }
            internal set { _name = value; }
        }

        /// <summary>
        /// The name shown to the user; the mount name until one is set.
        /// </summary>
        public string DisplayName
        {
            get { return _displayName ?? _name; }
            set { _displayName = value; }
        }

        /// <summary>
        /// Whether the file or folder exists.
        /// </summary>
        public abstract bool Find(string path);

        /// <summary>
        /// Opens the file for reading.
        /// </summary>
        public abstract Stream Read(string path);

        /// <summary>
        /// Deletes the file.
        /// </summary>
        public abstract void Delete(string path);

        /// <summary>
        /// Whether the file system holds nothing.
        /// </summary>
        public abstract bool IsEmpty();

        /// <summary>
        /// The files of a folder whose name matches the regular expression <paramref name="filter"/>
        /// (all when it is empty), with their display paths in <paramref name="displayNames"/>.
        /// </summary>
        public abstract string[] GetFilesWithDisplayNames(string path, string filter, bool recursive, ref string[] displayNames);

        /// <summary>
        /// The sub-folders of a folder, with their display paths in <paramref name="displayNames"/>.
        /// </summary>
        public abstract string[] GetDirectoriesWithDisplayNames(string path, bool recursive, ref string[] displayNames);

        /// <summary>
        /// A stored thumbnail of the file, or null when there is none.
        /// </summary>
        public virtual Stream ReadThumb(string path)
        {
            return null;
        }

        /// <summary>
        /// A stored thumbnail of the folder, or null when there is none.
        /// </summary>
        public virtual Stream ReadFolderThumb(string path)
        {
            return null;
        }

        /// <summary>
        /// The stored pixel size of an image; left unchanged when none is stored.
        /// </summary>
        public virtual void GetImageSize(string path, ref int width, ref int height)
        {
        }

        /// <summary>
        /// The files of a folder whose name matches a wildcard <paramref name="pattern"/> such as "*.tpl".
        /// </summary>
        public List<string> GetFiles(string path, string pattern, bool recursive)
        {
            string[] displayNames = null;
            string filter = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return new List<string>(GetFilesWithDisplayNames(path, filter, recursive, ref displayNames));
        }

        /// <summary>
        /// Releases what the file system holds open.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Whether a file name matches a filter of <see cref="GetFilesWithDisplayNames"/>.
        /// </summary>
        protected static bool Matches(string name, string filter)
        {
            return string.IsNullOrEmpty(filter) || Regex.IsMatch(name, filter, RegexOptions.IgnoreCase);
        }
    }
}
