using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PelbeTro.Controls;

namespace PelbeTro.Design
{
    /// <summary>
    /// Draws the grid and the margins of the page that a <see cref="ZoomContentPresenter"/>
    /// shows, over it, at the page's zoom and place. The artboard redraws it when the view
    /// changes.
    /// </summary>
    public class GridAdorner : Adorner
    {
        private double _squareSize = 50.0;
        private Thickness _margins;
        private bool _hideGrid;
        private bool _hideMargins;

        /// <summary>
        /// Creates the adorner on the presenter that shows the page.
        /// </summary>
        public GridAdorner(ZoomContentPresenter presenter)
            : base(presenter)
        {
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Gets or sets the side of the grid's squares, in units of the page.
        /// </summary>
        public double SquareSize
        {
            get { return _squareSize; }
            set { _squareSize = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Gets or sets the page's margins.
        /// </summary>
        public Thickness Margins
        {
            get { return _margins; }
            set { _margins = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Gets or sets whether the grid is hidden.
        /// </summary>
        public bool HideGrid
        {
            get { return _hideGrid; }
            set { _hideGrid = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Gets or sets whether the margins are hidden.
        /// </summary>
        public bool HideMargins
        {
            get { return _hideMargins; }
            set { _hideMargins = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Returns the transform from the page to the presenter, or null without a page.
        /// </summary>
        internal Transform GetPageTransform()
        {
            ZoomContentPresenter presenter = (ZoomContentPresenter)AdornedElement;
            Visual page = presenter.Content as Visual;
            if (page == null || !page.IsDescendantOf(presenter))
                return null;
            return page.TransformToAncestor(presenter) as Transform;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            FrameworkElement page = ((ZoomContentPresenter)AdornedElement).Content as FrameworkElement;
            Transform transform = GetPageTransform();
            if (page == null || transform == null || (_hideGrid && _hideMargins))
                return;
            double determinant = System.Math.Abs(transform.Value.Determinant);
            if (determinant == 0.0)
                return;
            double width = page.ActualWidth;
            double height = page.ActualHeight;
            drawingContext.PushClip(new RectangleGeometry(new Rect(AdornedElement.RenderSize)));
            drawingContext.PushTransform(transform);
            // One screen pixel wide whatever the zoom.
            double thickness = 1.0 / System.Math.Sqrt(determinant);
            if (!_hideGrid && _squareSize > 0.0)
            {
                Pen pen = new Pen(new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x80, 0x80)), thickness);
                for (double x = _squareSize; x < width; x += _squareSize)
                    drawingContext.DrawLine(pen, new Point(x, 0.0), new Point(x, height));
                for (double y = _squareSize; y < height; y += _squareSize)
                    drawingContext.DrawLine(pen, new Point(0.0, y), new Point(width, y));
            }
            if (!_hideMargins)
            {
                Pen pen = new Pen(Brushes.Magenta, thickness);
                pen.DashStyle = DashStyles.Dash;
                Rect margins = new Rect(_margins.Left, _margins.Top,
                    System.Math.Max(0.0, width - _margins.Left - _margins.Right), System.Math.Max(0.0, height - _margins.Top - _margins.Bottom));
                drawingContext.DrawRectangle(null, pen, margins);
            }
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }
}
