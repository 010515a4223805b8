using System.Windows;
using System.Windows.Controls.Primitives;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A toggle button drawn as a rounded rectangle (template part "rectangle") behind a border
    /// (part "border") that holds the Content; checked, the rectangle is highlighted.
    /// </summary>
    public class ImageToggleButton : ToggleButton
    {
        static ImageToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageToggleButton), new FrameworkPropertyMetadata(typeof(ImageToggleButton)));
        }
    }
}
