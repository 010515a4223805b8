using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Edits a PenCollection: a list of the pens, buttons to add a pen and remove the selected one,
    /// and the thickness and color of the selected pen. Each edit sets Value to a new collection,
    /// so the owner gets ValueChanged.
    /// </summary>
    [TemplatePart(Name = "PART_List", Type = typeof(Selector))]
    [TemplatePart(Name = "PART_Add", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Remove", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Thickness", Type = typeof(NumericBox))]
    [TemplatePart(Name = "PART_Color", Type = typeof(ColorButton))]
    public class PenListBox : Control
    {
        private Selector _list;
        private NumericBox _thickness;
        private ColorButton _color;
        private bool _updating;

        static PenListBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PenListBox), new FrameworkPropertyMetadata(typeof(PenListBox)));
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(PenCollection), typeof(PenListBox), new FrameworkPropertyMetadata(null, OnValueChanged));
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<PenCollection>), typeof(PenListBox));

        /// <summary>
        /// The pens edited.
        /// </summary>
        public PenCollection Value
        {
            get { return (PenCollection)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Raised each time Value changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<PenCollection> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PenListBox)d).RaiseEvent(new RoutedPropertyChangedEventArgs<PenCollection>((PenCollection)e.OldValue, (PenCollection)e.NewValue, ValueChangedEvent));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _list = GetTemplateChild("PART_List") as Selector;
            _thickness = GetTemplateChild("PART_Thickness") as NumericBox;
            _color = GetTemplateChild("PART_Color") as ColorButton;
            ButtonBase add = GetTemplateChild("PART_Add") as ButtonBase;
            ButtonBase remove = GetTemplateChild("PART_Remove") as ButtonBase;
            if (_list == null || _thickness == null || _color == null || add == null || remove == null)
                return;
            _list.SelectionChanged += delegate { ShowSelected(); };
            add.Click += delegate { Edit(-1, new Pen(Brushes.Black, 1)); };
            remove.Click += delegate
            {
                if (_list.SelectedIndex >= 0)
                    Edit(_list.SelectedIndex, null);
            };
            _thickness.ValueChanged += delegate { EditSelected(); };
            DependencyPropertyDescriptor.FromProperty(ColorButton.ColorProperty, typeof(ColorButton)).AddValueChanged(_color, delegate { EditSelected(); });
            ShowSelected();
        }

        /// <summary>
        /// Shows the thickness and color of the selected pen.
        /// </summary>
        private void ShowSelected()
        {
            Pen pen = _list.SelectedItem as Pen;
            _thickness.IsEnabled = _color.IsEnabled = pen != null;
            if (pen == null)
                return;
            _updating = true;
            _thickness.Value = pen.Thickness;
            SolidColorBrush brush = pen.Brush as SolidColorBrush;
            _color.Color = brush != null ? brush.Color : System.Windows.Media.Colors.Black;
            _updating = false;
        }

        private void EditSelected()
        {
            if (!_updating && _list.SelectedIndex >= 0)
                Edit(_list.SelectedIndex, new Pen(new SolidColorBrush(_color.Color), _thickness.Value));
        }

        /// <summary>
        /// Sets Value to a copy with the pen at index replaced by pen; index -1 adds pen at the end,
        /// a null pen removes the one at index.
        /// </summary>
        private void Edit(int index, Pen pen)
        {
            PenCollection pens = Value != null ? new PenCollection(Value) : new PenCollection();
            if (index < 0)
            {
                pens.Add(pen);
                index = pens.Count - 1;
            }
            else if (pen == null)
            {
                pens.RemoveAt(index);
                index = System.Math.Min(index, pens.Count - 1);
            }
            else
                pens[index] = pen;
            Value = pens;
            _list.SelectedIndex = index;
        }
    }
}
