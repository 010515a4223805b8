using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A box for a number: Value stays within Minimum..Maximum, the drag handle and the Up/Down keys
    /// change it by ValueChange (per pixel, per key press), and typed text that is a number sets it;
    /// other text leaves it as it was. The kinds of box (distance, percent, angle, time) differ in
    /// how they write and read the text.
    /// </summary>
    public class NumericBox : EditBoxBase
    {
        private double _valueChange = 1.0;

        public NumericBox()
        {
            AddHandler(DragDeltaEvent, new DragDeltaEventHandler(OnDragDelta));
            UpdateText();
        }

        #region Value
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(NumericBox),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(NumericBox));

        /// <summary>
        /// The number, always within Minimum..Maximum.
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Raised each time Value changes, by the user or through a binding.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericBox box = (NumericBox)d;
            box.UpdateText();
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, ValueChangedEvent));
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            NumericBox box = (NumericBox)d;
            return ValueRules.Clamp((double)value, box.Minimum, box.Maximum);
        }
        #endregion

        #region Minimum, Maximum
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(NumericBox), new FrameworkPropertyMetadata(-double.MaxValue, OnRangeChanged));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(NumericBox), new FrameworkPropertyMetadata(double.MaxValue, OnRangeChanged));

        /// <summary>
        /// The smallest value.
        /// </summary>
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        /// The largest value.
        /// </summary>
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
        #endregion

        /// <summary>
        /// The change of Value per pixel dragged and per Up/Down key press.
        /// </summary>
        public double ValueChange
        {
            get { return _valueChange; }
            set { _valueChange = value; }
        }

        /// <summary>
        /// Binds Value to the property at path of every source, in mode. While the sources hold
        /// differing values the box is mixed and Value is the first source's; a value set in the
        /// box goes to every source (in a two-way mode).
        /// </summary>
        public void SetMultiBinding(object[] sources, string path, BindingMode mode)
        {
            BindingOperations.ClearBinding(this, ValueProperty);
            IsMixed = false;
            if (sources.Length == 0)
                return;
            MultiBinding binding = new MultiBinding();
            binding.Mode = mode;
            binding.Converter = new MixedConverter(this);
            foreach (object source in sources)
            {
                Binding sourceBinding = new Binding(path);
                sourceBinding.Source = source;
                binding.Bindings.Add(sourceBinding);
            }
            SetBinding(ValueProperty, binding);
        }

        /// <summary>
        /// Writes value as the field shows it.
        /// </summary>
        protected virtual string FormatValue(double value)
        {
            return ValueRules.Format(value, "0.###", "");
        }

        /// <summary>
        /// Reads a value from typed text; false when the text is not a number.
        /// </summary>
        protected virtual bool ParseText(string text, out double value)
        {
            return ValueRules.TryParse(text, "", out value);
        }

        protected override void OnTextEntered(string text)
        {
            double value;
            if (ParseText(text, out value))
                SetValueFromUser(value);
            else
                UpdateText();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                SetValueFromUser(Value + (e.Key == Key.Up ? ValueChange : -ValueChange));
                e.Handled = true;
            }
        }

        private void OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            SetValueFromUser(Value + e.HorizontalChange * ValueChange);
        }

        /// <summary>
        /// Sets Value without removing its binding. A mixed box raises ValueChanged even when the
        /// value stays, so that every item it stands for gets it.
        /// </summary>
        private void SetValueFromUser(double value)
        {
            bool wasMixed = IsMixed;
            double old = Value;
            IsMixed = false;
            SetCurrentValue(ValueProperty, value);
            if (wasMixed && Value == old)
                RaiseEvent(new RoutedPropertyChangedEventArgs<double>(old, old, ValueChangedEvent));
            UpdateText();
        }

        protected override void UpdateText()
        {
            Text = IsMixed ? "" : FormatValue(Value);
        }

        /// <summary>
        /// Joins the values of a multi-binding: the first value, marking the box mixed when the
        /// others differ; back, the box's value for every source.
        /// </summary>
        private class MixedConverter : IMultiValueConverter
        {
            private NumericBox _box;

            public MixedConverter(NumericBox box)
            {
                _box = box;
            }

            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                bool mixed = false;
                for (int i = 1; i < values.Length; i++)
                    mixed |= !object.Equals(values[i], values[0]);
                _box.IsMixed = mixed;
                return values[0] is double ? values[0] : DependencyProperty.UnsetValue;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                object[] values = new object[targetTypes.Length];
                for (int i = 0; i < values.Length; i++)
                    values[i] = value;
                return values;
            }
        }
    }
}
