using System;
using System.Windows;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Asks the handlers of a <see cref="DragTreeView"/> whether the dragged item may be dropped
    /// above, into or below the item under the pointer. <see cref="CanDrop"/> starts true; a
    /// handler that leaves it alone keeps the drop allowed.
    /// </summary>
    public class CanDropRoutedEventArgs : RoutedEventArgs
    {
        private object _dragSource;
        private object _dropTarget;
        private bool _canDrop = true;

        /// <summary>
        /// Creates the arguments for one of the CanDrop events of a tree.
        /// </summary>
        public CanDropRoutedEventArgs(RoutedEvent routedEvent, object dragSource, object dropTarget)
            : base(routedEvent)
        {
            _dragSource = dragSource;
            _dropTarget = dropTarget;
        }

        /// <summary>
        /// Gets the dragged data item.
        /// </summary>
        public object DragSource
        {
            get { return _dragSource; }
        }

        /// <summary>
        /// Gets the data item under the pointer, or null over the empty area, which stands for
        /// the root.
        /// </summary>
        public object DropTarget
        {
            get { return _dropTarget; }
        }

        /// <summary>
        /// Gets or sets whether the drop is allowed.
        /// </summary>
        public bool CanDrop
        {
            get { return _canDrop; }
            set { _canDrop = value; }
        }

        /// <summary>
        /// Calls the handler, an EventHandler of these arguments, without reflection.
        /// </summary>
        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((EventHandler<CanDropRoutedEventArgs>)genericHandler)(genericTarget, this);
        }
    }
}
