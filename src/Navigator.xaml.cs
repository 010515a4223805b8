/*
 * Models channel presets for display. A ChannelPresetFolder lists the "*.pst" files directly
 * inside a directory and turns each one into a ChannelPreset in an observable collection. Both
 * folder and preset take their name from the path with its extension removed. Navigator is a user
 * control whose constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using PelbeTro.Comic.Controls;
using PelbeTro.Controls;
using PelbeTro.Project;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Comic
{
	public class ChannelPreset
	{
		public ChannelPreset(string fileName)
		{
			FileName = fileName;
			// A file "presets/Warm.pst" is given the name "Warm".
			Name = System.IO.Path.GetFileNameWithoutExtension(fileName);
		}

		private string _fileName;
		public string FileName
		{
			get { return _fileName; }
			set { _fileName = value; }
		}

		private string _name;
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
	}
	public class ChannelPresetFolder
	{
		private System.Collections.ObjectModel.ObservableCollection<ChannelPreset> _children;
		public System.Collections.ObjectModel.ObservableCollection<ChannelPreset> Children
		{
			get { return _children; }
			set { _children = value; }
		}

		private string _fileName;
		public string FileName
		{
			get { return _fileName; }
			set { _fileName = value; }
		}

		private string _name;
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public ChannelPresetFolder(string path)
		{
			FileName = path;
			// Removing the extension from a folder path cuts off everything after the last dot:
			// "My.Presets" becomes "My".
			Name = System.IO.Path.GetFileNameWithoutExtension(path);
			Children = new System.Collections.ObjectModel.ObservableCollection<ChannelPreset>();
			// GetFiles searches only the top directory here and throws if the path does not exist.
			foreach (string file in System.IO.Directory.GetFiles(path, "*.pst"))
				Children.Add(new ChannelPreset(file));
		}
	}
}
namespace PelbeTro.Comic
{
	/// <summary>
	/// Interaction logic for Navigator.xaml
	/// </summary>
	public partial class Navigator : UserControl
	{
		public Navigator()
		{
			this.InitializeComponent();
		}
	}
}
