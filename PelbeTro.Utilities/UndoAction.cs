using System;

namespace PelbeTro.Utilities
{
    /// <summary>
    /// One step of an undo history. A subclass snapshots the state of its items when it is built,
    /// before the change; <see cref="Commit"/> swaps that snapshot with the current state, so the
    /// same call serves both undo and redo.
    /// </summary>
    public abstract class UndoAction
    {
        /// <summary>
        /// The objects this action changes. The array passed to the constructor is kept as is, so
        /// callers can cast it back to its own element type.
        /// </summary>
        protected internal object[] _items;

        private string _name;
        private bool _isRepeated;

        /// <summary>
        /// Creates an action on a single object. The array holds the object's own type.
        /// </summary>
        protected UndoAction(object item)
        {
            _items = (object[])Array.CreateInstance(item.GetType(), 1);
            _items[0] = item;
        }

        /// <summary>
        /// Creates an action on several objects.
        /// </summary>
        protected UndoAction(object[] items)
        {
            _items = items;
        }

        /// <summary>
        /// Gets or sets the name the undo and redo lists show.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets whether the action is registered again and again within one edit, as a
        /// value box registers each change of its value while it is typed in or dragged: only
        /// such actions merge. An action that records a whole gesture (a drag, a command) leaves
        /// it false and stays its own step.
        /// </summary>
        public bool IsRepeated
        {
            get { return _isRepeated; }
            set { _isRepeated = value; }
        }

        /// <summary>
        /// Whether this action, registered right after <paramref name="previousAction"/>, can be
        /// folded into it: the previous action already holds the older state, so this one is
        /// dropped. By default, repeated actions (<see cref="IsRepeated"/>) of the same type on
        /// the same items merge.
        /// </summary>
        public virtual bool CanMerge(UndoAction previousAction)
        {
            if (previousAction == null || !_isRepeated || !previousAction._isRepeated || previousAction.GetType() != GetType())
                return false;
            if (previousAction._items.Length != _items.Length)
                return false;
            for (int i = 0; i < _items.Length; i++)
            {
                if (!object.ReferenceEquals(previousAction._items[i], _items[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Swaps the stored state with the items' current state.
        /// </summary>
        public abstract void Commit();

        /// <summary>
        /// Returns the name, as the undo and redo lists show it.
        /// </summary>
        public override string ToString()
        {
            return (_name != null) ? _name : base.ToString();
        }
    }
}
