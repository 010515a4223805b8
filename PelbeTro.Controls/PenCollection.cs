using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// The pens a lettering is outlined with, outermost first, as PenListBox edits them; it saves
    /// to and loads from XAML.
    /// </summary>
    public class PenCollection : ObservableCollection<Pen>
    {
        public PenCollection()
        {
        }

        public PenCollection(IEnumerable<Pen> pens)
            : base(pens)
        {
        }
    }
}
