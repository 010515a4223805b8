// Stand-in for Microsoft.WindowsAPICodePack.Shell (shell libraries): a library is the user's special
// folder of its kind and the matching public one, as the Windows libraries hold them by default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// The known libraries, each given as the special folders it holds.
    /// </summary>
    public static class KnownFolders
    {
        /// <summary>
        /// The pictures library: the user's pictures, then the public ones.
        /// </summary>
        public static Environment.SpecialFolder[] PicturesLibrary
        {
            get { return new Environment.SpecialFolder[] { Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.CommonPictures }; }
        }

        /// <summary>
        /// The music library: the user's music, then the public music.
        /// </summary>
        public static Environment.SpecialFolder[] MusicLibrary
        {
            get { return new Environment.SpecialFolder[] { Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.CommonMusic }; }
        }

        /// <summary>
        /// The documents library: the user's documents, then the public documents.
        /// </summary>
        public static Environment.SpecialFolder[] DocumentsLibrary
        {
            get { return new Environment.SpecialFolder[] { Environment.SpecialFolder.Personal, Environment.SpecialFolder.CommonDocuments }; }
        }
    }

    /// <summary>
    /// A folder of a shell library.
    /// </summary>
    public class ShellFileSystemFolder
    {
        private string _path;

        internal ShellFileSystemFolder(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Full path of the folder.
        /// </summary>
        public string Path
        {
            get { return _path; }
        }
    }

    /// <summary>
    /// A shell library: the existing folders among the special folders of a known library.
    /// </summary>
    public class ShellLibrary : IEnumerable<ShellFileSystemFolder>, IDisposable
    {
        private List<ShellFileSystemFolder> _folders = new List<ShellFileSystemFolder>();
        private string _name;

        /// <summary>
        /// Libraries exist on Windows only.
        /// </summary>
        public static bool IsPlatformSupported
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// Loads a known library (see <see cref="KnownFolders"/>). The library is named after its
        /// first folder; folders that do not exist are left out.
        /// </summary>
        public static ShellLibrary Load(Environment.SpecialFolder[] knownLibrary, bool isReadOnly)
        {
            ShellLibrary library = new ShellLibrary();
            library._name = System.IO.Path.GetFileName(Environment.GetFolderPath(knownLibrary[0]));
            foreach (Environment.SpecialFolder folder in knownLibrary)
            {
                string path = Environment.GetFolderPath(folder);
                if (path.Length > 0 && Directory.Exists(path))
                {
                    library._folders.Add(new ShellFileSystemFolder(path));
                }
            }
            return library;
        }

        /// <summary>
        /// Display name of the library.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Enumerates the folders of the library.
        /// </summary>
        public IEnumerator<ShellFileSystemFolder> GetEnumerator()
        {
            return _folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Nothing to release: the library holds paths only.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
