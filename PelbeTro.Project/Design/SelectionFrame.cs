using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PelbeTro.Controls;
using PelbeTro.Utilities.Commands;

namespace PelbeTro.Design
{
    /// <summary>
    /// The frame around the entities a <see cref="SelectionAdorner"/> selected, in the space of
    /// its container: its centre (<see cref="Position"/>), size and turn, with the handles that
    /// resize it (numbered 1 to 9 as on a keypad, 5 being none) and the one above it that turns
    /// it. It moves, resizes and turns the selected entities, snapping moves to the grid, the
    /// guides, the margins and the page bounds as its Snap... properties allow.
    /// </summary>
    public class SelectionFrame : UIElement
    {
        /// <summary>
        /// The number of the handle that turns the selection.
        /// </summary>
        internal const int RotationHandle = 10;

        private const double RotationHandleDistance = 20.0;

        private SelectionAdorner _owner;
        private bool _hasItems;
        private Point _position;
        private double _width;
        private double _height;
        private double _rotation;
        private double _groupRotation;
        private double _renderScale;

        private bool _keepAspect;
        // On, as the window's Snap settings start: the window only hands a frame the ones that change.
        private bool _snapToGrid = true;
        private bool _snapToGuides = true;
        private bool _snapToMargins = true;
        private bool _snapToDocumentBounds = true;
        private double _gridSnap;
        private double _gridSnapThreshold = 10.0;
        private double _unitCoeff = 1.0;
        private Thickness _margins;
        private Ruler _horizontalRuler;
        private Ruler _verticalRuler;

        private ItemState[] _states;
        private Point _startPosition;
        private double _startWidth;
        private double _startHeight;
        private double _startRotation;
        private Rect _startBounds;

        /// <summary>
        /// Raised when the selection moved.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<Point> PositionChanged;

        /// <summary>
        /// Raised when the selection was resized; the values are its scale from the start of the
        /// resize.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ScaleChanged;

        /// <summary>
        /// Raised when the selection turned; the values are its angles in degrees.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> RotationChanged;

        internal SelectionFrame(SelectionAdorner owner)
        {
            _owner = owner;
            IsHitTestVisible = false;
        }

        #region Properties

        /// <summary>
        /// Gets the selected entities.
        /// </summary>
        public List<Entity> SelectedItems
        {
            get { return _owner.SelectedItems; }
        }

        /// <summary>
        /// Gets the centre of the selection in the space of its container.
        /// </summary>
        public Point Position
        {
            get { return _position; }
        }

        /// <summary>
        /// Gets the width of the selection, before its turn.
        /// </summary>
        public double Width
        {
            get { return _width; }
        }

        /// <summary>
        /// Gets the height of the selection, before its turn.
        /// </summary>
        public double Height
        {
            get { return _height; }
        }

        /// <summary>
        /// Gets the angle of the selection in degrees: the entity's for one entity.
        /// </summary>
        public double Rotation
        {
            get { return _rotation; }
        }

        /// <summary>
        /// Gets or sets whether the corner handles keep the proportions (Shift does the other).
        /// </summary>
        public bool KeepAspect
        {
            get { return _keepAspect; }
            set { _keepAspect = value; }
        }

        /// <summary>
        /// Gets or sets whether moves snap to the grid of <see cref="GridSnap"/>.
        /// </summary>
        public bool SnapToGrid
        {
            get { return _snapToGrid; }
            set { _snapToGrid = value; }
        }

        /// <summary>
        /// Gets or sets whether moves snap to the guides of the rulers.
        /// </summary>
        public bool SnapToGuides
        {
            get { return _snapToGuides; }
            set { _snapToGuides = value; }
        }

        /// <summary>
        /// Gets or sets whether moves snap to the page's margins.
        /// </summary>
        public bool SnapToMargins
        {
            get { return _snapToMargins; }
            set { _snapToMargins = value; }
        }

        /// <summary>
        /// Gets or sets whether moves snap to the bounds of the container.
        /// </summary>
        public bool SnapToDocumentBounds
        {
            get { return _snapToDocumentBounds; }
            set { _snapToDocumentBounds = value; }
        }

        /// <summary>
        /// Gets or sets the step of the grid moves snap to, in units of the container.
        /// </summary>
        public double GridSnap
        {
            get { return _gridSnap; }
            set { _gridSnap = value; }
        }

        /// <summary>
        /// Gets or sets the distance, in pixels of the screen, within which a move snaps.
        /// </summary>
        public double GridSnapThreshold
        {
            get { return _gridSnapThreshold; }
            set { _gridSnapThreshold = value; }
        }

        /// <summary>
        /// Gets or sets the number of device independent units in the unit sizes are shown in
        /// while resizing.
        /// </summary>
        public double UnitCoeff
        {
            get { return _unitCoeff; }
            set { _unitCoeff = value; }
        }

        /// <summary>
        /// Gets or sets the page's margins.
        /// </summary>
        public Thickness Margins
        {
            get { return _margins; }
            set { _margins = value; }
        }

        /// <summary>
        /// Gets or sets the ruler whose guides are vertical lines.
        /// </summary>
        public Ruler HorizontalRuler
        {
            get { return _horizontalRuler; }
            set { _horizontalRuler = value; }
        }

        /// <summary>
        /// Gets or sets the ruler whose guides are horizontal lines.
        /// </summary>
        public Ruler VerticalRuler
        {
            get { return _verticalRuler; }
            set { _verticalRuler = value; }
        }

        #endregion

        #region Layout

        /// <summary>
        /// Computes the frame again from the selected entities and redraws it if it changed.
        /// </summary>
        public void RecalcLayout()
        {
            List<Entity> items = SelectedItems;
            Entity container = _owner.Container;
            bool hasItems = items.Count > 0 && container != null;
            Point position = _position;
            double width = _width;
            double height = _height;
            double rotation = _rotation;
            if (hasItems)
            {
                rotation = items.Count == 1 ? GetAngle(GetMatrix(items[0], container)) : _groupRotation;
                Matrix toFrame = Matrix.Identity;
                toFrame.Rotate(-rotation);
                Rect bounds = Rect.Empty;
                foreach (Entity item in items)
                {
                    Matrix matrix = GetMatrix(item, container);
                    matrix.Append(toFrame);
                    foreach (Point corner in GetCorners(item))
                        bounds.Union(matrix.Transform(corner));
                }
                Matrix fromFrame = Matrix.Identity;
                fromFrame.Rotate(rotation);
                position = fromFrame.Transform(new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5));
                width = bounds.Width;
                height = bounds.Height;
            }
            double scale = _owner.Scale;
            if (hasItems != _hasItems || position != _position || width != _width || height != _height || rotation != _rotation || scale != _renderScale)
            {
                _hasItems = hasItems;
                _position = position;
                _width = width;
                _height = height;
                _rotation = rotation;
                _renderScale = scale;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Forgets the angle a turned selection of several entities had, as the selection
        /// changed.
        /// </summary>
        internal void ResetRotation()
        {
            _groupRotation = 0.0;
        }

        /// <summary>
        /// Returns the transform from the space of <paramref name="entity"/> to that of
        /// <paramref name="space"/> (to the page when it is null).
        /// </summary>
        internal static Matrix GetMatrix(Entity entity, Entity space)
        {
            Matrix matrix = Matrix.Identity;
            for (Entity e = entity; e != null; e = e.ParentEntity)
            {
                if (e == space)
                    return matrix;
                matrix.Append(e.GetParentMatrix());
            }
            if (space != null)
            {
                Matrix spaceToPage = GetMatrix(space, null);
                if (spaceToPage.HasInverse)
                {
                    spaceToPage.Invert();
                    matrix.Append(spaceToPage);
                }
            }
            return matrix;
        }

        /// <summary>
        /// Returns the transform from the space <paramref name="entity"/> is placed in (its
        /// parent's) to that of <paramref name="space"/>.
        /// </summary>
        internal static Matrix GetParentMatrix(Entity entity, Entity space)
        {
            return entity.ParentEntity != null ? GetMatrix(entity.ParentEntity, space) : Matrix.Identity;
        }

        /// <summary>
        /// Returns the bounds of the entities in the space of <paramref name="space"/>, without
        /// turning.
        /// </summary>
        internal static Rect GetBounds(IEnumerable<Entity> entities, Entity space)
        {
            Rect bounds = Rect.Empty;
            foreach (Entity entity in entities)
            {
                Matrix matrix = GetMatrix(entity, space);
                foreach (Point corner in GetCorners(entity))
                    bounds.Union(matrix.Transform(corner));
            }
            return bounds;
        }

        /// <summary>
        /// Moves <paramref name="entity"/> by <paramref name="offset"/>, given in the space of
        /// <paramref name="space"/>.
        /// </summary>
        internal static void Move(Entity entity, Vector offset, Entity space)
        {
            Matrix toParent = GetParentMatrix(entity, space);
            if (toParent.HasInverse)
            {
                toParent.Invert();
                entity.Position = entity.Position + toParent.Transform(offset);
            }
        }

        private static Point[] GetCorners(Entity entity)
        {
            double width = double.IsNaN(entity.Width) ? 0.0 : entity.Width;
            double height = double.IsNaN(entity.Height) ? 0.0 : entity.Height;
            return new Point[] { new Point(0.0, 0.0), new Point(width, 0.0), new Point(width, height), new Point(0.0, height) };
        }

        private static double GetAngle(Matrix matrix)
        {
            return System.Math.Atan2(matrix.M12, matrix.M11) * 180.0 / System.Math.PI;
        }

        #endregion

        #region Moving, resizing, turning

        /// <summary>
        /// Moves the selected entities by <paramref name="offset"/>, in the space of the container.
        /// </summary>
        public void Translate(Vector offset)
        {
            Point oldPosition = _position;
            foreach (Entity entity in SelectedItems)
                Move(entity, offset, _owner.Container);
            RecalcLayout();
            if (PositionChanged != null)
                PositionChanged(this, new RoutedPropertyChangedEventArgs<Point>(oldPosition, _position));
        }

        /// <summary>
        /// Keeps the placement of the selection and its entities, from which a resize or a turn
        /// starts.
        /// </summary>
        internal void BeginTransform()
        {
            Entity container = _owner.Container;
            List<Entity> items = SelectedItems;
            _states = new ItemState[items.Count];
            for (int i = 0; i < items.Count; i++)
                _states[i] = new ItemState(items[i], container);
            _startPosition = _position;
            _startWidth = _width;
            _startHeight = _height;
            _startRotation = _rotation;
            _startBounds = GetBounds(items, container);
        }

        /// <summary>
        /// Returns the handle within 5 pixels of <paramref name="point"/>, <paramref name="scale"/>
        /// being the length of a pixel: 1 to 9 but 5 for the sides and corners,
        /// <see cref="RotationHandle"/>, or -1.
        /// </summary>
        internal int HitHandle(Point point, double scale)
        {
            if (!_hasItems)
                return -1;
            double tolerance = 5.0 * scale;
            Point local = ToFrame(point);
            Rect frame = new Rect(-_width * 0.5, -_height * 0.5, _width, _height);
            if ((local - GetRotationHandle(frame, scale)).Length < tolerance)
                return RotationHandle;
            return frame.GetHandle(local, tolerance);
        }

        /// <summary>
        /// Returns whether <paramref name="point"/> lies inside the frame.
        /// </summary>
        internal bool Contains(Point point)
        {
            return _hasItems && new Rect(-_width * 0.5, -_height * 0.5, _width, _height).Contains(ToFrame(point));
        }

        /// <summary>
        /// Resizes the selection from its placement at <see cref="BeginTransform"/>, dragging
        /// <paramref name="handle"/> by <paramref name="drag"/>; the opposite side or corner
        /// stays.
        /// </summary>
        internal void Resize(int handle, Vector drag, bool keepAspect)
        {
            if (_states == null || _startWidth <= 0.0 || _startHeight <= 0.0)
                return;
            int hx = (handle - 1) % 3 - 1;
            int hy = 1 - (handle - 1) / 3;
            Matrix toFrame = Matrix.Identity;
            toFrame.Rotate(-_startRotation);
            Vector local = toFrame.Transform(drag);
            double sx = 1.0 + hx * local.X / _startWidth;
            double sy = 1.0 + hy * local.Y / _startHeight;
            if (keepAspect)
            {
                double s = hx == 0 ? sy : (hy == 0 ? sx : System.Math.Max(sx, sy));
                sx = sy = s;
            }
            sx = System.Math.Max(sx, 1.0 / _startWidth);
            sy = System.Math.Max(sy, 1.0 / _startHeight);
            // The frame's point (x, y) goes to (cx + x * sx, cy + y * sy): the side or corner
            // opposite the handle stays where it is.
            double cx = hx * _startWidth * (sx - 1.0) * 0.5;
            double cy = hy * _startHeight * (sy - 1.0) * 0.5;
            Matrix fromFrame = Matrix.Identity;
            fromFrame.Rotate(_startRotation);
            foreach (ItemState state in _states)
            {
                Vector itemLocal = toFrame.Transform(state.Center - _startPosition);
                Point center = _startPosition + fromFrame.Transform(new Vector(cx + itemLocal.X * sx, cy + itemLocal.Y * sy));
                // An entity turned by a quarter from the frame takes the factors the other way
                // round; one turned otherwise is scaled evenly.
                double angle = System.Math.Abs(System.Math.IEEERemainder(state.Angle - _startRotation, 180.0));
                double fx = sx;
                double fy = sy;
                if (System.Math.Abs(angle - 90.0) < 0.01)
                {
                    fx = sy;
                    fy = sx;
                }
                else if (angle > 0.01)
                {
                    fx = fy = System.Math.Sqrt(sx * sy);
                }
                state.Apply(center, fx, fy, 0.0);
            }
            RecalcLayout();
            if (ScaleChanged != null)
                ScaleChanged(this, new RoutedPropertyChangedEventArgs<double>(1.0, System.Math.Max(sx, sy)));
        }

        /// <summary>
        /// Turns the selection from its placement at <see cref="BeginTransform"/> by the angle
        /// from <paramref name="start"/> to <paramref name="point"/> about its centre, by steps of
        /// 15 degrees when <paramref name="step"/> is true.
        /// </summary>
        internal void Rotate(Point start, Point point, bool step)
        {
            if (_states == null)
                return;
            Vector from = start - _startPosition;
            Vector to = point - _startPosition;
            double delta = Vector.AngleBetween(from, to);
            if (step)
                delta = System.Math.Round((_startRotation + delta) / 15.0) * 15.0 - _startRotation;
            Matrix rotation = Matrix.Identity;
            rotation.RotateAt(delta, _startPosition.X, _startPosition.Y);
            foreach (ItemState state in _states)
                state.Apply(rotation.Transform(state.Center), 1.0, 1.0, delta);
            double oldRotation = _rotation;
            _groupRotation = _startRotation + delta;
            RecalcLayout();
            if (RotationChanged != null)
                RotationChanged(this, new RoutedPropertyChangedEventArgs<double>(oldRotation, _rotation));
        }

        /// <summary>
        /// Scales the selection evenly to fit <paramref name="area"/> (in the space of the
        /// container) and centres it there.
        /// </summary>
        internal void Fit(Rect area)
        {
            BeginTransform();
            if (_startBounds.IsEmpty || _startBounds.Width <= 0.0 || _startBounds.Height <= 0.0)
                return;
            double scale = System.Math.Min(area.Width / _startBounds.Width, area.Height / _startBounds.Height);
            Point from = new Point(_startBounds.X + _startBounds.Width * 0.5, _startBounds.Y + _startBounds.Height * 0.5);
            Point to = new Point(area.X + area.Width * 0.5, area.Y + area.Height * 0.5);
            foreach (ItemState state in _states)
                state.Apply(to + (state.Center - from) * scale, scale, scale, 0.0);
            RecalcLayout();
        }

        /// <summary>
        /// Returns <paramref name="offset"/>, the move of the selection from its place at
        /// <see cref="BeginTransform"/>, changed so that an edge or the middle of the selection
        /// lies on a guide, a margin or the container's bounds when one is within the threshold,
        /// else on the grid.
        /// </summary>
        internal Vector Snap(Vector offset)
        {
            Entity container = _owner.Container;
            if (container == null || _startBounds.IsEmpty)
                return offset;
            double threshold = _gridSnapThreshold * _owner.Scale;
            bool isPage = container is Scene;
            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            if (_snapToGuides && isPage)
            {
                AddTicks(xs, _horizontalRuler);
                AddTicks(ys, _verticalRuler);
            }
            if (_snapToMargins && isPage)
            {
                xs.Add(_margins.Left);
                xs.Add(container.Width - _margins.Right);
                ys.Add(_margins.Top);
                ys.Add(container.Height - _margins.Bottom);
            }
            if (_snapToDocumentBounds)
            {
                xs.Add(0.0);
                xs.Add(container.Width);
                ys.Add(0.0);
                ys.Add(container.Height);
            }
            Rect bounds = _startBounds;
            bounds.Offset(offset);
            offset.X += SnapAxis(bounds.Left, bounds.Right, xs, threshold);
            offset.Y += SnapAxis(bounds.Top, bounds.Bottom, ys, threshold);
            return offset;
        }

        private double SnapAxis(double low, double high, List<double> targets, double threshold)
        {
            double[] edges = new double[] { low, (low + high) * 0.5, high };
            double best = double.NaN;
            foreach (double target in targets)
            {
                foreach (double edge in edges)
                {
                    double distance = target - edge;
                    if (System.Math.Abs(distance) < threshold && !(System.Math.Abs(distance) >= System.Math.Abs(best)))
                        best = distance;
                }
            }
            if (double.IsNaN(best) && _snapToGrid && _gridSnap > 0.0)
            {
                foreach (double edge in new double[] { low, high })
                {
                    double distance = System.Math.Round(edge / _gridSnap) * _gridSnap - edge;
                    if (System.Math.Abs(distance) < threshold && !(System.Math.Abs(distance) >= System.Math.Abs(best)))
                        best = distance;
                }
            }
            return double.IsNaN(best) ? 0.0 : best;
        }

        private static void AddTicks(List<double> values, Ruler ruler)
        {
            if (ruler != null)
            {
                foreach (Tick tick in ruler.Children)
                    values.Add(tick.Value);
            }
        }

        /// <summary>
        /// Attaches each selected entity of the page to the guides its edges lie on, so that it
        /// moves with them.
        /// </summary>
        internal void AttachToGuides()
        {
            if (!_snapToGuides || !(_owner.Container is Scene))
                return;
            foreach (Entity entity in SelectedItems)
            {
                Rect bounds = entity.VisualGeometry.Bounds;
                Attach(entity, _horizontalRuler, bounds.Left, bounds.Right);
                Attach(entity, _verticalRuler, bounds.Top, bounds.Bottom);
            }
        }

        private static void Attach(Entity entity, Ruler ruler, double low, double high)
        {
            if (ruler == null)
                return;
            foreach (Tick tick in ruler.Children)
            {
                if ((System.Math.Abs(tick.Value - low) < 0.1 || System.Math.Abs(tick.Value - high) < 0.1) && !tick.AttachedElements.Contains(entity))
                    tick.AttachedElements.Add(entity);
            }
        }

        private Point ToFrame(Point point)
        {
            Matrix toFrame = Matrix.Identity;
            toFrame.Rotate(-_rotation);
            return (Point)toFrame.Transform(point - _position);
        }

        private static Point GetRotationHandle(Rect frame, double scale)
        {
            return new Point(0.0, frame.Top - RotationHandleDistance * scale);
        }

        #endregion

        /// <summary>
        /// Draws the frame, its handles and, while resizing, its size in the unit of
        /// <see cref="UnitCoeff"/>.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!_hasItems)
                return;
            double scale = _owner.Scale;
            Pen pen = new Pen(Brushes.LightBlue, scale);
            if (SelectedItems.Count > 1)
            {
                Pen itemPen = new Pen(Brushes.LightBlue, scale);
                itemPen.DashStyle = DashStyles.Dash;
                foreach (Entity entity in SelectedItems)
                {
                    Geometry outline = new RectangleGeometry(new Rect(new Point(), GetCorners(entity)[2]));
                    outline.Transform = new MatrixTransform(GetMatrix(entity, _owner.Container));
                    drawingContext.DrawGeometry(null, itemPen, outline);
                }
            }
            Matrix matrix = Matrix.Identity;
            matrix.Rotate(_rotation);
            matrix.Translate(_position.X, _position.Y);
            drawingContext.PushTransform(new MatrixTransform(matrix));
            Rect frame = new Rect(-_width * 0.5, -_height * 0.5, _width, _height);
            drawingContext.DrawRectangle(null, pen, frame);
            double half = 3.5 * scale;
            for (int handle = 1; handle <= 9; handle++)
            {
                if (handle == 5)
                    continue;
                Point point = frame.GetHandle(handle);
                drawingContext.DrawRectangle(Brushes.White, pen, new Rect(point.X - half, point.Y - half, half * 2.0, half * 2.0));
            }
            Point rotationHandle = GetRotationHandle(frame, scale);
            drawingContext.DrawLine(pen, new Point(0.0, frame.Top), rotationHandle);
            drawingContext.DrawEllipse(Brushes.White, pen, rotationHandle, half, half);
            if (_owner.CurrentTask == SelectionAdorner.Task.Resize && _unitCoeff > 0.0)
            {
                string size = (_width / _unitCoeff).ToString("0.##", CultureInfo.CurrentCulture) + " x " + (_height / _unitCoeff).ToString("0.##", CultureInfo.CurrentCulture);
                FormattedText text = new FormattedText(size, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11.0 * scale, Brushes.Black, 1.0);
                drawingContext.DrawRectangle(Brushes.White, null, new Rect(frame.Left, frame.Bottom + half * 2.0, text.Width, text.Height));
                drawingContext.DrawText(text, new Point(frame.Left, frame.Bottom + half * 2.0));
            }
            drawingContext.Pop();
        }

        /// <summary>
        /// The placement of a selected entity when a resize or a turn started.
        /// </summary>
        private class ItemState
        {
            private Entity _entity;
            private Matrix _toParent;
            private Point _position;
            private double _width;
            private double _height;
            private double _rotation;
            private double _scaleX;
            private double _scaleY;

            public Point Center;
            public double Angle;

            public ItemState(Entity entity, Entity container)
            {
                _entity = entity;
                _toParent = GetParentMatrix(entity, container);
                if (_toParent.HasInverse)
                    _toParent.Invert();
                _position = entity.Position;
                _width = entity.Width;
                _height = entity.Height;
                _rotation = entity.Rotation;
                _scaleX = entity.ScaleX;
                _scaleY = entity.ScaleY;
                Matrix matrix = GetMatrix(entity, container);
                Point[] corners = GetCorners(entity);
                Center = matrix.Transform(new Point(corners[2].X * 0.5, corners[2].Y * 0.5));
                Angle = GetAngle(matrix);
            }

            /// <summary>
            /// Places the entity with its centre at <paramref name="center"/> (in the
            /// container's space), its size times <paramref name="fx"/> and
            /// <paramref name="fy"/> and its angle plus <paramref name="rotation"/>. A group is
            /// scaled rather than resized, as its children keep their places in it.
            /// </summary>
            public void Apply(Point center, double fx, double fy, double rotation)
            {
                _entity.Position = _position + _toParent.Transform(center - Center);
                _entity.Rotation = _rotation + rotation;
                if (_entity is GroupEntity)
                {
                    _entity.ScaleX = _scaleX * fx;
                    _entity.ScaleY = _scaleY * fy;
                }
                else
                {
                    if (!double.IsNaN(_width))
                        _entity.Width = _width * fx;
                    if (!double.IsNaN(_height))
                        _entity.Height = _height * fy;
                }
            }
        }
    }
}
