using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelbeTro.Utilities;

namespace PelbeTro.Design
{
    /// <summary>
    /// Undoes the change of some dependency properties of several entities at once, as a resize,
    /// a turn or a lock of the selection, or a value the user edits; it is built before the
    /// change.
    /// </summary>
    internal class EntitiesAction : UndoAction
    {
        /// <summary>
        /// The properties a resize, a turn or a fit changes.
        /// </summary>
        internal static readonly DependencyProperty[] Placement = new DependencyProperty[]
        {
            Entity.PositionProperty, FrameworkElement.WidthProperty, FrameworkElement.HeightProperty,
            Entity.RotationProperty, Entity.ScaleXProperty, Entity.ScaleYProperty
        };

        private DependencyProperty[] _properties;
        private object[,] _values;

        public EntitiesAction(Entity[] entities, DependencyProperty[] properties, string name)
            : base(entities)
        {
            Name = name;
            _properties = properties;
            _values = new object[entities.Length, properties.Length];
            for (int i = 0; i < entities.Length; i++)
            {
                for (int j = 0; j < properties.Length; j++)
                    _values[i, j] = entities[i].GetValue(properties[j]);
            }
        }

        /// <summary>
        /// Keeps <paramref name="value"/> as the value of the first property that
        /// <paramref name="entity"/>, already changed, had before the change.
        /// </summary>
        internal void SetOldValue(Entity entity, object value)
        {
            _values[System.Array.IndexOf(_items, entity), 0] = value;
        }

        /// <summary>
        /// Only a repeated change of the same properties of the same entities merges; each resize
        /// or turn is its own step.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return base.CanMerge(previousAction) && ((EntitiesAction)previousAction)._properties.SequenceEqual(_properties);
        }

        public override void Commit()
        {
            for (int i = 0; i < _items.Length; i++)
            {
                Entity entity = (Entity)_items[i];
                for (int j = 0; j < _properties.Length; j++)
                {
                    object value = entity.GetValue(_properties[j]);
                    entity.SetValue(_properties[j], _values[i, j]);
                    _values[i, j] = value;
                }
            }
        }
    }

    /// <summary>
    /// Groups entities of one container into a group entity, or ungroups them; Commit switches
    /// between both states. The items are the group, then the grouped entities.
    /// </summary>
    internal class GroupAction : UndoAction
    {
        private GroupEntity _group;
        private Entity _container;
        private int _groupIndex;
        private Entity[] _children;
        private int[] _indexes;
        private Point[] _positions;
        private double[,] _outside;
        private bool _isGrouped;

        /// <summary>
        /// Describes the grouping of <paramref name="children"/>, children of
        /// <paramref name="container"/> at <paramref name="indexes"/>, into
        /// <paramref name="group"/>, placed at <paramref name="groupIndex"/>. The children's
        /// current placement is kept as their ungrouped one, their place in the group is their
        /// position less <paramref name="origin"/>, the group's top left corner.
        /// </summary>
        public GroupAction(GroupEntity group, Entity container, int groupIndex, Entity[] children, int[] indexes, Vector origin, bool isGrouped, string name)
            : base(Concat(group, children))
        {
            Name = name;
            _group = group;
            _container = container;
            _groupIndex = groupIndex;
            _children = children;
            _indexes = indexes;
            _isGrouped = isGrouped;
            _positions = new Point[children.Length];
            _outside = new double[children.Length, 5];
            Matrix groupMatrix = group.GetParentMatrix();
            for (int i = 0; i < children.Length; i++)
            {
                Entity child = children[i];
                if (isGrouped)
                {
                    // The children are in the group: their ungrouped placement combines theirs
                    // with the group's.
                    _positions[i] = child.Position;
                    Point position = groupMatrix.Transform(child.Position);
                    SetOutside(i, position, child.Rotation + group.Rotation, child.ScaleX * group.ScaleX, child.ScaleY * group.ScaleY);
                }
                else
                {
                    _positions[i] = child.Position - origin;
                    SetOutside(i, child.Position, child.Rotation, child.ScaleX, child.ScaleY);
                }
            }
        }

        private static Entity[] Concat(Entity group, Entity[] children)
        {
            Entity[] items = new Entity[children.Length + 1];
            items[0] = group;
            children.CopyTo(items, 1);
            return items;
        }

        private void SetOutside(int i, Point position, double rotation, double scaleX, double scaleY)
        {
            _outside[i, 0] = position.X;
            _outside[i, 1] = position.Y;
            _outside[i, 2] = rotation;
            _outside[i, 3] = scaleX;
            _outside[i, 4] = scaleY;
        }

        /// <summary>
        /// Each group or ungroup is its own step.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return false;
        }

        /// <summary>
        /// Groups the entities if they are not, else ungroups them.
        /// </summary>
        public override void Commit()
        {
            if (_isGrouped)
            {
                _container.Children.Remove(_group);
                _group.Children.Clear();
                for (int i = 0; i < _children.Length; i++)
                {
                    Entity child = _children[i];
                    child.Position = new Point(_outside[i, 0], _outside[i, 1]);
                    child.Rotation = _outside[i, 2];
                    child.ScaleX = _outside[i, 3];
                    child.ScaleY = _outside[i, 4];
                    _container.Children.Insert(System.Math.Min(_indexes[i], _container.Children.Count), child);
                }
            }
            else
            {
                for (int i = 0; i < _children.Length; i++)
                    _container.Children.Remove(_children[i]);
                for (int i = 0; i < _children.Length; i++)
                {
                    Entity child = _children[i];
                    child.Position = _positions[i];
                    child.Rotation = _outside[i, 2] - _group.Rotation;
                    child.ScaleX = _outside[i, 3] / _group.ScaleX;
                    child.ScaleY = _outside[i, 4] / _group.ScaleY;
                    _group.Children.Add(child);
                }
                _container.Children.Insert(System.Math.Min(_groupIndex, _container.Children.Count), _group);
            }
            _isGrouped = !_isGrouped;
        }
    }
}
