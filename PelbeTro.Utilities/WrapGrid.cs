using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace PelbeTro.Utilities
{
    /// <summary>
    /// Grid of M x N cells whose (M + 1) x (N + 1) points, stored row by row, shape a Catmull-Rom
    /// surface: text or a drawing laid on the unit square is warped onto it by mapping (u, v) to
    /// <see cref="GetPointCatmullRom"/>. The surface passes through every point of the grid.
    /// </summary>
    public class WrapGrid
    {
        private int _m;
        private int _n;
        private Point[] _points;

        /// <summary>
        /// Creates an empty grid, as XAML reading does before setting the properties.
        /// </summary>
        public WrapGrid()
        {
        }

        /// <summary>
        /// Creates a grid of m x n cells over the given points, row by row.
        /// </summary>
        public WrapGrid(int m, int n, Point[] points)
        {
            _m = m;
            _n = n;
            _points = points;
        }

        /// <summary>
        /// Creates a flat grid of m x n equal cells covering rect.
        /// </summary>
        public WrapGrid(int m, int n, Rect rect)
        {
            _m = m;
            _n = n;
            _points = new Point[(m + 1) * (n + 1)];
            for (int y = 0; y <= n; y++)
            {
                for (int x = 0; x <= m; x++)
                {
                    _points[x + y * (m + 1)] = new Point(rect.X + rect.Width * x / m, rect.Y + rect.Height * y / n);
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of cells along U.
        /// </summary>
        public int M
        {
            get { return _m; }
            set { _m = value; }
        }

        /// <summary>
        /// Gets or sets the number of cells along V.
        /// </summary>
        public int N
        {
            get { return _n; }
            set { _n = value; }
        }

        /// <summary>
        /// Gets or sets the points, row by row: the point of column x and row y is at
        /// x + y * (M + 1).
        /// </summary>
        [TypeConverter(typeof(WrapGrid.PointsConverter))]
        public Point[] Points
        {
            get { return _points; }
            set { _points = value; }
        }

        /// <summary>
        /// Gets or sets the point at index in <see cref="Points"/>.
        /// </summary>
        public Point this[int index]
        {
            get { return _points[index]; }
            set { _points[index] = value; }
        }

        /// <summary>
        /// Returns the point of the surface at (u, v), both running from 0 to 1 across the grid;
        /// values a little outside extend the surface past its edges.
        /// </summary>
        public Point GetPointCatmullRom(double u, double v)
        {
            int column;
            double s = Locate(u, _m, out column);
            int row;
            double t = Locate(v, _n, out row);
            Point[] rows = new Point[4];
            for (int i = 0; i < 4; i++)
            {
                int y = row - 1 + i;
                rows[i] = CatmullRom(GetControl(column - 1, y), GetControl(column, y), GetControl(column + 1, y), GetControl(column + 2, y), s);
            }
            return CatmullRom(rows[0], rows[1], rows[2], rows[3], t);
        }

        /// <summary>
        /// Samples the surface on a grid of m x n equal steps of (u, v) into result, row by row,
        /// which must hold (m + 1) x (n + 1) points.
        /// </summary>
        public void EvalCatmullRom(int m, int n, Point[] result)
        {
            for (int y = 0; y <= n; y++)
            {
                for (int x = 0; x <= m; x++)
                {
                    result[x + y * (m + 1)] = GetPointCatmullRom((double)x / m, (double)y / n);
                }
            }
        }

        /// <summary>
        /// Draws the lines of a grid of m columns of cells given by points, row by row: every
        /// step-th row and column, starting with the first.
        /// </summary>
        public void Render(Point[] points, int m, Pen pen, DrawingContext dc, int step)
        {
            int n = points.Length / (m + 1) - 1;
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                for (int y = 0; y <= n; y += step)
                {
                    context.BeginFigure(points[y * (m + 1)], false, false);
                    for (int x = 1; x <= m; x++)
                        context.LineTo(points[x + y * (m + 1)], true, false);
                }
                for (int x = 0; x <= m; x += step)
                {
                    context.BeginFigure(points[x], false, false);
                    for (int y = 1; y <= n; y++)
                        context.LineTo(points[x + y * (m + 1)], true, false);
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Returns the cell of count that value (0 to 1) falls in, through cell, and the position
        /// within that cell.
        /// </summary>
        private static double Locate(double value, int count, out int cell)
        {
            double position = value * count;
            cell = System.Math.Max(0, System.Math.Min(count - 1, (int)System.Math.Floor(position)));
            return position - cell;
        }

        /// <summary>
        /// Returns the point of column x and row y, one step past an edge being extended in a
        /// straight line, so that a flat grid stays evenly spaced up to its edges.
        /// </summary>
        private Point GetControl(int x, int y)
        {
            if (x < 0)
                return Extend(GetControl(0, y), GetControl(1, y));
            if (x > _m)
                return Extend(GetControl(_m, y), GetControl(_m - 1, y));
            if (y < 0)
                return Extend(GetControl(x, 0), GetControl(x, 1));
            if (y > _n)
                return Extend(GetControl(x, _n), GetControl(x, _n - 1));
            return _points[x + y * (_m + 1)];
        }

        private static Point Extend(Point edge, Point inner)
        {
            return new Point(2d * edge.X - inner.X, 2d * edge.Y - inner.Y);
        }

        /// <summary>
        /// Catmull-Rom spline between p1 and p2 at t (0 to 1), p0 and p3 giving the tangents.
        /// </summary>
        private static Point CatmullRom(Point p0, Point p1, Point p2, Point p3, double t)
        {
            double t2 = t * t;
            double t3 = t2 * t;
            return new Point(
                0.5 * (2d * p1.X + (p2.X - p0.X) * t + (2d * p0.X - 5d * p1.X + 4d * p2.X - p3.X) * t2 + (3d * p1.X - p0.X - 3d * p2.X + p3.X) * t3),
                0.5 * (2d * p1.Y + (p2.Y - p0.Y) * t + (2d * p0.Y - 5d * p1.Y + 4d * p2.Y - p3.Y) * t2 + (3d * p1.Y - p0.Y - 3d * p2.Y + p3.Y) * t3));
        }

        /// <summary>
        /// Writes <see cref="Points"/> in XAML as "x,y x,y ..." and reads it back.
        /// </summary>
        public class PointsConverter : TypeConverter
        {
            /// <summary>
            /// Returns whether the source is a string.
            /// </summary>
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
            }

            /// <summary>
            /// Returns whether the destination is a string.
            /// </summary>
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
            }

            /// <summary>
            /// Reads the points from a string.
            /// </summary>
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                string text = value as string;
                if (text == null)
                    return base.ConvertFrom(context, culture, value);
                return new List<Point>(PointCollection.Parse(text)).ToArray();
            }

            /// <summary>
            /// Writes the points to a string.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                Point[] points = value as Point[];
                if (destinationType != typeof(string) || points == null)
                    return base.ConvertTo(context, culture, value, destinationType);
                return new PointCollection(points).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
