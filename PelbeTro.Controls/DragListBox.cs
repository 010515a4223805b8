using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// List box whose items the user reorders by dragging one onto another. The list moves
    /// nothing itself: it raises <see cref="CollectionChanged"/> and the handler moves the items of
    /// its collection.
    /// </summary>
    public class DragListBox : ListBox
    {
        /// <summary>
        /// The item dragged out of a DragListBox or a DragTreeView while the drag runs, else null.
        /// </summary>
        internal static Control s_dragItem;

        private Point _startPoint;
        private ListBoxItem _pressedItem;

        /// <summary>
        /// Creates a list that accepts the drops of its own items.
        /// </summary>
        public DragListBox()
        {
            AllowDrop = true;
        }

        /// <summary>
        /// Raised when the user drops an item on another one.
        /// </summary>
        public event DragListBoxCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Returns whether the pointer has moved far enough from start for a drag to begin.
        /// </summary>
        internal static bool IsDragGesture(Point start, Point position)
        {
            return System.Math.Abs(position.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance
                || System.Math.Abs(position.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }

        /// <summary>
        /// Drags pressedItem, the item pressed on in relativeTo, once the pointer has moved far
        /// enough with the button down. Returns whether it did; the drag is over on return.
        /// </summary>
        internal static bool DragItem(Control pressedItem, Point start, MouseEventArgs e, IInputElement relativeTo)
        {
            if (pressedItem == null || e.LeftButton != MouseButtonState.Pressed || !IsDragGesture(start, e.GetPosition(relativeTo)))
                return false;
            s_dragItem = pressedItem;
            try
            {
                DragDrop.DoDragDrop(pressedItem, pressedItem, DragDropEffects.Move);
            }
            finally
            {
                s_dragItem = null;
            }
            return true;
        }

        /// <summary>
        /// Remembers the item pressed on, which a drag may start from.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _startPoint = e.GetPosition(this);
            _pressedItem = ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem;
        }

        /// <summary>
        /// Starts dragging the pressed item once the pointer has moved far enough.
        /// </summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (DragItem(_pressedItem, _startPoint, e, this))
                _pressedItem = null;
        }

        /// <summary>
        /// Refuses the drop of one of this list's items outside another item.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            if (s_dragItem != null && IsAncestorOf(s_dragItem))
            {
                if (GetDropItem(e) == null)
                    e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Raises <see cref="CollectionChanged"/> when one of this list's items is dropped on
        /// another item.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            ListBoxItem dropItem = GetDropItem(e);
            if (dropItem != null)
            {
                e.Handled = true;
                if (CollectionChanged != null)
                {
                    bool after = e.GetPosition(dropItem).Y > dropItem.ActualHeight * 0.5;
                    CollectionChanged(this, new DragListBoxCollectionChangedEventArgs(s_dragItem, dropItem, after, false));
                }
            }
        }

        /// <summary>
        /// Returns the item under the pointer when one of this list's items is dragged over
        /// another one, else null.
        /// </summary>
        private ListBoxItem GetDropItem(DragEventArgs e)
        {
            if (s_dragItem == null || !IsAncestorOf(s_dragItem))
                return null;
            ListBoxItem item = ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem;
            return item == s_dragItem ? null : item;
        }
    }
}
