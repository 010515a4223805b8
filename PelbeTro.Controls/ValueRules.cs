using System;
using System.Globalization;
using PelbeTro.Utilities;

namespace PelbeTro.Controls
{
    /// <summary>
    /// The value rules of the value boxes (NumericBox and its kinds, NumericUpDown), kept free of
    /// WPF types: clamping into a range, reading typed text and writing a value as text, and the
    /// unit conversion of DistanceBox.
    /// </summary>
    public static class ValueRules
    {
        /// <summary>
        /// The unit lengths are shown in, as the document's rulers use it: centimetres where the
        /// region is metric, else inches.
        /// </summary>
        public static string DisplayUnit
        {
            get { return RegionInfo.CurrentRegion.IsMetric ? "cm" : "in"; }
        }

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

        /// <summary>
        /// Writes a length given in device independent units (idu) in unit, e.g. "2.5 cm".
        /// </summary>
        public static string FormatDistance(double idu, string unit)
        {
            return Format(Unit.Convert(idu, "idu", unit), "0.##", " " + unit);
        }

        /// <summary>
        /// Reads a length typed by the user into device independent units: a number is in unit, a
        /// number followed by another unit ("1in", "12 mm") in that one. False when the text is not
        /// a number or names no known unit.
        /// </summary>
        public static bool TryParseDistance(string text, string unit, out double idu)
        {
            idu = 0;
            if (text == null)
                return false;
            text = text.Trim();
            int end = text.Length;
            while (end > 0 && char.IsLetter(text[end - 1]))
                end--;
            double number;
            if (!TryParse(text.Substring(0, end), "", out number))
                return false;
            try
            {
                idu = Unit.Convert(number, end < text.Length ? text.Substring(end) : unit, "idu");
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }
    }
}
