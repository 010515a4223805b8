/*
 * Checks the value-box rules with no WPF control involved: clamping into a range, reading typed
 * numbers with an optional suffix, formatting with the culture's separator, and converting
 * distances between a shown unit and device units. The culture tests swap the thread's culture and
 * put the old one back in a finally block, so later tests on the same thread are unaffected.
 */
using System.Globalization;
using System.Threading;
using PelbeTro.Controls;
using Xunit;

namespace Comic.Tests
{
    /// <summary>
    /// The value rules of the value boxes (ValueRules holds them apart from the WPF controls).
    /// </summary>
    public class ControlsTests
    {
        [Fact]
        public void ClampKeepsTheValueWithinTheRange()
        {
            Assert.Equal(5.0, ValueRules.Clamp(5, 0, 10));
            Assert.Equal(0.0, ValueRules.Clamp(-3, 0, 10));
            Assert.Equal(10.0, ValueRules.Clamp(12, 0, 10));
            // An empty range gives its minimum, and so does NaN.
            Assert.Equal(4.0, ValueRules.Clamp(3, 4, 2));
            // NaN comes back as the minimum rather than passing through.
            Assert.Equal(1.0, ValueRules.Clamp(double.NaN, 1, 10));
        }

        [Fact]
        public void TextThatIsNotANumberIsRefused()
        {
            double value;
            // Each case gives false: letters, empty text, null, the text NaN, and a number
            // carrying a suffix other than the one given.
            Assert.False(ValueRules.TryParse("abc", "", out value));
            Assert.False(ValueRules.TryParse("", "%", out value));
            Assert.False(ValueRules.TryParse(null, "", out value));
            Assert.False(ValueRules.TryParse("NaN", "", out value));
            Assert.False(ValueRules.TryParse("12 s", "%", out value));
        }

        [Fact]
        public void TypedNumbersAreReadWithOrWithoutTheSuffixInEitherCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                double value;
                Assert.True(ValueRules.TryParse(" 50 % ", "%", out value));
                Assert.Equal(50.0, value);
                // Under fr-FR the comma is the decimal separator, so 2,5 reads as 2.5. The next
                // case shows that a dot is still read as one, and that the suffix may touch the
                // number.
                Assert.True(ValueRules.TryParse("2,5", "s", out value));
                Assert.Equal(2.5, value);
                Assert.True(ValueRules.TryParse("2.5s", "s", out value));
                Assert.Equal(2.5, value);
                // Format uses the current culture's separator and appends the suffix as given,
                // space included.
                Assert.Equal("2,5 %", ValueRules.Format(2.5, "0.#", " %"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DistancesConvertBetweenTheShownUnitAndDeviceUnits()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                // 96 device units make one inch: 96 / 96 × 2.54 = 2.54 cm, and 144 / 96 = 1.5 in.
                Assert.Equal("2.54 cm", ValueRules.FormatDistance(96, "cm"));
                Assert.Equal("1.5 in", ValueRules.FormatDistance(144, "in"));

                double idu;
                Assert.True(ValueRules.TryParseDistance("2.54", "cm", out idu));
                Assert.Equal(96.0, idu, 9);
                // A unit typed with the number wins over the shown one.
                Assert.True(ValueRules.TryParseDistance("1in", "cm", out idu));
                Assert.Equal(96.0, idu, 9);
                Assert.True(ValueRules.TryParseDistance("25.4 mm", "in", out idu));
                Assert.Equal(96.0, idu, 9);
                Assert.False(ValueRules.TryParseDistance("ten cm", "cm", out idu));
                // Text that is not a number, or a unit the rules do not know, is refused.
                Assert.False(ValueRules.TryParseDistance("3 furlongs", "cm", out idu));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
