using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Project.Design.UndoActions;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Design
{
    /// <summary>
    /// The tool that selects the entities of a container (its adorned element: the page or one
    /// of its panels) and moves, resizes and turns them through its <see cref="Selection"/>
    /// frame. The selection is the page's (<see cref="PelbeTro.Design.Scene.SelectedItems"/>).
    /// A press selects the entity under it (Ctrl or Shift add to the selection or take it out),
    /// a drag from an empty place selects the entities within its rectangle, a double click on
    /// a panel enters it and a press outside the entered panel leaves it. Every move, resize and
    /// turn is registered on the page's undo manager.
    /// </summary>
    public partial class SelectionAdorner : Tool
    {
        /// <summary>
        /// What a drag of the mouse does.
        /// </summary>
        public enum Task
        {
            /// <summary>Nothing: no button is held.</summary>
            None,
            /// <summary>Selects the entities within a rectangle.</summary>
            Select,
            /// <summary>Moves the selection.</summary>
            Translate,
            /// <summary>Resizes the selection by a handle.</summary>
            Resize,
            /// <summary>Turns the selection.</summary>
            Rotate
        }

        private static SelectionAdorner s_current;

        private ContainerEntity _container;
        private SelectionFrame _selection;
        private Scene _scene;
        private Task _currentTask;
        private Point _start;
        private Vector _offset;
        private bool _isDragging;
        private bool _addToSelection;
        private int _handle;
        private UndoAction _action;
        private Rect _band;

        /// <summary>
        /// Creates the tool on <paramref name="adornedElement"/>, the container whose entities
        /// it selects; it becomes the <see cref="Current"/> one.
        /// </summary>
        public SelectionAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            _container = adornedElement as ContainerEntity;
            _selection = new SelectionFrame(this);
            AddVisualChild(_selection);
            DefaultCursor = Cursors.Arrow;
            s_current = this;
        }

        #region Properties

        /// <summary>
        /// Gets the selection adorner created last.
        /// </summary>
        public static SelectionAdorner Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// Gets the frame of the selection.
        /// </summary>
        public SelectionFrame Selection
        {
            get { return _selection; }
        }

        /// <summary>
        /// Gets the container whose entities the tool selects.
        /// </summary>
        public ContainerEntity Container
        {
            get { return _container; }
        }

        /// <summary>
        /// Gets the page the container is on.
        /// </summary>
        public Scene Scene
        {
            get { return Scene.GetScene(_container); }
        }

        /// <summary>
        /// Gets the selected entities, back-most first.
        /// </summary>
        public List<Entity> SelectedItems
        {
            get
            {
                Scene scene = Scene;
                return scene != null ? scene.SelectedItems : new List<Entity>();
            }
        }

        /// <summary>
        /// Gets whether an entity is selected.
        /// </summary>
        public bool HasItemsSelected
        {
            get { return SelectedItems.Count > 0; }
        }

        /// <summary>
        /// Gets or sets what the drag of the mouse in progress does.
        /// </summary>
        public Task CurrentTask
        {
            get { return _currentTask; }
            set
            {
                _currentTask = value;
                InvalidateVisual();
                _selection.InvalidateVisual();
            }
        }

        /// <summary>
        /// Gets the length, in units of the container, of a pixel of the screen.
        /// </summary>
        internal double Scale
        {
            get { return GetScale(); }
        }

        #endregion

        #region Selecting

        /// <summary>
        /// Selects <paramref name="entity"/> alone.
        /// </summary>
        public void Select(Entity entity)
        {
            Select(new Entity[] { entity }, false);
        }

        /// <summary>
        /// Selects <paramref name="entities"/>.
        /// </summary>
        public void Select(Entity[] entities)
        {
            Select(entities, false);
        }

        /// <summary>
        /// Selects <paramref name="entities"/>, added to the selection when
        /// <paramref name="add"/> is true. Locked entities, entities of another page, the
        /// container and entities whose group is among them are left out.
        /// </summary>
        public void Select(Entity[] entities, bool add)
        {
            Scene scene = Scene;
            if (scene == null)
                return;
            List<Entity> items = add ? new List<Entity>(scene.SelectedItems) : new List<Entity>();
            foreach (Entity entity in entities)
            {
                if (CanSelect(entity, entities, scene) && !items.Contains(entity))
                    items.Add(entity);
            }
            scene.Select(items);
            _selection.RecalcLayout();
        }

        /// <summary>
        /// Selects the front-most entity of the container at <paramref name="point"/>, or none.
        /// </summary>
        public void Select(Point point)
        {
            Entity entity = GetEntityAt(point);
            if (entity != null)
                Select(entity);
            else
                ClearSelection();
        }

        /// <summary>
        /// Selects every entity of the container that is not locked.
        /// </summary>
        public void SelectAll()
        {
            if (_container == null)
                return;
            List<Entity> items = new List<Entity>();
            foreach (Entity child in _container.Children)
            {
                if (!IsLocked(child))
                    items.Add(child);
            }
            Select(items.ToArray());
        }

        /// <summary>
        /// Selects nothing.
        /// </summary>
        public void ClearSelection()
        {
            Select(new Entity[0]);
        }

        /// <summary>
        /// Drops from the selection the entities that left the page or were locked, and draws
        /// the frame again.
        /// </summary>
        public void UpdateSelectedItems()
        {
            Scene scene = Scene;
            if (scene == null)
                return;
            List<Entity> items = scene.SelectedItems.FindAll(delegate(Entity entity) { return Scene.GetScene(entity) == scene && !IsLocked(entity); });
            if (items.Count != scene.SelectedItems.Count)
                scene.Select(items);
            _selection.RecalcLayout();
            _selection.InvalidateVisual();
        }

        /// <summary>
        /// Returns the entity of <paramref name="container"/> at <paramref name="point"/> (in
        /// its space) if it is a container, such as a panel, and is the front-most entity there;
        /// else null.
        /// </summary>
        public ContainerEntity GetContainerAt2(ContainerEntity container, Point point)
        {
            if (container == null)
                return null;
            foreach (Entity child in container.Children.Reverse)
            {
                if (child.HitTest(point))
                    return child as ContainerEntity;
            }
            return null;
        }

        private Entity GetEntityAt(Point point)
        {
            if (_container != null)
            {
                foreach (Entity child in _container.Children.Reverse)
                {
                    if (!IsLocked(child) && child.HitTest(point))
                        return child;
                }
            }
            return null;
        }

        private bool CanSelect(Entity entity, Entity[] entities, Scene scene)
        {
            if (entity == null || entity == _container || entity == scene || Scene.GetScene(entity) != scene || IsLocked(entity))
                return false;
            for (Entity parent = entity.ParentEntity; parent != null; parent = parent.ParentEntity)
            {
                if (System.Array.IndexOf(entities, parent) >= 0)
                    return false;
            }
            return true;
        }

        private static bool IsLocked(Entity entity)
        {
            return (bool)entity.GetValue(ContainerEntity.IsLockedProperty);
        }

        private void SelectBand()
        {
            List<Entity> items = new List<Entity>();
            foreach (Entity child in _container.Children)
            {
                if (!IsLocked(child) && _band.Contains(SelectionFrame.GetBounds(new Entity[] { child }, _container)))
                    items.Add(child);
            }
            Select(items.ToArray(), _addToSelection);
        }

        #endregion

        #region Mouse and keyboard

        /// <summary>
        /// Starts a resize or a turn on a handle, a move on an entity or in the frame, a
        /// selection rectangle elsewhere; enters or leaves panels.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Scene scene = Scene;
            if (scene == null || _container == null)
                return;
            e.Handled = true;
            Point point = e.GetPosition(this);
            if (e.ClickCount == 2)
            {
                ContainerEntity container = GetContainerAt2(_container, point);
                if (container != null)
                {
                    ClearSelection();
                    scene.ActiveContainer = container;
                    return;
                }
            }
            if (_container != scene && !new Rect(_container.RenderSize).Contains(point))
            {
                ClearSelection();
                Entity parent = _container.ParentEntity;
                while (parent != null && !(parent is ContainerEntity))
                    parent = parent.ParentEntity;
                scene.ActiveContainer = parent != null ? (ContainerEntity)parent : scene;
                return;
            }

            _addToSelection = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            _start = point;
            _offset = new Vector();
            _isDragging = false;
            int handle = _addToSelection ? -1 : _selection.HitHandle(point, GetScale());
            if (handle > 0)
            {
                _handle = handle;
                bool rotate = handle == SelectionFrame.RotationHandle;
                _action = new EntitiesAction(SelectedItems.ToArray(), EntitiesAction.Placement, GetString(rotate ? "rotate" : "resize"));
                _selection.BeginTransform();
                StartTask(rotate ? Task.Rotate : Task.Resize);
                return;
            }
            Entity entity = GetEntityAt(point);
            if (entity != null && _addToSelection && SelectedItems.Contains(entity))
            {
                List<Entity> items = new List<Entity>(SelectedItems);
                items.Remove(entity);
                Select(items.ToArray());
                return;
            }
            if (entity != null && !SelectedItems.Contains(entity))
            {
                Select(new Entity[] { entity }, _addToSelection);
            }
            else if (entity == null && (_addToSelection || !_selection.Contains(point)))
            {
                if (!_addToSelection)
                    ClearSelection();
                _band = new Rect(point, point);
                StartTask(Task.Select);
                return;
            }
            _action = new MoveAction(SelectedItems.ToArray());
            _selection.BeginTransform();
            StartTask(Task.Translate);
        }

        /// <summary>
        /// Carries on the task, once the mouse moved farther than the system's drag distance.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_currentTask == Task.None)
                return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndTask();
                return;
            }
            Point point = e.GetPosition(this);
            if (!_isDragging)
            {
                Vector drag = (point - _start) / GetScale();
                if (System.Math.Abs(drag.X) < SystemParameters.MinimumHorizontalDragDistance && System.Math.Abs(drag.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                _isDragging = true;
            }
            switch (_currentTask)
            {
                case Task.Select:
                    _band = new Rect(_start, point);
                    InvalidateVisual();
                    break;
                case Task.Translate:
                    Vector offset = _selection.Snap(point - _start);
                    _selection.Translate(offset - _offset);
                    _offset = offset;
                    break;
                case Task.Resize:
                    _selection.Resize(_handle, point - _start, _selection.KeepAspect != (Keyboard.Modifiers == ModifierKeys.Shift));
                    break;
                case Task.Rotate:
                    _selection.Rotate(_start, point, Keyboard.Modifiers == ModifierKeys.Shift);
                    break;
            }
        }

        /// <summary>
        /// Ends the task and registers what it changed.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_currentTask != Task.None)
            {
                EndTask();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the selection with the arrow keys (by 10 with Shift); Escape selects nothing. The
        /// moves of a row of key presses, as a held key makes, are one undo step.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            double step = Keyboard.Modifiers == ModifierKeys.Shift ? 10.0 : 1.0;
            Vector offset;
            switch (e.Key)
            {
                case Key.Left:
                    offset = new Vector(-step, 0.0);
                    break;
                case Key.Right:
                    offset = new Vector(step, 0.0);
                    break;
                case Key.Up:
                    offset = new Vector(0.0, -step);
                    break;
                case Key.Down:
                    offset = new Vector(0.0, step);
                    break;
                case Key.Escape:
                    ClearSelection();
                    e.Handled = true;
                    return;
                default:
                    return;
            }
            e.Handled = true;
            if (!HasItemsSelected || _currentTask != Task.None)
                return;
            MoveAction action = new MoveAction(SelectedItems.ToArray());
            action.IsRepeated = true;
            _selection.Translate(offset);
            Scene.UndoManager.Register(action);
        }

        private void StartTask(Task task)
        {
            CurrentTask = task;
            CaptureMouse();
        }

        private void EndTask()
        {
            Task task = _currentTask;
            CurrentTask = Task.None;
            ReleaseMouseCapture();
            Scene scene = Scene;
            if (task == Task.Select)
            {
                if (_isDragging)
                    SelectBand();
            }
            else if (task == Task.Translate)
            {
                if (_offset.X != 0.0 || _offset.Y != 0.0)
                {
                    scene.UndoManager.Register(_action);
                    _selection.AttachToGuides();
                }
            }
            else if (_isDragging && scene != null)
            {
                scene.UndoManager.Register(_action);
            }
            _action = null;
        }

        #endregion

        #region Visual

        /// <summary>
        /// Draws the selection rectangle being dragged.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_currentTask == Task.Select && _isDragging)
                drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x30, 0x33, 0x99, 0xFF)), new Pen(Brushes.DodgerBlue, GetScale()), _band);
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _selection;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _selection.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// Follows the page's selection while the tool is in an adorner layer.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            if (_scene != null)
                _scene.SelectionChanged -= Scene_SelectionChanged;
            LayoutUpdated -= SelectionAdorner_LayoutUpdated;
            _scene = null;
            if (VisualTreeHelper.GetParent(this) != null)
            {
                _scene = Scene;
                if (_scene != null)
                    _scene.SelectionChanged += Scene_SelectionChanged;
                LayoutUpdated += SelectionAdorner_LayoutUpdated;
                _selection.RecalcLayout();
            }
        }

        private void Scene_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _selection.ResetRotation();
            _selection.RecalcLayout();
        }

        /// <summary>
        /// Follows the entities when they change otherwise, as by undo or by the properties
        /// panel, and the zoom.
        /// </summary>
        private void SelectionAdorner_LayoutUpdated(object sender, System.EventArgs e)
        {
            _selection.RecalcLayout();
        }

        #endregion

        private static string GetString(string key)
        {
            return StringTableHelper.GetString(typeof(SelectionAdorner), key);
        }
    }
}
