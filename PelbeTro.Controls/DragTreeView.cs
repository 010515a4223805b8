using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Tree view whose items the user drags above, into or below another item. Each item shows
    /// the items of its Children property under it, in the tree's ItemTemplate. While an item is
    /// dragged, the tree asks the CanDropTop, CanDropCenter or CanDropBottom handlers whether the
    /// drop is allowed; on a drop it raises <see cref="CollectionChanged"/> and the handler moves
    /// the items of its own collections.
    /// </summary>
    public class DragTreeView : TreeView
    {
        /// <summary>
        /// Identifies the CanDropTop event: may the item be dropped above the one under the pointer.
        /// </summary>
        public static readonly RoutedEvent CanDropTopEvent = EventManager.RegisterRoutedEvent(
            "CanDropTop", RoutingStrategy.Bubble, typeof(EventHandler<CanDropRoutedEventArgs>), typeof(DragTreeView));

        /// <summary>
        /// Identifies the CanDropCenter event: may the item be dropped into the one under the
        /// pointer, or into the root over the empty area.
        /// </summary>
        public static readonly RoutedEvent CanDropCenterEvent = EventManager.RegisterRoutedEvent(
            "CanDropCenter", RoutingStrategy.Bubble, typeof(EventHandler<CanDropRoutedEventArgs>), typeof(DragTreeView));

        /// <summary>
        /// Identifies the CanDropBottom event: may the item be dropped below the one under the
        /// pointer.
        /// </summary>
        public static readonly RoutedEvent CanDropBottomEvent = EventManager.RegisterRoutedEvent(
            "CanDropBottom", RoutingStrategy.Bubble, typeof(EventHandler<CanDropRoutedEventArgs>), typeof(DragTreeView));

        private Point _startPoint;
        private TreeViewItem _pressedItem;

        /// <summary>
        /// Creates a tree that accepts the drops of its own items and opens every item on its
        /// Children.
        /// </summary>
        public DragTreeView()
        {
            AllowDrop = true;

            RelativeSource tree = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DragTreeView), 1);
            Binding itemTemplate = new Binding("ItemTemplate");
            itemTemplate.RelativeSource = tree;
            Binding itemContainerStyle = new Binding("ItemContainerStyle");
            itemContainerStyle.RelativeSource = tree;

            Style style = new Style(typeof(TreeViewItem));
            style.Setters.Add(new Setter(ItemsControl.ItemsSourceProperty, new Binding("Children")));
            style.Setters.Add(new Setter(ItemsControl.ItemTemplateProperty, itemTemplate));
            style.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, itemContainerStyle));
            style.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, true));
            ItemContainerStyle = style;
        }

        /// <summary>
        /// Raised when the user drops an item; DropItem is null for the empty area (the root).
        /// </summary>
        public event DragListBoxCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Asks whether the dragged item may go above the item under the pointer.
        /// </summary>
        public event EventHandler<CanDropRoutedEventArgs> CanDropTop
        {
            add { AddHandler(CanDropTopEvent, value); }
            remove { RemoveHandler(CanDropTopEvent, value); }
        }

        /// <summary>
        /// Asks whether the dragged item may go into the item under the pointer.
        /// </summary>
        public event EventHandler<CanDropRoutedEventArgs> CanDropCenter
        {
            add { AddHandler(CanDropCenterEvent, value); }
            remove { RemoveHandler(CanDropCenterEvent, value); }
        }

        /// <summary>
        /// Asks whether the dragged item may go below the item under the pointer.
        /// </summary>
        public event EventHandler<CanDropRoutedEventArgs> CanDropBottom
        {
            add { AddHandler(CanDropBottomEvent, value); }
            remove { RemoveHandler(CanDropBottomEvent, value); }
        }

        /// <summary>
        /// Remembers the item pressed on, which a drag may start from.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _startPoint = e.GetPosition(this);
            _pressedItem = ItemsControl.ContainerFromElement(null, (DependencyObject)e.OriginalSource) as TreeViewItem;
        }

        /// <summary>
        /// Starts dragging the pressed item once the pointer has moved far enough.
        /// </summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (DragListBox.DragItem(_pressedItem, _startPoint, e, this))
                _pressedItem = null;
        }

        /// <summary>
        /// Shows whether one of this tree's items may be dropped where the pointer is.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            if (DragItem != null)
            {
                TreeViewItem dropItem;
                RoutedEvent zone;
                if (!CanDrop(e, out dropItem, out zone))
                    e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Raises <see cref="CollectionChanged"/> when one of this tree's items is dropped where
        /// the handlers allow it.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            TreeViewItem dropItem;
            RoutedEvent zone;
            if (DragItem != null && CanDrop(e, out dropItem, out zone))
            {
                e.Handled = true;
                if (CollectionChanged != null)
                {
                    CollectionChanged(this, new DragListBoxCollectionChangedEventArgs(
                        DragItem, dropItem, zone == CanDropBottomEvent, zone == CanDropCenterEvent));
                }
            }
        }

        /// <summary>
        /// Finds the item under the pointer and the part of it (top, centre or bottom quarter of
        /// its header) and asks the matching CanDrop handlers. An item never goes into itself or
        /// its own descendants.
        /// </summary>
        private bool CanDrop(DragEventArgs e, out TreeViewItem dropItem, out RoutedEvent zone)
        {
            dropItem = ItemsControl.ContainerFromElement(null, (DependencyObject)e.OriginalSource) as TreeViewItem;
            zone = CanDropCenterEvent;
            for (TreeViewItem item = dropItem; item != null; item = ItemsControlFromItemContainer(item) as TreeViewItem)
            {
                if (item == DragItem)
                    return false;
            }
            if (dropItem != null)
            {
                FrameworkElement header = dropItem.Template.FindName("PART_Header", dropItem) as FrameworkElement;
                if (header == null)
                    header = dropItem;
                double y = e.GetPosition(header).Y;
                if (y < header.ActualHeight * 0.25)
                    zone = CanDropTopEvent;
                else if (y > header.ActualHeight * 0.75)
                    zone = CanDropBottomEvent;
            }
            CanDropRoutedEventArgs args = new CanDropRoutedEventArgs(zone, GetItem(DragItem), dropItem == null ? null : GetItem(dropItem));
            RaiseEvent(args);
            return args.CanDrop;
        }

        /// <summary>
        /// Gets the item of this tree being dragged, else null.
        /// </summary>
        private TreeViewItem DragItem
        {
            get
            {
                TreeViewItem item = DragListBox.s_dragItem as TreeViewItem;
                return item != null && IsAncestorOf(item) ? item : null;
            }
        }

        /// <summary>
        /// Returns the data item that container shows.
        /// </summary>
        private static object GetItem(TreeViewItem container)
        {
            ItemsControl owner = ItemsControlFromItemContainer(container);
            return owner == null ? container : owner.ItemContainerGenerator.ItemFromContainer(container);
        }
    }
}
