using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// List view whose selected items the user drags elsewhere. The drag carries them as an
    /// IList&lt;object&gt;, under the format typeof(IList&lt;object&gt;).
    /// </summary>
    public class DragListView : ListView
    {
        private Point _startPoint;
        private bool _isPressedOnItem;

        /// <summary>
        /// Remembers whether the press was on an item, which a drag may start from.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _startPoint = e.GetPosition(this);
            _isPressedOnItem = ContainerFromElement((DependencyObject)e.OriginalSource) != null;
        }

        /// <summary>
        /// Starts dragging the selected items once the pointer has moved far enough.
        /// </summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (_isPressedOnItem && e.LeftButton == MouseButtonState.Pressed && SelectedItems.Count > 0
                && DragListBox.IsDragGesture(_startPoint, e.GetPosition(this)))
            {
                _isPressedOnItem = false;
                List<object> items = new List<object>();
                foreach (object item in SelectedItems)
                {
                    items.Add(item);
                }
                DragDrop.DoDragDrop(this, new DataObject(typeof(IList<object>), items), DragDropEffects.Copy | DragDropEffects.Move);
            }
        }
    }
}
