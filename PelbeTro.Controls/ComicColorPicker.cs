/*
 * Draws a colour spectrum with a colour swatch beside it, and turns left-button presses and drags
 * into Color values. OnRender and Pick both take the spectrum area from Spectrum, so the area
 * drawn is the area sampled. A press captures the mouse, each move while captured picks again, and
 * release ends the capture. Pick turns the pointer position into fractions from 0 to 1, and
 * ColorAt turns those fractions into an RGB colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Picks a color from a spectrum: hue runs from left to right, the top half goes from white to
    /// the full hue and the bottom half from the hue to black. A strip on the right shows Color.
    /// The picker holds the mouse capture while the button is down, so a drag keeps picking.
    /// </summary>
    public class ComicColorPicker : Control
    {
        /// <summary>
        /// Width of the swatch at the right edge; Spectrum also leaves a 2-unit gap before it.
        /// </summary>
        private const double SwatchWidth = 16;

        static ComicColorPicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ComicColorPicker), new FrameworkPropertyMetadata(typeof(ComicColorPicker)));
        }

        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Color), typeof(ComicColorPicker),
            new FrameworkPropertyMetadata(System.Windows.Media.Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The color picked.
        /// </summary>
        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        private Rect Spectrum
        {
            // Clamped at 0, so a control narrower than the swatch plus gap gets an empty spectrum,
            // not a negative width.
            get { return new Rect(0, 0, System.Math.Max(0, ActualWidth - SwatchWidth - 2), ActualHeight); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect spectrum = Spectrum;
            GradientStopCollection hues = new GradientStopCollection();
            // Seven stops sampled at y = 0.5 (full hue); the last, x = 1, wraps to the same red as
            // x = 0 because ColorAt takes h modulo 6.
            for (int i = 0; i <= 6; i++)
                hues.Add(new GradientStop(ColorAt(i / 6.0, 0.5), i / 6.0));
            drawingContext.DrawRectangle(new LinearGradientBrush(hues, 0), null, spectrum);

            GradientStopCollection shades = new GradientStopCollection();
            shades.Add(new GradientStop(System.Windows.Media.Colors.White, 0));
            // The two stops at offset 0.5 switch abruptly from transparent white to transparent
            // black, so the middle row shows the pure hue. Above it the overlay fades up to white,
            // and below it down to black.
            shades.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.5));
            shades.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.5));
            shades.Add(new GradientStop(System.Windows.Media.Colors.Black, 1));
            // Angle 90 runs this overlay from top to bottom, across the horizontal hue gradient.
            drawingContext.DrawRectangle(new LinearGradientBrush(shades, 90), null, spectrum);

            drawingContext.DrawRectangle(new SolidColorBrush(Color), new Pen(Brushes.Gray, 1),
                new Rect(spectrum.Right + 2, 0, SwatchWidth, ActualHeight));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Capture keeps OnMouseMove coming while the pointer is outside the control, so a drag
            // continues past the edges.
            CaptureMouse();
            Pick(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured)
                Pick(e.GetPosition(this));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
                ReleaseMouseCapture();
        }

        private void Pick(Point point)
        {
            Rect spectrum = Spectrum;
            // Guards the divisions below against a zero-sized control.
            if (spectrum.Width <= 0 || spectrum.Height <= 0)
                return;
            // Clamping makes positions beyond the edges pick the edge colour, such as while
            // dragging with the mouse captured.
            double x = System.Math.Min(1, System.Math.Max(0, point.X / spectrum.Width));
            double y = System.Math.Min(1, System.Math.Max(0, point.Y / spectrum.Height));
            // SetCurrentValue changes the value without replacing a binding on Color, so two-way
            // bindings keep working.
            SetCurrentValue(ColorProperty, ColorAt(x, y));
        }

        /// <summary>
        /// The color of the spectrum at x (hue, 0..1) and y (0 white, 0.5 full hue, 1 black).
        /// </summary>
        private static Color ColorAt(double x, double y)
        {
            // For example, with x = 0.25 and y = 0.25: h = 1.5, sector 1, f = 0.5, rgb = {0.5, 1,
            // 0}. The white blend gives {0.75, 1, 0.5}, so the result is bytes 191, 255, 128.
            double h = (x * 6.0) % 6.0;
            int sector = (int)h;
            double f = h - sector;
            double[] rgb;
            switch (sector)
            {
                case 0: rgb = new double[] { 1, f, 0 }; break;
                case 1: rgb = new double[] { 1 - f, 1, 0 }; break;
                case 2: rgb = new double[] { 0, 1, f }; break;
                case 3: rgb = new double[] { 0, 1 - f, 1 }; break;
                case 4: rgb = new double[] { f, 0, 1 }; break;
                default: rgb = new double[] { 1, 0, 1 - f }; break;
            }
            byte[] c = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                // Above the middle, each channel moves toward 1 as y goes to 0; below it, each
                // channel is scaled toward 0 as y goes to 1. At y = 0.5 both formulas give rgb[i]
                // unchanged.
                double v = y < 0.5 ? 1 - (1 - rgb[i]) * y * 2 : rgb[i] * (1 - y) * 2;
                c[i] = (byte)System.Math.Round(v * 255);
            }
            return Color.FromRgb(c[0], c[1], c[2]);
        }
    }
}
