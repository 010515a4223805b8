/*
 * Draws a non-negative random int into the Value dependency property on each click and reports
 * every change through the bubbling ValueChanged routed event. OnClick lets the base class do its
 * click work first and then assigns Value. The property's change callback turns the old and new
 * values into RoutedPropertyChangedEventArgs, so setting Value from code or a binding raises the
 * event too.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A button that draws a new random seed into Value each time it is clicked.
    /// </summary>
    public class SeedButton : Button
    {
        /// <summary>
        /// One generator is shared by every SeedButton; Next() yields values from 0 up to
        /// Int32.MaxValue - 1.
        /// </summary>
        private static Random s_random = new Random();

        public SeedButton()
        {
            Content = "Random";
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(SeedButton), new FrameworkPropertyMetadata(0, OnValueChanged));
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<int>), typeof(SeedButton));

        /// <summary>
        /// The seed last drawn.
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
            ((SeedButton)d).RaiseEvent(new RoutedPropertyChangedEventArgs<int>((int)e.OldValue, (int)e.NewValue, ValueChangedEvent));
        }

        protected override void OnClick()
        {
            base.OnClick();
            // If the number drawn equals the current Value, WPF sees no change and ValueChanged is
            // not raised.
            Value = s_random.Next();
        }
    }
}
