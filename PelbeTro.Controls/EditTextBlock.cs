/*
 * Switches between showing the text and editing it through IsEditing, which every path sets: a
 * double click turns it on, while committed text, Escape or focus leaving the control turn it off.
 * Turning it on moves the keyboard focus into the template's text field and selects its text, and
 * each change raises IsEditingChanged. Committing and restoring the text stay in EditBoxBase,
 * whose handlers on the text field run before these reach the control.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A text that turns into a text field for editing: a double click (or setting IsEditing)
    /// starts, Return or leaving the field keeps the typed text and ends, Escape ends without it.
    /// </summary>
    public class EditTextBlock : EditBoxBase
    {
        static EditTextBlock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EditTextBlock), new FrameworkPropertyMetadata(typeof(EditTextBlock)));
        }

        public EditTextBlock()
        {
            // Registered with handledEventsToo, because the base class marks Escape as handled on
            // the text field, and an ordinary handler would then never see it.
            AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDownHandled), true);
        }

        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditTextBlock), new FrameworkPropertyMetadata(false, OnIsEditingChanged));
        public static readonly RoutedEvent IsEditingChangedEvent =
            EventManager.RegisterRoutedEvent("IsEditingChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<bool>), typeof(EditTextBlock));

        /// <summary>
        /// Whether the text field is shown.
        /// </summary>
        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

        /// <summary>
        /// Raised when editing starts or ends.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<bool> IsEditingChanged
        {
            add { AddHandler(IsEditingChangedEvent, value); }
            remove { RemoveHandler(IsEditingChangedEvent, value); }
        }

        private static void OnIsEditingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EditTextBlock block = (EditTextBlock)d;
            if ((bool)e.NewValue && block.TextField != null)
            {
                // Focus and selection are posted to the dispatcher at Input priority rather than
                // done inside the callback; before the template is applied TextField is null, and
                // only the event is raised.
                block.Dispatcher.BeginInvoke(DispatcherPriority.Input, (DispatcherOperationCallback)delegate
                {
                    block.TextField.Focus();
                    block.TextField.SelectAll();
                    return null;
                }, null);
            }
            block.RaiseEvent(new RoutedPropertyChangedEventArgs<bool>((bool)e.OldValue, (bool)e.NewValue, IsEditingChangedEvent));
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            IsEditing = true;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // The text field's own handler commits the typed text as the event passes it, before
            // the event bubbles up to here.
            IsEditing = false;
        }

        protected override void OnTextEntered(string text)
        {
            base.OnTextEntered(text);
            IsEditing = false;
        }

        private void OnKeyDownHandled(object sender, KeyEventArgs e)
        {
            // By now the base class has already put Text back into the field, so ending editing
            // here drops the typed text.
            if (e.Key == Key.Escape)
                IsEditing = false;
        }
    }
}
