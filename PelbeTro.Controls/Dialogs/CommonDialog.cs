using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;

namespace PelbeTro.Controls.Dialogs
{
    /// <summary>
    /// Open and save file dialog that takes its filter as a list of <see cref="FilterEntry"/> and
    /// hands on to the dialogs of Microsoft.Win32.
    /// </summary>
    public class CommonDialog
    {
        private List<FilterEntry> _filter = new List<FilterEntry>();
        private string _fileName = "";

        /// <summary>
        /// Gets or sets the file types offered, the first one being selected.
        /// </summary>
        public List<FilterEntry> Filter
        {
            get { return _filter; }
            set { _filter = value; }
        }

        /// <summary>
        /// Gets or sets the chosen path: the name proposed before the dialog opens, and an empty
        /// string once the user cancels.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value == null ? "" : value; }
        }

        /// <summary>
        /// Shows the save dialog over owner and returns whether the user chose a file, which is
        /// then in <see cref="FileName"/>.
        /// </summary>
        public bool ShowSave(Window owner)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.OverwritePrompt = true;
            dialog.AddExtension = true;
            if (_filter != null && _filter.Count > 0)
            {
                dialog.Filter = string.Join("|", _filter.ConvertAll<string>(delegate(FilterEntry entry) { return entry.ToString(); }).ToArray());
            }
            dialog.FileName = _fileName;
            if (dialog.ShowDialog(owner) == true)
            {
                _fileName = dialog.FileName;
                return true;
            }
            _fileName = "";
            return false;
        }
    }
}
