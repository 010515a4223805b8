using System;
using System.Windows;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Rectangle helpers.
    /// </summary>
    public static class RectHelper
    {
        /// <summary>
        /// Returns the square of half side <paramref name="radius"/> centred on
        /// <paramref name="center"/>, as a grab handle is drawn.
        /// </summary>
        public static Rect FromCenterRadius(Point center, double radius)
        {
            return new Rect(center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
        }
    }
}
