using System.Windows;
using System.Windows.Media;
using PelbeTro.Design;
using PelbeTro.Utilities;

namespace PelbeTro.Comic.Modules.Edition
{
    /// <summary>
    /// Undoes the moving of an entity to another place among its container's children or into
    /// another container; it is built before the move.
    /// </summary>
    public class EntityParentChangedAction : UndoAction
    {
        private Entity _parent;
        private int _index;

        /// <summary>
        /// Creates the action, keeping the container of <paramref name="item"/> and its place there.
        /// </summary>
        public EntityParentChangedAction(Entity item, string name)
            : base(item)
        {
            Name = name;
            _parent = item.ParentEntity;
            _index = _parent.Children.IndexOf(item);
        }

        /// <summary>
        /// Puts the entity back at the kept place, where it keeps its place on the page, and keeps
        /// the one it leaves, so that the next call redoes the move.
        /// </summary>
        public override void Commit()
        {
            Entity item = (Entity)_items[0];
            Entity parent = item.ParentEntity;
            int index = parent.Children.IndexOf(item);
            parent.Children.RemoveAt(index);
            _parent.Children.Insert(_index, item);
            KeepPlace(item, parent);
            _parent = parent;
            _index = index;
        }

        /// <summary>
        /// Places <paramref name="item"/>, just moved out of <paramref name="oldParent"/> into
        /// another container, where it was on the page: its centre, turn and scale in the old
        /// container are carried into the new one.
        /// </summary>
        public static void KeepPlace(Entity item, Entity oldParent)
        {
            Matrix matrix = ((Transform)oldParent.TransformToVisual(item.ParentEntity)).Value;
            Vector axis = matrix.Transform(new Vector(1.0, 0.0));
            item.Position = matrix.Transform(item.Position);
            item.Rotation += Vector.AngleBetween(new Vector(1.0, 0.0), axis);
            item.ScaleX *= axis.Length;
            item.ScaleY *= matrix.Transform(new Vector(0.0, 1.0)).Length;
        }
    }
}
