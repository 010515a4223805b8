/*
 * Keeps the multiple selection of the three flag items and the combined FontStyleEnh value in
 * step, in both directions. A click changes the selection, which is folded into the value, and a
 * value set from outside rebuilds the selection. The _updating flag stops each direction from
 * setting off the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Bold, italic and underline side by side, each switched on and off by a click; FontStyleEnh
    /// holds the styles switched on.
    /// </summary>
    public class FontStyleControl : ListBox
    {
        /// <summary>
        /// True while one side is being copied to the other: the selection handler then returns
        /// early, and the property callback skips rebuilding the selection.
        /// </summary>
        private bool _updating;

        public FontStyleControl()
        {
            // Multiple mode lets a click switch one item without clearing the others.
            SelectionMode = SelectionMode.Multiple;
            ItemsPanel = TextAlignmentControl.HorizontalPanel();
            ItemsSource = new FontStyleEnh[] { FontStyleEnh.Bold, FontStyleEnh.Italic, FontStyleEnh.Underline };
        }

        public static readonly DependencyProperty FontStyleEnhProperty =
            DependencyProperty.Register("FontStyleEnh", typeof(FontStyleEnh), typeof(FontStyleControl), new FrameworkPropertyMetadata((FontStyleEnh)0, OnFontStyleEnhChanged));
        public static readonly RoutedEvent FontStyleEnhChangedEvent =
            EventManager.RegisterRoutedEvent("FontStyleEnhChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<FontStyleEnh>), typeof(FontStyleControl));

        /// <summary>
        /// The styles switched on.
        /// </summary>
        public FontStyleEnh FontStyleEnh
        {
            get { return (FontStyleEnh)GetValue(FontStyleEnhProperty); }
            set { SetValue(FontStyleEnhProperty, value); }
        }

        /// <summary>
        /// Raised each time FontStyleEnh changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<FontStyleEnh> FontStyleEnhChanged
        {
            add { AddHandler(FontStyleEnhChangedEvent, value); }
            remove { RemoveHandler(FontStyleEnhChangedEvent, value); }
        }

        private static void OnFontStyleEnhChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FontStyleControl control = (FontStyleControl)d;
            if (!control._updating)
            {
                control._updating = true;
                // For example, Bold | Underline (5) selects the Bold and Underline items; bits
                // that match no item select nothing and are dropped by the next click.
                control.SelectedItems.Clear();
                foreach (FontStyleEnh style in control.Items)
                    if ((control.FontStyleEnh & style) != 0)
                        control.SelectedItems.Add(style);
                control._updating = false;
            }
            // Raised in both directions, including when the change came from a click.
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<FontStyleEnh>((FontStyleEnh)e.OldValue, (FontStyleEnh)e.NewValue, FontStyleEnhChangedEvent));
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (_updating)
                return;
            FontStyleEnh styles = 0;
            foreach (FontStyleEnh style in SelectedItems)
                styles |= style;
            _updating = true;
            // SetCurrentValue leaves a binding on FontStyleEnh in place; with Bold and Italic
            // selected, the value becomes 3.
            SetCurrentValue(FontStyleEnhProperty, styles);
            _updating = false;
        }
    }
}
