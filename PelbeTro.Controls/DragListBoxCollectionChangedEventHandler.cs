using System;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Handles the CollectionChanged event of a <see cref="DragListBox"/> or a
    /// <see cref="DragTreeView"/>, raised when the user drops an item.
    /// </summary>
    public delegate void DragListBoxCollectionChangedEventHandler(object sender, DragListBoxCollectionChangedEventArgs e);
}
