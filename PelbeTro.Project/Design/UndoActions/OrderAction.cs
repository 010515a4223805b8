using System.Linq;
using PelbeTro.Design;
using PelbeTro.Utilities;

namespace PelbeTro.Project.Design.UndoActions
{
    /// <summary>
    /// Undoes a change of the order of entities in their container; it is built before the change.
    /// </summary>
    public class OrderAction : UndoAction
    {
        private Entity _parent;
        private Entity[] _order;

        /// <summary>
        /// Creates the action, keeping the order of the children of the container of the first of
        /// <paramref name="items"/>.
        /// </summary>
        public OrderAction(Entity[] items, string name)
            : base(items)
        {
            Name = name;
            _parent = items[0].ParentEntity;
            _order = _parent.Children.ToArray();
        }

        /// <summary>
        /// Swaps the kept order with the current one.
        /// </summary>
        public override void Commit()
        {
            Entity[] current = _parent.Children.ToArray();
            for (int i = 0; i < _order.Length && i < _parent.Children.Count; i++)
            {
                int index = _parent.Children.IndexOf(_order[i]);
                if (index >= 0 && index != i)
                    _parent.Children.Move(index, i);
            }
            _order = current;
        }
    }
}
