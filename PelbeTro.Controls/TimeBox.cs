using System.Windows;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A box for a time in seconds, never below zero unless Minimum says so, shown as "1.50 s";
    /// typed text may leave the "s" out.
    /// </summary>
    public class TimeBox : NumericBox
    {
        static TimeBox()
        {
            MinimumProperty.OverrideMetadata(typeof(TimeBox), new FrameworkPropertyMetadata(0.0));
        }

        protected override string FormatValue(double value)
        {
            return ValueRules.Format(value, "0.00", " s");
        }

        protected override bool ParseText(string text, out double value)
        {
            return ValueRules.TryParse(text, "s", out value);
        }
    }
}
