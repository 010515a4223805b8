/*
 * A dialog that collects an output folder, a file name and a zip option. Accepted values are kept
 * in static fields, so the next dialog opens with them for the rest of the process. OK is enabled
 * only when both texts are non-empty and the folder exists. Typed characters that are invalid in a
 * path or a file name are dropped before they reach the boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using PelbeTro.Design;
using System.Windows.Forms;
using PelbeTro.Controls;
using PelbeTro.Photos;
using System.Windows.Media.Animation;
using PelbeTro.Project.Design.Entities;
using System.Windows.Controls.Primitives;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Project;

namespace PelbeTro.Comic
{
  public partial class ExportDialog : System.Windows.Window
  {
    /// <summary>
    /// Written only in ok_Click, so cancelling leaves the previous choice in place.
    /// </summary>
    static bool s_compressedZip = false;
    public ExportDialog()
    {
      InitializeComponent();

      Icon = Infos.IconWindow;
      outputFolder.Text = s_outputFolder;
      filename.Text = s_filename;
      compressedZip.IsChecked = s_compressedZip;
      UpdateOK();
    }

    private void ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      s_outputFolder = outputFolder.Text;
      s_filename = filename.Text;
      s_compressedZip = compressedZip.IsChecked.Value;
      DialogResult = true;
    }

    private void cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      DialogResult = false;
    }
    private void browse_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      FolderBrowserDialog dlg = new FolderBrowserDialog();
      // Opens the browser at the typed folder when there is one.
      if (outputFolder.Text.Length > 0)
        dlg.SelectedPath = outputFolder.Text;
      if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        outputFolder.Text = dlg.SelectedPath;
        UpdateOK();
      }
    }
    private void UpdateOK()
    {
      // Directory.Exists is checked again on each call, so a folder deleted after it was chosen
      // disables OK at the next update.
      ok.IsEnabled = outputFolder.Text.Length > 0 && filename.Text.Length > 0 && Directory.Exists(outputFolder.Text);
    }

    private void filename_TextChanged(object sender, TextChangedEventArgs e)
    {
      UpdateOK();
    }

    private void outputFolder_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
      // Marking the input handled drops the whole typed chunk if it contains any invalid path
      // character.
      if (e.Text.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
        e.Handled = true;
    }

    private void filename_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
      if (e.Text.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
        e.Handled = true;
    }


    /// <summary>
    /// The empty defaults keep OK disabled the first time the dialog opens.
    /// </summary>
    private static string s_outputFolder = "";
    private static string s_filename = "";
  }
}
