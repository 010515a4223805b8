namespace PelbeTro.Controls
{
    /// <summary>
    /// A box for a fraction shown as a percentage: a Value of 0.5 shows "50 %", and typed "50" or
    /// "50 %" gives 0.5. The drag handle and the arrow keys step by one percent.
    /// </summary>
    public class PercentBox : NumericBox
    {
        public PercentBox()
        {
            ValueChange = 0.01;
        }

        protected override string FormatValue(double value)
        {
            return ValueRules.Format(value * 100.0, "0.#", " %");
        }

        protected override bool ParseText(string text, out double value)
        {
            bool parsed = ValueRules.TryParse(text, "%", out value);
            value /= 100.0;
            return parsed;
        }
    }
}
