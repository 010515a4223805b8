using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PelbeTro.Controls.Converters
{
    /// <summary>
    /// Lets a color control edit a Brush: a solid brush gives its color, a gradient its first stop's
    /// color, anything else transparent; back, a color gives a new solid brush.
    /// </summary>
    public class BrushToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            SolidColorBrush solid = value as SolidColorBrush;
            if (solid != null)
                return solid.Color;
            GradientBrush gradient = value as GradientBrush;
            if (gradient != null && gradient.GradientStops.Count > 0)
                return gradient.GradientStops[0].Color;
            return System.Windows.Media.Colors.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new SolidColorBrush((Color)value);
        }
    }
}
