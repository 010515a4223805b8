using System;
using System.Windows;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Utilities.Extensions
{
    /// <summary>
    /// Point extensions.
    /// </summary>
    public static class PointExtensions
    {
        /// <summary>
        /// Returns the distance between two points.
        /// </summary>
        public static double Distance(this Point point, Point other)
        {
            return (point - other).Length;
        }

        /// <summary>
        /// Returns the square of the distance between two points, to compare distances cheaply.
        /// </summary>
        public static double DistanceSquared(this Point point, Point other)
        {
            return (point - other).LengthSquared;
        }

        /// <summary>
        /// Returns the square of half side <paramref name="radius"/> centred on the point.
        /// </summary>
        public static Rect FromCenterRadius(this Point center, double radius)
        {
            return RectHelper.FromCenterRadius(center, radius);
        }
    }
}
