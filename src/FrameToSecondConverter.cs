using System;
using System.Windows.Data;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Colors;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Bridges a frame count in the view model and a seconds value in the editor, using
    /// Animation.FramesPerSecond as the rate.
    /// </summary>
    public class FrameToSecondConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((int)value).ToDouble()/Animation.FramesPerSecond;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Rounds to the nearest whole frame, so a seconds value between frames snaps to one
            // frame.
            return (int)System.Math.Round((double)value*Animation.FramesPerSecond);
        }
    }
}
