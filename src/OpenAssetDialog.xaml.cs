/*
 * A window for browsing project content of one kind; it returns the chosen file's path in
 * Filename, with DialogResult set to true. The list starts at a root directory filtered by the
 * content type. Double-clicking a directory replaces the list with its files, and double-clicking
 * a file or running the Validate command bound to OK ends the dialog.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Plugin;
using PelbeTro.IO;

namespace PelbeTro.Comic {
	public partial class OpenAssetDialog : Window {

		/// <summary>
		/// Static, so all dialogs share one command. The Validate setter replaces it for every
		/// instance, and later constructors bind whichever command is current.
		/// </summary>
		private static RoutedUICommand s_Validate = new RoutedUICommand("Validate", "Validate", typeof(OpenAssetDialog));

		private string _filename;

		public string Filename {
			get {
				return _filename;
			}
			set {
				_filename = value;
			}
		}

		public RoutedUICommand Validate {
			get {
				return s_Validate;
			}
			set {
				s_Validate = value;
			}
		}

		public static void ValidateCanExecute(object sender, CanExecuteRoutedEventArgs e) {

			OpenAssetDialog dialog = sender as OpenAssetDialog;

			// Enabled only when exactly one item is selected and it is not a directory; selecting
			// several items or a folder disables OK.
			e.CanExecute = dialog.explorer.SelectedItems.Count == 1 && !(dialog.explorer.SelectedItems[0] is ExplorerDirectory);
			e.Handled = true;
		}

		public static void ValidateExecuted(object sender, ExecutedRoutedEventArgs e) {

			OpenAssetDialog dialog = sender as OpenAssetDialog;

			dialog.Filename = (dialog.explorer.SelectedItems[0] as ExplorerFile).Path;
			dialog.DialogResult = true;

			e.Handled = true;
		}

		public OpenAssetDialog(ContentFlags contentType) {

			InitializeComponent();

			Icon = Infos.IconWindow;

			ExplorerDirectory root = new ExplorerDirectory(String.Empty, String.Empty, contentType);

			explorer.ItemsSource = root.Files;
			explorer.MouseDoubleClick += new MouseButtonEventHandler(explorer_MouseDoubleClick);
			CommandBindings.Add(new CommandBinding(s_Validate, ValidateExecuted, ValidateCanExecute));

			ok.Command = s_Validate;
		}

		private void explorer_MouseDoubleClick(object sender, MouseButtonEventArgs e) {

			DependencyObject depObj = (DependencyObject)e.OriginalSource;

			// A click can land on any element inside an item's template, so the walk climbs the
			// visual tree to the enclosing ListViewItem. Clicks outside any item stop here.
			while (depObj != null && !(depObj is ListViewItem)) {
				depObj = VisualTreeHelper.GetParent(depObj);
			}
			if (depObj == null) return;

			ExplorerDirectory directory = explorer.ItemContainerGenerator.ItemFromContainer(depObj) as ExplorerDirectory;

			if (directory != null) {

				// The root listing, whose Path is empty, is shown as a vertical stack; any other
				// folder uses a wrapping panel.
				if (directory.Path == String.Empty) {
					explorer.ItemsPanel = (ItemsPanelTemplate)Resources["StackPanelTemplate"];
				}
				else {
					explorer.ItemsPanel = (ItemsPanelTemplate)Resources["WrapPanelTemplate"];
				}

				ObservableCollection<ExplorerFile> files = explorer.ItemsSource as ObservableCollection<ExplorerFile>;
				if (files != null) files.Clear();
				explorer.ItemsSource = directory.Files;
			}
			else {

				ExplorerFile file = explorer.ItemContainerGenerator.ItemFromContainer(depObj) as ExplorerFile;

				if (file != null) {

					Filename = file.Path;
					DialogResult = true;
				}
			}
		}

		private void cancel_Click(object sender, RoutedEventArgs e) {

			DialogResult = false;
		}

		private void MenuItem_Click(object sender, RoutedEventArgs e) {

		}
	}
}
