using System;

namespace PelbeTro.Utilities.Extensions
{
    /// <summary>
    /// Comparison of numbers within rounding errors.
    /// </summary>
    public static class NumberExtensions
    {
        /// <summary>
        /// Whether two numbers are equal but for rounding errors: their difference is within a
        /// few units of the last place of their size (plus 10, so that numbers near zero compare
        /// on an absolute scale).
        /// </summary>
        public static bool IsClose(this double value, double other)
        {
            if (value == other)
                return true;
            double epsilon = (System.Math.Abs(value) + System.Math.Abs(other) + 10.0) * 2.2204460492503131e-016;
            double delta = value - other;
            return -epsilon < delta && epsilon > delta;
        }
    }
}
