using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Interaction logic for NewFolderDialog.
    /// </summary>
    public partial class NewFolderDialog : Window
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public NewFolderDialog()
        {
            // Loads the named controls, including folderName, so it must run before the handlers
            // below are attached.
            InitializeComponent();
            this.Icon = Infos.IconWindow;
            folderName.PreviewTextInput += new TextCompositionEventHandler(folderName_PreviewTextInput);
            folderName.TextChanged += new TextChangedEventHandler(folderName_TextChanged);
            // Setting the text here already runs TextChanged, so the default name is cleaned like
            // typed input.
            folderName.Text = StringTableHelper.GetString(typeof(CreatePresetDialog), "untitledFolder");
            folderName.Focus();
            folderName.SelectAll();
        }

        /// <summary>
        /// Text changed event - scoop out invalid characters.
        /// </summary>
        private void folderName_TextChanged(object sender, TextChangedEventArgs e)
        { 
            // Assigning Text inside its own TextChanged handler raises the event again; the next
            // pass finds nothing to replace, which ends the recursion.
            foreach (char c in Path.GetInvalidFileNameChars())
                folderName.Text = folderName.Text.Replace(c, '-');
        }

        /// <summary>
        /// Ignore empty text input.
        /// </summary>
        private void folderName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Empty compositions are swallowed so they never reach the box.
            if (e.Text.Length == 0)
                e.Handled = true;
        }

        /// <summary>
        /// Clicked on Cancel button.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        { 
            this.DialogResult = false;
        }

        /// <summary>
        /// Clicked on "Create" button.
        /// </summary>
        private void create_Click(object sender, RoutedEventArgs e)
        {
            // An empty name restores the default and selects it rather than creating a folder.
            if (folderName.Text == "")
            {
                folderName.Text = StringTableHelper.GetString(typeof(CreatePresetDialog), "untitledFolder");
                folderName.Focus();
                folderName.SelectAll();
            }
            else
            {
                // Create folder.
                string presetDir = Path.Combine(Infos.LocalAppDataDirectory, "Animation Presets");
                string folderPath = Path.Combine(presetDir, folderName.Text);
                // A folder or a file of that name counts as existing; the dialog stays open so the
                // user can pick another name.
                if (Directory.Exists(folderPath) || File.Exists(folderPath))
                    Window1.Current.ShowMessageBox(StringTableHelper.GetString(typeof(CreatePresetDialog), "folderAlreadyExists"), MessageBoxButton.OK);
                else
                {
                    // DialogResult is set only after creation succeeds, which also closes the
                    // window.
                    Directory.CreateDirectory(folderPath);
                    this.DialogResult = true;
                }
            }
        }

    }
}
