using System.IO.Packaging;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using PelbeTro.Design;
using PelbeTro.Plugin;

namespace PelbeTro.Project.Design.Entities
{
    /// <summary>
    /// An entity drawn as a geometry (its outline, see <see cref="RenderedGeometry"/>): filled with
    /// its background and photo, then stroked.
    /// </summary>
    public abstract class Shape : Entity
    {
        [Argument(Name = "name_Stroke", Category = "category_Appearance", ControlType = "BrushBox")]
        public static readonly DependencyProperty StrokeBrushProperty =
            DependencyProperty.Register("StrokeBrush", typeof(Brush), typeof(Shape), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_StrokeThickness", Category = "category_Appearance", ControlType = "DistanceBox", Minimum = 0, Maximum = 100)]
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Shape), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the brush of the outline's stroke.
        /// </summary>
        public Brush StrokeBrush
        {
            get { return (Brush)GetValue(StrokeBrushProperty); }
            set { SetValue(StrokeBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the width of the outline's stroke; 0 draws none.
        /// </summary>
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        /// <summary>
        /// Gets the geometry the shape draws, in its own space.
        /// </summary>
        public Geometry RenderedGeometry
        {
            get { return GetOutline(); }
        }

        /// <summary>
        /// Fills the outline, then strokes it.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Pen pen = CreatePen(StrokeBrush, StrokeThickness);
            if (pen != null)
                drawingContext.DrawGeometry(null, pen, GetOutline());
        }

        /// <summary>
        /// Returns the pen of a stroke, or null when it draws nothing.
        /// </summary>
        internal static Pen CreatePen(Brush brush, double thickness)
        {
            if (brush == null || !(thickness > 0))
                return null;
            Pen pen = new Pen(brush, thickness);
            pen.LineJoin = PenLineJoin.Round;
            return pen;
        }

        /// <summary>
        /// Returns a width or height, 0 when it is not set.
        /// </summary>
        internal static double GetLength(double value)
        {
            return double.IsNaN(value) ? 0.0 : value;
        }

        /// <summary>
        /// Adds the stroke to what the entity saves.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            EntityXml.SetObject(element, "StrokeBrush", StrokeBrush);
            EntityXml.SetDouble(element, "StrokeThickness", StrokeThickness);
        }

        /// <summary>
        /// Reads the stroke back.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            StrokeBrush = EntityXml.GetObject(element, "StrokeBrush", StrokeBrush);
            StrokeThickness = EntityXml.GetDouble(element, "StrokeThickness", StrokeThickness);
        }
    }

    /// <summary>
    /// A rectangle, such as a picture frame holding a photo.
    /// </summary>
    public class Rectangle : Shape
    {
    }

    /// <summary>
    /// An ellipse inscribed in the entity's bounds.
    /// </summary>
    public class Ellipse : Shape
    {
        /// <summary>
        /// Returns the ellipse.
        /// </summary>
        protected override Geometry GetOutline()
        {
            return new EllipseGeometry(new Rect(0.0, 0.0, GetLength(Width), GetLength(Height)));
        }
    }

    /// <summary>
    /// A free shape: its <see cref="PathGeometry"/> stretched over the entity's bounds.
    /// </summary>
    public class Path : Shape
    {
        public static readonly DependencyProperty PathGeometryProperty =
            DependencyProperty.Register("PathGeometry", typeof(PathGeometry), typeof(Path), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the geometry, in any space; without one the shape is the entity's
        /// rectangle.
        /// </summary>
        public PathGeometry PathGeometry
        {
            get { return (PathGeometry)GetValue(PathGeometryProperty); }
            set { SetValue(PathGeometryProperty, value); }
        }

        /// <summary>
        /// Returns the geometry stretched from its bounds to the entity's.
        /// </summary>
        protected override Geometry GetOutline()
        {
            PathGeometry geometry = PathGeometry;
            if (geometry == null)
                return base.GetOutline();
            Rect bounds = geometry.Bounds;
            Matrix matrix = Matrix.Identity;
            matrix.Translate(-bounds.X, -bounds.Y);
            if (bounds.Width > 0 && bounds.Height > 0)
                matrix.Scale(GetLength(Width) / bounds.Width, GetLength(Height) / bounds.Height);
            GeometryGroup group = new GeometryGroup();
            group.Children.Add(geometry);
            group.Transform = new MatrixTransform(matrix);
            return group;
        }

        /// <summary>
        /// Adds the geometry to what the shape saves.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            EntityXml.SetObject(element, "PathGeometry", PathGeometry);
        }

        /// <summary>
        /// Reads the geometry back.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            PathGeometry = EntityXml.GetObject(element, "PathGeometry", PathGeometry);
        }
    }
}
