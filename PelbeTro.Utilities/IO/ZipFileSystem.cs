using System;

namespace PelbeTro.IO
{
    /// <summary>
    /// The files of a zip archive. The program mounts none: its explorers only pass over a mounted
    /// zip archive, so the type holds no reading of its own.
    /// </summary>
    public abstract class ZipFileSystem : FileSystem
    {
        /// <summary>
        /// Mounts the archive at <paramref name="uri"/>.
        /// </summary>
        protected ZipFileSystem(Uri uri)
            : base(uri)
        {
        }
    }
}
