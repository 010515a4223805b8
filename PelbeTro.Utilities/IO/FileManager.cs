using System;
using System.Collections.Generic;
using System.IO;

namespace PelbeTro.IO
{
    /// <summary>
    /// Mounts file systems under names and reads paths of the form "name://path" through them;
    /// a local path such as "C:\folder\file" goes to the file system mounted as "C". Several file
    /// systems may share a name: a path then names a file in any of them.
    /// </summary>
    public class FileManager
    {
        private static readonly FileManager s_current = new FileManager();
        private readonly List<FileSystem> _fileSystems = new List<FileSystem>();

        private FileManager()
        {
        }

        /// <summary>
        /// The file manager of the program.
        /// </summary>
        public static FileManager Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// The mounted file systems, in the order they were mounted.
        /// </summary>
        public List<FileSystem> FileSystems
        {
            get { return _fileSystems; }
        }

        /// <summary>
        /// Mounts <paramref name="fileSystem"/> under <paramref name="name"/>, in place of the file
        /// systems already mounted under that name.
        /// </summary>
        public void Assign(string name, FileSystem fileSystem)
        {
            Assign(name, fileSystem, false);
        }

        /// <summary>
        /// Mounts <paramref name="fileSystem"/> under <paramref name="name"/>; with
        /// <paramref name="add"/> beside the file systems already mounted under that name, else in
        /// their place.
        /// </summary>
        public void Assign(string name, FileSystem fileSystem, bool add)
        {
            if (!add)
            {
                _fileSystems.RemoveAll(delegate(FileSystem fs) { return string.Equals(fs.Name, name, StringComparison.OrdinalIgnoreCase); });
            }
            fileSystem.Name = name;
            _fileSystems.Add(fileSystem);
        }

        /// <summary>
        /// The file systems that <paramref name="path"/> names (none when no file system is mounted
        /// under its name), and the path inside them.
        /// </summary>
        public FileSystem[] GetFileSystems(string path, out string relativePath)
        {
            List<FileSystem> found = new List<FileSystem>();
            int colon = path.IndexOf(':');
            relativePath = path.Substring(colon + 1).TrimStart('/', '\\');
            if (colon > 0)
            {
                string name = path.Substring(0, colon);
                foreach (FileSystem fs in _fileSystems)
                {
                    if (string.Equals(fs.Name, name, StringComparison.OrdinalIgnoreCase))
                        found.Add(fs);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// The first file system named by <paramref name="path"/> that holds the file or folder, or
        /// null, and the path inside it.
        /// </summary>
        public FileSystem FindFileSystem(string path, out string relativePath)
        {
            foreach (FileSystem fs in GetFileSystems(path, out relativePath))
            {
                if (fs.Find(relativePath))
                    return fs;
            }
            return null;
        }

        /// <summary>
        /// Whether the file or folder exists.
        /// </summary>
        public bool Exists(string path)
        {
            string relativePath;
            return FindFileSystem(path, out relativePath) != null;
        }

        /// <summary>
        /// Opens the file for reading.
        /// </summary>
        public Stream Read(string path)
        {
            FileSystemInfos infos;
            return Read(path, false, out infos);
        }

        /// <summary>
        /// Opens the file for reading and tells where it was found; with <paramref name="inMemory"/>
        /// the content is copied into memory so that nothing stays open.
        /// </summary>
        public Stream Read(string path, bool inMemory, out FileSystemInfos infos)
        {
            infos = Locate(path);
            return ToMemory(infos.FileSystem.Read(infos.Path), inMemory);
        }

        /// <summary>
        /// The stored thumbnail of the file, or null when there is none; <paramref name="inMemory"/>
        /// and <paramref name="infos"/> as for <see cref="Read(string, bool, out FileSystemInfos)"/>.
        /// </summary>
        public Stream ReadThumb(string path, bool inMemory, out FileSystemInfos infos)
        {
            infos = Locate(path);
            return ToMemory(infos.FileSystem.ReadThumb(infos.Path), inMemory);
        }

        /// <summary>
        /// The stored thumbnail of a folder, or null when there is none.
        /// </summary>
        public Stream ReadFolderThumb(string path)
        {
            string relativePath;
            foreach (FileSystem fs in GetFileSystems(path, out relativePath))
            {
                Stream stream = fs.ReadFolderThumb(relativePath);
                if (stream != null)
                    return stream;
            }
            return null;
        }

        /// <summary>
        /// Deletes the file from the first file system that holds it.
        /// </summary>
        public void Delete(string path)
        {
            FileSystemInfos infos = Locate(path);
            infos.FileSystem.Delete(infos.Path);
        }

        /// <summary>
        /// The stored pixel size of an image; left unchanged when none is stored.
        /// </summary>
        public void GetImageSize(string path, ref int width, ref int height)
        {
            string relativePath;
            FileSystem fs = FindFileSystem(path, out relativePath);
            if (fs != null)
                fs.GetImageSize(relativePath, ref width, ref height);
        }

        /// <summary>
        /// The display path of a folder: "display name://path".
        /// </summary>
        public string GetDirectoryDisplayName(string path)
        {
            string relativePath;
            FileSystem[] fileSystems = GetFileSystems(path, out relativePath);
            return fileSystems.Length == 0 ? path : fileSystems[0].DisplayName + "://" + relativePath;
        }

        /// <summary>
        /// The sub-folders of a folder in every file system its path names, as "name://path", with
        /// their display paths in <paramref name="displayNames"/>.
        /// </summary>
        public string[] GetDirectoriesWithDisplayNames(string path, bool recursive, ref string[] displayNames)
        {
            List<string> dirs = new List<string>();
            List<string> names = new List<string>();
            string relativePath;
            foreach (FileSystem fs in GetFileSystems(path, out relativePath))
            {
                string[] fsNames = null;
                string[] fsDirs = fs.GetDirectoriesWithDisplayNames(relativePath, recursive, ref fsNames);
                for (int i = 0; i < fsDirs.Length; i++)
                {
                    string dir = fs.Name + "://" + fsDirs[i];
                    if (!dirs.Contains(dir))
                    {
                        dirs.Add(dir);
                        names.Add(fs.DisplayName + "://" + fsNames[i]);
                    }
                }
            }
            displayNames = names.ToArray();
            return dirs.ToArray();
        }

        /// <summary>
        /// With <paramref name="inMemory"/>, a copy in memory of the stream, which is closed.
        /// </summary>
        private static Stream ToMemory(Stream stream, bool inMemory)
        {
            if (!inMemory || stream == null)
                return stream;
            using (stream)
            {
                MemoryStream memory = new MemoryStream();
                stream.CopyTo(memory);
                memory.Position = 0;
                return memory;
            }
        }

        /// <summary>
        /// The file system that holds the file, and the path inside it.
        /// </summary>
        private FileSystemInfos Locate(string path)
        {
            FileSystemInfos infos = new FileSystemInfos();
            string relativePath;
            infos.FileSystem = FindFileSystem(path, out relativePath);
            infos.Path = relativePath;
            if (infos.FileSystem == null)
                throw new FileNotFoundException(null, path);
            return infos;
        }
    }
}
