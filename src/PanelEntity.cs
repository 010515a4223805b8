using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using PelbeTro.Design;
using PelbeTro.Utilities.Extensions;

namespace PelbeTro.Comic
{
    /// <summary>
    /// A comic panel: a container whose content is cut to <see cref="PathGeometry"/>, stretched
    /// to the panel's size, and framed by <see cref="Shape"/>, a path entity drawn in front of the
    /// content. Without a path geometry the panel is its rectangle.
    /// </summary>
    public class PanelEntity : ContainerEntity
    {
        /// <summary>
        /// Identifies the <see cref="PathGeometry"/> property.
        /// </summary>
        public static readonly DependencyProperty PathGeometryProperty =
            DependencyProperty.Register("PathGeometry", typeof(PathGeometry), typeof(PanelEntity), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPathGeometryChanged));

        private PelbeTro.Project.Design.Entities.Path _shape = new PelbeTro.Project.Design.Entities.Path();

        /// <summary>
        /// Creates a rectangular panel.
        /// </summary>
        public PanelEntity()
        {
            _shape.IsHitTestVisible = false;
            _shape.Background = null;
            AddVisualChild(_shape);
            UpdateShape();
        }

        /// <summary>
        /// Gets or sets the outline of the panel, in any coordinates: it is stretched to fill the
        /// panel.
        /// </summary>
        public PathGeometry PathGeometry
        {
            get { return (PathGeometry)GetValue(PathGeometryProperty); }
            set { SetValue(PathGeometryProperty, value); }
        }

        /// <summary>
        /// Gets the frame of the panel, whose geometry is the panel's outline.
        /// </summary>
        public PelbeTro.Project.Design.Entities.Shape Shape
        {
            get { return _shape; }
        }

        /// <summary>
        /// Returns the path geometry stretched to the panel's size, or the panel's rectangle.
        /// </summary>
        protected override Geometry GetOutline()
        {
            if (PathGeometry == null || double.IsNaN(Width) || double.IsNaN(Height))
                return base.GetOutline();
            return PathGeometry.Adjust(new Rect(0.0, 0.0, Width, Height), Stretch.Fill, null, AdjustFlags.Location);
        }

        private static void OnPathGeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PanelEntity)d).UpdateShape();
        }

        /// <summary>
        /// Cuts the content to the outline and fits the frame to it.
        /// </summary>
        private void UpdateShape()
        {
            Clip = GetOutline();
            _shape.Width = Width;
            _shape.Height = Height;
            _shape.PathGeometry = PathGeometry.CreateFromGeometry(GetOutline());
            InvalidateMeasure();
        }

        /// <summary>
        /// Fits the outline again when the size changes.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == WidthProperty || e.Property == HeightProperty)
                UpdateShape();
        }

        #region Visual children

        protected override int VisualChildrenCount
        {
            get { return base.VisualChildrenCount + 1; }
        }

        /// <summary>
        /// Returns the children, then the frame, which is drawn in front of them.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return (index == base.VisualChildrenCount) ? _shape : base.GetVisualChild(index);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _shape.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _shape.Arrange(new Rect(_shape.DesiredSize));
            return base.ArrangeOverride(finalSize);
        }

        #endregion

        #region Saving / Loading

        /// <summary>
        /// Writes the entity and its path geometry.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            if (PathGeometry != null)
                element.SetAttribute("PathGeometry", XamlWriter.Save(PathGeometry));
        }

        /// <summary>
        /// Reads what <see cref="Save(Package, XmlElement)"/> wrote.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            if (element.HasAttribute("PathGeometry"))
                PathGeometry = (PathGeometry)XamlReader.Parse(element.GetAttribute("PathGeometry"));
        }

        /// <summary>
        /// Writes the panel as an asset of the panel library: its outline at its size, as the XAML
        /// of a path geometry, and a picture of it (light grey, framed in black) with its size.
        /// </summary>
        public void Save(Stream stream, out BitmapSource image, out int width, out int height)
        {
            Geometry outline = GetOutline();
            XamlWriter.Save(PathGeometry.CreateFromGeometry(outline), stream);

            width = System.Math.Max(1, (int)System.Math.Ceiling(outline.Bounds.Right));
            height = System.Math.Max(1, (int)System.Math.Ceiling(outline.Bounds.Bottom));
            // The frame is about 5 pixels thick once the picture is shrunk to a 172 thumbnail.
            double scale = System.Math.Min(172d / width, 172d / height);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
                dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(240, 240, 240)), new Pen(Brushes.Black, 5 / scale), outline);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            image = bitmap;
        }

        #endregion
    }
}
