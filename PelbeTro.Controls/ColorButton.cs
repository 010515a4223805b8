using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A button that shows Color; clicking it opens a ComicColorPicker that edits Color.
    /// </summary>
    public class ColorButton : Control
    {
        static ColorButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorButton), new FrameworkPropertyMetadata(typeof(ColorButton)));
        }

        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Color), typeof(ColorButton),
            new FrameworkPropertyMetadata(System.Windows.Media.Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// The color shown and edited.
        /// </summary>
        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }
    }
}
