using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PelbeTro.Design.Core
{
    /// <summary>
    /// The children of an entity, the back-most first. Adding an entity makes it a child of the
    /// owner, removing it detaches it and unselects it, moving it changes the order it is drawn in.
    /// </summary>
    public class EntityCollection : ObservableCollection<Entity>
    {
        private Entity _owner;

        internal EntityCollection(Entity owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Gets the children from the front-most to the back-most.
        /// </summary>
        public IEnumerable<Entity> Reverse
        {
            get
            {
                for (int i = Count - 1; i >= 0; i--)
                    yield return this[i];
            }
        }

        protected override void InsertItem(int index, Entity item)
        {
            base.InsertItem(index, item);
            _owner.AttachChild(item);
        }

        protected override void RemoveItem(int index)
        {
            Entity item = this[index];
            base.RemoveItem(index);
            _owner.DetachChild(item);
        }

        protected override void SetItem(int index, Entity item)
        {
            Entity oldItem = this[index];
            base.SetItem(index, item);
            _owner.DetachChild(oldItem);
            _owner.AttachChild(item);
        }

        protected override void ClearItems()
        {
            List<Entity> items = new List<Entity>(this);
            base.ClearItems();
            foreach (Entity item in items)
                _owner.DetachChild(item);
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            base.MoveItem(oldIndex, newIndex);
            _owner.ReorderChild(this[newIndex]);
        }
    }
}
