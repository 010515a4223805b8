using System;
using System.Windows.Controls;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Tree view helpers.
    /// </summary>
    public static class TreeViewHelper
    {
        /// <summary>
        /// Selects the node of a tree view (or of a node's children) that shows
        /// <paramref name="item"/>, looking through the nodes already generated; returns whether
        /// it was found.
        /// </summary>
        public static bool SelectItem(ItemsControl treeView, object item)
        {
            foreach (object child in treeView.Items)
            {
                TreeViewItem node = treeView.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                if (node == null)
                    continue;
                if (object.Equals(child, item))
                {
                    node.IsSelected = true;
                    return true;
                }
                if (SelectItem(node, item))
                    return true;
            }
            return false;
        }
    }
}
