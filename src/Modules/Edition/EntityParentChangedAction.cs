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
        /// Puts the entity back at the kept place and keeps the one it leaves, so that the next
        /// call redoes the move.
        /// </summary>
        public override void Commit()
        {
            Entity item = (Entity)_items[0];
            Entity parent = item.ParentEntity;
            int index = parent.Children.IndexOf(item);
            parent.Children.RemoveAt(index);
            _parent.Children.Insert(_index, item);
            _parent = parent;
            _index = index;
        }
    }
}
