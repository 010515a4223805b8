using System;
using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Tells which item the user dropped where in a <see cref="DragListBox"/> or a
    /// <see cref="DragTreeView"/>. The list does not move anything itself: the handler moves the
    /// items of its own collection.
    /// </summary>
    public class DragListBoxCollectionChangedEventArgs : EventArgs
    {
        private Control _dragItem;
        private Control _dropItem;
        private bool _after;
        private bool _into;

        /// <summary>
        /// Creates the arguments of one drop.
        /// </summary>
        public DragListBoxCollectionChangedEventArgs(Control dragItem, Control dropItem, bool after, bool into)
        {
            _dragItem = dragItem;
            _dropItem = dropItem;
            _after = after;
            _into = into;
        }

        /// <summary>
        /// Gets the container of the dragged item (a ListBoxItem, or a TreeViewItem in a tree).
        /// </summary>
        public Control DragItem
        {
            get { return _dragItem; }
        }

        /// <summary>
        /// Gets the container the item was dropped on; in a tree, null for the empty area below
        /// the items, which stands for the root.
        /// </summary>
        public Control DropItem
        {
            get { return _dropItem; }
        }

        /// <summary>
        /// Gets whether the item was dropped on the lower part of <see cref="DropItem"/>, to go
        /// after it, rather than on the upper part, to go before it.
        /// </summary>
        public bool After
        {
            get { return _after; }
        }

        /// <summary>
        /// Gets whether, in a tree, the item was dropped on the middle of <see cref="DropItem"/>,
        /// to go into it rather than before or after it.
        /// </summary>
        public bool Into
        {
            get { return _into; }
        }
    }
}
