/*
 * Builds one editor control from a kind name and binds it both ways to a named property of a
 * source object. The switch picks the control type and its target dependency property, and sets
 * limits or items where that kind needs them. A single shared binding call then joins source and
 * control. An unrecognised kind returns before any binding is made.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Makes the editor of a plug-in or entity option from its kind, as its Argument attribute
    /// names it, bound both ways to the option's property.
    /// </summary>
    public static class ControlHelper
    {
        /// <summary>
        /// Returns the editor of kind <paramref name="controlType"/> ("NumericBox", "DistanceBox",
        /// "AngleBox", "PercentBox", "TimeBox", "Slider", "NumericUpDown", "CheckBox", "ColorBox",
        /// "BrushBox", "SeedButton", "FontComboBox", "StrokeComboBox" (the values of an enum),
        /// "TextAlignmentControl", "FontStyleControl", "PenListBox") bound to the property
        /// <paramref name="propertyName"/> of <paramref name="source"/>; the numeric ones keep
        /// within <paramref name="minimum"/> and <paramref name="maximum"/>. Null for another kind.
        /// </summary>
        public static FrameworkElement CreateControl(DependencyObject source, string propertyName, string controlType, double minimum, double maximum)
        {
            FrameworkElement control;
            DependencyProperty target;
            switch (controlType)
            {
                // All six kinds share one branch; "NumericBox" and "Slider" both fall to the plain
                // NumericBox case.
                case "NumericBox":
                case "DistanceBox":
                case "AngleBox":
                case "PercentBox":
                case "TimeBox":
                case "Slider":
                    NumericBox box;
                    if (controlType == "DistanceBox")
                        box = new DistanceBox();
                    else if (controlType == "AngleBox")
                        box = new AngleBox();
                    else if (controlType == "PercentBox")
                        box = new PercentBox();
                    else if (controlType == "TimeBox")
                        box = new TimeBox();
                    else
                        box = new NumericBox();
                    // The limits are set before the binding is made below.
                    box.Minimum = minimum;
                    box.Maximum = maximum;
                    control = box;
                    target = NumericBox.ValueProperty;
                    break;
                case "NumericUpDown":
                    NumericUpDown upDown = new NumericUpDown();
                    // NumericUpDown takes int limits, so the double limits pass through ToInt,
                    // which clamps before truncating.
                    upDown.Minimum = ToInt(minimum);
                    upDown.Maximum = ToInt(maximum);
                    control = upDown;
                    target = NumericUpDown.ValueProperty;
                    break;
                case "CheckBox":
                    control = new CheckBox();
                    target = ToggleButton.IsCheckedProperty;
                    break;
                case "ColorBox":
                // "ColorButtonSlider" is accepted as another name for the same ColorButton editor.
                case "ColorButtonSlider":
                    control = new ColorButton();
                    target = ColorButton.ColorProperty;
                    break;
                case "BrushBox":
                    control = new ComicBrushControl();
                    target = ComicBrushControl.BrushProperty;
                    break;
                case "SeedButton":
                    control = new SeedButton();
                    target = SeedButton.ValueProperty;
                    break;
                case "FontComboBox":
                    control = new FontComboBox();
                    target = Selector.SelectedValueProperty;
                    break;
                case "StrokeComboBox":
                    ComboBox comboBox = new ComboBox();
                    // The enum values fill the list only when the lookup finds a property of enum
                    // type; otherwise the combo box is created with no items but is still bound.
                    DependencyProperty property = source.GetDependencyProperty(propertyName, true);
                    if (property != null && property.PropertyType.IsEnum)
                        comboBox.ItemsSource = Enum.GetValues(property.PropertyType);
                    control = comboBox;
                    target = Selector.SelectedValueProperty;
                    break;
                case "TextAlignmentControl":
                    control = new TextAlignmentControl();
                    target = TextAlignmentControl.TextAlignmentProperty;
                    break;
                case "FontStyleControl":
                    control = new FontStyleControl();
                    target = FontStyleControl.FontStyleEnhProperty;
                    break;
                case "PenListBox":
                    control = new PenListBox();
                    target = PenListBox.ValueProperty;
                    break;
                // Unknown kinds leave without a binding, so callers must handle null.
                default:
                    return null;
            }
            // One binding call serves every kind, using the target property the switch chose.
            BindingHelper.SetBinding(propertyName, source, control, target, BindingMode.TwoWay);
            return control;
        }

        private static int ToInt(double value)
        {
            // Clamping first keeps the cast in range, because a double beyond the int range does
            // not convert to a defined int. For example, 1e12 gives 2147483647, -1e12 gives
            // int.MinValue, and 3.9 truncates to 3.
            return (int)System.Math.Max(int.MinValue, System.Math.Min(int.MaxValue, value));
        }
    }
}
