using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Controls;
using PelbeTro.Design;

namespace PelbeTro.Project.Design.Adorners
{
    /// <summary>
    /// Tool that zooms the view of a <see cref="ZoomContentPresenter"/> about the clicked point:
    /// a left click zooms in, a right click or a left click with Ctrl or Alt zooms out.
    /// </summary>
    public class ZoomAdorner : Tool
    {
        private const double Step = 1.5;
        private const double MinimumScale = 0.05;
        private const double MaximumScale = 32.0;

        /// <summary>
        /// Creates the tool on the presenter whose view it zooms.
        /// </summary>
        public ZoomAdorner(ZoomContentPresenter presenter)
            : base(presenter)
        {
            DefaultCursor = Cursors.Cross;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            bool zoomOut = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0;
            Zoom(e.GetPosition(this), zoomOut ? 1.0 / Step : Step);
            e.Handled = true;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            Zoom(e.GetPosition(this), 1.0 / Step);
            e.Handled = true;
        }

        /// <summary>
        /// Multiplies the scale by <paramref name="factor"/>, keeping the content point under
        /// <paramref name="point"/> (in the presenter's coordinates) where it is.
        /// </summary>
        private void Zoom(Point point, double factor)
        {
            ZoomContentPresenter presenter = (ZoomContentPresenter)AdornedElement;
            double scale = presenter.Scale;
            double newScale = System.Math.Max(MinimumScale, System.Math.Min(MaximumScale, scale * factor));
            // The point shows scale * p - offset, turned by -Rotation, at the centre of the
            // viewport: v is that turned back, so scale * p = offset + v.
            Matrix rotation = Matrix.Identity;
            rotation.Rotate(presenter.Rotation);
            Vector v = rotation.Transform(point - new Point(presenter.Viewport.Width * 0.5, presenter.Viewport.Height * 0.5));
            Vector offset = ((Vector)presenter.Offset + v) * (newScale / scale) - v;
            presenter.SetView((Point)offset, newScale, presenter.Rotation);
        }
    }
}
