// Stand-in for a photo effect plug-in: brightness, plain pixel arithmetic that adds one amount to
// the red, green and blue of every pixel (alpha kept), so that an effect can be added to a picture.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTro.Plugin;

namespace BrightnessEffect
{
    /// <summary>
    /// The effect plug-in the program finds in its Plugins folder: lightens or darkens a picture.
    /// </summary>
    [BitmapEffect(Name = "name_brightness", Category = "category_adjust")]
    public class BrightnessEffect : DependencyObject, IBitmapEffectPlugin
    {
        /// <summary>
        /// The amount added to each colour channel, from -255 (black) to 255 (white).
        /// </summary>
        [Argument(Name = "Amount", ControlType = "Slider", Minimum = -255, Maximum = 255)]
        public static readonly DependencyProperty AmountProperty =
            DependencyProperty.Register("Amount", typeof(double), typeof(BrightnessEffect), new PropertyMetadata(0.0, OnAmountChanged));

        /// <summary>
        /// Raised when <see cref="Amount"/> changes.
        /// </summary>
        public event DependencyPropertyChangedEventHandler ParameterChanged;

        /// <summary>
        /// Gets or sets the amount added to each colour channel.
        /// </summary>
        public double Amount
        {
            get { return (double)GetValue(AmountProperty); }
            set { SetValue(AmountProperty, value); }
        }

        /// <summary>
        /// Returns <paramref name="source"/>, as 32-bit BGRA, with <see cref="Amount"/> added to
        /// its red, green and blue, each kept between 0 and 255.
        /// </summary>
        public BitmapSource Apply(BitmapSource source)
        {
            BitmapSource bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = bgra.PixelWidth * 4;
            byte[] pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            int amount = (int)Math.Round(Amount);
            for (int i = 0; i < pixels.Length; i++)
            {
                if (i % 4 != 3)
                    pixels[i] = (byte)Math.Max(0, Math.Min(255, pixels[i] + amount));
            }
            return BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        }

        private static void OnAmountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BrightnessEffect effect = (BrightnessEffect)d;
            if (effect.ParameterChanged != null)
                effect.ParameterChanged(effect, e);
        }
    }
}
