using System;
using System.Globalization;

namespace PelbeTro.Controls
{
    /// <summary>
    /// The value rules of the value boxes (NumericBox and its kinds, NumericUpDown), kept free of
    /// WPF types: clamping into a range, reading typed text and writing a value as text.
    /// </summary>
    public static class ValueRules
    {
        /// <summary>
        /// Brings value into minimum..maximum. When the range is empty (minimum above maximum) the
        /// minimum wins; NaN becomes the minimum.
        /// </summary>
        public static double Clamp(double value, double minimum, double maximum)
        {
            if (value > maximum)
                value = maximum;
            if (value < minimum || double.IsNaN(value))
                value = minimum;
            return value;
        }

        /// <summary>
        /// Reads a number from text typed by the user, with or without the given suffix (a unit such
        /// as "%"), in the current culture or else the invariant one. False when the text is not a
        /// number (NaN included).
        /// </summary>
        public static bool TryParse(string text, string suffix, out double value)
        {
            value = 0;
            if (text == null)
                return false;
            text = text.Trim();
            if (!string.IsNullOrEmpty(suffix) && text.EndsWith(suffix.Trim(), StringComparison.OrdinalIgnoreCase))
                text = text.Substring(0, text.Length - suffix.Trim().Length).TrimEnd();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;
            return !double.IsNaN(value);
        }

        /// <summary>
        /// Writes value in the current culture with the given number format, then the suffix.
        /// </summary>
        public static string Format(double value, string format, string suffix)
        {
            return value.ToString(format, CultureInfo.CurrentCulture) + suffix;
        }
    }
}
