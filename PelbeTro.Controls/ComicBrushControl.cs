using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Edits a Brush with a ComicColorPicker: picking a color sets Brush to a solid brush of it and
    /// raises BrushChanged.
    /// </summary>
    public class ComicBrushControl : Control
    {
        static ComicBrushControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ComicBrushControl), new FrameworkPropertyMetadata(typeof(ComicBrushControl)));
        }

        public static readonly DependencyProperty BrushProperty =
            DependencyProperty.Register("Brush", typeof(Brush), typeof(ComicBrushControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBrushChanged));
        public static readonly RoutedEvent BrushChangedEvent =
            EventManager.RegisterRoutedEvent("BrushChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Brush>), typeof(ComicBrushControl));

        /// <summary>
        /// The brush edited.
        /// </summary>
        public Brush Brush
        {
            get { return (Brush)GetValue(BrushProperty); }
            set { SetValue(BrushProperty, value); }
        }

        /// <summary>
        /// Raised each time Brush changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<Brush> BrushChanged
        {
            add { AddHandler(BrushChangedEvent, value); }
            remove { RemoveHandler(BrushChangedEvent, value); }
        }

        private static void OnBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ComicBrushControl)d).RaiseEvent(new RoutedPropertyChangedEventArgs<Brush>((Brush)e.OldValue, (Brush)e.NewValue, BrushChangedEvent));
        }
    }
}
