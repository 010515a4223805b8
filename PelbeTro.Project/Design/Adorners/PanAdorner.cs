using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Controls;
using PelbeTro.Design;

namespace PelbeTro.Project.Design.Adorners
{
    /// <summary>
    /// Tool that moves the view of a <see cref="ZoomContentPresenter"/>: the content follows the
    /// mouse while the button is held.
    /// </summary>
    public class PanAdorner : Tool
    {
        private Point _last;
        private bool _isPanning;

        /// <summary>
        /// Creates the tool on the presenter whose view it moves.
        /// </summary>
        public PanAdorner(ZoomContentPresenter presenter)
            : base(presenter)
        {
            DefaultCursor = Cursors.Hand;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _last = e.GetPosition(this);
            _isPanning = true;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_isPanning)
                return;
            Point point = e.GetPosition(this);
            ZoomContentPresenter presenter = (ZoomContentPresenter)AdornedElement;
            // The offset is a point of the scaled content, which the view shows turned by
            // Rotation: a move on the screen is turned back by it.
            Matrix rotation = Matrix.Identity;
            rotation.Rotate(presenter.Rotation);
            presenter.Offset = presenter.Offset - rotation.Transform(point - _last);
            _last = point;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_isPanning)
            {
                _isPanning = false;
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }
    }
}
