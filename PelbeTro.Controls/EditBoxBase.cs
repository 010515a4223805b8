using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A text field with a drag handle (a Panner) beside it, the base of the value boxes. Dragging
    /// the handle raises DragStarted, DragDelta and DragCompleted; text typed in the field is
    /// committed by Return or when the field loses the keyboard focus, and Escape restores Text.
    /// </summary>
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    public class EditBoxBase : Control
    {
        private TextBox _textBox;
        private bool _isMixed;

        static EditBoxBase()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EditBoxBase), new FrameworkPropertyMetadata(typeof(EditBoxBase)));
        }

        #region Text
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(EditBoxBase), new FrameworkPropertyMetadata("", OnTextChanged));

        /// <summary>
        /// The text shown in the field.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EditBoxBase box = (EditBoxBase)d;
            if (box._textBox != null)
                box._textBox.Text = (string)e.NewValue;
        }
        #endregion

        #region Drag events
        public static readonly RoutedEvent DragStartedEvent = Thumb.DragStartedEvent.AddOwner(typeof(EditBoxBase));
        public static readonly RoutedEvent DragDeltaEvent = Thumb.DragDeltaEvent.AddOwner(typeof(EditBoxBase));
        public static readonly RoutedEvent DragCompletedEvent = Thumb.DragCompletedEvent.AddOwner(typeof(EditBoxBase));

        /// <summary>
        /// The drag handle was pressed.
        /// </summary>
        public event DragStartedEventHandler DragStarted
        {
            add { AddHandler(DragStartedEvent, value); }
            remove { RemoveHandler(DragStartedEvent, value); }
        }

        /// <summary>
        /// The drag handle moved; the change is the move since the previous DragDelta.
        /// </summary>
        public event DragDeltaEventHandler DragDelta
        {
            add { AddHandler(DragDeltaEvent, value); }
            remove { RemoveHandler(DragDeltaEvent, value); }
        }

        /// <summary>
        /// The drag handle was released.
        /// </summary>
        public event DragCompletedEventHandler DragCompleted
        {
            add { AddHandler(DragCompletedEvent, value); }
            remove { RemoveHandler(DragCompletedEvent, value); }
        }
        #endregion

        /// <summary>
        /// True when the box stands for several differing values: the field is then empty until
        /// the user sets a value.
        /// </summary>
        public bool IsMixed
        {
            get { return _isMixed; }
            set
            {
                _isMixed = value;
                UpdateText();
            }
        }

        /// <summary>
        /// Shows the value of the box as Text; the plain box has none.
        /// </summary>
        protected virtual void UpdateText()
        {
        }

        /// <summary>
        /// The text field of the template; null until the template is applied.
        /// </summary>
        protected TextBox TextField
        {
            get { return _textBox; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_textBox != null)
            {
                _textBox.KeyDown -= TextBox_KeyDown;
                _textBox.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
            }
            _textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (_textBox != null)
            {
                _textBox.Text = Text;
                _textBox.KeyDown += TextBox_KeyDown;
                _textBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Commit();
                _textBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _textBox.Text = Text;
                e.Handled = true;
            }
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Commit();
        }

        /// <summary>
        /// Hands the typed text on, then shows Text again, so text that was not taken disappears.
        /// </summary>
        private void Commit()
        {
            if (_textBox.Text != Text)
                OnTextEntered(_textBox.Text);
            _textBox.Text = Text;
        }

        /// <summary>
        /// Called with the text the user committed; the plain box keeps it as Text, the value boxes
        /// read a value from it.
        /// </summary>
        protected virtual void OnTextEntered(string text)
        {
            Text = text;
        }
    }
}
