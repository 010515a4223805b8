/*
 * Builds and runs the main comic-editing window. The constructor prepares empty user asset
 * databases, registers drives, shell folders and asset databases as virtual file systems tagged
 * with content kinds, and gives the document its first page. Loaded then wires commands, menus and
 * bindings and opens any startup file. Static routed commands cast the sender back to Window1 and
 * act on the shared document, Scene.Current and the edition and animation modules. Save, export
 * and print are wrapped in BeginSavePrintEtc and EndSavePrintEtc, which freeze animation state and
 * must be called as a pair. Window size, snapping, culture and recent files persist through the
 * application settings.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using DataButton = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Binding = System.Windows.Data.Binding;
using BindingMode = System.Windows.Data.BindingMode;
using Entities = PelbeTro.Project.Design.Entities;
using PelbeTro.Math;
using PelbeTro.Project;
using System.Windows.Controls.Primitives;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using System.ComponentModel;
using PelbeTro.Utilities.Helpers;
using System.Collections.Specialized;
using PelbeTro.Plugin;
using System.Xml;
using System.Windows.Media;
using PelbeTro.Project.Design.Commands;
using System.Data.OleDb;
using PelbeTro.Comic;
using PelbeTro.Design;
using System.Diagnostics;
using ADOX;

namespace PelbeTro
{
    /// <summary>
    /// Code behind of the main window of Comic.
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Each path in this list is deleted in OnClosed, one at a time; a path that cannot be
        /// deleted is skipped silently and the rest are still tried.
        /// </summary>
        public List<string> TempFiles = new List<string>();

        private Window1ViewModel _vm;
        /// <summary>
        /// Filled in by the Unity container. The setter also makes the view model the DataContext,
        /// so XAML bindings resolve against it. With no getter, the instance is reachable only
        /// through DataContext.
        /// </summary>
        [Unity.Dependency]
        public Window1ViewModel VM
        {
            set { _vm = value; DataContext = _vm; }
        }

        /// <summary>
        /// The one document instance this window works on. Handlers clear and reload it but never
        /// replace it, so the pages list bound in Loaded and New keeps pointing at the same object.
        /// </summary>
        PelbeTro.Comic.ComicDocument _document = new PelbeTro.Comic.ComicDocument();

        public PelbeTro.Comic.ComicDocument Document
        {
            get
            {
                return _document;
            }
        }

        /// <summary>
        /// Held in a static field, so the instance setter below changes the command for every
        /// window. Loaded builds its CommandBinding from the field's value at that moment, so a
        /// replacement must happen before Loaded to take effect.
        /// </summary>
        private static RoutedUICommand s_PageSetup = new RoutedUICommand("PageSetup", "PageSetup", typeof(Window1));
        public RoutedUICommand PageSetup
        {
            get
            {
                return s_PageSetup;
            }
            set
            {
                s_PageSetup = value;
            }
        }

        /// <summary>
        /// Page setup is always available; marking the event handled stops the query from routing
        /// further up the tree.
        /// </summary>
        public static void PageSetupCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Copies the current document's page settings into the PageSetup dialog, writes them back
        /// on OK, and then refreshes every view that depends on paper size, margins or page colour.
        /// Paper size is stored in the document's own unit and scaled by GetUnitCoeff for display.
        /// For example, with a coefficient of 2 a stored width of 100 shows as 200, and an entered
        /// 210 is stored back as 105.
        /// </summary>
        public static void PageSetupExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            PelbeTro.Comic.PageSetup dlg = new PelbeTro.Comic.PageSetup();

            dlg.width.Value = PelbeTro.Comic.ComicDocument.Current.Paper.Size.Width * PelbeTro.Comic.ComicDocument.Current.Paper.GetUnitCoeff();
            dlg.height.Value = PelbeTro.Comic.ComicDocument.Current.Paper.Size.Height * PelbeTro.Comic.ComicDocument.Current.Paper.GetUnitCoeff();
            dlg.left.Value = PelbeTro.Comic.ComicDocument.Current.Margin.Left;
            dlg.top.Value = PelbeTro.Comic.ComicDocument.Current.Margin.Top;
            dlg.right.Value = PelbeTro.Comic.ComicDocument.Current.Margin.Right;
            dlg.bottom.Value = PelbeTro.Comic.ComicDocument.Current.Margin.Bottom;
            // The dialog edits plain colours, so the document's brushes are read here as solid
            // brushes. On OK they are rebuilt as new SolidColorBrush objects from the picked
            // colours.
            dlg.fontColor.Color = (PelbeTro.Comic.ComicDocument.Current.FontColor as SolidColorBrush).Color;
            dlg.color.Color = (PelbeTro.Comic.ComicDocument.Current.PageColor as SolidColorBrush).Color;

            // The document keeps the font as a family source name. This loop selects the first
            // FontFamily item whose Source matches that name and skips any item of another type.
            // If no item matches, the dialog keeps its own initial selection.
            for (int i = 0; i < dlg.font.Items.Count; i++)
            {
                if (dlg.font.Items[i] is System.Windows.Media.FontFamily && (dlg.font.Items[i] as System.Windows.Media.FontFamily).Source == PelbeTro.Comic.ComicDocument.Current.Font)
                {
                    dlg.font.SelectedIndex = i;
                    break;
                }
            }
            dlg.fontSize.Value = PelbeTro.Comic.ComicDocument.Current.FontSize;
            dlg.startFrom.Value = PelbeTro.Comic.ComicDocument.Current.StartCount;

            dlg.pageNumbers.IsChecked = PelbeTro.Comic.ComicDocument.Current.Numbering;

            // Owning the dialog by the main window keeps it above that window while it is shown
            // modally.
            dlg.Owner = Application.Current.MainWindow;

            // Only the landscape case is pushed to the dialog. In portrait the dialog's own
            // default state of the radio buttons is left as it is.
            if (PelbeTro.Comic.ComicDocument.Current.IsLandscape)
                dlg.landscape.IsChecked = true;

            if (dlg.ShowDialog() == true)
            {
                // Orientation is written before the paper size, so anything reacting to the new
                // size already sees the new orientation.
                PelbeTro.Comic.ComicDocument.Current.IsLandscape = dlg.landscape.IsChecked.Value;

                PelbeTro.Comic.ComicDocument.Current.Paper.Size = new System.Windows.Size(dlg.width.Value / PelbeTro.Comic.ComicDocument.Current.Paper.GetUnitCoeff(), dlg.height.Value / PelbeTro.Comic.ComicDocument.Current.Paper.GetUnitCoeff());
                // The first zone's element is resized to the new paper size. Paper is then
                // assigned to itself so that its setter runs again now that the object has been
                // changed in place.
                PelbeTro.Comic.ComicDocument.Current.Paper.Zones[0].Element.Size = PelbeTro.Comic.ComicDocument.Current.Paper.Size;
                PelbeTro.Comic.ComicDocument.Current.Paper = PelbeTro.Comic.ComicDocument.Current.Paper;

                PelbeTro.Comic.ComicDocument.Current.Margin = new System.Windows.Thickness(dlg.left.Value, dlg.top.Value, dlg.right.Value, dlg.bottom.Value);
                PelbeTro.Comic.ComicDocument.Current.Font = (dlg.font.SelectedItem as System.Windows.Media.FontFamily).Source;
                PelbeTro.Comic.ComicDocument.Current.StartCount = dlg.startFrom.Value;
                PelbeTro.Comic.ComicDocument.Current.Numbering = dlg.pageNumbers.IsChecked.Value;
                PelbeTro.Comic.ComicDocument.Current.FontSize = dlg.fontSize.Value;
                PelbeTro.Comic.ComicDocument.Current.FontColor = new SolidColorBrush(dlg.fontColor.Color);
                PelbeTro.Comic.ComicDocument.Current.PageColor = new SolidColorBrush(dlg.color.Color);

                // The document is marked as changed after any OK, even when no value actually
                // differs, so the title gains its unsaved marker.
                PelbeTro.Comic.ComicDocument.Current.NeedToSave = true;

                // Both adorners take the new page colour with alpha 192 out of 255, about three
                // quarters opaque. For a white page this gives ARGB (192, 255, 255, 255). Each
                // adorner is updated only if it exists.
                if (window.editionModule.artboard.RoiAdorner != null)
                window.editionModule.artboard.RoiAdorner.Brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(192, dlg.color.Color.R, dlg.color.Color.G, dlg.color.Color.B));
                if (window.animateModule.artboard.AnimationAdorner != null)
                window.animateModule.artboard.AnimationAdorner.Brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(192, dlg.color.Color.R, dlg.color.Color.G, dlg.color.Color.B));
                
                // The new margins are pushed to the grid adorner and to the live selection, so
                // margin display and snapping to margins use the new values right away.
                window.editionModule.artboard.GridAdorner.Margins = PelbeTro.Comic.ComicDocument.Current.Margin;
                if (window.editionModule.artboard.SelectionAdorner != null)
                window.editionModule.artboard.SelectionAdorner.Selection.Margins = PelbeTro.Comic.ComicDocument.Current.Margin;

                // Redraws the scene with the new paper and colours, then returns to the default
                // tool so no tool keeps state tied to the old page geometry.
                PelbeTro.Design.Scene.Current.InvalidateVisual();

                PelbeTro.Design.ToolManager.Current.ActiveTool = PelbeTro.Design.ToolManager.Current.DefaultTool;
            }
            e.Handled = true;
        }



        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed window.
        /// </summary>
        static Window1 s_current;
        public static Window1 Current
        {
            get
            {
                return s_current;
            }
        }

        /// <summary>
        /// The startup order matters. The content manager is chosen first. LPhoto is started, user
        /// databases are created, file systems are registered, the first page is added, the XAML is
        /// loaded, and only then is the watermark decided and Loaded hooked.
        /// </summary>
        public Window1()
        {
            Controls.RichTextControl.UseColorButton = true;

            // An existing ContentManager singleton is reused and cast to the comic type; otherwise
            // a new one is created. The same flag later limits the watermark check to the case
            // where this window made the content manager.
            bool hasContentManager = PelbeTro.Design.ContentManager.Singleton != null;
            if (hasContentManager)
                _contentManager = PelbeTro.Design.ContentManager.Singleton as PelbeTro.Comic.ComicContentManager;
            else
                _contentManager = new PelbeTro.Comic.ComicContentManager();

            s_current = this;

            PelbeTro.Design.Entity.SerializePhotoAsReference = true; // serialize path instead of actual image

            PelbeTro.Comic.App.AppendLine("Initializing LPhoto...");
            // A failing LPhoto startup is only logged and construction continues, so the
            // "initialized" line is written even after the failure message.
            try
            {
                PelbeTro.Photos.LPhoto.Startup();
            }
            catch (Exception ex)
            {
                PelbeTro.Comic.App.AppendLine("!!! LPhoto.Startup() Exception: " + ex.Message);
            }
            PelbeTro.Comic.App.AppendLine("LPhoto initialized.");

            // Each call returns at once if the database file already exists, so these run on every
            // start but only build files that are missing. They come before InitFileSystems so any
            // folder they create exists when the asset databases are listed.
            CreateUserDatabases(PelbeTro.Comic.Infos.UserBackdropsDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserBalloonsDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserCharactersDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserPicturesDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserLetteringsDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserPageTemplatesDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserPanelsDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserShapesDB);
            CreateUserDatabases(PelbeTro.Comic.Infos.UserPropsDB);
            
            PelbeTro.Comic.App.AppendLine("User databases created.");

            InitFileSystems();

            PelbeTro.Comic.App.AppendLine("File systems initialized.");

            // Gives the document its first page. Loaded, New and the open handlers all read
            // DocElements[0].Entities[0] as the current scene, so at least one page must exist.
            _document.AddElement();
            InitializeComponent();
            PelbeTro.Comic.App.AppendLine("InitializeComponent");

            this.Icon = PelbeTro.Comic.Infos.IconWindow;

            string path = PelbeTro.Comic.Infos.GetLocalizedPath(@"Themes\logo.png");
            logo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path));

            PelbeTro.Comic.App.AppendLine("Logo loaded.");

            // Only when this window created the content manager is the optional assembly probed.
            // Any load failure leaves asm null. When it loads, pages get their watermark brush
            // from the VisualBrush1 application resource.
            if (!hasContentManager)
            {
                Assembly asm = null;

                try
                {
                    asm = Assembly.LoadFrom(System.IO.Path.Combine(PelbeTro.Comic.Infos.EntryDirectory, "PelbeTro.HardKey.dll"));
                }
                catch (Exception)
                {
                    asm = null;
                }

                if (asm != null)
                {
                    PelbeTro.Project.Page.WatermarkBrush = Application.Current.Resources["VisualBrush1"] as System.Windows.Media.Brush;
                }
            }

            Loaded += new RoutedEventHandler(Window1_Loaded);

            // Sets the defaults for rich text entities created after this point: a white
            // background and a stroke thickness of 2.
            Entities.RichText.DefaultBackground = Brushes.White;
            Entities.RichText.DefaultStrokeThickness = 2;
        }

        /// <summary>
        /// Looks up the shell's localized display name for a special folder.
        /// SHGetSpecialFolderLocation returns a PIDL, and SHGetFileInfo with the SHGFI_PIDL flag
        /// reads that PIDL and fills szDisplayName. The PIDL is shell-allocated memory and is
        /// released with FreeCoTaskMem, which is skipped when no PIDL came back.
        /// </summary>
        private string GetDisplayName(PelbeTro.Utilities.Shell.ShellAPI.CSIDL path)
        {
            IntPtr pidl = IntPtr.Zero;
            PelbeTro.Utilities.Shell.ShellAPI.SHGetSpecialFolderLocation(IntPtr.Zero, path, ref pidl);

            PelbeTro.Utilities.Shell.ShellAPI.SHFILEINFO info = new PelbeTro.Utilities.Shell.ShellAPI.SHFILEINFO();
            PelbeTro.Utilities.Shell.ShellAPI.SHGetFileInfo(pidl, 0, out info, (uint)System.Runtime.InteropServices.Marshal.SizeOf(info),
                PelbeTro.Utilities.Shell.ShellAPI.SHGFI.SHGFI_SYSICONINDEX | PelbeTro.Utilities.Shell.ShellAPI.SHGFI.SHGFI_DISPLAYNAME | PelbeTro.Utilities.Shell.ShellAPI.SHGFI.SHGFI_PIDL | PelbeTro.Utilities.Shell.ShellAPI.SHGFI.SHGFI_SMALLICON);

            string displayName = info.szDisplayName;
            if (!pidl.Equals(IntPtr.Zero))
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pidl);

            return displayName;
        }

        /// <summary>
        /// Maps every registered file system to the content kinds it offers. CreateInstantAlbum
        /// reads this with the indexer for each non-zip file system in the FileManager, so each
        /// such file system needs an entry here.
        /// </summary>
        public Dictionary<PelbeTro.IO.FileSystem, PelbeTro.Comic.ContentFlags> FileSystemFlags
        {
            get
            {
                return _contentFlags;
            }
        }

        Dictionary<PelbeTro.IO.FileSystem, PelbeTro.Comic.ContentFlags> _contentFlags = new Dictionary<PelbeTro.IO.FileSystem, PelbeTro.Comic.ContentFlags>();

        /// <summary>
        /// Rebuilds the FileManager's set of file systems. Existing asset database file systems are
        /// disposed and the set is cleared. Then fixed drives, the user's library or known folders,
        /// bundled and user asset databases, and audio folders are registered, each with its
        /// content flags.
        /// </summary>
        void InitFileSystems()
        {
            PelbeTro.Comic.App.AppendLine("Initializing file systems...");
            PelbeTro.IO.FileManager manager = PelbeTro.IO.FileManager.Current;
            foreach (PelbeTro.IO.FileSystem fileSystem in manager.FileSystems)
            {
                if (fileSystem is PelbeTro.Comic.AssetDatabaseFileSystem)
                    (fileSystem as PelbeTro.Comic.AssetDatabaseFileSystem).Dispose();
            }

            manager.FileSystems.Clear();

            PelbeTro.Comic.App.AppendLine("FileSystems cleared.");


            PelbeTro.IO.FileSystem fs = null;

            // Only fixed drives that are ready are added. The display name and the Assign key are
            // the drive letter alone, so "C:\" becomes "C". Drives offer both pictures and audio.
            foreach (DriveInfo info in DriveInfo.GetDrives())
            {
                if (info.DriveType == DriveType.Fixed && info.IsReady)
                {
                    fs = new PelbeTro.IO.LocalFileSystem(new Uri(info.RootDirectory.FullName));
                    fs.DisplayName = "" + info.Name[0];
                    manager.Assign(fs.DisplayName, fs);

                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Picture | PelbeTro.Comic.ContentFlags.Audio);
                }
            }

            PelbeTro.Comic.App.AppendLine("DriveInfo processed.");

            string documentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string musicDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            string pictureDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            string desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            fs = null;

            // Currently, Libraries are not supported on XP/Vista without the VISTAforXP add-in:
            // http://support.microsoft.com/kb/968914
            if (Microsoft.WindowsAPICodePack.Shell.ShellLibrary.IsPlatformSupported)
            {
                // Each folder in a shell library becomes its own file system under the library's
                // name, so several file systems can share one display name. Unlike the drive
                // branch, these are assigned with the third argument set to true.
                using (Microsoft.WindowsAPICodePack.Shell.ShellLibrary library = Microsoft.WindowsAPICodePack.Shell.ShellLibrary.Load(Microsoft.WindowsAPICodePack.Shell.KnownFolders.PicturesLibrary, true))
                {
                    foreach (Microsoft.WindowsAPICodePack.Shell.ShellFileSystemFolder folder in library)
                    {
                        fs = new PelbeTro.IO.LocalFileSystem(new Uri(folder.Path));
                        fs.DisplayName = library.Name;
                        manager.Assign(fs.DisplayName, fs, true);
                        FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Picture);
                    }
                }
                using (Microsoft.WindowsAPICodePack.Shell.ShellLibrary library = Microsoft.WindowsAPICodePack.Shell.ShellLibrary.Load(Microsoft.WindowsAPICodePack.Shell.KnownFolders.MusicLibrary, true))
                {
                    foreach (Microsoft.WindowsAPICodePack.Shell.ShellFileSystemFolder folder in library)
                    {
                        fs = new PelbeTro.IO.LocalFileSystem(new Uri(folder.Path));
                        fs.DisplayName = library.Name;
                        manager.Assign(fs.DisplayName, fs, true);
                        FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Audio);
                    }
                }
                using (Microsoft.WindowsAPICodePack.Shell.ShellLibrary library = Microsoft.WindowsAPICodePack.Shell.ShellLibrary.Load(Microsoft.WindowsAPICodePack.Shell.KnownFolders.DocumentsLibrary, true))
                {
                    foreach (Microsoft.WindowsAPICodePack.Shell.ShellFileSystemFolder folder in library)
                    {
                        fs = new PelbeTro.IO.LocalFileSystem(new Uri(folder.Path));
                        fs.DisplayName = library.Name;
                        manager.Assign(fs.DisplayName, fs, true);
                        FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Picture | PelbeTro.Comic.ContentFlags.Audio);
                    }
                }
            }
            else
            {
                // Without library support, four known folders are used instead, named by the
                // shell's display names from GetDisplayName. Documents and Desktop offer pictures
                // and audio; Music offers audio and Pictures offers pictures.
                fs = new PelbeTro.IO.LocalFileSystem(new Uri(documentDirectory));
                fs.DisplayName = GetDisplayName(PelbeTro.Utilities.Shell.ShellAPI.CSIDL.CSIDL_PERSONAL);
                manager.Assign(fs.DisplayName, fs);
                FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Picture | PelbeTro.Comic.ContentFlags.Audio);

                fs = new PelbeTro.IO.LocalFileSystem(new Uri(musicDirectory));
                fs.DisplayName = GetDisplayName(PelbeTro.Utilities.Shell.ShellAPI.CSIDL.CSIDL_MYMUSIC);
                manager.Assign(fs.DisplayName, fs);
                FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Audio);

                fs = new PelbeTro.IO.LocalFileSystem(new Uri(pictureDirectory));
                fs.DisplayName = GetDisplayName(PelbeTro.Utilities.Shell.ShellAPI.CSIDL.CSIDL_MYPICTURES);
                manager.Assign(fs.DisplayName, fs);
                FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Picture);

                fs = new PelbeTro.IO.LocalFileSystem(new Uri(desktopDirectory));
                fs.DisplayName = GetDisplayName(PelbeTro.Utilities.Shell.ShellAPI.CSIDL.CSIDL_DESKTOP);
                manager.Assign(fs.DisplayName, fs);
                FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Picture | PelbeTro.Comic.ContentFlags.Audio);
            }
            PelbeTro.Comic.App.AppendLine("Initializing picture file system...");

            // Each asset kind follows the same pattern: the .mdb files in the bundled folder plus
            // those in the matching user folder. Every database is opened, assigned under one key
            // such as "dbPictures", given a shared localized name and tagged. A database that
            // fails to open is logged and skipped, but the GetFiles calls sit outside the try, so
            // a missing folder ends InitFileSystems with an exception.
            var mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.PicturesDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Pictures"), "*.mdb"));
            string displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SamplePictures");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbPictures", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Picture);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            PelbeTro.Comic.App.AppendLine("Picture file system initialized.");

            // Character databases follow the same pattern and are tagged Character.
            mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.CharactersDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Characters"), "*.mdb"));
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SampleCharacters");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbCharacters", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Character);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            // Backdrop databases follow the same pattern and are tagged Backdrop.
            mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.BackdropsDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Backdrops"), "*.mdb"));
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SampleBackdrops");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbBackdrops", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Backdrop);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            // Shape databases follow the same pattern and are tagged Shape.
            mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.ShapesDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Shapes"), "*.mdb"));
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SampleShapes");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbShapes", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Shape);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            // Page template databases are tagged PageTemplate. CreateInstantAlbum looks only in
            // file systems with this flag for its .tpl templates.
            mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.PageTemplatesDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "PageTemplates"), "*.mdb"));
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SamplePageTemplates");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbPageTemplates", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.PageTemplate);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            // Lettering databases follow the same pattern and are tagged Lettering.
            mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.LetteringsDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Letterings"), "*.mdb"));
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SampleLetterings");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbLetterings", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Lettering);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            // Only the bundled props folder is checked for existence. Once it exists, the user
            // Props folder is listed without a check, like the others.
            if (Directory.Exists(PelbeTro.Comic.Infos.PropsDirectory))
            {
                mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.PropsDirectory, "*.mdb"));
                mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Props"), "*.mdb"));
                displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SampleProps");

                foreach (string mdb in mdbs)
                {
                    try
                    {
                        fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                        PelbeTro.IO.FileManager.Current.Assign("dbProps", fs, true);
                        fs.DisplayName = displayName;
                        FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Props);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e.Message);
                    }
                }
            }

            // Balloon databases follow the same pattern and are tagged Balloon.
            mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.BalloonsDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Balloons"), "*.mdb"));
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SampleBalloons");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbBalloons", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Balloon);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            // Audio is registered per subfolder rather than per database. The catalog file name is
            // the folder path made relative to the entry directory plus ".catalog". For example,
            // with entry "C:\App" and folder "C:\App\Audio\Drums" it is "Audio\Drums.catalog". The
            // catalog is attached only when Load reports success.
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SampleAudioClips");

            foreach (string folder in Directory.GetDirectories(PelbeTro.Comic.Infos.AudioDirectory))
            {
                try
                {
                    fs = new PelbeTro.Comic.LocalFolderFileSystem(new Uri(folder));
                    var catalog = new PelbeTro.Utilities.Catalog();
                    if (catalog.Load(folder.Substring(PelbeTro.Utilities.Helpers.PathHelper.EntryDirectory().Length + 1) + ".catalog"))
                    {
                        (fs as PelbeTro.Comic.LocalFolderFileSystem).Catalog = catalog;
                    }
                    PelbeTro.IO.FileManager.Current.Assign("dbAudio", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Audio);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }

            // Panel databases follow the same pattern and are tagged Panel.
            mdbs = new List<string>(Directory.GetFiles(PelbeTro.Comic.Infos.PanelsDirectory, "*.mdb"));
            mdbs.AddRange(Directory.GetFiles(System.IO.Path.Combine(PelbeTro.Comic.Infos.UserDatabasesDirectory, "Panels"), "*.mdb"));
            displayName = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "SamplePanels");

            foreach (string mdb in mdbs)
            {
                try
                {
                    fs = new PelbeTro.Comic.AssetDatabaseFileSystem(new Uri(mdb), "");
                    PelbeTro.IO.FileManager.Current.Assign("dbPanels", fs, true);
                    fs.DisplayName = displayName;
                    FileSystemFlags.Add(fs, PelbeTro.Comic.ContentFlags.Panel);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Static command, like the others in this class; the instance setter replaces it for every
        /// window.
        /// </summary>
        private static RoutedUICommand s_ExportComics = new RoutedUICommand("ExportComics", "ExportComics", typeof(Window1));
        public RoutedUICommand ExportComics
        {
            get
            {
                return s_ExportComics;
            }
            set
            {
                s_ExportComics = value;
            }
        }

        public static void ExportComicsCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Saves a copy of the document into a chosen folder in export mode. The proposed name is
        /// the document's file name without extension, or the localized "Unnamed" for a new
        /// document. Export does not change which file the document is tied to.
        /// </summary>
        public static void ExportComicsExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            PelbeTro.Comic.ExportDialog dlg = new PelbeTro.Comic.ExportDialog();

            if (window._document.Filename != null && window._document.Filename != "")
            {
                dlg.filename.Text = System.IO.Path.GetFileNameWithoutExtension(window._document.Filename);
            }
            else
            {
                dlg.filename.Text = PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "Unnamed");
            }

            dlg.Owner = window;
            if (dlg.ShowDialog() == true)
            {
                DateTime dt = DateTime.Now;
                string filename = dlg.filename.Text;
                string ext = "." + PelbeTro.Comic.Infos.Extension;
                string dir = dlg.outputFolder.Text;
                // The extension is added only when the typed name does not already end with it.
                // The check is case-sensitive, so a name ending in an upper-case form of the
                // extension gets the extension appended again.
                string filepath = System.IO.Path.Combine(dir, filename.EndsWith(ext) ? filename : filename + ext);

                // IsExporting is raised before the save preparation and lowered after the restore,
                // so the whole Save call runs in export mode and inside the
                // BeginSavePrintEtc/EndSavePrintEtc pair.
                window.Document.IsExporting = true;
                window.BeginSavePrintEtc();
                window.Document.Save(filepath);
                window.EndSavePrintEtc();
                window.Document.IsExporting = false;
            }
            e.Handled = true;
        }

    

        /// <summary>
        /// Creates an empty asset database at the given path with the Assets, Links and Categories
        /// tables; if the file already exists, it does nothing. A failure while creating the tables
        /// deletes the half-made file, so the next start tries again.
        /// </summary>
        void CreateUserDatabases(string path)
        {
            PelbeTro.Comic.App.AppendLine("Creating user databases for path: " + path);
            if (File.Exists(path)) return;

            PelbeTro.Comic.App.AppendLine("CreateDirectory: " + System.IO.Path.GetDirectoryName(path));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            PelbeTro.Comic.App.AppendLine("Directory created.");

            string password = "";


            ADOX.CatalogClass catalog = new ADOX.CatalogClass();
            PelbeTro.Comic.App.AppendLine("ADOX.CatalogClass");
            // Engine Type 5 makes a Jet 4 format database. Create hands back the ADO connection as
            // a plain object, so it can only be closed through reflection.
            object catalogConnection = catalog.Create("Provider=Microsoft.Jet.OLEDB.4.0;" +
                    "Data Source=" + path + ";" +
                    "Jet OLEDB:Engine Type=5; " +
                    "Jet OLEDB:Database Password=");
            // Create leaves the catalog's connection open, which keeps the file locked.
            catalogConnection.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, catalogConnection, null);

            PelbeTro.Comic.App.AppendLine("Catalog created.");

            try
            {
                // Create the data source connection string by using an ADO.NET data provider for Jet data source.
                string sConnection = "Provider=MSDataShape;Data Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path + ";" + "Jet OLEDB:Database Password=" + password;


                using (OleDbConnection oConn = new OleDbConnection(sConnection))
                {
                    oConn.Open();
                    OleDbCommand cmd = new OleDbCommand("", oConn);
                    // Assets holds one row per asset, with name, URI, thumbnail and data blobs,
                    // sizes, keywords, flags and pixel dimensions. Links pairs asset ids with
                    // category ids, so one asset can belong to several categories. Categories nest
                    // through cat_parent_id.
                    cmd.CommandText = "CREATE TABLE Assets (ass_id AUTOINCREMENT PRIMARY KEY, ass_name varchar(255), ass_uri varchar(255), ass_thumbnail IMAGE, ass_mod_date TIMESTAMP, ass_data IMAGE, ass_compsize INT, ass_uncompsize INT, ass_keywords varchar(255), ass_flags INT, ass_width INT, ass_height INT);";
                    cmd.ExecuteNonQuery();

                    cmd = new OleDbCommand("", oConn);
                    cmd.CommandText = "CREATE TABLE Links (lnk_id AUTOINCREMENT PRIMARY KEY, ass_id INT, cat_id INT);";
                    cmd.ExecuteNonQuery();

                    cmd = new OleDbCommand("", oConn);
                    cmd.CommandText = "CREATE TABLE Categories (cat_id AUTOINCREMENT PRIMARY KEY, cat_name varchar(255), cat_parent_id INT, cat_thumbnail IMAGE);";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                PelbeTro.Comic.App.AppendLine("!!! OleDbConnectionException:" + e.Message);
                // A file without its tables would stop the next start from creating them, so it is
                // removed; the pool first lets go of the connections that keep it open.
                OleDbConnection.ReleaseObjectPool();
                File.Delete(path);
            }
        }

        /// <summary>
        /// Update the window title
        /// </summary>
        public void UpdateTitle()
        {
            // Builds "application name - file name", with a trailing "*" while changes are
            // unsaved. For example, an unsaved edit of "C:\work\page.x" gives "Name - page.x*". A
            // new document shows the localized "Unnamed" plus the default extension. Title is
            // assigned only when the text differs.
            string title = PelbeTro.Comic.Infos.GetApplicationName();
            if (_document.Filename != null && _document.Filename != "")
            {
                title += " - " + System.IO.Path.GetFileName(_document.Filename);
            }
            else
            {
                title += " - " + PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "Unnamed") + "." + PelbeTro.Comic.Infos.Extension;
            }
            if (_document.NeedToSave)
            {
                title += "*";
            }

            if (this.Title != title)
                this.Title = title;
        }

        /// <summary>
        /// Startup argument read by Loaded. Null loads nothing. The literal "instant" starts an
        /// instant album after all wiring is done. Any other value is a file path.
        /// </summary>
        internal static string StartupFile;

        /// <summary>
        /// Runs only when a license is present. A key that verifies removes the page and module
        /// watermarks and hides the buy button. Otherwise the license dialog is shown, and a
        /// positive result removes the watermarks but leaves the buy button visible.
        /// </summary>
        internal void CheckSerial()
        {
            if (Comic.Controls.LicenseDialog.HasLicense)
            {
                if (Comic.Controls.LicenseDialog.VerifKey())
                {
                    PelbeTro.Project.Page.WatermarkBrush = null;
                    editionModule.watermark.Background = null;
                    animateModule.watermark.Background = null;

                    buyFullVersion.Visibility = Visibility.Hidden;
                }
                else
                {
                    Comic.Controls.LicenseDialog dlg = new Comic.Controls.LicenseDialog();
                    dlg.Owner = this;
                    bool? b = dlg.ShowDialog();
                    if (b.HasValue && b.Value)
                    {
                        PelbeTro.Project.Page.WatermarkBrush = null;
                        editionModule.watermark.Background = null;
                        animateModule.watermark.Background = null;
                    }
                }
            }
        }

        /// <summary>
        /// Finishes setup once the visual tree exists. In order it loads any startup document, sets
        /// the current scene, decides the watermark, hides features whose files are missing, binds
        /// the page list, wires navigation, commands and menus, enters the edition module and
        /// finally runs a pending instant album.
        /// </summary>
        void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            if (StartupFile != null)
            {
                if (StartupFile == "instant")
                {
                }
                else
                {
                    string filename = System.IO.Path.GetFileNameWithoutExtension(StartupFile);
                    PelbeTro.Comic.App.AppendLine("LoadDocument: " + StartupFile);
                    // A file whose name starts with "~$" is loaded as an unnamed, changed document
                    // and then deleted, whether or not loading worked. A load failure leaves an
                    // empty one-page document. Other files are loaded without a try, so their
                    // errors propagate.
                    if (filename.StartsWith("~$"))
                    {
                        try
                        {
                            _document.Clear();
                            _document.Load(StartupFile);
                            _document.Filename = null;
                            _document.NeedToSave = true;
                        }
                        catch (Exception ex)
                        {
                            PelbeTro.Comic.App.AppendLine("Exception while loading document: " + ex.Message);
                            _document.Clear();
                            _document.AddElement();
                        }
                        File.Delete(StartupFile);
                    }
                    else
                    {
                        _document.Load(StartupFile);
                    }
                }
            }

            PelbeTro.Comic.App.AppendLine("Document initialized.");
            // The first entity of the first page is the scene being edited. Making the scene its
            // own active container sends new items to its top level.
            Scene.Current = _document.DocElements[0].Entities[0] as Scene;
            Scene.Current.ActiveContainer = Scene.Current;

            PelbeTro.Comic.App.AppendLine("Window1_Loaded");

            UpdateTitle();

            PelbeTro.Comic.App.AppendLine("UpdateTitle()");
            // check license
            Assembly asm = null;

            // The optional assembly decides the watermark path. If it loads, CheckSerial runs. If
            // it cannot be loaded, the watermarks are removed and the buy button is hidden
            // straight away.
            try
            {
                asm = Assembly.LoadFrom(System.IO.Path.Combine(PelbeTro.Comic.Infos.EntryDirectory, "PelbeTro.HardKey.dll"));
            }
            catch (Exception)
            {
                asm = null;
            }
            
            if (asm != null)
            {
                CheckSerial();
                PelbeTro.Comic.App.AppendLine("CheckSerial()");
            }
            else
            {
                PelbeTro.Project.Page.WatermarkBrush = null;
                editionModule.watermark.Background = null;
                animateModule.watermark.Background = null;

                buyFullVersion.Visibility = Visibility.Hidden;
            }

            // Anim Module requirements (*.dll)
            if (!PelbeTro.Comic.Infos.AnimationAvailable)
            {
                exportToAnim.Visibility = Visibility.Collapsed;
            }
            // The help menu is hidden when the localized help file is missing. HelpExecuted checks
            // for the file again before starting it.
            string helpFilePath = Resources["helpfile"] as string;
            helpFilePath = PelbeTro.Comic.Infos.GetLocalizedPath(helpFilePath);
            if (!File.Exists(helpFilePath))
            {
                helpMenu.Visibility = Visibility.Collapsed;
            }

                // The page list is bound to the document's live collection, so pages added or
                // removed later appear without rebinding, as long as the collection raises change
                // notifications.
                pages.ItemsSource = _document.DocElements;
                pages.SelectedIndex = 0;

            // Callback by clicks from module navigation
            editionModule.navigator.edit.Click += new RoutedEventHandler(edit_Click);
            // Both modules carry their own navigator, so the same three handlers are attached to
            // each, and switching works from whichever module is visible.
            editionModule.navigator.animate.Click += new RoutedEventHandler(animation_Click);
            editionModule.navigator.home.Click += new RoutedEventHandler(home_Click);
            animateModule.navigator.edit.Click += new RoutedEventHandler(edit_Click);
            animateModule.navigator.animate.Click += new RoutedEventHandler(animation_Click);
            animateModule.navigator.home.Click += new RoutedEventHandler(home_Click);

            // Register commands
            CommandBindings.Add(new CommandBinding(s_Export, ExportExecuted, ExportCanExecute));
            // The window-level commands are bound here rather than in the constructor, so none of
            // them can run before the document and modules are ready.
            CommandBindings.Add(new CommandBinding(s_PageSetup, PageSetupExecuted, PageSetupCanExecute));
            CommandBindings.Add(new CommandBinding(s_OpenRecentFile, OpenRecentFileExecuted, OpenRecentFileCanExecute));
            CommandBindings.Add(new CommandBinding(s_InstantAlbum, InstantAlbumExecuted, InstantAlbumCanExecute));
            CommandBindings.Add(new CommandBinding(PelbeTro.Project.Design.Commands.MyApplicationCommands.Help, HelpExecuted, HelpCanExecute));
            CommandBindings.Add(new CommandBinding(s_ChangeCulture, ChangeCultureExecuted, ChangeCultureCanExecute));
            CommandBindings.Add(new CommandBinding(s_Unselect, UnselectExecuted, UnselectCanExecute));
            CommandBindings.Add(new CommandBinding(s_ExportComics, ExportComicsExecuted, ExportComicsCanExecute));
            PelbeTro.Comic.App.AppendLine("CommandBindings initialized.");

            // Set initial state of command items
            exportToAnim.Command = s_Export;
            // Assigning the commands to the menu items lets WPF enable or disable each item
            // through the CanExecute handlers bound above.
            pageSetup.Command = s_PageSetup;
            instantAlbum.Command = s_InstantAlbum;
            exportComics.Command = s_ExportComics;

            FillLanguages();

            // Closing is subscribed here, while OnClosing deletes temporary files before it raises
            // this event.
            Closing += new System.ComponentModel.CancelEventHandler(Window1_Closing);
            PelbeTro.Comic.App.AppendLine("Languages initialized.");
            // The edition module is entered first. MakeVisible expects exactly one module to be
            // visible when it is called later.
            editionModule.OnEnter();
            PelbeTro.Comic.App.AppendLine("Enter in EditionModule.");

            // Set bindings
            Binding b = new Binding("IsGridVisible");
            // Two-way bindings tie the menu check marks to the artboard's display flags and to
            // this window's snap properties. Ticking a snap item changes the dependency property,
            // whose callback saves the setting and updates the selection.
            b.Source = editionModule.artboard;
            b.Mode = BindingMode.TwoWay;
            displayGrid.SetBinding(MenuItem.IsCheckedProperty, b);

            b = new Binding("IsMarginVisible");
            b.Source = editionModule.artboard;
            b.Mode = BindingMode.TwoWay;
            displayMargins.SetBinding(MenuItem.IsCheckedProperty, b);

            b = new Binding("IsRulerVisible");
            b.Source = editionModule.artboard;
            b.Mode = BindingMode.TwoWay;
            rulers.SetBinding(MenuItem.IsCheckedProperty, b);

            b = new Binding("SnapToGrid");
            b.Source = this;
            b.Mode = BindingMode.TwoWay;
            this.snapToGrid.SetBinding(MenuItem.IsCheckedProperty, b);

            b = new Binding("SnapToGuides");
            b.Source = this;
            b.Mode = BindingMode.TwoWay;
            this.snapToGuides.SetBinding(MenuItem.IsCheckedProperty, b);

            b = new Binding("SnapToDocumentBounds");
            b.Source = this;
            b.Mode = BindingMode.TwoWay;
            this.snapToDocumentBounds.SetBinding(MenuItem.IsCheckedProperty, b);

            b = new Binding("SnapToMargins");
            b.Source = this;
            b.Mode = BindingMode.TwoWay;
            this.snapToMargins.SetBinding(MenuItem.IsCheckedProperty, b);

            // misc.
            unselect.Command = s_Unselect;

            // The instant album starts last because it needs the page list binding, the content
            // flags and the current scene that the steps above set up.
            if (StartupFile != null)
            {
                if (StartupFile == "instant")
                {
                    PelbeTro.Comic.App.AppendLine("CreateInstantAlbum()");
                    CreateInstantAlbum();
                    PelbeTro.Comic.App.AppendLine("Done!");
                }
            }
        }

        /// <summary>
        /// Per-scene snapshots of each child's opacity and transform, taken by BeginSavePrintEtc
        /// while the animation module is visible and restored and emptied by EndSavePrintEtc. A
        /// non-empty map also stops a second Begin from overwriting the first snapshot.
        /// </summary>
        Dictionary<Scene, List<double>> _opacities = new Dictionary<Scene, List<double>>();
        Dictionary<Scene, List<System.Windows.Media.Matrix>> _models = new Dictionary<Scene, List<System.Windows.Media.Matrix>>();

        PelbeTro.Comic.ComicContentManager _contentManager;

        public static void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Opens the localized help file with the shell's default handler. Any failure to start it
        /// is ignored.
        /// </summary>
        public static void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            try
            {
                string helpFilePath = window.Resources["helpfile"] as string;
                helpFilePath = PelbeTro.Comic.Infos.GetLocalizedPath(helpFilePath);
                if (File.Exists(helpFilePath))
                {
                    Process p = new Process();
                    p.StartInfo.FileName = helpFilePath;
                    p.StartInfo.UseShellExecute = true;
                    p.Start();
                    p.Close();
                }
            }
            catch (Exception )
            {
            }

            e.Handled = true;
        }

        private static RoutedUICommand s_ChangeCulture = new RoutedUICommand("ChangeCulture", "ChangeCulture", typeof(Window1));
        public RoutedUICommand ChangeCulture
        {
            get
            {
                return s_ChangeCulture;
            }
            set
            {
                s_ChangeCulture = value;
            }
        }

        /// <summary>
        /// Besides enabling the command, this updates the check marks. The saved culture, or the
        /// thread's culture when none is saved, is compared with the queried item's culture, and
        /// the item whose header equals that culture's native name is checked or unchecked. For
        /// example, with "fr-FR" saved, only the French item ends up checked.
        /// </summary>
        public static void ChangeCultureCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            string cultureName = Comic.Properties.Settings.Default.Culture;
            if (cultureName.Length == 0) cultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;

            foreach (MenuItem item in window.languagesMenu.Items)
            {
                if (item.Header.Equals(((System.Globalization.CultureInfo)e.Parameter).NativeName))
                {
                    item.IsChecked = (cultureName.Equals(((System.Globalization.CultureInfo)e.Parameter).Name));
                }
            }

            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Only stores the culture name in the settings. Nothing is reloaded here; the user is
        /// shown the restart message instead.
        /// </summary>
        public static void ChangeCultureExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            Comic.Properties.Settings.Default.Culture = ((System.Globalization.CultureInfo)e.Parameter).Name;
            Comic.Properties.Settings.Default.Save();

            window.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "restartWarning"), MessageBoxButton.OK);

            e.Handled = true;
        }

        // Programmatic language creation
        void FillLanguages()
        {
            string[] folderEntries = Directory.GetDirectories(PelbeTro.Comic.Infos.EntryDirectory);

            for (int i = 0; i < folderEntries.Length; ++i)
            {
                string path = folderEntries[i];
                try
                {
                    System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(System.IO.Path.GetFileNameWithoutExtension(path));
                    if (ci != null)
                    {
                        MenuItem item = new MenuItem();
                        item.Header = ci.NativeName;
                        item.Command = ChangeCulture;
                        item.CommandParameter = ci;
                        languagesMenu.Items.Add(item);
                    }
                }
                catch (Exception )
                {
                }
            }
            if (languagesMenu.Items.Count <= 1)
            {
                languagesMenu.Visibility = Visibility.Collapsed;
                languageSeparator.Visibility = Visibility.Collapsed;
            }
        }

        // Callback to make a module visible
        void MakeVisible(UIElement element)
        {
            UIElement originalModule = animateModule.Visibility == Visibility.Visible ? animateModule : (editionModule.Visibility == Visibility.Visible ? editionModule as UIElement : null);
            if (element != originalModule)
            {
                originalModule.Visibility = Visibility.Collapsed;
                (originalModule as IComicModule).OnLeave();
                ((IComicModule)element).OnEnter();
                element.Visibility = Visibility.Visible;
            }

            animateModule.navigator.edit.IsChecked = (editionModule == element) ? true : false;
            animateModule.navigator.animate.IsChecked = (animateModule == element) ? true : false;

            editionModule.navigator.edit.IsChecked = (editionModule == element) ? true : false;
            editionModule.navigator.animate.IsChecked = (animateModule == element) ? true : false;


            if (editionModule == element)
            {
                showMenu.IsEnabled = true;
                snapMenu.IsEnabled = true;
                newGuide.IsEnabled = true;
                removeGuides.IsEnabled = true;
            }
            else if (animateModule == element)
            {
                showMenu.IsEnabled = false;
                snapMenu.IsEnabled = false;
                newGuide.IsEnabled = false;
                removeGuides.IsEnabled = false;
            }
        }

        private static RoutedUICommand s_Export = new RoutedUICommand("Export", "Export", typeof(Window1));
        public RoutedUICommand Export
        {
            get
            {
                return s_Export;
            }
            set
            {
                s_Export = value;
            }
        }

        public static void ExportCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// A Type parameter comes from a plugin menu item built in OnInitialized. The plugin is
        /// created through its parameterless constructor, gets its saved settings from
        /// "&lt;TypeName&gt;.config", exports the current document, and writes its settings back.
        /// Errors while reading or writing settings are ignored. A null parameter exports the
        /// animation instead.
        /// </summary>
        public static void ExportExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            if (e.Parameter != null)
            {
                Type plugInType = (Type)e.Parameter;

                ConstructorInfo ci = plugInType.GetConstructor(new Type[] { });
                if (ci != null)
                {
                    IExportPlugin plugIn = ci.Invoke(new object[] { }) as IExportPlugin;
                    window.BeginSavePrintEtc();

                    string pluginName = plugIn.GetType().Name;
                    string settingsPath = System.IO.Path.Combine(PelbeTro.Comic.Infos.PluginSettingsDirectory, pluginName + ".config");
                    if (File.Exists(settingsPath))
                    {
                        XmlReader reader = XmlReader.Create(settingsPath);
                        try
                        {
                            plugIn.LoadSettings(reader);
                        }
                        catch (Exception) { }
                        reader.Close();
                    }

                    plugIn.Export(PelbeTro.Comic.ComicDocument.Current, true);

                    // XmlWriter.Create overwrites the settings file, so after each export it holds
                    // only what SaveSettings writes.
                    XmlWriter writer = XmlWriter.Create(settingsPath);
                    try
                    {
                        plugIn.SaveSettings(writer);
                    }
                    catch (Exception) { }
                    writer.Close();
                    window.EndSavePrintEtc();
                }
            }
            else
            {
                PelbeTro.Comic.ComicDocument.Current.SaveAnimation();
            }

            e.Handled = true;
        }

        private static RoutedUICommand s_OpenRecentFile = new RoutedUICommand("OpenRecentFile", "OpenRecentFile", typeof(Window1));
        public RoutedUICommand OpenRecentFile
        {
            get
            {
                return s_OpenRecentFile;
            }
            set
            {
                s_OpenRecentFile = value;
            }
        }

        public static void OpenRecentFileCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Opens a file picked from the recent list. If there are unsaved changes, Yes runs Save
        /// and continues only if that cleared NeedToSave, so a cancelled save dialog stops the
        /// load. No discards the changes, and Cancel stops. A loaded file moves to the top of the
        /// recent list.
        /// </summary>
        public static void OpenRecentFileExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            string filePath = (string)e.Parameter;
            if (File.Exists(filePath))
            {
                bool loadNewFile = false;
                if (ComicDocument.Current.NeedToSave)
                {
                    switch (window.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "saveWarning"), MessageBoxButton.YesNoCancel))
                    {
                        case MessageBoxResult.Yes:
                            MyApplicationCommands.Save.Execute(null, window);
                            if (!ComicDocument.Current.NeedToSave)
                            {
                                loadNewFile = true;
                            }
                            break;
                        case MessageBoxResult.No:
                            loadNewFile = true;
                            break;
                        case MessageBoxResult.Cancel:
                            break;
                    }
                }
                else
                {
                    loadNewFile = true;
                }

                if (loadNewFile)
                {
                    Cursor c = window.Cursor;
                    window.Cursor = Cursors.Wait;
                    window.ForceCursor = true;
                    window._document.Load(filePath);

                    Comic.Properties.Settings.Default.RecentFiles.Remove(filePath);
                    Comic.Properties.Settings.Default.RecentFiles.Insert(0, filePath);

                    window.UpdateRecentFiles();

                    window.editionModule.SelectedPageIndex = 0;

                    Scene.Current = window._document.DocElements[0].Entities[0] as Scene;
                    Scene.Current.ActiveContainer = Scene.Current;

                    // Setting the artboard content to null first forces a real change, so the
                    // artboard picks up the new scene even if the same object would be assigned.
                    if (window.animateModule.IsVisible)
                    {
                        window.animateModule.artboard.Content = null;
                        window.animateModule.artboard.Content = Scene.Current;
                    }
                    else
                    {
                        window.editionModule.artboard.Content = null;
                        window.editionModule.artboard.Content = Scene.Current;
                    }
                    window.MakeVisible(window.editionModule);

                    window.ForceCursor = false;
                    window.Cursor = c;
                }
                window.UpdateTitle();
            }
            else
            {
                // For a missing file, the user is asked whether to forget it. The menu item is
                // removed at the file's index in the settings list before the entry itself is
                // removed, because the menu is built in that same order.
                string msg = string.Format(StringTableHelper.GetString("/StringTable.xaml", "recentNotFound"), filePath);

                if (window.ShowMessageBox(msg, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    window.recentFiles.Items.RemoveAt(Comic.Properties.Settings.Default.RecentFiles.IndexOf(filePath));
                    Comic.Properties.Settings.Default.RecentFiles.Remove(filePath);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Rebuilds the recent files menu from the settings and saves them. The list is cut to 10
        /// by dropping entries from the end, where the oldest sit because new files are inserted at
        /// 0. With 12 entries the last two go. The menu is enabled only when at least one entry
        /// remains.
        /// </summary>
        private void UpdateRecentFiles()
        {
            recentFiles.IsEnabled = false;
            recentFiles.Items.Clear();

            if (Comic.Properties.Settings.Default.RecentFiles == null)
                Comic.Properties.Settings.Default.RecentFiles = new StringCollection();

            while (Comic.Properties.Settings.Default.RecentFiles.Count > 10)
            {
                Comic.Properties.Settings.Default.RecentFiles.RemoveAt(Comic.Properties.Settings.Default.RecentFiles.Count - 1);
            }

            foreach (string s in Comic.Properties.Settings.Default.RecentFiles)
            {
                MenuItem item = new MenuItem();
                item.Header = s;
                item.Command = OpenRecentFile;
                item.CommandParameter = s;
                recentFiles.Items.Add(item);
                recentFiles.IsEnabled = true;
            }

            Comic.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Restores the window size, fills the recent files menu and discovers export plugins. Each
        /// "Export.*.dll" in the plugins folder is loaded, and every type implementing
        /// IExportPlugin gets one menu item per ExportPluginAttribute, carrying the type as command
        /// parameter. One try covers the whole scan, so the first failing assembly ends discovery.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            Width = Comic.Properties.Settings.Default.Width;
            Height = Comic.Properties.Settings.Default.Height;

            UpdateRecentFiles();
            try
            {
                string[] files = Directory.GetFiles(PelbeTro.Comic.Infos.PluginsDirectory, "Export.*.dll");
                if (files != null)
                {
                    foreach (string s in files)
                    {
                        Assembly assembly = Assembly.LoadFrom(s);
                        Type[] types = assembly.GetTypes();
                        foreach (Type t in types)
                        {
                            if (t.GetInterface(typeof(IExportPlugin).FullName, false) != null)
                            {
                                object[] attributes = t.GetCustomAttributes(typeof(ExportPluginAttribute), false);
                                foreach (ExportPluginAttribute attr in attributes)
                                {
                                    MenuItem item = new MenuItem();
                                    exportMenu.Items.Add(item);
                                    item.Header = StringTableHelper.GetString(t, attr.Name);
                                    item.Command = Export;
                                    item.CommandParameter = t;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// Runs after the window has closed. It deletes the listed temporary files and stores the
        /// final window size in the settings.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            foreach (string file in TempFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                { }
            }

            PelbeTro.Comic.Properties.Settings.Default.Width = Width;
            PelbeTro.Comic.Properties.Settings.Default.Height = Height;
            PelbeTro.Comic.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Shows the custom message box with the buttons that match the requested set. The dialog's
        /// Result is returned only when it closes with true; otherwise None is returned, which no
        /// caller's switch handles, so each caller keeps its default outcome.
        /// </summary>
        public MessageBoxResult ShowMessageBox(string messageBoxText, MessageBoxButton button)
        {
            PelbeTro.Comic.Controls.ComicMessageBox dlg = new PelbeTro.Comic.Controls.ComicMessageBox();
            dlg.Owner = this;
            dlg.message.Text = messageBoxText;
            dlg.ok.Visibility = button == MessageBoxButton.OK || button == MessageBoxButton.OKCancel ? Visibility.Visible : Visibility.Collapsed;
            dlg.yes.Visibility = button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel ? Visibility.Visible : Visibility.Collapsed;
            dlg.no.Visibility = button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel ? Visibility.Visible : Visibility.Collapsed;
            dlg.cancel.Visibility = button == MessageBoxButton.OKCancel || button == MessageBoxButton.YesNoCancel ? Visibility.Visible : Visibility.Collapsed;

            return dlg.ShowDialog() == true ? dlg.Result : MessageBoxResult.None;
        }

        /// <summary>
        /// ClosedUsingHome is set before Close so code reading it after closing can tell this route
        /// apart. Window1_Closing resets it when the close is cancelled.
        /// </summary>
        void home_Click(object sender, RoutedEventArgs e)
        {
            ClosedUsingHome = true;
            Close();
        }

        void animation_Click(object sender, RoutedEventArgs e)
        {
            MakeVisible(animateModule);
        }

        void edit_Click(object sender, RoutedEventArgs e)
        {
            MakeVisible(editionModule);
        }

        public static bool ClosedUsingHome = false;

        /// <summary>
        /// Same prompt-to-save flow as OpenRecentFileExecuted, starting from a file dialog. The
        /// dialog opens in the last project folder if it still exists, else in the project
        /// directory. A successful load stores the new folder and moves the file to the top of the
        /// recent list.
        /// </summary>
        void open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = string.Format(StringTableHelper.GetString(this.GetType(), "comicFiles"), PelbeTro.Comic.Infos.GetApplicationName(), PelbeTro.Comic.Infos.OpenExtensions);
            dlg.InitialDirectory = PelbeTro.Comic.Infos.ProjectDirectory;
            if (Comic.Properties.Settings.Default.LastProjectFolder != null && Comic.Properties.Settings.Default.LastProjectFolder.Length > 0 && Directory.Exists(Comic.Properties.Settings.Default.LastProjectFolder))
            {
                dlg.InitialDirectory = Comic.Properties.Settings.Default.LastProjectFolder;
            }
            dlg.RestoreDirectory = true;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                bool loadNewFile = false;

                if (ComicDocument.Current.NeedToSave)
                {
                    switch (window.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "saveWarning"), MessageBoxButton.YesNoCancel))
                    {
                        case MessageBoxResult.Yes:
                            MyApplicationCommands.Save.Execute(null, window);
                            if (!ComicDocument.Current.NeedToSave)
                            {
                                loadNewFile = true;
                            }
                            break;
                        case MessageBoxResult.No:
                            loadNewFile = true;
                            break;
                        case MessageBoxResult.Cancel:
                            break;
                    }
                }
                else
                {
                    loadNewFile = true;
                }

                if (loadNewFile)
                {
                    Cursor c = window.Cursor;
                    window.Cursor = Cursors.Wait;
                    window.ForceCursor = true;

                    _document.Load(dlg.FileName);

                    Comic.Properties.Settings.Default.LastProjectFolder = System.IO.Path.GetDirectoryName(dlg.FileName);
                    Comic.Properties.Settings.Default.Save();

                    Comic.Properties.Settings.Default.RecentFiles.Remove(dlg.FileName);
                    Comic.Properties.Settings.Default.RecentFiles.Insert(0, dlg.FileName);

                    UpdateRecentFiles();

                    editionModule.SelectedPageIndex = 0;

                    Scene.Current = _document.DocElements[0].Entities[0] as Scene;
                    Scene.Current.ActiveContainer = Scene.Current;

                    if (animateModule.IsVisible)
                    {
                        animateModule.artboard.Content = null;
                        animateModule.artboard.Content = Scene.Current;
                    }
                    else
                    {
                        editionModule.artboard.Content = null;
                        editionModule.artboard.Content = Scene.Current;
                    }
                    MakeVisible(editionModule);
                    window.Cursor = c;
                    window.ForceCursor = false;
                }
                UpdateTitle();
            }
        }

        /// <summary>
        /// A document with a file name is saved in place. A new document gets a Save dialog first.
        /// Either way the save runs between BeginSavePrintEtc and EndSavePrintEtc, the title is
        /// refreshed and the file moves to the top of the recent list.
        /// </summary>
        void save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            if (ComicDocument.Current.Filename != null && ComicDocument.Current.Filename != "")
            {
                window.BeginSavePrintEtc();
                _document.Save(ComicDocument.Current.Filename);
                window.EndSavePrintEtc();
                UpdateTitle();

                PelbeTro.Comic.Properties.Settings.Default.RecentFiles.Remove(ComicDocument.Current.Filename);
                PelbeTro.Comic.Properties.Settings.Default.RecentFiles.Insert(0, ComicDocument.Current.Filename);

                UpdateRecentFiles();
            }
            else
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = string.Format(StringTableHelper.GetString(this.GetType(), "comicFiles"), PelbeTro.Comic.Infos.GetApplicationName(), PelbeTro.Comic.Infos.Extension);
                dlg.FileName = ComicDocument.Current.Filename;
                dlg.RestoreDirectory = true;

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    window.BeginSavePrintEtc();
                    _document.Save(dlg.FileName);
                    window.EndSavePrintEtc();
                    UpdateTitle();

                    PelbeTro.Comic.Properties.Settings.Default.RecentFiles.Remove(dlg.FileName);
                    PelbeTro.Comic.Properties.Settings.Default.RecentFiles.Insert(0, dlg.FileName);

                    UpdateRecentFiles();
                }
            }
        }

        /// <summary>
        /// Save is offered only when there are unsaved changes.
        /// </summary>
        void save_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            e.CanExecute = ComicDocument.Current.NeedToSave;
        }

        /// <summary>
        /// Always asks for a file name, starting in the last project folder when it exists, and
        /// records the chosen folder for later dialogs.
        /// </summary>
        void saveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = string.Format(StringTableHelper.GetString(this.GetType(), "comicFiles"), PelbeTro.Comic.Infos.GetApplicationName(), PelbeTro.Comic.Infos.Extension);
            dlg.RestoreDirectory = true;
            dlg.InitialDirectory = PelbeTro.Comic.Infos.ProjectDirectory;
            if (Comic.Properties.Settings.Default.LastProjectFolder != null && Comic.Properties.Settings.Default.LastProjectFolder.Length > 0 && Directory.Exists(Comic.Properties.Settings.Default.LastProjectFolder))
            {
                dlg.InitialDirectory = Comic.Properties.Settings.Default.LastProjectFolder;
            }

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                window.BeginSavePrintEtc();
                _document.Save(dlg.FileName);
                Comic.Properties.Settings.Default.LastProjectFolder = System.IO.Path.GetDirectoryName(dlg.FileName);
                Comic.Properties.Settings.Default.Save();
                window.EndSavePrintEtc();
                UpdateTitle();

                PelbeTro.Comic.Properties.Settings.Default.RecentFiles.Remove(dlg.FileName);
                PelbeTro.Comic.Properties.Settings.Default.RecentFiles.Insert(0, dlg.FileName);

                UpdateRecentFiles();
            }
        }

        /// <summary>
        /// Prepares all pages for saving, exporting or printing. Both timelines are stopped. While
        /// the animation module is shown, each child's animated opacity and transform are saved and
        /// replaced with the identity matrix and EditOpacity, so the output shows the edit layout.
        /// Every scene is clipped and metafile entities switch to vector mode.
        /// </summary>
        void BeginSavePrintEtc()
        {
            animateModule.audioTimeline.Stop();
            animateModule.timeline.timeline.Stop();

            if (animateModule.IsVisible && _opacities.Count == 0)
            {
                // for each scene, save opacities
                foreach (var docElement in _document.DocElements)
                {
                    Scene scene = docElement.Entities[0] as Scene;
                    var children = scene.GetChildren();

                    List<double> opacities = new List<double>();
                    var matrices = new List<System.Windows.Media.Matrix>();

                    for (int i = 0; i < children.Length; i++)
                    {
                        opacities.Add(children[i].Opacity);
                        matrices.Add(children[i].Model);
                        children[i].Model = System.Windows.Media.Matrix.Identity;
                        children[i].Opacity = children[i].EditOpacity;
                    }

                    _opacities.Add(scene, opacities);
                    _models.Add(scene, matrices);
                }
            }

            // for each scene, activate clipping for Export to XAML and Print routines
            foreach (var docElement in _document.DocElements)
            {
                Scene scene = docElement.Entities[0] as Scene;
                scene.ClipToBounds = true;

                var children = scene.GetChildren();

                for (int i = 0; i < children.Length; i++)
                {
                    if (children[i] is Entities.MetafileEntity)
                    {
                        (children[i] as Entities.MetafileEntity).IsVector = true;
                    }
                }
            }
        }

        /// <summary>
        /// Undoes BeginSavePrintEtc. Animated values are restored only if a snapshot exists and the
        /// animation module is still visible; clipping and vector mode are switched off in every
        /// case.
        /// </summary>
        void EndSavePrintEtc()
        {
            // for each scene, restore opacities
            if (animateModule.IsVisible && _opacities.Count > 0)
            {
                foreach (var docElement in _document.DocElements)
                {
                    Scene scene = docElement.Entities[0] as Scene;
                    var children = scene.GetChildren();

                    // Values are restored by position, so children[i] must still be the child
                    // whose values were saved at index i. Adding, removing or reordering children
                    // between Begin and End would mismatch them or run past the lists.
                    List<double> opacities = _opacities[scene];
                    var matrices = _models[scene];

                    for (int i = 0; i < children.Length; i++)
                    {
                        children[i].Model = matrices[i];
                        children[i].Opacity = opacities[i];
                    }
                }
                _models.Clear();
                _opacities.Clear();
            }

            // for each scene, deactivate clipping
            foreach (var docElement in _document.DocElements)
            {
                Scene scene = docElement.Entities[0] as Scene;
                scene.ClipToBounds = false;

                var children = scene.GetChildren();

                for (int i = 0; i < children.Length; i++)
                {
                    if (children[i] is Entities.MetafileEntity)
                    {
                        (children[i] as Entities.MetafileEntity).IsVector = false;
                    }
                }
            }
        }

        /// <summary>
        /// Printing uses the same preparation as saving, so the printed pages show the edit layout
        /// with clipping.
        /// </summary>
        void print_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            window.BeginSavePrintEtc();
            _document.Print();
            window.EndSavePrintEtc();
        }

        /// <summary>
        /// Asks to save when closing with unsaved changes. Yes saves and cancels the close if the
        /// document still needs saving; Cancel cancels. A cancelled close clears ClosedUsingHome
        /// and unchecks both home buttons, so the navigators match the window that stays open.
        /// </summary>
        void Window1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ComicDocument.Current.NeedToSave)
            {
                switch (ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "saveWarning"), MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.Yes:
                        MyApplicationCommands.Save.Execute(null, this);
                        if (ComicDocument.Current.NeedToSave)
                        {
                            e.Cancel = true;
                        }
                        break;
                    case MessageBoxResult.No:
                        break;
                    case MessageBoxResult.Cancel:
                        e.Cancel = true;
                        break;
                }

                if (e.Cancel)
                {
                    ClosedUsingHome = false;
                    animateModule.navigator.home.IsChecked = false;
                    editionModule.navigator.home.IsChecked = false;
                }
            }
        }

        void close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            Close();
        }

        /// <summary>
        /// The About box is owned by the main window.
        /// </summary>
        void about_Click(object sender, RoutedEventArgs e)
        {
            About aboutBox = new About();
            aboutBox.Owner = Application.Current.MainWindow;
            aboutBox.ShowDialog();
        }

        /// <summary>
        /// Opens the product web address from Infos with the shell; failures are ignored.
        /// </summary>
        void website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = PelbeTro.Comic.Infos.GetUrl("MainUrl").AbsoluteUri;
                p.StartInfo.UseShellExecute = true;
                p.Start();
                p.Close();
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Resets to a single empty page and points the page list and the current scene at it.
        /// Callers handle the unsaved-changes prompt first.
        /// </summary>
        void New()
        {
            _document.Clear();
            _document.AddElement();

            pages.ItemsSource = _document.DocElements;
            pages.SelectedIndex = 0;
            Scene.Current = _document.DocElements[0].Entities[0] as Scene;
            Scene.Current.ActiveContainer = Scene.Current;

            UpdateTitle();
        }

        /// <summary>
        /// Applies the usual save prompt and then calls New. Yes starts a new document only if the
        /// save actually cleared NeedToSave.
        /// </summary>
        void new_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (ComicDocument.Current.NeedToSave)
            {
                switch (ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "saveWarning"), MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.Yes:
                        MyApplicationCommands.Save.Execute(null, this);
                        if (!ComicDocument.Current.NeedToSave)
                        {
                            New();
                        }
                        break;
                    case MessageBoxResult.No:
                        New();
                        break;
                    case MessageBoxResult.Cancel:
                        break;
                }
            }
            else
            {
                New();
            }

            e.Handled = true;
        }

        private static RoutedUICommand s_InstantAlbum = new RoutedUICommand("InstantAlbum", "InstantAlbum", typeof(Window1));
        public RoutedUICommand InstantAlbum
        {
            get
            {
                return s_InstantAlbum;
            }
            set
            {
                s_InstantAlbum = value;
            }
        }

        public static void InstantAlbumCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Builds an album from picked images. Each page uses a randomly chosen page template whose
        /// shapes become panels, and each image fills the next free panel. A new page is opened
        /// only when the previous page's panels are used up. Non-image files are skipped, and the
        /// cursor shows wait while it works.
        /// </summary>
        void CreateInstantAlbum()
        {
            var fileDlg = new Microsoft.Win32.OpenFileDialog();
            fileDlg.Multiselect = true;
            fileDlg.Filter = StringTableHelper.GetString("/StringTable.xaml", "openImageFilter");
            fileDlg.RestoreDirectory = true;

            bool? ret = fileDlg.ShowDialog(Application.Current.MainWindow);
            if (ret.HasValue && ret.Value)
            {
                var oldCursor = this.Cursor;
                this.Cursor = Cursors.Wait;

                List<string> templates = new List<string>();

                foreach (var vfs in PelbeTro.IO.FileManager.Current.FileSystems)
                {
                    if (vfs is PelbeTro.IO.ZipFileSystem)
                    {
                        continue;
                    }
                    PelbeTro.Comic.ContentFlags flags = FileSystemFlags[vfs];

                    if ((flags & PelbeTro.Comic.ContentFlags.PageTemplate) == PelbeTro.Comic.ContentFlags.PageTemplate)
                    {
                        var filenames = vfs.GetFiles("", "*.tpl", true);

                        for (int i = 0; i < filenames.Count; i++)
                        {
                            filenames[i] = vfs.Name + "://" + filenames[i];
                        }

                        templates.AddRange(filenames);
                    }
                }

                // Without a page template no page can be laid out: the current document is kept.
                if (templates.Count == 0)
                {
                    this.Cursor = oldCursor;
                    return;
                }

                PelbeTro.Utilities.SFMT random = new PelbeTro.Utilities.SFMT();

                List<PelbeTro.Comic.PanelEntity> panels = new List<PelbeTro.Comic.PanelEntity>();
                _document.Clear();

                System.Text.RegularExpressions.Regex imageExtensions = new System.Text.RegularExpressions.Regex(@"^.+\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg)|(emf)|(wmf))$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                int pageNumber = 1;
                foreach (var fileName in fileDlg.FileNames)
                {
                    if (!imageExtensions.IsMatch(fileName))
                    {
                        continue;
                    }

                    // Panels are inserted at index 0 and taken from the end, so they are used in
                    // the order the template's shapes appear.
                    if (panels.Count == 0)
                    {
                        PelbeTro.Project.DocElement singleElement = _document.AddElement();
                        PelbeTro.Comic.ComicScene scene = singleElement.Entities[0] as PelbeTro.Comic.ComicScene;
                        scene.PageNumber = pageNumber++;

                        uint rnd = random.Next();
                        {
                            // The page rectangle minus the document margins is the area that
                            // templates are scaled into.
                            Rect r = new Rect(0, 0, scene.Width, scene.Height);
                            r.X += PelbeTro.Comic.ComicDocument.Current.Margin.Left;
                            r.Y += PelbeTro.Comic.ComicDocument.Current.Margin.Top;
                            r.Width -= (PelbeTro.Comic.ComicDocument.Current.Margin.Left + PelbeTro.Comic.ComicDocument.Current.Margin.Right);
                            r.Height -= (PelbeTro.Comic.ComicDocument.Current.Margin.Top + PelbeTro.Comic.ComicDocument.Current.Margin.Bottom);

                            var stream = PelbeTro.IO.FileManager.Current.Read(templates[(int)random.Next((uint)templates.Count)]);
                            try
                            {
                                Canvas canvas = System.Windows.Markup.XamlReader.Load(stream) as Canvas;
                                canvas.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                canvas.Arrange(new Rect(canvas.DesiredSize));

                                foreach (System.Windows.Shapes.Shape elt in canvas.Children)
                                {
                                    System.Windows.Media.PathGeometry path = new System.Windows.Media.PathGeometry();
                                    path.AddGeometry(elt.RenderedGeometry);

                                    double left = (double)elt.GetValue(Canvas.LeftProperty);
                                    double top = (double)elt.GetValue(Canvas.TopProperty);

                                    if (double.IsNaN(left))
                                        left = 0;

                                    if (double.IsNaN(top))
                                        top = 0;

                                    // Each shape's centre and size become fractions of the
                                    // template canvas, which are then mapped onto the margin area.
                                    // For example, a 200x300 canvas with a shape at left 20, top
                                    // 30 and bounds 80x60 gives relX 0.3, relY 0.2, relWidth 0.4
                                    // and relHeight 0.2. With a 500x700 area at (50, 50), the
                                    // panel is 200x140 and centred at (200, 190).
                                    float relX = (float)((left + (float)path.Bounds.X + path.Bounds.Width * 0.5f) / (float)canvas.Width);
                                    float relY = (float)((top + (float)path.Bounds.Y + path.Bounds.Height * 0.5f) / (float)canvas.Height);

                                    float relWidth = (float)(path.Bounds.Width / (float)canvas.Width);
                                    float relHeight = (float)(path.Bounds.Height / (float)canvas.Height);

                                    PelbeTro.Comic.PanelEntity pe = new PelbeTro.Comic.PanelEntity();
                                    pe.Width = r.Width * relWidth;
                                    pe.Height = r.Height * relHeight;
                                    pe.Position = new Point(r.Left + r.Width * relX, r.Top + r.Height * relY);
                                    pe.PathGeometry = path;
                                    scene.Children.Add(pe);
                                    panels.Insert(0, pe);
                                }
                            }
                            finally
                            {
                                stream.Dispose();
                            }
                        }
                    }

                    PelbeTro.Comic.PanelEntity panel = panels[panels.Count - 1];
                    panels.RemoveAt(panels.Count - 1);

                    int w = 0;
                    int h = 0;

                    PelbeTro.IO.FileSystemInfos infos = null;
                    // A cheap size lookup is tried first. Only when it reports 0x0 is the image
                    // stream decoded to read its pixel size.
                    PelbeTro.IO.FileManager.Current.GetImageSize(fileName, ref w, ref h);
                    if (w == 0 && h == 0)
                    {
                        var stream = PelbeTro.IO.FileManager.Current.Read(fileName, false, out infos);
                        try
                        {

                            var image = new System.Windows.Media.Imaging.BitmapImage();
                            image.BeginInit();
                            image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation;
                            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.Default;
                            image.StreamSource = stream;
                            image.EndInit();

                            w = image.PixelWidth;
                            h = image.PixelHeight;
                        }
                        finally
                        {
                            stream.Dispose();
                        }
                    }

                    PelbeTro.Photos.Photo photo = new PelbeTro.Photos.Photo(fileName);

                    // pageNumber has already moved past the newest page, so the first page's
                    // photos load fully and photos on later pages load as thumbnails.
                    photo.LoadAsThumbnail = pageNumber > 2;

                    Entities.Rectangle rectangle = new Entities.Rectangle();
                    rectangle.Photo = photo;
                    rectangle.StrokeThickness = 0;

                    // The larger scale wins, so the photo covers the whole panel and its overflow
                    // is cropped. For example, a 200x140 panel and an 800x400 image give scales
                    // 0.25 and 0.35; 0.35 yields 280x140. The results are truncated to whole
                    // units, and the photo is centred in the panel's coordinates.
                    float zoomWidth = (float)panel.Width / (float)w;
                    float zoomHeight = (float)panel.Height / (float)h;

                    float zoom = System.Math.Max(zoomWidth, zoomHeight);

                    rectangle.Width = (int)(w * zoom);
                    rectangle.Height = (int)(h * zoom);
                    rectangle.Position = new Point(panel.Width * 0.5f, panel.Height * 0.5f);

                    panel.Children.Add(rectangle);
                }

                // With no image among the chosen files the album starts with one empty page, as a
                // new project does.
                if (_document.DocElements.Count == 0)
                    _document.AddElement();

                pages.ItemsSource = _document.DocElements;
                pages.SelectedIndex = 0;
                Scene.Current = _document.DocElements[0].Entities[0] as Scene;
                Scene.Current.ActiveContainer = Scene.Current;
                ComicDocument.Current.NeedToSave = true;

                UpdateTitle();

                this.Cursor = oldCursor;
            }
        }

        /// <summary>
        /// Applies the usual save prompt before CreateInstantAlbum, which replaces the current
        /// document.
        /// </summary>
        public static void InstantAlbumExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            if (ComicDocument.Current.NeedToSave)
            {
                switch (window.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "saveWarning"), MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.Yes:
                        MyApplicationCommands.Save.Execute(null, window);

                        if (!ComicDocument.Current.NeedToSave)
                        {
                            window.CreateInstantAlbum();
                        }
                        break;
                    case MessageBoxResult.No:
                        window.CreateInstantAlbum();
                        break;
                    case MessageBoxResult.Cancel:
                        break;
                }
            }
            else
            {
                window.CreateInstantAlbum();
            }

            e.Handled = true;
        }

        /// <summary>
        /// A horizontal guide is a tick on the vertical ruler, so its position range comes from the
        /// paper height. A vertical guide goes on the horizontal ruler with the width as its range.
        /// Both rulers are redrawn afterwards.
        /// </summary>
        void newRulerTick_Click(object sender, RoutedEventArgs e)
        {
            PelbeTro.Comic.NewRulerTick dlg = new PelbeTro.Comic.NewRulerTick();
            dlg.position.Maximum = dlg.HorizontalMaximum = PelbeTro.Utilities.Unit.Convert(PelbeTro.Comic.ComicDocument.Current.Paper.Size.Height + PelbeTro.Comic.ComicDocument.Current.Paper.Unit, "idu", "idu");
            dlg.VerticalMaximum = PelbeTro.Utilities.Unit.Convert(PelbeTro.Comic.ComicDocument.Current.Paper.Size.Width + PelbeTro.Comic.ComicDocument.Current.Paper.Unit, "idu", "idu");
            dlg.Owner = Application.Current.MainWindow;

            if (dlg.ShowDialog() == true)
            {
                if (dlg.horizontal.IsChecked == true)
                {
                    PelbeTro.Comic.Designer.Current.VerticalRuler.AddTick(dlg.position.Value);
                }
                else
                {
                    PelbeTro.Comic.Designer.Current.HorizontalRuler.AddTick(dlg.position.Value);
                }

                PelbeTro.Comic.Designer.Current.HorizontalRuler.RulersAdorner.InvalidateVisual();
                PelbeTro.Comic.Designer.Current.VerticalRuler.RulersAdorner.InvalidateVisual();
            }
        }

        /// <summary>
        /// Defaults to true. The callback runs only when the value changes, saves the new value to
        /// the settings and passes it to the edition artboard's selection.
        /// </summary>
        public static readonly DependencyProperty SnapToGridProperty =
          DependencyProperty.Register("SnapToGrid", typeof(bool), typeof(Window1),
              new UIPropertyMetadata(true,new PropertyChangedCallback(OnSnapToGridChanged)));
        public bool SnapToGrid
        {
            get { return (bool)GetValue(SnapToGridProperty); }
            set { SetValue(SnapToGridProperty, value); }
        }
        private static void OnSnapToGridChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            Comic.Properties.Settings.Default.SnapToGrid = (bool)e.NewValue;
            Comic.Properties.Settings.Default.Save();
            ((Window1)d).editionModule.artboard.SelectionAdorner.Selection.SnapToGrid = (bool)e.NewValue;
        }

        /// <summary>
        /// Same pattern as SnapToGrid, for snapping to guides.
        /// </summary>
        public static readonly DependencyProperty SnapToGuidesProperty =
         DependencyProperty.Register("SnapToGuides", typeof(bool), typeof(Window1),new UIPropertyMetadata(true,new PropertyChangedCallback(OnSnapToGuidesChanged)));
        public bool SnapToGuides
        {
            get { return (bool)GetValue(SnapToGuidesProperty); }
            set { SetValue(SnapToGuidesProperty, value); }
        }
        private static void OnSnapToGuidesChanged(DependencyObject d,
           DependencyPropertyChangedEventArgs e)
        {
            Comic.Properties.Settings.Default.SnapToGuides = (bool)e.NewValue;
            Comic.Properties.Settings.Default.Save();
            ((Window1)d).editionModule.artboard.SelectionAdorner.Selection.SnapToGuides = (bool)e.NewValue;
        }

        /// <summary>
        /// Same pattern as SnapToGrid, for snapping to the document bounds.
        /// </summary>
        public static readonly DependencyProperty SnapToDocumentBoundsProperty =
            DependencyProperty.Register("SnapToDocumentBounds", typeof(bool), typeof(Window1), new UIPropertyMetadata(true,new PropertyChangedCallback(OnSnapToDocumentBoundsChanged)));
        public bool SnapToDocumentBounds
        {
            get { return (bool)GetValue(SnapToDocumentBoundsProperty);}
            set { SetValue(SnapToDocumentBoundsProperty, value); }
        }
        private static void OnSnapToDocumentBoundsChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            Comic.Properties.Settings.Default.SnapToDocumentBounds = (bool)e.NewValue;
            Comic.Properties.Settings.Default.Save();
            ((Window1)d).editionModule.artboard.SelectionAdorner.Selection.SnapToDocumentBounds = (bool)e.NewValue;
        }

        /// <summary>
        /// Same pattern as SnapToGrid, for snapping to the margins.
        /// </summary>
        public static readonly DependencyProperty SnapToMarginsProperty =
            DependencyProperty.Register("SnapToMargins", typeof(bool), typeof(Window1), new UIPropertyMetadata(true,new PropertyChangedCallback(OnSnapToMarginsChanged)));
        public bool SnapToMargins
        {
            get { return (bool)GetValue(SnapToMarginsProperty);}
            set { SetValue(SnapToMarginsProperty, value); }
        }
        private static void OnSnapToMarginsChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            Comic.Properties.Settings.Default.SnapToMargins = (bool)e.NewValue;
            Comic.Properties.Settings.Default.Save();
            ((Window1)d).editionModule.artboard.SelectionAdorner.Selection.SnapToMargins = (bool)e.NewValue;
        }

        /// <summary>
        /// Removes every guide from both rulers and redraws them.
        /// </summary>
        void removeGuides_Click(object sender, RoutedEventArgs e)
        {
            PelbeTro.Comic.Designer.Current.HorizontalRuler.ClearTicks();
            PelbeTro.Comic.Designer.Current.VerticalRuler.ClearTicks();

            PelbeTro.Comic.Designer.Current.HorizontalRuler.RulersAdorner.InvalidateVisual();
            PelbeTro.Comic.Designer.Current.VerticalRuler.RulersAdorner.InvalidateVisual();
        }

        private static RoutedUICommand s_Unselect = new RoutedUICommand("Unselect", "Unselect", typeof(Window1));
        public RoutedUICommand Unselect
        {
            get
            {
                return s_Unselect;
            }
            set
            {
                s_Unselect = value;
            }
        }

        /// <summary>
        /// Unselect is enabled only while a selection adorner exists and holds at least one item,
        /// which UnselectExecuted relies on.
        /// </summary>
        public static void UnselectCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;
            e.CanExecute = Design.SelectionAdorner.Current != null ? (Design.SelectionAdorner.Current.Selection.SelectedItems.Count > 0) : false;
            e.Handled = true;
        }

        public static void UnselectExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Window1 window = (Window1)sender;

            Design.SelectionAdorner.Current.ClearSelection();
            e.Handled = true;
        }

        /// <summary>
        /// Runs the scanner plugin, which returns an image path. The user then saves a JPEG copy,
        /// and that copy goes into the active container as a rectangle 200 high with its aspect
        /// ratio kept, placed at half its size as in CreateInstantAlbum. The addition is registered
        /// for undo when an undo manager exists, and then selected.
        /// </summary>
        private void twain_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string scannedFile = PelbeTro.Comic.PluginLoader.RunPlugin(null, typeof(PelbeTro.Plugin.ITwainPlugin)) as string;

            if (!string.IsNullOrEmpty(scannedFile) && System.IO.File.Exists(scannedFile))
            {
                Entities.Rectangle rect = new Entities.Rectangle();
                Photos.Photo photo = new Photos.Photo(scannedFile);

                string newFile = AskForSavingNewPhoto(photo);
                if (!string.IsNullOrEmpty(newFile))
                {
                    rect.Photo = new Photos.Photo(newFile);
                    rect.Photo.DoLoadImage();

                    rect.Height = 200;
                    rect.Width = rect.Height * rect.Photo.Width / rect.Photo.Height;

                    rect.Position = new Point(rect.Width * 0.5, rect.Height * 0.5);

                    Scene.Current.ActiveContainer.Children.Add(rect);

                    if (Scene.Current.UndoManager != null)
                        Scene.Current.UndoManager.Register(new Project.Design.UndoActions.AddAction(new object[] { rect }, true, "Twain in twain_Executed"));

                    Design.SelectionAdorner.Current.Select(rect);
                }
            }
        }

        /// <summary>
        /// Searches the Plugins folder beside the entry assembly each time WPF asks whether the
        /// command can run, so the command enables as soon as a scanner plugin is present.
        /// </summary>
        private void twain_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Type plugInType = PluginStore.FindPluginsWithInterface(typeof(PelbeTro.Plugin.ITwainPlugin), System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Plugins"), "*.dll");

            e.CanExecute = (plugInType != null);
        }

        /// <summary>
        /// Temporary files are deleted before base.OnClosing raises Closing, so they are removed
        /// even if Window1_Closing then cancels the close.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            PelbeTro.Utilities.Extensions.ApplicationExtensions.DeleteTemporaryFiles(Application.Current);
            base.OnClosing(e);
        }

        /// <summary>
        /// Asks for a JPEG file name and writes the photo there. A name without a JPEG extension
        /// gets ".jpg" appended, so "scan.png" becomes "scan.png.jpg". An empty string comes back
        /// when the dialog is dismissed or the photo yields no bitmap.
        /// </summary>
        private string AskForSavingNewPhoto(Photos.Photo  photo)
        {
            List<Controls.Dialogs.FilterEntry> filter = new List<Controls.Dialogs.FilterEntry>();

            Controls.Dialogs.FilterEntry filterJpeg = new Controls.Dialogs.FilterEntry("JPEG (*.jpg;*.jpeg;*.jpe)", "*.jpg;*.jpeg;*.jpe");
            filter.Add(filterJpeg);

            Controls.Dialogs.CommonDialog commonDlg = new Controls.Dialogs.CommonDialog();
            commonDlg.Filter = filter;

            commonDlg.ShowSave(this);

            System.Windows.Media.Imaging.BitmapSource bitmapSource = photo.LoadImageSource(false) as System.Windows.Media.Imaging.BitmapSource;
            if (bitmapSource != null &&  commonDlg.FileName.Length > 0)
            {
                string newFilePath = commonDlg.FileName;

                System.IO.FileStream saveFileStream = null;
                string saveExtension = System.IO.Path.GetExtension(newFilePath).ToLowerInvariant();
                if (saveExtension.Contains(".jpg") || saveExtension.Contains(".jpeg") || saveExtension == ".jpe")
                {
                }
                else
                    newFilePath += ".jpg";

                saveFileStream = new System.IO.FileStream(newFilePath, System.IO.FileMode.Create);
                System.Windows.Media.Imaging.BitmapEncoder encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));
                encoder.Save(saveFileStream);
                encoder.Frames.Clear();
                saveFileStream.Close();

                return newFilePath;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Settings are reset and saved at once. Values already applied to this window stay until
        /// restart, which the message asks for.
        /// </summary>
        private void resetSettings_Click(object sender, RoutedEventArgs e)
        {
            // reset all settings
            Comic.Properties.Settings.Default.Reset();
            Comic.Properties.Settings.Default.Save();
            ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "restartWarning"), MessageBoxButton.OK);
        }

        /// <summary>
        /// Opens the purchase web address from Infos with the shell; failures are ignored.
        /// </summary>
        private void buyFullVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = PelbeTro.Comic.Infos.GetUrl("BuyUrl").AbsoluteUri;
                p.StartInfo.UseShellExecute = true;
                p.Start();
                p.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
