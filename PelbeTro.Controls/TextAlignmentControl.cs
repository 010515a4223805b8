/*
 * Offers the four TextAlignment values as a horizontal ListBox and keeps the selection and the
 * TextAlignment dependency property in step both ways. A change of the property selects the
 * matching item, and a user selection writes the property with SetCurrentValue. The shared
 * _updating flag stops each direction from bouncing back into the other. TextAlignmentChanged is
 * raised for every property change, whichever side it came from.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// The four text alignments side by side, one of them chosen: TextAlignment.
    /// </summary>
    public class TextAlignmentControl : ListBox
    {
        /// <summary>
        /// True while one side of the sync is writing the other, so the echoing callback does not
        /// write back.
        /// </summary>
        private bool _updating;

        public TextAlignmentControl()
        {
            ItemsPanel = HorizontalPanel();
            ItemsSource = new TextAlignment[] { TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Justify };
            // Selects the default, Left, because the property's change callback does not run for
            // its default value.
            SelectedItem = TextAlignment;
        }

        /// <summary>
        /// A panel that sets the items side by side.
        /// </summary>
        internal static ItemsPanelTemplate HorizontalPanel()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return new ItemsPanelTemplate(panel);
        }

        public static readonly DependencyProperty TextAlignmentProperty =
            DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(TextAlignmentControl), new FrameworkPropertyMetadata(TextAlignment.Left, OnTextAlignmentChanged));
        public static readonly RoutedEvent TextAlignmentChangedEvent =
            EventManager.RegisterRoutedEvent("TextAlignmentChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<TextAlignment>), typeof(TextAlignmentControl));

        /// <summary>
        /// The alignment chosen.
        /// </summary>
        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        /// <summary>
        /// Raised each time TextAlignment changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<TextAlignment> TextAlignmentChanged
        {
            add { AddHandler(TextAlignmentChangedEvent, value); }
            remove { RemoveHandler(TextAlignmentChangedEvent, value); }
        }

        private static void OnTextAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextAlignmentControl control = (TextAlignmentControl)d;
            if (!control._updating)
            {
                control._updating = true;
                control.SelectedItem = e.NewValue;
                control._updating = false;
            }
            // Raised outside the guard, so a change started by a click is reported too: clicking
            // Right while Left is chosen gives OldValue Left and NewValue Right.
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<TextAlignment>((TextAlignment)e.OldValue, (TextAlignment)e.NewValue, TextAlignmentChangedEvent));
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // A cleared selection (null) leaves TextAlignment at its last value.
            if (_updating || !(SelectedItem is TextAlignment))
                return;
            _updating = true;
            // SetCurrentValue keeps any binding on TextAlignment in place, where a plain
            // assignment would replace it.
            SetCurrentValue(TextAlignmentProperty, SelectedItem);
            _updating = false;
        }
    }
}
