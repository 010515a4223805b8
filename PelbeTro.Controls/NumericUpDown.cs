/*
 * Holds a whole-number Value that coercion keeps within Minimum..Maximum, and shows it in the base
 * class's text field. Each change of Value refreshes the text and raises the bubbling
 * ValueChanged. The user changes it in three ways: the template's up and down buttons, the Up/Down
 * keys, and text committed through the base class's OnTextEntered. All three go through
 * SetValueFromUser, which uses SetCurrentValue so a binding on Value is kept. Changing Minimum or
 * Maximum coerces Value again.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A box for a whole number with up and down buttons (and the Up/Down keys), each press one
    /// step. Value stays within Minimum..Maximum (by default 0 and up); typed text that is not a
    /// number leaves it as it was, a fraction is rounded.
    /// </summary>
    [TemplatePart(Name = "PART_Up", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Down", Type = typeof(ButtonBase))]
    public class NumericUpDown : EditBoxBase
    {

        static NumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }

        public NumericUpDown()
        {
            UpdateText();
        }

        #region Value
        /// <summary>
        /// BindsTwoWayByDefault makes a plain binding on Value write the user's changes back to its
        /// source without setting a mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<int>), typeof(NumericUpDown));

        /// <summary>
        /// The number, always within Minimum..Maximum.
        /// </summary>
        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Raised each time Value changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<int> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown box = (NumericUpDown)d;
            box.UpdateText();
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<int>((int)e.OldValue, (int)e.NewValue, ValueChangedEvent));
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            NumericUpDown box = (NumericUpDown)d;
            // Value reads the coerced result, not the number that was set; the cast back to int is
            // needed because the property holds an int.
            return (int)ValueRules.Clamp((int)value, box.Minimum, box.Maximum);
        }
        #endregion

        #region Minimum, Maximum
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(int), typeof(NumericUpDown), new FrameworkPropertyMetadata(0, OnRangeChanged));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(int), typeof(NumericUpDown), new FrameworkPropertyMetadata(int.MaxValue, OnRangeChanged));

        /// <summary>
        /// The smallest value.
        /// </summary>
        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        /// The largest value.
        /// </summary>
        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Re-coercing means a Value left outside a narrowed range is pulled in at once. Any
            // change this makes runs OnValueChanged, so the text and ValueChanged follow it.
            d.CoerceValue(ValueProperty);
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ButtonBase up = GetTemplateChild("PART_Up") as ButtonBase;
            ButtonBase down = GetTemplateChild("PART_Down") as ButtonBase;
            if (up != null)
                up.Click += delegate { SetValueFromUser(Value + 1); };
            if (down != null)
                down.Click += delegate { SetValueFromUser(Value - 1); };
        }

        protected override void OnTextEntered(string text)
        {
            double value;
            // Rounding and clamping happen on the double before the int cast, so a typed 1e12
            // becomes Maximum instead of going through an out-of-range cast. Math.Round rounds
            // halves to even by default: 2.5 gives 2 and 3.5 gives 4.
            if (ValueRules.TryParse(text, "", out value))
                SetValueFromUser((int)ValueRules.Clamp(System.Math.Round(value), Minimum, Maximum));
            else
                UpdateText();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Handling the arrow keys in the preview pass keeps them from the text field. Marking
            // them handled stops the event from going on to the field.
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                SetValueFromUser(Value + (e.Key == Key.Up ? 1 : -1));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets Value without removing its binding; a mixed box raises ValueChanged even when the
        /// value stays, so that every item it stands for gets it.
        /// </summary>
        private void SetValueFromUser(int value)
        {
            // IsMixed is read before it is cleared, because its setter calls UpdateText at once.
            bool wasMixed = IsMixed;
            int old = Value;
            IsMixed = false;
            SetCurrentValue(ValueProperty, value);
            // SetCurrentValue raises no change when the value stays the same, so the event is
            // raised here by hand. For example, a mixed box holding Value 5 where the user types 5
            // still sends ValueChanged(5, 5).
            if (wasMixed && Value == old)
                RaiseEvent(new RoutedPropertyChangedEventArgs<int>(old, old, ValueChangedEvent));
            UpdateText();
        }

        protected override void UpdateText()
        {
            // A mixed box shows an empty field. Otherwise the format "0" writes the whole number
            // with no suffix.
            Text = IsMixed ? "" : ValueRules.Format(Value, "0", "");
        }
    }
}
