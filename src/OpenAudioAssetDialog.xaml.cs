/*
 * Dialog for picking one file from the content file systems, filtered by the given ContentFlags;
 * on acceptance the path is placed in Filename and DialogResult is set to true. The list starts at
 * the root directory's Files. Double-clicking a directory replaces the list with that directory's
 * files, and double-clicking a file accepts it. The OK button runs the shared static Validate
 * command, which is enabled only while exactly one non-directory item is selected. A file's
 * tooltip gets a MediaElement pointed at the file when it opens, and that element is removed when
 * it closes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.IO;
using PelbeTro.Project;

namespace PelbeTro.Comic
{
    public partial class OpenAudioAssetDialog
    {
        public string Filename
        {
            get;
            set;
        }

        /// <summary>
        /// Reads and writes the static command, so a new value applies to every instance; the
        /// constructor binds whatever s_Validate holds at that moment.
        /// </summary>
        public RoutedUICommand Validate
        {
            get
            {
                return OpenAudioAssetDialog.s_Validate;
            }
            set
            {
                OpenAudioAssetDialog.s_Validate = value;
            }
        }

        public static void ValidateCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            OpenAudioAssetDialog dialog = (OpenAudioAssetDialog)sender;
            // With exactly one non-directory selected, ValidateExecuted can read SelectedItems[0]
            // without an index check.
            e.CanExecute = dialog.explorer.SelectedItems.Count == 1 && !(dialog.explorer.SelectedItems[0] is ExplorerDirectory);
            e.Handled = true;
        }
        public static void ValidateExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            OpenAudioAssetDialog dialog = (OpenAudioAssetDialog)sender;
            dialog.Filename = (dialog.explorer.SelectedItems[0] as ExplorerFile).Path;
            dialog.DialogResult = true;
            e.Handled = true;
        }
        public OpenAudioAssetDialog(ContentFlags contentType)
        {
            InitializeComponent();

            Icon = Infos.IconWindow;

            ExplorerDirectory root = new ExplorerDirectory("", contentType);
            explorer.ItemsSource = root.Files;
            explorer.MouseDoubleClick += new MouseButtonEventHandler(explorer_MouseDoubleClick);

            CommandBindings.Add(new CommandBinding(s_Validate, ValidateExecuted, ValidateCanExecute));
            ok.Command = s_Validate;
        }

        private void explorer_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dep = (DependencyObject)e.OriginalSource;

            // Climbs from the clicked element to its list row; clicks on blank space or outside a
            // row reach null and are ignored.
            while ((dep != null) && !(dep is ListViewItem))
                dep = VisualTreeHelper.GetParent(dep);

            if (dep == null)
                return;
            ExplorerDirectory directory = explorer.ItemContainerGenerator.ItemFromContainer(dep) as ExplorerDirectory;
            if (directory != null)
            {
                // The collection being left is emptied before the chosen directory's Files becomes
                // the source.
                ObservableCollection<ExplorerFile> files = explorer.ItemsSource as ObservableCollection<ExplorerFile>;
                if (files != null)
                    files.Clear();
                explorer.ItemsSource = directory.Files;
            }
            else
            {
                ExplorerFile file = explorer.ItemContainerGenerator.ItemFromContainer(dep) as ExplorerFile;
                if (file != null)
                {
                    this.Filename = file.Path;
                    this.DialogResult = true;
                }
            }
        }
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ToolTip_Opened(object sender, RoutedEventArgs e)
        {
            ToolTip tt = sender as ToolTip;
            // The tooltip's Tag carries the file path and its Content is the Grid that hosts the
            // player.
            string path = tt.Tag as String;
            Grid g = tt.Content as Grid;

            MediaElement me = new MediaElement();
            
            string strPath;
            // Resolves the path to its file system and returns the path inside it through strPath.
            FileSystem fileSystem = FileManager.Current.FindFileSystem(path, out strPath);
            // The ".." above the file systems lies in none of them: its preview plays nothing.
            if (fileSystem != null)
            {
                string fullPath = System.IO.Path.Combine(fileSystem.Uri.LocalPath, strPath);
                me.Source = new Uri(fullPath);
            }
            // Sets the tooltip's show time to 1,000,000 ms, about 16.7 minutes, on its target.
            ToolTipService.SetShowDuration(tt.PlacementTarget, 1000000);

            g.Children.Add(me);
        }

        private void ToolTip_Closed(object sender, RoutedEventArgs e)
        {
            ToolTip tt = sender as ToolTip;
            Grid g = tt.Content as Grid;

            // Removes the last child, which is the MediaElement added when the tooltip opened.
            g.Children.RemoveAt(g.Children.Count - 1);
        }

        static RoutedUICommand s_Validate = new RoutedUICommand("Validate", "Validate", typeof(OpenAudioAssetDialog));
    }
}
