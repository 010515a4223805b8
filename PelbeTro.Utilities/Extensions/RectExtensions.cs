using System;
using System.Windows;

namespace PelbeTro.Utilities.Extensions
{
    /// <summary>
    /// The centre and the middles of the sides of a rectangle.
    /// </summary>
    public static class RectExtensions
    {
        /// <summary>
        /// Returns the centre.
        /// </summary>
        public static Point Center(this Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        /// <summary>
        /// Returns the middle of the top side.
        /// </summary>
        public static Point TopCenter(this Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Top);
        }

        /// <summary>
        /// Returns the middle of the bottom side.
        /// </summary>
        public static Point BottomCenter(this Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Bottom);
        }

        /// <summary>
        /// Returns the middle of the left side.
        /// </summary>
        public static Point MiddleLeft(this Rect rect)
        {
            return new Point(rect.Left, rect.Y + rect.Height / 2);
        }

        /// <summary>
        /// Returns the middle of the right side.
        /// </summary>
        public static Point MiddleRight(this Rect rect)
        {
            return new Point(rect.Right, rect.Y + rect.Height / 2);
        }
    }
}
