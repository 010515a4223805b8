using System.Collections.Generic;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities;

namespace PelbeTro.Design
{
    /// <summary>
    /// A page: the container of all its entities, with the entity new ones go into
    /// (<see cref="ActiveContainer"/>), the selected entities and the undo history of its edits.
    /// </summary>
    public class Scene : ContainerEntity
    {
        private static Scene s_current;

        private ContainerEntity _activeContainer;
        private List<Entity> _selectedItems = new List<Entity>();
        private UndoManager _undoManager = new UndoManager();
        private AnimationCollection _animations = new AnimationCollection();

        /// <summary>
        /// Raised when <see cref="ActiveContainer"/> changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<ContainerEntity> ActiveContainerChanged;

        /// <summary>
        /// Raised when entities are selected or unselected.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// Creates an empty page, which is its own active container.
        /// </summary>
        public Scene()
        {
            _activeContainer = this;
        }

        /// <summary>
        /// Gets or sets the page being edited.
        /// </summary>
        public static Scene Current
        {
            get { return s_current; }
            set { s_current = value; }
        }

        /// <summary>
        /// Gets or sets the container that new entities are put into: the page or one of its
        /// panels.
        /// </summary>
        public ContainerEntity ActiveContainer
        {
            get { return _activeContainer; }
            set
            {
                if (value == _activeContainer)
                    return;
                ContainerEntity oldValue = _activeContainer;
                _activeContainer = value;
                if (ActiveContainerChanged != null)
                    ActiveContainerChanged(this, new RoutedPropertyChangedEventArgs<ContainerEntity>(oldValue, value));
            }
        }

        /// <summary>
        /// Gets the selected entities, in the order they are drawn (back-most first), as the order
        /// commands expect them. Change them through
        /// <see cref="Select"/>.
        /// </summary>
        public List<Entity> SelectedItems
        {
            get { return _selectedItems; }
        }

        /// <summary>
        /// Gets the undo history of the page's edits.
        /// </summary>
        public UndoManager UndoManager
        {
            get { return _undoManager; }
        }

        /// <summary>
        /// Gets the shots of the page, in the order they play.
        /// </summary>
        public AnimationCollection Animations
        {
            get { return _animations; }
        }

        /// <summary>
        /// Gets the rectangle of the page in its own space.
        /// </summary>
        public Rect Bounds
        {
            get { return new Rect(0.0, 0.0, Width, Height); }
        }

        /// <summary>
        /// Returns every entity of the page, panels' children included, each before its children.
        /// </summary>
        public Entity[] GetChildren()
        {
            List<Entity> entities = new List<Entity>();
            AddDescendants(this, entities);
            return entities.ToArray();
        }

        private static void AddDescendants(Entity entity, List<Entity> entities)
        {
            foreach (Entity child in entity.Children)
            {
                entities.Add(child);
                AddDescendants(child, entities);
            }
        }

        /// <summary>
        /// Returns the page that holds <paramref name="entity"/> (or is it), or null.
        /// </summary>
        public static Scene GetScene(Entity entity)
        {
            while (entity != null)
            {
                Scene scene = entity as Scene;
                if (scene != null)
                    return scene;
                entity = entity.ParentEntity;
            }
            return null;
        }

        /// <summary>
        /// Makes <paramref name="entities"/> the selection, back-most first, and raises
        /// <see cref="SelectionChanged"/> if it changed.
        /// </summary>
        public void Select(IEnumerable<Entity> entities)
        {
            List<Entity> selection = new List<Entity>();
            foreach (Entity entity in entities)
            {
                if (!selection.Contains(entity))
                    selection.Add(entity);
            }
            selection.Sort(delegate(Entity a, Entity b) { return GetIndex(a).CompareTo(GetIndex(b)); });
            List<Entity> removed = _selectedItems.FindAll(delegate(Entity entity) { return !selection.Contains(entity); });
            List<Entity> added = selection.FindAll(delegate(Entity entity) { return !_selectedItems.Contains(entity); });
            _selectedItems.Clear();
            _selectedItems.AddRange(selection);
            OnSelectionChanged(removed, added);
        }

        private static int GetIndex(Entity entity)
        {
            return entity.ParentEntity != null ? entity.ParentEntity.Children.IndexOf(entity) : -1;
        }

        /// <summary>
        /// Unselects <paramref name="entity"/>, just taken off the page, and the entities it holds.
        /// </summary>
        internal void Deselect(Entity entity)
        {
            List<Entity> removed = _selectedItems.FindAll(delegate(Entity item)
            {
                for (Entity e = item; e != null; e = e.ParentEntity)
                {
                    if (e == entity)
                        return true;
                }
                return false;
            });
            foreach (Entity item in removed)
                _selectedItems.Remove(item);
            OnSelectionChanged(removed, new List<Entity>());
        }

        private void OnSelectionChanged(List<Entity> removed, List<Entity> added)
        {
            if ((removed.Count > 0 || added.Count > 0) && SelectionChanged != null)
                SelectionChanged(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added));
        }

        /// <summary>
        /// Sets the keys at time 0 of the shots' actors that were not set to their entities'
        /// values.
        /// </summary>
        public void RestoreKeyZero()
        {
            foreach (Animation animation in _animations)
                animation.RestoreKeyZero();
        }

        /// <summary>
        /// Writes the page with its shots.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            _animations.Save(package, element);
        }

        /// <summary>
        /// Reads the page, then its shots.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            _animations.Load(package, this, element);
        }
    }
}
