namespace PelbeTro.Controls
{
    /// <summary>
    /// A box for a length: Value (and Minimum, Maximum) are in device independent units, the field
    /// shows the length in the document's unit (centimetres where the region is metric, else
    /// inches), and typed text may name another unit ("1in", "12 mm").
    /// </summary>
    public class DistanceBox : NumericBox
    {
        protected override string FormatValue(double value)
        {
            return ValueRules.FormatDistance(value, ValueRules.DisplayUnit);
        }

        protected override bool ParseText(string text, out double value)
        {
            return ValueRules.TryParseDistance(text, ValueRules.DisplayUnit, out value);
        }
    }
}
