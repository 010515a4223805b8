using System;
using System.Globalization;

namespace PelbeTro.Utilities
{
    /// <summary>
    /// Length units: "idu" (device independent unit, 1/96 inch, as "px"), "in", "cm", "mm" and
    /// "pt" (1/72 inch).
    /// </summary>
    public static class Unit
    {
        /// <summary>
        /// Returns the number of device independent units in one <paramref name="unit"/>.
        /// </summary>
        private static double GetCoefficient(string unit)
        {
            switch (unit.Trim().ToLowerInvariant())
            {
                case "idu":
                case "px":
                    return 1.0;
                case "in":
                    return 96.0;
                case "cm":
                    return 96.0 / 2.54;
                case "mm":
                    return 96.0 / 25.4;
                case "pt":
                    return 96.0 / 72.0;
                default:
                    throw new ArgumentException("Unknown unit: " + unit, "unit");
            }
        }

        /// <summary>
        /// Converts a length written with its unit, e.g. "21cm" or "8.5 in", into
        /// <paramref name="toUnit"/>; a value without a unit is in <paramref name="defaultUnit"/>.
        /// The decimal separator may be a point or a comma.
        /// </summary>
        public static double Convert(string value, string defaultUnit, string toUnit)
        {
            value = value.Trim();
            int end = value.Length;
            while (end > 0 && char.IsLetter(value[end - 1]))
                end--;
            string unit = (end < value.Length) ? value.Substring(end) : defaultUnit;
            double number = double.Parse(value.Substring(0, end).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
            return Convert(number, unit, toUnit);
        }

        /// <summary>
        /// Converts a length from <paramref name="fromUnit"/> into <paramref name="toUnit"/>.
        /// </summary>
        public static double Convert(double value, string fromUnit, string toUnit)
        {
            return value * GetCoefficient(fromUnit) / GetCoefficient(toUnit);
        }
    }
}
