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
		/// One command object shared by every instance of this dialog.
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

			OpenAssetDialog w = sender as OpenAssetDialog;

			// Enabled only for exactly one selected item that is not a directory, so
			// ValidateExecuted can take item 0 as a file.
			e.CanExecute = w.explorer.SelectedItems.Count == 1 && !(w.explorer.SelectedItems[0] is ExplorerDirectory);
			e.Handled = true;
		}

		public static void ValidateExecuted(object sender, ExecutedRoutedEventArgs e) {

			OpenAssetDialog w = sender as OpenAssetDialog;

			w.Filename = (w.explorer.SelectedItems[0] as ExplorerFile).Path;
			w.DialogResult = true;

			e.Handled = true;
		}

		public OpenAssetDialog(ContentFlags contentType) {

			InitializeComponent();

			Icon = Infos.IconWindow;

			// The starting directory has empty path and name; double-clicking any directory with
			// that path returns to the stacked layout used here.
			ExplorerDirectory De = new ExplorerDirectory(String.Empty, String.Empty, contentType);

			explorer.ItemsSource = De.Files;
			explorer.MouseDoubleClick += new MouseButtonEventHandler(explorer_MouseDoubleClick);
			// OK's command routes to this binding, so CanExecute keeps OK disabled until a single
			// file is selected.
			CommandBindings.Add(new CommandBinding(s_Validate, ValidateExecuted, ValidateCanExecute));

			ok.Command = s_Validate;
		}

		private void explorer_MouseDoubleClick(object sender, MouseButtonEventArgs e) {

			DependencyObject depObj = (DependencyObject)e.OriginalSource;

			// The click can land on any element inside the item template; walk up to its
			// ListViewItem, and ignore clicks outside any item.
			while (depObj != null && !(depObj is ListViewItem)) {
				depObj = VisualTreeHelper.GetParent(depObj);
			}
			if (depObj == null) return;

			ExplorerDirectory eded = explorer.ItemContainerGenerator.ItemFromContainer(depObj) as ExplorerDirectory;

			if (eded != null) {

				if (eded.Path == String.Empty) {
					explorer.ItemsPanel = (ItemsPanelTemplate)Resources["StackPanelTemplate"];
				}
				else {
					explorer.ItemsPanel = (ItemsPanelTemplate)Resources["WrapPanelTemplate"];
				}

				ObservableCollection<ExplorerFile> of = explorer.ItemsSource as ObservableCollection<ExplorerFile>;
				if (of != null) of.Clear();
				explorer.ItemsSource = eded.Files;
			}
			else {

				ExplorerFile df = explorer.ItemContainerGenerator.ItemFromContainer(depObj) as ExplorerFile;

				// Double-clicking a file accepts it the same way OK does.
				if (df != null) {

					Filename = df.Path;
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
