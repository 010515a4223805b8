namespace PelbeTro.Controls
{
    /// <summary>
    /// A box for an angle in degrees, shown with a degree sign; typed text may leave the sign out.
    /// </summary>
    public class AngleBox : NumericBox
    {
        protected override string FormatValue(double value)
        {
            return ValueRules.Format(value, "0.#", "\u00b0");
        }

        protected override bool ParseText(string text, out double value)
        {
            return ValueRules.TryParse(text, "\u00b0", out value);
        }
    }
}
