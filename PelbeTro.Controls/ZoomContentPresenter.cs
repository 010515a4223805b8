using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Shows its content zoomed, panned and rotated. The view is given by <see cref="Offset"/>,
    /// the point of the scaled content (content coordinates times <see cref="Scale"/>) shown at
    /// the centre of the viewport, by <see cref="Scale"/> and by <see cref="Rotation"/>, the angle
    /// in degrees by which the view turns, the content turning the other way around the centre.
    /// Until an offset is set, the content stays centred.
    /// </summary>
    public class ZoomContentPresenter : FrameworkElement
    {
        /// <summary>
        /// Identifies the <see cref="Content"/> property.
        /// </summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
            "Content", typeof(object), typeof(ZoomContentPresenter), new FrameworkPropertyMetadata(null, OnContentChanged));

        /// <summary>
        /// Identifies the <see cref="Scale"/> property.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(double), typeof(ZoomContentPresenter),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsMeasure, OnScaleChanged));

        /// <summary>
        /// Identifies the <see cref="Offset"/> property.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            "Offset", typeof(Point), typeof(ZoomContentPresenter),
            new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsArrange, OnOffsetChanged));

        /// <summary>
        /// Identifies the <see cref="Rotation"/> property.
        /// </summary>
        public static readonly DependencyProperty RotationProperty = DependencyProperty.Register(
            "Rotation", typeof(double), typeof(ZoomContentPresenter),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Identifies the ScaleChanged event, which bubbles up to the viewer.
        /// </summary>
        public static readonly RoutedEvent ScaleChangedEvent = EventManager.RegisterRoutedEvent(
            "ScaleChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(ZoomContentPresenter));

        private ContentPresenter _presenter = new ContentPresenter();
        private bool _isOffsetSet;
        private bool _isCentering;

        /// <summary>
        /// Creates an empty presenter at scale 1.
        /// </summary>
        public ZoomContentPresenter()
        {
            AddVisualChild(_presenter);
            ClipToBounds = true;
        }

        /// <summary>
        /// Raised when <see cref="Scale"/> changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ScaleChanged
        {
            add { AddHandler(ScaleChangedEvent, value); }
            remove { RemoveHandler(ScaleChangedEvent, value); }
        }

        /// <summary>
        /// Gets or sets what is shown; an element becomes a visual child at once.
        /// </summary>
        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the zoom factor.
        /// </summary>
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the point of the scaled content shown at the centre of the viewport.
        /// </summary>
        public Point Offset
        {
            get { return (Point)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        /// <summary>
        /// Gets or sets the angle of the view in degrees.
        /// </summary>
        public double Rotation
        {
            get { return (double)GetValue(RotationProperty); }
            set { SetValue(RotationProperty, value); }
        }

        /// <summary>
        /// Gets the size of the visible area.
        /// </summary>
        public Size Viewport
        {
            get { return RenderSize; }
        }

        /// <summary>
        /// Sets the whole view at once: the scaled content point shown at the centre, the zoom
        /// factor and the angle in degrees.
        /// </summary>
        public void SetView(Point offset, double scale, double rotation)
        {
            Scale = scale;
            Offset = offset;
            Rotation = rotation;
        }

        private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ZoomContentPresenter presenter = (ZoomContentPresenter)d;
            presenter._presenter.Content = e.NewValue;
            // Builds the child now, so the content is in the visual tree when the owner hears of
            // the change.
            presenter._presenter.ApplyTemplate();
        }

        private static void OnScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ZoomContentPresenter)d).RaiseEvent(new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, ScaleChangedEvent));
        }

        private static void OnOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ZoomContentPresenter presenter = (ZoomContentPresenter)d;
            if (!presenter._isCentering)
                presenter._isOffsetSet = true;
        }

        /// <summary>
        /// Measures the content at its own size and asks for its scaled size within availableSize.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            _presenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = _presenter.DesiredSize;
            return new Size(System.Math.Min(availableSize.Width, size.Width * Scale), System.Math.Min(availableSize.Height, size.Height * Scale));
        }

        /// <summary>
        /// Lays the content out at its own size and maps it through the view.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            Size size = _presenter.DesiredSize;
            _presenter.Arrange(new Rect(size));
            double scale = Scale;
            if (!_isOffsetSet)
            {
                _isCentering = true;
                SetCurrentValue(OffsetProperty, new Point(size.Width * scale * 0.5, size.Height * scale * 0.5));
                _isCentering = false;
            }
            Point offset = Offset;
            Matrix matrix = Matrix.Identity;
            matrix.Scale(scale, scale);
            matrix.Translate(-offset.X, -offset.Y);
            matrix.Rotate(-Rotation);
            matrix.Translate(finalSize.Width * 0.5, finalSize.Height * 0.5);
            _presenter.RenderTransform = new MatrixTransform(matrix);
            return finalSize;
        }

        /// <summary>
        /// Gets 1: the presenter holds a single child.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Returns the child that holds the content.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return _presenter;
        }
    }
}
