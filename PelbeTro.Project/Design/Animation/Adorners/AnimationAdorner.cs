using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Design;
using PelbeTro.Math;
using PelbeTro.Project.Design.Animation.Controls;
using PelbeTro.Project.Design.Animation.Keys;
using PelbeTro.Project.Design.Animation.UndoActions;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Project.Design.Animation.Adorners
{
    /// <summary>
    /// The motion editor on the page: it dims the page outside the current shot's frame, outlines
    /// the selected actors' entities with their motion paths and position keys. A click selects the
    /// actor of the entity under the pointer (with Ctrl, adds it or removes it), a drag moves the
    /// selected actors, keyed at the current frame, as one undo step of the shot; a click on a key
    /// goes to its frame; a double click outside the frame finishes the edit; the right button
    /// offers to create or delete keys.
    /// </summary>
    public class AnimationAdorner : Tool
    {
        private static AnimationAdorner s_current;

        /// <summary>Identifies the <see cref="CurrentFrame"/> property.</summary>
        public static readonly DependencyProperty CurrentFrameProperty = DependencyProperty.Register("CurrentFrame", typeof(int), typeof(AnimationAdorner),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        private Brush _brush;
        private TimelineControl _timeline;
        private List<KeyHandle> _handles = new List<KeyHandle>();
        private Actor[] _dragged;
        private Point[] _dragPositions;
        private Point _dragStart;
        private ActorEnvelopeChangedAction _dragAction;
        private bool _moved;

        /// <summary>Raised on a double click outside the shot's frame.</summary>
        public event RoutedEventHandler FinishEdit;
        /// <summary>Raised when actors are selected or unselected.</summary>
        public event RoutedEventHandler SelectionChanged;
        /// <summary>Raised when the user asks to create keys.</summary>
        public event RoutedEventHandler CreateKey;
        /// <summary>Raised when the user asks to delete keys.</summary>
        public event RoutedEventHandler DeleteKey;

        /// <summary>
        /// Creates the editor of the motions on the page <paramref name="adornedElement"/>.
        /// </summary>
        public AnimationAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            s_current = this;
        }

        /// <summary>
        /// Gets the editor last created.
        /// </summary>
        public static AnimationAdorner Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// Gets or sets the frame shown; the shot's current frame is bound to it.
        /// </summary>
        public int CurrentFrame
        {
            get { return (int)GetValue(CurrentFrameProperty); }
            set { SetValue(CurrentFrameProperty, value); }
        }

        /// <summary>
        /// Gets or sets the brush the page is dimmed with outside the shot's frame.
        /// </summary>
        public Brush Brush
        {
            get { return _brush; }
            set
            {
                _brush = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Gets or sets the timeline of the keys, redrawn when keys move.
        /// </summary>
        public TimelineControl Timeline
        {
            get { return _timeline; }
            set { _timeline = value; }
        }

        /// <summary>
        /// The transform from the space of the entity's parent to the page's.
        /// </summary>
        private GeneralTransform ToPage(Entity entity)
        {
            Entity parent = entity.ParentEntity;
            return parent == null || parent == AdornedElement ? Transform.Identity : parent.TransformToAncestor(AdornedElement);
        }

        private Geometry GetFrame(Animation animation)
        {
            return new RectangleGeometry(new Rect(0, 0, animation.Width, animation.Height), 0, 0, animation.Transform);
        }

        /// <summary>
        /// Draws the dimmed page around the frame, then each selected actor's outline, motion path
        /// and position keys.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            _handles.Clear();
            Animation animation = Animation.Current;
            if (animation == null)
                return;
            double scale = GetScale();
            Geometry frame = GetFrame(animation);
            if (_brush != null)
                drawingContext.DrawGeometry(_brush, null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(AdornedElement.RenderSize)), frame));
            drawingContext.DrawGeometry(null, new Pen(Brushes.LightBlue, scale), frame);

            Pen pen = new Pen(Brushes.Orange, scale);
            int step = System.Math.Max(1, animation.TotalFrames / 100);
            foreach (Actor actor in animation.GetSelectedActors())
            {
                GeneralTransform toPage = ToPage(actor.Entity);
                GeometryGroup outline = new GeometryGroup();
                outline.Children.Add(actor.Entity.VisualGeometry);
                outline.Transform = toPage as Transform;
                drawingContext.DrawGeometry(null, pen, outline);

                StreamGeometry path = new StreamGeometry();
                using (StreamGeometryContext context = path.Open())
                {
                    for (int f = 0; f <= animation.TotalFrames; f += step)
                    {
                        Point point = toPage.Transform(GetPosition(actor, f / (double)Animation.FramesPerSecond));
                        if (f == 0)
                            context.BeginFigure(point, false, false);
                        else
                            context.LineTo(point, true, false);
                    }
                }
                drawingContext.DrawGeometry(null, pen, path);

                List<KeyFrame> keys = new List<KeyFrame>(actor.envPosX.Keyframes);
                keys.AddRange(actor.envPosY.Keyframes);
                foreach (KeyFrame key in keys)
                {
                    KeyHandle handle = new KeyHandle(key.Time, toPage.Transform(GetPosition(actor, key.Time)));
                    _handles.Add(handle);
                    drawingContext.DrawRectangle(Brushes.White, pen, RectHelper.FromCenterRadius(handle.Position, 3 * scale));
                }
            }
        }

        private static Point GetPosition(Actor actor, double time)
        {
            return new Point(actor.envPosX.Evaluate(time), actor.envPosY.Evaluate(time));
        }

        private static void Raise(RoutedEventHandler handler, object sender)
        {
            if (handler != null)
                handler(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Goes to the frame of the key under the pointer, finishes the edit on a double click
        /// outside the frame, or selects the actor under the pointer and starts moving the selected
        /// actors.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Animation animation = Animation.Current;
            if (animation == null)
                return;
            e.Handled = true;
            Point point = e.GetPosition(this);
            foreach (KeyHandle handle in _handles)
            {
                if ((handle.Position - point).Length <= 4 * GetScale())
                {
                    animation.CurrentFrame = (int)System.Math.Round(handle.Time * Animation.FramesPerSecond);
                    return;
                }
            }
            if (e.ClickCount == 2 && !GetFrame(animation).FillContains(point))
            {
                Raise(FinishEdit, this);
                return;
            }

            Actor[] actors = animation.GetAllActors();
            Actor hit = null;
            for (int i = actors.Length - 1; i >= 0 && hit == null; i--)
            {
                if (actors[i].Entity.HitTest(ToPage(actors[i].Entity).Inverse.Transform(point)))
                    hit = actors[i];
            }
            bool add = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            foreach (Actor actor in actors)
            {
                if (actor == hit)
                    actor.IsSelected = !add || !actor.IsSelected;
                else if (!add)
                    actor.IsSelected = false;
            }
            Raise(SelectionChanged, this);

            if (hit != null && hit.IsSelected)
            {
                _dragged = animation.GetSelectedActors();
                _dragPositions = new Point[_dragged.Length];
                for (int i = 0; i < _dragged.Length; i++)
                    _dragPositions[i] = GetPosition(_dragged[i], animation.Time);
                _dragAction = new ActorEnvelopeChangedAction(_dragged, 3);
                _dragStart = point;
                _moved = false;
                CaptureMouse();
            }
        }

        /// <summary>
        /// Keys the dragged actors at their new positions at the current frame.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragged == null)
                return;
            Animation animation = Animation.Current;
            double time = animation.Time;
            Point point = e.GetPosition(this);
            for (int i = 0; i < _dragged.Length; i++)
            {
                GeneralTransform toParent = ToPage(_dragged[i].Entity).Inverse;
                Vector delta = toParent.Transform(point) - toParent.Transform(_dragStart);
                _dragged[i].envPosX.AddKeyFrame(time, _dragPositions[i].X + delta.X);
                _dragged[i].envPosY.AddKeyFrame(time, _dragPositions[i].Y + delta.Y);
                if (time == 0.0)
                    _dragged[i].HasKeyZero[0] = _dragged[i].HasKeyZero[1] = true;
            }
            _moved = true;
            animation.Update();
            InvalidateVisual();
            if (_timeline != null)
                _timeline.InvalidateVisual();
        }

        /// <summary>
        /// Ends the move, registering it when the actors moved.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_dragged == null)
                return;
            ReleaseMouseCapture();
            if (_moved)
                Animation.Current.UndoManager.Register(_dragAction);
            _dragged = null;
            _dragAction = null;
            e.Handled = true;
        }

        /// <summary>
        /// Offers to create or delete keys.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            MenuItem create = new MenuItem();
            create.Header = StringTableHelper.GetString(typeof(AnimationAdorner), "createKey");
            create.Click += delegate { Raise(CreateKey, this); };
            menu.Items.Add(create);
            MenuItem delete = new MenuItem();
            delete.Header = StringTableHelper.GetString(typeof(AnimationAdorner), "deleteKey");
            delete.Click += delegate { Raise(DeleteKey, this); };
            menu.Items.Add(delete);
            menu.PlacementTarget = this;
            menu.IsOpen = true;
            e.Handled = true;
        }
    }
}
