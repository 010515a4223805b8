using System;
using System.Globalization;
using System.Windows;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Writes values to text and reads them back in the invariant culture, so that files saved
    /// under one culture open under any other.
    /// </summary>
    public static class ConverterHelper
    {
        /// <summary>
        /// Writes a number in the invariant culture, with all its precision.
        /// </summary>
        public static string ToString(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a number written by <see cref="ToString(double)"/>, or written in a culture whose
        /// decimal separator is a comma (the document's soundtrack times).
        /// </summary>
        public static double ParseDouble(string text)
        {
            return double.Parse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes a thickness as "left,top,right,bottom" in the invariant culture.
        /// </summary>
        public static string ToString(Thickness thickness)
        {
            return ToString(thickness.Left) + "," + ToString(thickness.Top) + "," + ToString(thickness.Right) + "," + ToString(thickness.Bottom);
        }

        /// <summary>
        /// Reads a thickness written by <see cref="ToString(Thickness)"/>; a single number gives a
        /// uniform thickness.
        /// </summary>
        public static Thickness ParseThickness(string text)
        {
            string[] parts = text.Split(',');
            if (parts.Length == 1)
                return new Thickness(ParseDouble(parts[0]));
            return new Thickness(ParseDouble(parts[0]), ParseDouble(parts[1]), ParseDouble(parts[2]), ParseDouble(parts[3]));
        }
    }
}
