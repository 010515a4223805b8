/*
 * Provides the entries of a file browser (files, folders, file-system roots, databases,
 * favorites), each with a path, name, display name and thumbnail for binding. When a file's
 * Thumbnail is read and no image exists yet, the item is put on a shared static queue, an event is
 * signalled and an hourglass is returned. Background threads started by the static constructor
 * dequeue the item, render a thumbnail up to 172 pixels from a stored thumb or the file itself,
 * and raise PropertyChanged. Folders build their child list lazily in Files, from the registered
 * file systems at the root or from one file system's folders and filtered files elsewhere.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using PelbeTro.Project.Design.Entities;
using PelbeTro.IO;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Holds one browser entry; the static fields below are shared by every instance and form the
    /// thumbnail work queue.
    /// </summary>
    public class ExplorerFile : INotifyPropertyChanged
    {
        /// <summary>
        /// Guards _largeImageQueue; the enqueue in Thumbnail, the dequeue in ProcessLargeImage and
        /// ClearQueue all take this lock.
        /// </summary>
        private static readonly object _largeImageSyncObject = new object();
        /// <summary>
        /// Items waiting for a thumbnail; the same item can be present more than once, and each
        /// copy is rendered again when dequeued.
        /// </summary>
        private static readonly Queue<ExplorerFile> _largeImageQueue = new Queue<ExplorerFile>();
        /// <summary>
        /// Auto-reset, so each Set releases one waiting worker; that worker then drains the queue
        /// until it is empty, so one signal can serve many items.
        /// </summary>
        private static readonly AutoResetEvent _largeImageEvent = new AutoResetEvent(false);
        /// <summary>
        /// One background thread per processor, created once in the static constructor and never
        /// stopped; as background threads they do not keep the process alive.
        /// </summary>
        private static Thread[] _largeImageThread;

        /// <summary>
        /// Frees the GDI bitmap handle returned by Bitmap.GetHbitmap, which the garbage collector
        /// does not release.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Placeholder returned by Thumbnail while an item waits in the queue; one instance is
        /// shared by all items.
        /// </summary>
        private static BitmapImage _hourGlass = new BitmapImage(new Uri("pack://application:,,,/" + typeof(ExplorerFile).Assembly.FullName + ";Component/Images/HourGlass.png"));

        private bool _canDelete = false;
        /// <summary>
        /// Written directly by ExplorerDirectory.Files for ".." entries and asset-database files,
        /// not only by the constructors.
        /// </summary>
        public string _displayName = "";
        /// <summary>
        /// When empty, DisplayPath falls back to Path.
        /// </summary>
        protected string _displayPath = "";
        protected ImageSource _thumbnail;

        public bool CanDelete
        {
            get { return _canDelete; }
            set { _canDelete = value; }
        }

        /// <summary>
        /// Clears queue from working requests
        /// </summary>
        public static void ClearQueue()
        {
            ////////////////////////////////
            // Clear large image requests
            ////////////////////////////////
            lock (_largeImageSyncObject)
            {
                // Only pending items are dropped; an item a worker has already dequeued still
                // finishes and raises its change. A dropped item is queued again on its next
                // Thumbnail read, since its _thumbnail is still null.
                _largeImageQueue.Clear();
            }
            ////////////////////////////////
        }

        public ExplorerFile()
        {
        }

        ~ExplorerFile()
        {
            _thumbnail = null;
        }

        public string Path { get; set; }

        public string Name { get; set; }

        public string DisplayPath
        {
            get
            {
                return _displayPath.Length > 0 ? _displayPath : Path; 
            }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }


        /// <summary>
        /// Runs on a worker thread. It first tries the file system's stored thumbnail, and only if
        /// that gives nothing does it open the file and render by extension. Every image it builds
        /// is frozen so the UI thread can use it across threads.
        /// </summary>
        private void DoLargeImage()
        {
            WriteableBitmap thumbnail = null;

            // get thumbnail
            try
            {
                FileSystemInfos fileInfo;
                // Any exception from reading or decoding lands in the empty catch, leaving
                // thumbnail null so the file itself is tried next.
                using (Stream stream = FileManager.Current.ReadThumb(Path, false, out fileInfo))
                {
                    if (stream != null)
                    {
                        var renderImage = new BitmapImage ();
                        renderImage.BeginInit();
                        renderImage.StreamSource = stream;
                        renderImage.EndInit();

                        // The pixels are copied into a WriteableBitmap while the stream is still
                        // open inside the using block.
                        thumbnail = new WriteableBitmap(renderImage);
                        thumbnail.Freeze();
                    }
                }
            }
            catch (Exception)
            {

            }

            if (thumbnail == null)
            {

                try
                {
                    // read file
                    using (Stream stream = FileManager.Current.Read(Path))
                    {

                        // Design documents with these extensions fall through with no thumbnail,
                        // so they end up with the blank one assigned below.
                        if (new Regex(@"^.+\.((xaml)|(kbd)|(chr)|(prop))$", RegexOptions.IgnoreCase).IsMatch(Path))
                        {
                        }

                        else if (new Regex(@"^.+\.((wmf)|(emf))$", RegexOptions.IgnoreCase).IsMatch(Path))
                        {
                            // Read Emf directly, since GDI+ disposes stream

                            var metafile = (Metafile)System.Drawing.Image.FromStream(stream);
                            // The scale fits the picture into a 172 by 172 box keeping its aspect
                            // ratio: a metafile 344 wide and 172 high gives rx 0.5 and ry 1, so
                            // scale 0.5 and a 172 by 86 bitmap.
                            var width = metafile.PhysicalDimension.Width;
                            var height = metafile.PhysicalDimension.Height;
                            var thumbnailSize = 172d;
                            var rx = thumbnailSize / width;
                            var ry = thumbnailSize / height;

                            var scale = System.Math.Min(rx, ry);

                            var imageWidth = (int)System.Math.Round(metafile.PhysicalDimension.Width * scale);
                            var imageHeight = (int)System.Math.Round(metafile.PhysicalDimension.Height * scale);

                            // Drawing the metafile into a bitmap of the scaled size rasterises it;
                            // the HBITMAP is then turned into a WPF bitmap source.
                            var bitmap = new System.Drawing.Bitmap(metafile, imageWidth, imageHeight);
                            var hBitmap = bitmap.GetHbitmap();
                            var bmpSrc = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                    hBitmap,
                                    IntPtr.Zero,
                                    System.Windows.Int32Rect.Empty,
                                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                            // The bitmap source holds its own copy of the pixels: the GDI bitmap,
                            // the bitmap and the metafile are released here.
                            DeleteObject(hBitmap);
                            bitmap.Dispose();
                            metafile.Dispose();

                            thumbnail = new WriteableBitmap(bmpSrc);
                            thumbnail.Freeze();
                        }

                        else if (new Regex(@"^.+\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg))$", RegexOptions.IgnoreCase).IsMatch(Path))
                        {
                            // read image
                            var bitmap = new BitmapImage();
                            // Same fit-in-172 rule as the metafile branch, but from pixel sizes
                            // and by a scale transform, so small images are enlarged too: 86 by 43
                            // pixels gives scale 2 and a 172 by 86 result.
                            bitmap.BeginInit();

                            bitmap.StreamSource = stream;
                            bitmap.EndInit();

                            double rx = 172d / bitmap.PixelWidth;
                            double ry = 172d / bitmap.PixelHeight;

                            double scale = System.Math.Min(rx, ry);

                            var scaler = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
                            thumbnail = new WriteableBitmap(scaler);
                            thumbnail.Freeze();
                        }

                        else if (new Regex(@"^.+\.((sfx))$", RegexOptions.IgnoreCase).IsMatch(Path))
                        {
                            // The .sfx file is loaded as XAML for a lettering entity; its own
                            // Width and Height are scaled first so the drawing is built near
                            // thumbnail size.
                            var letteringEntity = XamlReader.Load(stream) as LetteringEntity;

                            double rx = 172d / letteringEntity.Width;
                            double ry = 172d / letteringEntity.Height;

                            double scale = System.Math.Min(rx, ry);

                            letteringEntity.Width *= scale;
                            letteringEntity.Height *= scale;

                            var drawing = letteringEntity.GetDrawing();
                            var visual = new System.Windows.Media.DrawingVisual();
                            using (var context = visual.RenderOpen())
                                context.DrawDrawing(drawing);



                            // The render target is sized to the drawing's actual bounds, rounded
                            // up, which can differ from the entity size set above.
                            int width = (int)System.Math.Ceiling(drawing.Bounds.Width);
                            int height = (int)System.Math.Ceiling(drawing.Bounds.Height);
                            var bitmap = new RenderTargetBitmap(
                                width,
                                height,
                                96,
                                96,
                                System.Windows.Media.PixelFormats.Pbgra32);
                            // Shifting by the negative bounds origin moves the drawing's top-left
                            // corner to the bitmap origin; without it, a drawing whose bounds do
                            // not start at zero would be cut off.
                            visual.Transform = new TranslateTransform(-drawing.Bounds.X, -drawing.Bounds.Y);
                            bitmap.Render(visual);
                            // A second fit is needed because the rendered size comes from the
                            // bounds: bounds of 200 by 100 give scale 0.86 and a thumbnail of
                            // about 172 by 86.
                            rx = 172d / width;
                            ry = 172d / height;

                            scale = System.Math.Min(rx, ry);

                            var scaler = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));

                            thumbnail = new WriteableBitmap(scaler);
                            thumbnail.Freeze();

                        }
                        else
                        {
                            // Any other readable file gets a blank, transparent 48 by 48 image.
                            thumbnail = new WriteableBitmap(48, 48, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                            thumbnail.Freeze();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // A file that gives no thumbnail (unreadable, or of a type not drawn here) gets a blank
            // one: left null, the hourglass would stay and each read of Thumbnail would queue it
            // again.
            if (thumbnail == null)
            {
                thumbnail = new WriteableBitmap(48, 48, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                thumbnail.Freeze();
            }

            // set value

            _thumbnail = thumbnail;
            // Raised on the worker thread; handlers bound to Thumbnail read it again and now get
            // the rendered image instead of the hourglass.
            RaisePropertyChanged("Thumbnail");
        }

        /// <summary>
        /// Takes one item under the lock but renders it outside the lock, so other workers and the
        /// UI thread can use the queue meanwhile; returns false when the queue was empty.
        /// </summary>
        private static bool ProcessLargeImage()
        {
            ////////////////////////////////////
            // dequeue
            ////////////////////////////////////
            ExplorerFile largeImage = null;
            lock (_largeImageSyncObject)
            {
                if (_largeImageQueue.Count > 0)
                {
                    largeImage = _largeImageQueue.Dequeue();
                }
            }
            ////////////////////////////////////

            ////////////////////////////////////
            // process
            ////////////////////////////////////
            if (largeImage != null)
            {
                largeImage.DoLargeImage();
                return true;
            }
            return false;

            ////////////////////////////////////
        }

        /// <summary>
        /// Each worker sleeps on the event, then renders items until the queue is empty, pausing 10
        /// ms between items. An exception is written to debug output and ends the current drain;
        /// remaining items wait for the next signal unless another worker is draining.
        /// </summary>
        private static void LargeImageThreadProc()
        {
            while (true)
            {
                _largeImageEvent.WaitOne();


                try
                {
                    while (ProcessLargeImage())
                    {
                        Thread.Sleep(10);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            }
        }

        static ExplorerFile()
        {
            // The array length and the loop bound both read ProcessorCount, giving one worker per
            // processor; below-normal priority keeps rendering behind the UI.
            _largeImageThread = new Thread[Environment.ProcessorCount];
            for (int ii = 0; ii < Environment.ProcessorCount; ii++)
            {
                _largeImageThread[ii] = new Thread(LargeImageThreadProc);
                _largeImageThread[ii].IsBackground = true;
                _largeImageThread[ii].Priority = ThreadPriority.BelowNormal;
                _largeImageThread[ii].Start();
            }
        }

        /// <summary>
        /// Name and display name are derived from the part after "://"; Path and the display path
        /// are kept whole.
        /// </summary>
        public ExplorerFile(string path, string displayPath)
        {
            Path = path;
            _displayPath = displayPath;
            if (path != null)
            {
                // With fewer than two parts, every "://" and ".mdb" is removed from the whole
                // text, so "Library.mdb" becomes "Library".
                var splittedPath = StringHelper.Split (path, "://");
                if (splittedPath.Length < 2)
                {
                    Name = path.Replace("://", "").Replace(".mdb", "");
                    _displayName = displayPath.Replace("://", "").Replace(".mdb", "");
                    return;
                }

                var splittedDisplayPath = StringHelper.Split (displayPath , "://");

                // Otherwise only the last segment of the second part is kept: a second part of
                // "art\cat.png" yields "cat.png".
                Name = System.IO.Path.GetFileName(splittedPath[1]);
                _displayName = System.IO.Path.GetFileName(splittedDisplayPath[1]);
            }
        }

        /// <summary>
        /// Reading this while no thumbnail exists queues the item and wakes one worker, then
        /// returns the hourglass; every such read queues the item again until a worker sets
        /// _thumbnail. The internal setter stores an image directly and raises no change.
        /// </summary>
        public virtual ImageSource Thumbnail
        {
            get
            {
                if (_thumbnail == null)
                {
                    ////////////////////////////////////
                    // Enqueue
                    ////////////////////////////////////
                    lock (_largeImageSyncObject)
                    {
                        _largeImageQueue.Enqueue(this);
                        _largeImageEvent.Set();
                    }
                    ////////////////////////////////////

                    // return in progress icon
                    return _hourGlass;
                }
                else
                {
                    return _thumbnail;
                }

            }
            internal set
            {
                _thumbnail = value;
            }
        }

        #region Property changes

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

    }

    /// <summary>
    /// Folder entry; it adds a lazily built child list and replaces the queued thumbnail with a
    /// synchronous one.
    /// </summary>
    public class ExplorerDirectory : ExplorerFile
    {
        private static readonly ImageSource s_dir;

        static ExplorerDirectory()
        {
            s_dir = new BitmapImage(new Uri("pack://application:,,,/Images/folder.png"));
        }
        private ContentFlags _contentType;
        private ObservableCollection<ExplorerFile> _files;

        /// <summary>
        /// Read on every get, with no caching: a stored folder thumb is decoded and frozen, and a
        /// missing thumb or any exception yields the shared folder icon.
        /// </summary>
        public override ImageSource Thumbnail
        {
            get
            {
                try
                {
                    // get thumbnail
                    using (Stream stream = FileManager.Current.ReadFolderThumb(Path))
                    { 
                        if (stream != null)
                        {
                            BitmapImage thumbnail = new BitmapImage();
                            thumbnail.BeginInit();
                            thumbnail.StreamSource = stream;
                            thumbnail.EndInit();

                            var writableBitmap = new WriteableBitmap(thumbnail);
                            writableBitmap.Freeze();
                            return writableBitmap;
                        }
                    }

                    return s_dir;
                }
                catch (Exception)
                {
                    return s_dir;
                }
            }
        }

        private FileSystem _fileSystem;

        public FileSystem FileSystem
        {
            get { return _fileSystem; }
            set { _fileSystem = value; }
        }

        /// <summary>
        /// Unlike the other constructors, this one looks up the display path itself through
        /// FileManager and then repeats the base class's naming rules inline.
        /// </summary>
        public ExplorerDirectory(string path, ContentFlags contentType)
        {
            // get element name
            string displayPath = FileManager.Current.GetDirectoryDisplayName(path);

            Path = path;
            _displayPath = displayPath;
            _contentType = contentType;

            ///////////////////////////////////
            // get mapped file
            ///////////////////////////////////
            if (path != null)
            {
                string[] splittedPath = StringHelper.Split (path , "://");
                if (splittedPath.Length < 2)
                {
                    Name = path.Replace("://", "").Replace(".mdb", "");
                    _displayName = displayPath.Replace("://", "").Replace(".mdb", "");
                    return;
                }

                string[] splittedDisplayPath = StringHelper.Split (displayPath, "://");

                Name = System.IO.Path.GetFileName(splittedPath[1]);

                try
                {
                    _displayName = System.IO.Path.GetFileName(splittedDisplayPath[1]);
                }
                catch (System.Exception)
                {
                    throw;
                }
            }
            ///////////////////////////////////
        }

        /// <summary>
        /// Uses the given display path and the base naming rules unchanged.
        /// </summary>
        public ExplorerDirectory(string path, string displayPath, ContentFlags contentType)
            : base(path, displayPath)
        {
            _contentType = contentType;
        }

        /// <summary>
        /// Built on the first read and then returned as is, so later changes in the file systems
        /// are not shown until a new directory object is made.
        /// </summary>
        public ObservableCollection<ExplorerFile> Files
        {
            get
            {
                if (_files == null)
                {
                    // _files is set before filling, so the Files.Add calls below reach this same
                    // collection instead of building it again. An empty Path marks the root.
                    _files = new ObservableCollection<ExplorerFile>();

                    // get files from
                    if (Path == "")
                    {
                        ///////////////////////////////////
                        // get file systems
                        ///////////////////////////////////
                        var exist = new List<string>();
                        // At the root, zip and empty file systems are skipped, and a file system
                        // is listed only when its flags contain every bit of _contentType.
                        // Asset-database and local-folder systems become database entries and the
                        // others file-system entries; the exist list keeps only the first file
                        // system with a given name.
                        foreach (var fs in FileManager.Current.FileSystems)
                        {
                            if (fs is ZipFileSystem)
                                continue;
                            if (fs.IsEmpty())
                                continue;

                            var ct = Window1.Current.FileSystemFlags[fs];
                            if ((ct & _contentType) == _contentType)
                            {
                                if (fs is AssetDatabaseFileSystem || fs is LocalFolderFileSystem)
                                {
                                    if (!exist.Contains(fs.Name))
                                    {
                                        var f = new ExplorerDatabaseFileSystem(fs.Name + "://", fs.DisplayName + "://", _contentType);
                                        Files.Add(f);
                                        exist.Add(fs.Name);
                                    }
                                }
                                else
                                {
                                    if (!exist.Contains(fs.Name))
                                    {
                                        var f = new ExplorerFileSystem(fs.Name + "://", fs.DisplayName + "://", _contentType);
                                        Files.Add(f);
                                        exist.Add(fs.Name);
                                    }
                                }
                            }
                        }
                        ///////////////////////////////////
                    }
                    else
                    {
                        ///////////////////////////////////
                        // get up directory
                        ///////////////////////////////////
                        string[] splittedPath = StringHelper.Split (Path , "://");
                        string[] splittedDisplayPath = StringHelper.Split (DisplayPath , "://");
                        bool canDelete = false;
                        // A path with no "://" part has the root as parent. Building that parent
                        // lists the root right away, and the ".." entry is shown only when the
                        // root has more than one entry.
                        if (splittedPath.Length == 1)
                        {
                            ExplorerDirectory pd = new ExplorerDirectory("", "", _contentType);
                            pd.Name = "..";
                            pd._displayName = "..";
                            if (pd.Files.Count > 1) // don't show db on single db window
                                Files.Add(pd);
                        }
                        else
                        {
                            string parentDir = System.IO.Path.GetDirectoryName(splittedPath[1]);

                            string parent = System.IO.Path.GetDirectoryName(splittedPath[1]);
                            ExplorerDirectory pd = new ExplorerDirectory(splittedPath[0] + "://" + parentDir,
                                splittedDisplayPath[0] + "://" + parent, _contentType);
                            pd.Name = "..";
                            pd._displayName = "..";
                            Files.Add(pd);
                        }
                        ///////////////////////////////////

                        ///////////////////////////////////
                        // get folder
                        ///////////////////////////////////
                        string[] displayNames = null;
                        // Subfolders come back with a parallel array of display names, matched by
                        // index.
                        string[] dirs = FileManager.Current.GetDirectoriesWithDisplayNames(Path, false, ref displayNames);

                        int ii = 0;
                        foreach (string dir in dirs)
                        {
                            ExplorerDirectory d = new ExplorerDirectory(dir, displayNames[ii], _contentType);

                            Files.Add(d);
                            ii++;
                        }

                        // GetFileSystems also returns, through path, the path to pass to each file
                        // system; that value, not Path, is used for the file listing below.
                        foreach (FileSystem fs in FileManager.Current.GetFileSystems(Path, out var path))
                        {
                            // Files are deletable only from an asset database stored under the
                            // user's local application data folder; the flag is recomputed for
                            // each file system.
                            canDelete = (fs is AssetDatabaseFileSystem) && (fs as AssetDatabaseFileSystem).Uri.LocalPath.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

                            var filter = "";
                            // The filter is a regular expression on file names, chosen by content
                            // type; other content types keep an empty filter.
                            switch (_contentType)
                            {
                                case (ContentFlags.Picture):
                                    filter = @"^.+\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg)|(emf)|(wmf))$";
                                    break;
                                case (ContentFlags.Shape):
                                    filter = @"^.+\.((mfo))$";
                                    break;
                                case (ContentFlags.PageTemplate):
                                    filter = @"^.+\.((tpl))$";
                                    break;
                                case (ContentFlags.Audio):
                                    filter = @"^.+\.((mp3)|(wma))$";
                                    break;
                                case (ContentFlags.Lettering):
                                    filter = @"^.+\.((sfx))$";
                                    break;
                                default:
                                    break;
                            }

                            int indexOf = fs.Uri.LocalPath.Length;
                            if (indexOf > 0)
                            {
                                if (fs.Uri.LocalPath[indexOf - 1] != '\\')
                                {
                                    indexOf++;
                                }
                            }
                            displayNames = null;
                            // Files and their display names again come as parallel arrays, matched
                            // by j.
                            var files = fs.GetFilesWithDisplayNames(path, filter, false, ref displayNames);

                            int j = 0;

                            foreach (var file in files)
                            {
                                // Each child path is rebuilt from the file-system name, "://" and
                                // the returned file, and its display path the same way from the
                                // display name.
                                var newFile = new ExplorerFile(fs.Name + "://" + file, fs.DisplayName + "://" + displayNames[j]);
                                if (fs is AssetDatabaseFileSystem)
                                    newFile._displayName = ""; // NOTE: hack for asset database
                                newFile.CanDelete = canDelete;

                                Files.Add(newFile);
                                j++;
                            }
                        }
                        ////////////////////////////////////
                    }
                }
                return _files;
            }
        }
    }

    /// <summary>
    /// Database root entry; it always shows the database icon and so never queues a thumbnail.
    /// </summary>
    public class ExplorerDatabaseFileSystem : ExplorerDirectory
    {
        private static readonly ImageSource s_db;

        static ExplorerDatabaseFileSystem()
        {
            s_db = new BitmapImage(new Uri("pack://application:,,,/Images/database.png"));
        }

        public override ImageSource Thumbnail
        {
            get
            {
                return s_db;
            }
        }

        public ExplorerDatabaseFileSystem(string path, string displayName, ContentFlags assetType)
            : base(path, displayName, assetType)
        {
        }
    }

    /// <summary>
    /// File-system root entry shown with the hard-disk icon; its children come from
    /// ExplorerDirectory.Files.
    /// </summary>
    public class ExplorerFileSystem : ExplorerDirectory
    {
        private static readonly ImageSource s_fs;
        static ExplorerFileSystem()
        {
            s_fs = new BitmapImage(new Uri("pack://application:,,,/Images/harddisk.png"));
        }

        public override ImageSource Thumbnail
        {
            get
            {
                return s_fs;
            }
        }

        public ExplorerFileSystem(string path, string displayPath, ContentFlags assetType)
            : base(path, displayPath, assetType)
        {
        }
    }

    /// <summary>
    /// Favorite folder entry; it behaves as a plain directory.
    /// </summary>
    public class ExplorerFavorite : ExplorerDirectory
    {
        public ExplorerFavorite(string path, string displayPath, ContentFlags assetType)
            : base(path, displayPath, assetType)
        {
        }

        /// <summary>
        /// One list shared by the whole process, not kept per instance.
        /// </summary>
        public static List<string> Favorites = new List<string>();
    }
}
