/*
 * Saves chosen envelopes of the first selected actor as an XML preset file under the Animation
 * Presets folder in the local application data directory. The folder combo box keeps its first two
 * items from markup. Item 0 opens a new-folder dialog, and items from index 2 on are preset
 * subfolders rebuilt by UpdateFolders. _lastSel holds the last selected index so a cancelled
 * new-folder dialog can restore it, and six check boxes decide which envelope titles are written.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;
using System.Xml;

namespace PelbeTro.Comic
{
	public partial class CreatePresetDialog : Window
	{
        /// <summary>
        /// Index 2 is the first folder entry after the two fixed items.
        /// </summary>
        private int _lastSel = 2;
		public CreatePresetDialog()
		{
            this.InitializeComponent();
            this.Icon = Infos.IconWindow;
            //set default name
            presetName.Text = StringTableHelper.GetString(typeof(CreatePresetDialog), "untitledPreset");
            // Focus and select-all let typing replace the default name at once.
            presetName.Focus();
            presetName.SelectAll();
            // Has to run before the loop, which searches the folder entries it adds; if no folder
            // has the user presets name, the selection is left as it was.
            UpdateFolders();
            string userPresets = StringTableHelper.GetString(typeof(CreatePresetDialog), "userPresets");
            for (int n = 2; n < folder.Items.Count; n++)
            {
                if (folder.Items[n] as string == userPresets)
                {
                    folder.SelectedIndex = n;
                    break;
                }
            }
		}

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void UpdateFolders()
        {
            // Removes only the folder entries, keeping the two fixed items at the top.
            while (folder.Items.Count > 2)
                folder.Items.RemoveAt(folder.Items.Count - 1);
            string presetsDir = Path.Combine(
                        Infos.LocalAppDataDirectory, "Animation Presets");
            // Both folders are created only when the root folder is absent.
            if (!Directory.Exists(presetsDir))
            {
                Directory.CreateDirectory(presetsDir);
                Directory.CreateDirectory(Path.Combine(presetsDir,
                    StringTableHelper.GetString(typeof(CreatePresetDialog), "userPresets")));
            }
            string[] dirs = Directory.GetDirectories(presetsDir);
            foreach (string dir in dirs)
            {
                folder.Items.Add(Path.GetFileName(dir));
            }
        }

        private void folder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                // Choosing item 0 opens the new-folder dialog instead of selecting a folder.
                if (e.AddedItems[0] == folder.Items[0])
                {
                    NewFolderDialog dlg = new NewFolderDialog();
                    dlg.Owner = App.Current.MainWindow;
                    if (dlg.ShowDialog().Value)
                    {
                        UpdateFolders();
                        // Setting SelectedIndex raises this handler again for the new item, which
                        // is not item 0, so that nested call only records _lastSel.
                        for (int n = 2; n < folder.Items.Count; n++)
                        {
                            if (folder.Items[n] as string == dlg.folderName.Text)
                            {
                                folder.SelectedIndex = n;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Cancelling goes back to the previous folder, so item 0 does not stay
                        // selected.
                        folder.SelectedIndex = _lastSel;
                    }
                }
                _lastSel = folder.SelectedIndex;
            }
        }

        private void checkAll_Click(object sender, RoutedEventArgs e)
        {
            positionX.IsChecked = true;
            positionY.IsChecked = true;
            rotation.IsChecked = true;
            scaleX.IsChecked = true;
            scaleY.IsChecked = true;
            opacity.IsChecked = true;
        }

        private void checkNone_Click(object sender, RoutedEventArgs e)
        {
            positionX.IsChecked = false;
            positionY.IsChecked = false;
            rotation.IsChecked = false;
            scaleX.IsChecked = false;
            scaleY.IsChecked = false;
            opacity.IsChecked = false;
        }

        private void create_Click(object sender, RoutedEventArgs e)
        {
            // An empty name, or one that a file name cannot hold (a separator, a colon...), is not
            // saved. It is reset to the default and the dialog stays open for editing.
            if (presetName.Text == "" || presetName.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                presetName.Text = StringTableHelper.GetString(typeof(CreatePresetDialog), "untitledPreset");
                presetName.Focus();
                presetName.SelectAll();
            }
            else
            {
                // Only the first selected actor is saved; with none selected, no file is written
                // and the dialog still closes with DialogResult true.
                PelbeTro.Project.Design.Animation.Actor[] sel = PelbeTro.Project.Design.Animation.Animation.Current.GetSelectedActors();
                if (sel.Length > 0)
                {
                    XmlDocument doc = new XmlDocument();
                    XmlElement envs = doc.CreateElement("Envelopes");
                    PelbeTro.Math.Envelope[] es = sel[0].GetEnvelopes();
                    foreach (PelbeTro.Math.Envelope envelope in es)
                    {
                        // Envelopes with any other title are always written.
                        if (envelope.Title == "Position.X" && !positionX.IsChecked.Value)
                            continue;
                        if (envelope.Title == "Position.Y" && !positionY.IsChecked.Value)
                            continue;
                        if (envelope.Title == "Rotation" && !rotation.IsChecked.Value)
                            continue;
                        if (envelope.Title == "Scale.X" && !scaleX.IsChecked.Value)
                            continue;
                        if (envelope.Title == "Scale.Y" && !scaleY.IsChecked.Value)
                            continue;
                        if (envelope.Title == "Opacity" && !opacity.IsChecked.Value)
                            continue;
                        XmlElement el = doc.CreateElement("Envelope");
                        envelope.WriteToXml(el);
                        envs.AppendChild(el);
                    }
                    // Appended before the root element so the file begins with an XML declaration.
                    XmlProcessingInstruction pi = doc.CreateProcessingInstruction("xml", @"version='1.0' encoding='utf-8'");
                    doc.AppendChild(pi);
                    doc.AppendChild(envs);
                    // The path is Animation Presets, then the folder shown in the combo box, then
                    // the preset name with .pst added; FileMode.Create overwrites a preset of the
                    // same name.
                    string path = Path.Combine(
                        Infos.LocalAppDataDirectory, "Animation Presets");
                    path = Path.Combine(path, folder.Text);
                    path = Path.Combine(path, presetName.Text);
                    path += ".pst";
                    using (System.IO.FileStream fs = new System.IO.FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        doc.Save(fs);
                    }
                }
                DialogResult = true;
            }
        }
	}
}
