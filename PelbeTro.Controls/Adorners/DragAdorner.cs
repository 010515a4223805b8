using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PelbeTro.Controls.Adorners
{
    /// <summary>
    /// Adorner that shows a preview of what is being dragged, its <see cref="Child"/>, at
    /// <see cref="LeftOffset"/> and <see cref="TopOffset"/> in the adorned element's coordinates.
    /// The owner moves it by setting the offsets as the pointer moves.
    /// </summary>
    public class DragAdorner : Adorner
    {
        private UIElement _child;
        private double _leftOffset;
        private double _topOffset;
        private bool _isCenter;

        /// <summary>
        /// Creates an adorner with no preview yet; set <see cref="Child"/> when a drag starts.
        /// </summary>
        public DragAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Creates an adorner that shows adorningElement over adornedElement.
        /// </summary>
        public DragAdorner(UIElement adorningElement, UIElement adornedElement)
            : this(adornedElement)
        {
            Child = adorningElement;
        }

        /// <summary>
        /// Gets or sets the preview element; null shows nothing.
        /// </summary>
        public UIElement Child
        {
            get { return _child; }
            set
            {
                if (_child == value)
                    return;
                if (_child != null)
                {
                    RemoveVisualChild(_child);
                    RemoveLogicalChild(_child);
                }
                _child = value;
                if (_child != null)
                {
                    AddVisualChild(_child);
                    AddLogicalChild(_child);
                }
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// Gets or sets the horizontal position of the preview.
        /// </summary>
        public double LeftOffset
        {
            get { return _leftOffset; }
            set
            {
                _leftOffset = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Gets or sets the vertical position of the preview.
        /// </summary>
        public double TopOffset
        {
            get { return _topOffset; }
            set
            {
                _topOffset = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Gets or sets whether the offsets give the centre of the preview (true) or its top-left
        /// corner (false, the default).
        /// </summary>
        public bool IsCenter
        {
            get { return _isCenter; }
            set
            {
                _isCenter = value;
                InvalidateArrange();
            }
        }

        /// <summary>
        /// Measures the preview at its own size; the adorner covers the adorned element.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (_child != null)
                _child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return AdornedElement.RenderSize;
        }

        /// <summary>
        /// Places the preview at the offsets.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_child != null)
            {
                Size size = _child.DesiredSize;
                Point location = _isCenter
                    ? new Point(_leftOffset - size.Width * 0.5, _topOffset - size.Height * 0.5)
                    : new Point(_leftOffset, _topOffset);
                _child.Arrange(new Rect(location, size));
            }
            return finalSize;
        }

        /// <summary>
        /// Gets 1 when there is a preview, else 0.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return _child != null ? 1 : 0; }
        }

        /// <summary>
        /// Returns the preview; index must be 0.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            if (_child == null || index != 0)
                throw new ArgumentOutOfRangeException("index");
            return _child;
        }
    }
}
