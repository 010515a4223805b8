namespace PelbeTro.IO
{
    /// <summary>
    /// Tells where a file read through the <see cref="FileManager"/> was found.
    /// </summary>
    public class FileSystemInfos
    {
        /// <summary>
        /// The file system that holds the file.
        /// </summary>
        public FileSystem FileSystem { get; set; }

        /// <summary>
        /// The path of the file inside that file system.
        /// </summary>
        public string Path { get; set; }
    }
}
