using System;

namespace PelbeTro.Controls.Dialogs
{
    /// <summary>
    /// One choice of a file dialog's filter: the text the user sees and the patterns it matches,
    /// such as "JPEG (*.jpg;*.jpeg)" and "*.jpg;*.jpeg".
    /// </summary>
    public class FilterEntry
    {
        private string _description;
        private string _extensions;

        /// <summary>
        /// Creates an entry from its shown text and its semicolon-separated patterns.
        /// </summary>
        public FilterEntry(string description, string extensions)
        {
            _description = description;
            _extensions = extensions;
        }

        /// <summary>
        /// Returns the entry in the "text|patterns" form of a Win32 dialog filter.
        /// </summary>
        public override string ToString()
        {
            return _description + "|" + _extensions;
        }
    }
}
