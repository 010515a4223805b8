using System;

namespace PelbeTro.Colors
{
    /// <summary>
    /// Integer extensions for the colour and frame arithmetic.
    /// </summary>
    public static class Int32Extensions
    {
        /// <summary>
        /// Returns the integer as a double, for divisions that must not truncate.
        /// </summary>
        public static double ToDouble(this int value)
        {
            return value;
        }
    }
}
