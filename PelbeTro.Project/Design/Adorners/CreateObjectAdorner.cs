/*
 * Lets the user draw a new entity into the adorned container. A left press captures the mouse and
 * records the start point. Each move sets the end point, squaring it while Shift is held, and
 * redraws a dashed rectangle. Release or Escape ends the drag, and only release goes on to create.
 * Create instantiates EntityType, sizes and centres it on the rectangle, adds it to the container,
 * records an undo step when the container belongs to a scene, then raises ObjectCreated.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Design;
using PelbeTro.Project.Design.UndoActions;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Project.Design.Adorners
{
    /// <summary>
    /// Tool that creates an entity of <see cref="EntityType"/> in its container (the adorned
    /// element): the user drags out its rectangle, or clicks for one of the default size. Shift
    /// makes it square, Escape cancels.
    /// </summary>
    public class CreateObjectAdorner : Tool
    {
        /// <summary>
        /// Side of the square a plain click creates; a click at (300,200) gives the rectangle
        /// (250,150,100,100).
        /// </summary>
        private const double DefaultSize = 100.0;

        private Type _entityType;
        private Point _start;
        private Point _end;
        /// <summary>
        /// True only from a left press until its release or Escape; moves, release and rendering do
        /// nothing while it is false.
        /// </summary>
        private bool _isCreating;

        /// <summary>
        /// Raised after an entity was created and added to the container.
        /// </summary>
        public event ObjectCreatedEventHandler ObjectCreated;

        /// <summary>
        /// Creates the tool on <paramref name="adornedElement"/>, the container new entities go
        /// into.
        /// </summary>
        public CreateObjectAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            DefaultCursor = Cursors.Cross;
        }

        /// <summary>
        /// Gets or sets the type of the entities to create.
        /// </summary>
        public Type EntityType
        {
            get { return _entityType; }
            set { _entityType = value; }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _start = _end = e.GetPosition(this);
            _isCreating = true;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_isCreating)
                return;
            _end = e.GetPosition(this);
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                // Squares on the larger side and keeps the drag's direction: start (10,10) and end
                // (40,-5) give size 30 and end (40,-20).
                double size = System.Math.Max(System.Math.Abs(_end.X - _start.X), System.Math.Abs(_end.Y - _start.Y));
                _end = new Point(_start.X + (_end.X < _start.X ? -size : size), _start.Y + (_end.Y < _start.Y ? -size : size));
            }
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_isCreating)
                return;
            _isCreating = false;
            ReleaseMouseCapture();
            InvalidateVisual();
            e.Handled = true;

            // Rect(Point, Point) orders the corners, so a drag to the left or upwards still has a
            // positive width and height.
            Rect rect = new Rect(_start, _end);
            double scale = GetScale();
            // Only a rectangle under both drag thresholds (scaled by GetScale) counts as a click;
            // a long thin drag keeps its shape.
            if (rect.Width < SystemParameters.MinimumHorizontalDragDistance * scale &&
                rect.Height < SystemParameters.MinimumVerticalDragDistance * scale)
                rect = new Rect(_start.X - DefaultSize * 0.5, _start.Y - DefaultSize * 0.5, DefaultSize, DefaultSize);
            Create(rect);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _isCreating)
            {
                _isCreating = false;
                ReleaseMouseCapture();
                InvalidateVisual();
                e.Handled = true;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_isCreating)
            {
                Pen pen = new Pen(Brushes.Black, GetScale());
                pen.DashStyle = DashStyles.Dash;
                drawingContext.DrawRectangle(null, pen, new Rect(_start, _end));
            }
        }

        private void Create(Rect rect)
        {
            Entity container = AdornedElement as Entity;
            // A missing type, an adorned element that is not an Entity, or a type that is not an
            // Entity all end here without creating anything.
            Entity entity = (_entityType != null && container != null) ? Activator.CreateInstance(_entityType) as Entity : null;
            if (entity == null)
                return;
            // At least 1 on each side, so a flat drag never gives a zero size.
            entity.Width = System.Math.Max(rect.Width, 1.0);
            entity.Height = System.Math.Max(rect.Height, 1.0);
            // Position is the centre: the rectangle (250,150,100,100) puts the entity at
            // (300,200).
            entity.Position = new Point(rect.X + rect.Width * 0.5, rect.Y + rect.Height * 0.5);
            container.Children.Add(entity);
            Scene scene = Scene.GetScene(container);
            if (scene != null)
                scene.UndoManager.Register(new AddAction(new Entity[] { entity }, true, StringTableHelper.GetString(typeof(AddAction), "add")));
            if (ObjectCreated != null)
                ObjectCreated(this, new ObjectCreatedEventArgs(entity));
        }
    }
}
