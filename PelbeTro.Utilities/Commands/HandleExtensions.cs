using System;
using System.Windows;
using PelbeTro.Utilities.Extensions;

namespace PelbeTro.Utilities.Commands
{
    /// <summary>
    /// The grab handles by which the resize commands drag a rectangle, numbered as the numeric
    /// keypad: 7 8 9 along the top, 4 and 6 the middles of the sides, 1 2 3 along the bottom,
    /// 5 the centre.
    /// </summary>
    public static class HandleExtensions
    {
        private static readonly int[] s_hitOrder = { 1, 3, 7, 9, 2, 4, 6, 8 };

        /// <summary>
        /// Returns the position of the handle <paramref name="handle"/> (1 to 9).
        /// </summary>
        public static Point GetHandle(this Rect rect, int handle)
        {
            int column = (handle - 1) % 3;
            int row = 2 - (handle - 1) / 3;
            return new Point(rect.X + column * rect.Width / 2, rect.Y + row * rect.Height / 2);
        }

        /// <summary>
        /// Returns the handle closer than <paramref name="tolerance"/> to
        /// <paramref name="point"/>, corners first, or -1 when there is none. The centre is no
        /// handle.
        /// </summary>
        public static int GetHandle(this Rect rect, Point point, double tolerance)
        {
            foreach (int handle in s_hitOrder)
            {
                if (point.Distance(rect.GetHandle(handle)) < tolerance)
                    return handle;
            }
            return -1;
        }
    }
}
