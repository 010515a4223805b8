using System.Windows;
using System.Windows.Media;

namespace PelbeTro.Project.Design.Entities.Shapes
{
    /// <summary>
    /// The geometries balloons are made of: the outline stretched over a balloon's rectangle, and
    /// the tails, wedges from the balloon's centre to their tip.
    /// </summary>
    public static class BalloonGeometry
    {
        /// <summary>
        /// The width of a tail's base, as a part of the balloon's smaller side.
        /// </summary>
        public const double TailWidth = 0.25;

        /// <summary>
        /// Returns the transform that stretches <paramref name="outline"/> (its bounds) over
        /// <paramref name="rect"/>; identity for an empty outline.
        /// </summary>
        public static Matrix Fit(Geometry outline, Rect rect)
        {
            Matrix matrix = Matrix.Identity;
            Rect bounds = outline.Bounds;
            if (bounds.IsEmpty || !(bounds.Width > 0) || !(bounds.Height > 0))
                return matrix;
            matrix.Translate(-bounds.X, -bounds.Y);
            matrix.Scale(rect.Width / bounds.Width, rect.Height / bounds.Height);
            matrix.Translate(rect.X, rect.Y);
            return matrix;
        }

        /// <summary>
        /// Returns <paramref name="geometry"/> with <paramref name="matrix"/> applied.
        /// </summary>
        public static Geometry Transform(Geometry geometry, Matrix matrix)
        {
            GeometryGroup group = new GeometryGroup();
            group.Children.Add(geometry);
            group.Transform = new MatrixTransform(matrix);
            return group;
        }

        /// <summary>
        /// Returns the wedge of a tail leaving a balloon of <paramref name="rect"/> from its
        /// centre: straight to the point of a line segment, curving through the control point of a
        /// Bézier segment to its end, or along the points of a poly-line or poly-Bézier segment;
        /// null for a tail of no length.
        /// </summary>
        public static Geometry CreateTail(Rect rect, PathSegment tail)
        {
            Point center = new Point(rect.X + rect.Width * 0.5, rect.Y + rect.Height * 0.5);
            double width = System.Math.Min(rect.Width, rect.Height) * TailWidth;

            PointCollection points = null;
            if (tail is PolyLineSegment)
                points = ((PolyLineSegment)tail).Points;
            else if (tail is PolyBezierSegment)
                points = ((PolyBezierSegment)tail).Points;
            if (points != null)
            {
                if (points.Count == 0)
                    return null;
                PathFigure line = new PathFigure();
                line.StartPoint = center;
                line.Segments.Add(tail.Clone());
                PathGeometry path = new PathGeometry();
                path.Figures.Add(line);
                Pen pen = new Pen(Brushes.Black, width * 0.5);
                pen.StartLineCap = PenLineCap.Round;
                pen.EndLineCap = PenLineCap.Triangle;
                return path.GetWidenedPathGeometry(pen);
            }

            Point tip;
            Point control;
            if (tail is BezierSegment)
            {
                tip = ((BezierSegment)tail).Point3;
                control = ((BezierSegment)tail).Point2;
            }
            else if (tail is LineSegment)
                tip = control = ((LineSegment)tail).Point;
            else
                return null;

            Vector direction = tip - center;
            if (direction.Length == 0)
                return null;
            Vector side = new Vector(-direction.Y, direction.X);
            side.Normalize();
            side *= width * 0.5;

            PathFigure figure = new PathFigure();
            figure.StartPoint = center + side;
            figure.IsClosed = true;
            if (tail is BezierSegment)
            {
                figure.Segments.Add(new QuadraticBezierSegment(control + side * 0.5, tip, true));
                figure.Segments.Add(new QuadraticBezierSegment(control - side * 0.5, center - side, true));
            }
            else
            {
                figure.Segments.Add(new LineSegment(tip, true));
                figure.Segments.Add(new LineSegment(center - side, true));
            }
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            return geometry;
        }
    }
}
