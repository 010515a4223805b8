using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A combo box of the installed font families (FontFamily items), sorted by name.
    /// </summary>
    public class FontComboBox : ComboBox
    {
        public FontComboBox()
        {
            List<FontFamily> families = new List<FontFamily>(Fonts.SystemFontFamilies);
            families.Sort(delegate(FontFamily a, FontFamily b) { return string.Compare(a.Source, b.Source); });
            DisplayMemberPath = "Source";
            ItemsSource = families;
        }
    }
}
