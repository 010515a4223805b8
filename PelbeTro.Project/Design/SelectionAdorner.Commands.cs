/*
 * Binds the paste, alignment, grouping, locking and fit-to-page commands to every SelectionAdorner
 * at class level. Each command has a static can-execute and execute handler pair that casts the
 * sender back to the adorner. The execute handlers read the page's selection through
 * SelectedItems, change entities of the adorner's container and register undo actions on the
 * scene's undo manager, one per change and one per group when ungrouping. EntitiesAction and
 * MoveAction are created before the entities change, while GroupAction is created and then made to
 * do the change through its Commit.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using PelbeTro.Project.Design.Commands;
using PelbeTro.Project.Design.UndoActions;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Design
{
    /// <summary>
    /// The commands the selection adorner carries out on its selection: paste, align, group,
    /// ungroup, lock, unlock and fit to page. The program raises them on the adorner, which
    /// handles them whether they can run or not, so that they do not reach the program's own
    /// bindings again.
    /// </summary>
    public partial class SelectionAdorner
    {
        /// <summary>
        /// Runs once for the type, so the bindings apply to every instance without per-instance
        /// command bindings.
        /// </summary>
        static SelectionAdorner()
        {
            Register(MyApplicationCommands.Paste, OnPaste, OnCanPaste);
            // All seven alignment commands share one handler pair, which tells them apart by
            // e.Command.
            RoutedCommand[] alignCommands = new RoutedCommand[]
            {
                MyApplicationCommands.TopEdges, MyApplicationCommands.BottomEdges, MyApplicationCommands.LeftEdges, MyApplicationCommands.RightEdges,
                MyApplicationCommands.HorizontalCenters, MyApplicationCommands.VerticalCenters, MyApplicationCommands.Centers
            };
            foreach (RoutedCommand command in alignCommands)
                Register(command, OnAlign, OnCanAlign);
            Register(MyApplicationCommands.Group, OnGroup, OnCanGroup);
            Register(MyApplicationCommands.Ungroup, OnUngroup, OnCanUngroup);
            Register(MyApplicationCommands.Lock, OnLock, OnCanLock);
            Register(MyApplicationCommands.Unlock, OnUnlock, OnCanUnlock);
            Register(SelectionCommands.FitToPage, OnFitToPage, OnCanFitToPage);
        }

        /// <summary>
        /// A class binding is consulted when a command is routed through a SelectionAdorner, with
        /// that adorner as sender, which is why every handler can cast sender directly.
        /// </summary>
        private static void Register(ICommand command, ExecutedRoutedEventHandler executed, CanExecuteRoutedEventHandler canExecute)
        {
            CommandManager.RegisterClassCommandBinding(typeof(SelectionAdorner), new CommandBinding(command, executed, canExecute));
        }

        #region Paste

        /// <summary>
        /// Pasting is possible when the clipboard holds copied entities: an array of strings,
        /// each the XAML of an entity or the path of a file an entity was saved to.
        /// </summary>
        public virtual void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Only the presence of a string array is checked here; whether its strings yield
            // entities is learned only when pasting.
            IDataObject data = Clipboard.GetDataObject();
            e.CanExecute = data != null && data.GetDataPresent(typeof(string[]));
            e.Handled = true;
        }

        /// <summary>
        /// Adds the copied entities to the container and selects them, in one undo step.
        /// </summary>
        public virtual void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            IDataObject data = Clipboard.GetDataObject();
            // The as cast leaves items null if the data is not a string array; that, or a missing
            // container, ends the paste with no change.
            string[] items = (data != null && data.GetDataPresent(typeof(string[]))) ? data.GetData(typeof(string[])) as string[] : null;
            if (items == null || _container == null)
                return;
            List<Entity> entities = new List<Entity>();
            foreach (string item in items)
            {
                Entity entity;
                try
                {
                    // A string naming an existing file is loaded from it, any other string is
                    // parsed as XAML, and a parse result that is not an Entity becomes null
                    // through the as cast.
                    entity = File.Exists(item) ? Entity.Load(item) : XamlReader.Parse(item) as Entity;
                }
                catch (XamlParseException)
                {
                    // A string that fails to parse is skipped rather than ending the paste, so the
                    // remaining items still arrive.
                    entity = null;
                }
                if (entity != null)
                {
                    // Children are appended, so the pasted entities land in front of the existing
                    // ones, in clipboard order.
                    _container.Children.Add(entity);
                    entities.Add(entity);
                }
            }
            if (entities.Count > 0)
            {
                // The AddAction is built after the entities are already in the container, and only
                // when at least one arrived, so an empty or fully unreadable clipboard leaves no
                // undo step.
                Scene.UndoManager.Register(new AddAction(entities.ToArray(), true, StringTableHelper.GetString(typeof(AddAction), "paste")));
                Select(entities.ToArray());
            }
        }

        private static void OnCanPaste(object sender, CanExecuteRoutedEventArgs e)
        {
            ((SelectionAdorner)sender).PasteCanExecute(sender, e);
        }

        private static void OnPaste(object sender, ExecutedRoutedEventArgs e)
        {
            ((SelectionAdorner)sender).PasteExecuted(sender, e);
        }

        #endregion

        #region Align

        private static void OnCanAlign(object sender, CanExecuteRoutedEventArgs e)
        {
            // Alignment is relative to the bounds of the whole selection, so a single entity has
            // nothing to line up with.
            e.CanExecute = ((SelectionAdorner)sender).SelectedItems.Count > 1;
            e.Handled = true;
        }

        /// <summary>
        /// Moves each selected entity so that its edge or middle lines up with that of the whole
        /// selection.
        /// </summary>
        private static void OnAlign(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SelectionAdorner adorner = (SelectionAdorner)sender;
            Entity[] items = adorner.SelectedItems.ToArray();
            if (items.Length < 2)
                return;
            ICommand command = e.Command;
            // The union is taken once, before anything moves, so every item aligns to the original
            // outer edges rather than to bounds that shift during the loop.
            Rect all = SelectionFrame.GetBounds(items, adorner._container);
            // Created before the moves and registered after them, so the whole alignment is one
            // undo step.
            MoveAction action = new MoveAction(items);
            action.Name = GetString("align");
            foreach (Entity item in items)
            {
                Rect bounds = SelectionFrame.GetBounds(new Entity[] { item }, adorner._container);
                Vector offset = new Vector();
                // Example: with all.Top at 10 and an item's top at 30, TopEdges gives offset.Y =
                // -20 and lifts the item by 20; an item already on the edge gets a zero offset.
                if (command == MyApplicationCommands.TopEdges)
                    offset.Y = all.Top - bounds.Top;
                else if (command == MyApplicationCommands.BottomEdges)
                    offset.Y = all.Bottom - bounds.Bottom;
                else if (command == MyApplicationCommands.LeftEdges)
                    offset.X = all.Left - bounds.Left;
                else if (command == MyApplicationCommands.RightEdges)
                    offset.X = all.Right - bounds.Right;
                // The horizontal centres lie on one horizontal line, the vertical ones on one
                // vertical line.
                if (command == MyApplicationCommands.HorizontalCenters || command == MyApplicationCommands.Centers)
                    offset.Y = (all.Top + all.Bottom - bounds.Top - bounds.Bottom) * 0.5;
                // Example: all spans X 0 to 100 and the item spans 20 to 40, so offset.X = (0 +
                // 100 - 20 - 40) * 0.5 = 20, moving the item's centre from 30 to 50; Centers sets
                // both axes.
                if (command == MyApplicationCommands.VerticalCenters || command == MyApplicationCommands.Centers)
                    offset.X = (all.Left + all.Right - bounds.Left - bounds.Right) * 0.5;
                SelectionFrame.Move(item, offset, adorner._container);
            }
            adorner.Scene.UndoManager.Register(action);
            adorner._selection.RecalcLayout();
        }

        #endregion

        #region Group

        private static void OnCanGroup(object sender, CanExecuteRoutedEventArgs e)
        {
            List<Entity> items = ((SelectionAdorner)sender).SelectedItems;
            // Grouping needs at least two entities sharing one non-null parent; the loop stops at
            // the first entity whose parent differs.
            bool canGroup = items.Count > 1 && items[0].ParentEntity != null;
            for (int i = 1; i < items.Count && canGroup; i++)
                canGroup = items[i].ParentEntity == items[0].ParentEntity;
            e.CanExecute = canGroup;
            e.Handled = true;
        }

        /// <summary>
        /// Puts the selected entities in a new group, where the front-most of them was, and
        /// selects the group.
        /// </summary>
        private static void OnGroup(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SelectionAdorner adorner = (SelectionAdorner)sender;
            List<Entity> selected = adorner.SelectedItems;
            if (selected.Count < 2)
                return;
            // The can-execute check made every selected entity share this parent, so it is the one
            // container of the new group.
            Entity container = selected[0].ParentEntity;
            List<Entity> children = new List<Entity>();
            List<int> indexes = new List<int>();
            Rect bounds = Rect.Empty;
            // Walking the container's children rather than the selection keeps children back to
            // front with ascending indexes, which GroupAction uses to reinsert them when
            // ungrouping.
            for (int i = 0; i < container.Children.Count; i++)
            {
                Entity child = container.Children[i];
                if (selected.Contains(child))
                {
                    children.Add(child);
                    indexes.Add(i);
                    bounds.Union(child.VisualGeometry.Bounds);
                }
            }
            GroupEntity group = new GroupEntity();
            group.Width = bounds.Width;
            group.Height = bounds.Height;
            // The group is sized to the union of the children's bounds and its Position is the
            // centre of that union.
            group.Position = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
            // Removing the children shifts the front-most one's index down by the number of
            // selected children before it. Example: indexes 1, 3 and 4 give 4 - 2 = 2, the slot
            // just behind the entity that was at 5, so the group takes the front-most child's
            // depth.
            int groupIndex = indexes[indexes.Count - 1] - (children.Count - 1);
            // bounds.TopLeft is the origin the children's positions become relative to inside the
            // group; false says they are not yet grouped.
            GroupAction action = new GroupAction(group, container, groupIndex, children.ToArray(), indexes.ToArray(), (Vector)bounds.TopLeft, false, GetString("group"));
            // Commit performs the grouping and flips the action's state, so its next Commit
            // ungroups again.
            action.Commit();
            adorner.Scene.UndoManager.Register(action);
            adorner.Select(group);
        }

        private static void OnCanUngroup(object sender, CanExecuteRoutedEventArgs e)
        {
            bool canUngroup = false;
            foreach (Entity item in ((SelectionAdorner)sender).SelectedItems)
                canUngroup |= item is GroupEntity && item.ParentEntity != null;
            e.CanExecute = canUngroup;
            e.Handled = true;
        }

        /// <summary>
        /// Puts the entities of the selected groups back in the groups' container, where the
        /// groups were, and selects them.
        /// </summary>
        private static void OnUngroup(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SelectionAdorner adorner = (SelectionAdorner)sender;
            List<Entity> ungrouped = new List<Entity>();
            // A copy of the selection is iterated, since each Commit below moves entities between
            // containers while the loop runs.
            foreach (Entity item in adorner.SelectedItems.ToArray())
            {
                GroupEntity group = item as GroupEntity;
                if (group == null || group.ParentEntity == null)
                    continue;
                Entity container = group.ParentEntity;
                int index = container.Children.IndexOf(group);
                Entity[] children = group.Children.ToArray();
                int[] indexes = new int[children.Length];
                // The children take consecutive places from the group's own index, keeping their
                // group order where the group stood.
                for (int i = 0; i < indexes.Length; i++)
                    indexes[i] = index + i;
                // true makes GroupAction derive each child's outside placement from its own and
                // the group's; the origin vector is used only when grouping, so it is zero here.
                GroupAction action = new GroupAction(group, container, index, children, indexes, new Vector(), true, GetString("ungroup"));
                action.Commit();
                adorner.Scene.UndoManager.Register(action);
                ungrouped.AddRange(children);
            }
            adorner.Select(ungrouped.ToArray());
        }

        #endregion

        #region Lock

        private static void OnCanLock(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ((SelectionAdorner)sender).HasItemsSelected;
            e.Handled = true;
        }

        /// <summary>
        /// Locks the selected entities, which can then no longer be selected.
        /// </summary>
        private static void OnLock(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SelectionAdorner adorner = (SelectionAdorner)sender;
            adorner.SetLocked(adorner.SelectedItems.ToArray(), true);
        }

        private static void OnCanUnlock(object sender, CanExecuteRoutedEventArgs e)
        {
            // Only locked direct children of the current container count, so locked entities
            // nested in panels do not enable Unlock.
            e.CanExecute = ((SelectionAdorner)sender).GetLockedChildren().Length > 0;
            e.Handled = true;
        }

        /// <summary>
        /// Unlocks the locked entities of the container and selects them.
        /// </summary>
        private static void OnUnlock(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SelectionAdorner adorner = (SelectionAdorner)sender;
            adorner.SetLocked(adorner.GetLockedChildren(), false);
        }

        /// <summary>
        /// Locks or unlocks <paramref name="items"/> in one undo step; unlocked, they are
        /// selected.
        /// </summary>
        private void SetLocked(Entity[] items, bool locked)
        {
            // An empty array returns before any undo action is created, so nothing is registered.
            if (items.Length == 0)
                return;
            // The action reads each entity's IsLocked value before the loop changes it; its Commit
            // swaps stored and current values, so undo restores the old state.
            EntitiesAction action = new EntitiesAction(items, new DependencyProperty[] { ContainerEntity.IsLockedProperty }, GetString(locked ? "lock" : "unlock"));
            foreach (Entity item in items)
                item.SetValue(ContainerEntity.IsLockedProperty, locked);
            Scene.UndoManager.Register(action);
            // Select refuses locked entities, so locking clears the selection, while unlocking
            // selects the freed entities.
            Select(locked ? new Entity[0] : items);
        }

        private Entity[] GetLockedChildren()
        {
            List<Entity> items = new List<Entity>();
            // With no container the result is empty, which keeps Unlock disabled.
            if (_container != null)
            {
                foreach (Entity child in _container.Children)
                {
                    if (IsLocked(child))
                        items.Add(child);
                }
            }
            return items.ToArray();
        }

        #endregion

        #region Fit to page

        private static void OnCanFitToPage(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ((SelectionAdorner)sender).HasItemsSelected;
            e.Handled = true;
        }

        /// <summary>
        /// Scales the selection evenly to fit its container and centres it there.
        /// </summary>
        private static void OnFitToPage(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SelectionAdorner adorner = (SelectionAdorner)sender;
            Entity[] items = adorner.SelectedItems.ToArray();
            if (items.Length == 0 || adorner._container == null)
                return;
            // Keeps position, size, rotation and scale from before the fit, which is why it is
            // created before Fit and registered after it.
            EntitiesAction action = new EntitiesAction(items, EntitiesAction.Placement, GetString("fitToPage"));
            // The target is the container's rendered size with its corner at 0,0, so the fit works
            // in the container's own space.
            adorner._selection.Fit(new Rect(adorner._container.RenderSize));
            adorner.Scene.UndoManager.Register(action);
        }

        #endregion
    }
}
