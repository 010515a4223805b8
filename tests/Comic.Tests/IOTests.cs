using System;
using System.IO;
using PelbeTro.Comic;
using PelbeTro.IO;
using Xunit;

namespace Comic.Tests
{
    /// <summary>
    /// The file manager over folders mounted as the program mounts its asset folders.
    /// </summary>
    public class IOTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance; xunit builds one instance per test, so each test gets its own
        /// tree, which Dispose deletes.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "IOTests" + Guid.NewGuid().ToString("N"));

        public IOTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "one"));
            Directory.CreateDirectory(Path.Combine(_root, "two", "sub"));
            File.WriteAllText(Path.Combine(_root, "one", "a.mp3"), "first");
            File.WriteAllText(Path.Combine(_root, "two", "sub", "b.mp3"), "second");
            File.WriteAllText(Path.Combine(_root, "two", "sub", "c.wma"), "third");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Mounts both folders under one name, as Window1 mounts the audio folders.
        /// </summary>
        private FileSystem[] Mount(string name)
        {
            FileSystem one = new LocalFolderFileSystem(new Uri(Path.Combine(_root, "one")));
            FileSystem two = new LocalFolderFileSystem(new Uri(Path.Combine(_root, "two")));
            // The third argument adds to what is already mounted under the name instead of
            // replacing it; the order of mounting is the order of the returned list.
            FileManager.Current.Assign(name, one, true);
            FileManager.Current.Assign(name, two, true);
            return new FileSystem[] { one, two };
        }

        [Fact]
        public void ReadsAPathInEitherOfTwoFoldersMountedUnderOneName()
        {
            FileSystem[] mounted = Mount("ioAudio");
            FileManager manager = FileManager.Current;

            string relativePath;
            // GetFileSystems returns every folder mounted on the name, whether or not it holds the
            // path, and splits off the relative part. FindFileSystem returns only the folder that
            // holds the path.
            Assert.Equal(mounted, manager.GetFileSystems("ioAudio://sub/b.mp3", out relativePath));
            Assert.Equal("sub/b.mp3", relativePath);
            Assert.Same(mounted[1], manager.FindFileSystem("ioAudio://sub/b.mp3", out relativePath));

            Assert.True(manager.Exists("ioAudio://a.mp3"));
            // A single colon and backslashes name the same file as the :// form.
            Assert.True(manager.Exists(@"ioAudio:\sub\b.mp3"));
            using (StreamReader reader = new StreamReader(manager.Read("ioAudio://a.mp3")))
                Assert.Equal("first", reader.ReadToEnd());
            using (StreamReader reader = new StreamReader(manager.Read("ioAudio://sub/b.mp3")))
                Assert.Equal("second", reader.ReadToEnd());

            // In neither folder, and under a name nothing is mounted on.
            Assert.False(manager.Exists("ioAudio://b.mp3"));
            // A missing file throws FileNotFoundException whether or not anything is mounted on
            // the name; an unknown name has an empty list of folders.
            Assert.Throws<FileNotFoundException>(() => manager.Read("ioAudio://b.mp3"));
            Assert.Empty(manager.GetFileSystems("ioNone://a.mp3", out relativePath));
            Assert.False(manager.Exists("ioNone://a.mp3"));
            Assert.Throws<FileNotFoundException>(() => manager.Read("ioNone://a.mp3"));
        }

        [Fact]
        public void FindFileSystem_NamesTheFileSystemAFolderLiesIn()
        {
            // The audio lists' tooltips look up folders and their roots, as well as files.
            FileSystem[] mounted = Mount("ioFolders");
            string relativePath;
            Assert.Same(mounted[1], FileManager.Current.FindFileSystem("ioFolders://sub", out relativePath));
            // The root exists in both folders, so the first one mounted answers; a folder in
            // neither gives null.
            Assert.Same(mounted[0], FileManager.Current.FindFileSystem("ioFolders://", out relativePath));
            Assert.Null(FileManager.Current.FindFileSystem("ioFolders://none", out relativePath));
        }

        [Fact]
        public void AssignWithoutAddReplacesAndExportPathsResolve()
        {
            Mount("ioDrive");
            FileSystem drive = new LocalFileSystem(new Uri(_root));
            // Without the add flag, this mount replaces both folders that Mount assigned.
            FileManager.Current.Assign("ioDrive", drive);

            string relativePath;
            // Only the new drive is left under the name. Its folder is the tree's root, so the
            // export path below reaches two/sub/b.mp3, with each doubled slash taken as one
            // separator.
            Assert.Equal(new FileSystem[] { drive }, FileManager.Current.GetFileSystems("ioDrive://", out relativePath));
            // ComicDocument's export path: "<drive>://<folder>//<name>//<path>".
            Assert.True(FileManager.Current.Exists("ioDrive://two//sub//b.mp3"));
        }

        [Fact]
        public void ListsFilesAndFoldersWithCatalogNames()
        {
            string catalogFile = Path.Combine(_root, "two.catalog");
            // A catalog line maps a file name to the name shown for it; Load returns false for a
            // file that does not exist.
            File.WriteAllText(catalogFile, "b.mp3=Bee\n");
            PelbeTro.Utilities.Catalog catalog = new PelbeTro.Utilities.Catalog();
            Assert.True(catalog.Load(catalogFile));
            Assert.False(new PelbeTro.Utilities.Catalog().Load(Path.Combine(_root, "none.catalog")));
            FileSystem[] mounted = Mount("ioList");
            ((LocalFolderFileSystem)mounted[1]).Catalog = catalog;

            string[] displayNames = null;
            // Lists sub without recursion, filtered by a regular expression, and fills
            // displayNames with one entry per file. Paths come back relative, with the platform's
            // separator. Only the file-name part is swapped for its catalog name, and c.wma has
            // none.
            string[] files = mounted[1].GetFilesWithDisplayNames("sub", @"^.+\.((mp3)|(wma))$", false, ref displayNames);
            Assert.Equal(new string[] { Path.Combine("sub", "b.mp3"), Path.Combine("sub", "c.wma") }, files);
            Assert.Equal(new string[] { Path.Combine("sub", "Bee"), Path.Combine("sub", "c.wma") }, displayNames);
            // GetFiles takes a wildcard pattern; with recursion off, the top of folder two holds
            // no .wma file.
            Assert.Equal(new string[] { Path.Combine("sub", "c.wma") }, mounted[1].GetFiles("", "*.wma", true).ToArray());
            Assert.Empty(mounted[1].GetFiles("", "*.wma", false));

            mounted[1].DisplayName = "Samples";
            string[] dirs = FileManager.Current.GetDirectoriesWithDisplayNames("ioList://", false, ref displayNames);
            Assert.Equal(new string[] { "ioList://sub" }, dirs);
            Assert.Equal(new string[] { "Samples://sub" }, displayNames);
        }
    }
}
