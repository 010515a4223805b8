/*
 * Runs the page-editing screen of a comic document. It binds clipboard, delete, select, z-order,
 * align, group, lock and undo commands to handlers that act on the artboard's selection adorner,
 * and it binds page add, duplicate, delete and reorder actions to the main window. The cut, delete
 * and z-order handlers register an undo action with the scene before they change the entity tree,
 * and then reselect or clear the affected entities. OnEnter and OnLeave attach and detach the page
 * list and artboard events. When the artboard's content changes, the new scene's undo managers are
 * hooked, the edit pane is pointed at its undo lists and scene graph, and Scene.Current is
 * updated. Page edits and undo history changes end in NeedToSave, which flags the document as
 * modified.
 */
#region Using directives

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Collections.Generic;
using PelbeTro.Comic;
using PelbeTro.Controls;
using PelbeTro.Design;
using PelbeTro.Project;
using PelbeTro.Project.Design.Adorners;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Project.Design.Commands;
using PelbeTro.Project.Design.UndoActions;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Project.Design.Entities;
using System;
using System.Collections.ObjectModel;

#endregion

namespace PelbeTro
{
    public partial class EditionModule : UserControl, IComicModule
    {
        /// <summary>
        /// Holds the most recently constructed instance; the constructor sets it before
        /// InitializeComponent, so Singleton already returns this instance while the XAML is
        /// loading.
        /// </summary>
        static EditionModule _singleton;
        public static EditionModule Singleton { get { return _singleton; } }
			
		/// <summary>
		/// Undoes the last step of the current scene's undo history. When the undone step concerns
		/// entities, the first entity's parent becomes the active container (or the current scene
		/// when that parent is not a ContainerEntity), and the entities are selected again. The
		/// array returned by Undo must be non-empty, and the cast to Entity[] holds only when its
		/// runtime type is an Entity array.
		/// </summary>
		private void UndoExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			Object[] objList = Scene.Current.UndoManager.Undo();
			if (objList[0] is Entity)
			{
				Entity[] list = (Entity[])objList;  
				                   
				ContainerEntity parent = list[0].Parent as ContainerEntity;                
                Scene.Current.ActiveContainer = parent ?? Scene.Current;
				
				Designer.Current.SelectionAdorner.Select(list);
			}

		    e.Handled = true;
		}

        /// <summary>
        /// Mirrors UndoExecuted for the redo history: the entities returned by Redo get the same
        /// container activation and reselection.
        /// </summary>
        private void RedoExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Object[] objList = Scene.Current.UndoManager.Redo();
            if (objList[0] is Entity)
            {
                Entity[] list = (Entity[])objList;

                ContainerEntity parent = list[0].Parent as ContainerEntity;
                Scene.Current.ActiveContainer = parent ?? Scene.Current;

                Designer.Current.SelectionAdorner.Select(list);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Undo is offered only when the scene's undo history has a step and the active tool is the
        /// selection, zoom or pan tool; with any other tool active the command stays disabled.
        /// </summary>
        private void UndoCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
			e.CanExecute = (Scene.Current.UndoManager.CanUndo) &&
			((ToolManager.Current.ActiveTool is SelectionAdorner) ||
			(ToolManager.Current.ActiveTool is ZoomAdorner) ||
			(ToolManager.Current.ActiveTool is PanAdorner));
			
       		e.Handled = true;	
        }
		
        /// <summary>
        /// Same gate as UndoCanExecute, applied to the redo history.
        /// </summary>
        private void RedoCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
			e.CanExecute = (Scene.Current.UndoManager.CanRedo) && 
				((ToolManager.Current.ActiveTool is SelectionAdorner) ||
				(ToolManager.Current.ActiveTool is ZoomAdorner) ||
				(ToolManager.Current.ActiveTool is PanAdorner));
			
			 e.Handled = true;
        }

        #region Constructor

        public EditionModule()
        {
            _singleton = this;
            
            try
            {
                InitializeComponent();                
            }
            catch (Exception)
            {
                throw;
            }

            // if animation is not available
            if (!Infos.AnimationAvailable)
            {
                // Hidden, unlike Collapsed, keeps the navigator's layout space.
                navigator.Visibility = Visibility.Hidden;
            }

            // Command bindings wait for Loaded; the handler reads Window1.Current and its page
            // buttons.
            Loaded += new RoutedEventHandler(EditionModule_Loaded);
        }

        /// <summary>
        /// Binds the edit commands on this control, so they route to these handlers from inside it,
        /// and wires the page buttons of the main window. The three page commands are bound on the
        /// window's own CommandBindings, so the window is the sender their static handlers receive,
        /// and that is why those handlers can cast sender to Window1 and reach its editionModule.
        /// </summary>
        void EditionModule_Loaded(object sender, RoutedEventArgs e)
        {
            Window1 window1 = Window1.Current;
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Undo, UndoExecuted, UndoCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Redo, RedoExecuted, RedoCanExecute));
            
            // Cut, copy and delete share the CanExecute gate; paste and select-all have their own.
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Cut, CutExecuted, CanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Copy, CopyExecuted, CanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Paste, PasteExecuted, PasteCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Delete, DeleteExecuted, CanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.SelectAll, SelectAllExecuted, SelectAllCanExecute));

            // Front and forward share one gate, and backward and back share another; each gate
            // checks whether the selection already fills one end of its parent's child list.
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.BringToFront, BringToFrontExecuted, BringForwardCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.BringForward, BringForwardExecuted, BringForwardCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.SendBackward, SendBackwardExecuted, SendBackwardCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.SendToBack, SendToBackExecuted, SendBackwardCanExecute)); 
            
            // All seven align commands share AlignCanExecute.
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Centers, CentersExecuted, AlignCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.TopEdges, TopEdgesExecuted, AlignCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.BottomEdges, BottomEdgesExecuted, AlignCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.LeftEdges, LeftEdgesExecuted, AlignCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.RightEdges, RightEdgesExecuted, AlignCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.VerticalCenters, VerticalCentersExecuted, AlignCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.HorizontalCenters, HorizontalCentersExecuted, AlignCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Group, GroupExecuted, GroupCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Ungroup, UngroupExecuted, UngroupCanExecute));
            CommandBindings.Add(new CommandBinding(SelectionCommands.FitToPage, FitToPageExecuted, FitToPageCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Lock, LockExecuted, LockCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.Unlock, UnlockExecuted, UnlockCanExecute));
            // Next and previous share one gate, because that gate does not depend on direction.
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.SelectNext, SelectNextExecuted, SelectNextCanExecute));
            CommandBindings.Add(new CommandBinding(MyApplicationCommands.SelectPrevious, SelectPreviousExecuted, SelectNextCanExecute));

            window1.addPage.Click += addPage_Click;
            window1.duplicatePage.Click += duplicatePage_Click;

			// Delete Page
            window1.deletePage.Command = s_DeletePage;

            // move page up
            window1.movePageUp.Command = s_MoveUp;

            // move page down
            window1.movePageDown.Command = s_MoveDown;

            window1.CommandBindings.Add(new CommandBinding(s_DeletePage, DeletePageExecuted, DeletePageCanExecute));
            window1.CommandBindings.Add(new CommandBinding(s_MoveUp, MoveUpExecuted, MoveUpCanExecute));
            window1.CommandBindings.Add(new CommandBinding(s_MoveDown, MoveDownExecuted, MoveDownCanExecute));
        }
     
        /// <summary>
        /// Removes the selected entities from the parent of the first selected entity and puts them
        /// on the clipboard as one string per entity, in selection order. The AddAction is
        /// registered before the entities are removed. Sound effect entities are saved to a new
        /// temp file and contribute that file's path; every other entity contributes its XAML from
        /// XamlWriter.Save. CanExecute guarantees a non-empty selection, which the index 0 accesses
        /// need.
        /// </summary>
        public void CutExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			e.Handled = true;
			
            // ToArray fixes the list of entities before the tree is altered.
            Entity[] copyList = artboard.SelectionAdorner.Selection.SelectedItems.ToArray();

            string[] str = new string[copyList.Length];
            ContainerEntity firstParent = (ContainerEntity)(Entity)copyList[0].Parent;
			

            Scene scene = Scene.GetScene(copyList[0]);
            scene.UndoManager.Register(new AddAction(copyList, false, StringTableHelper.GetString(typeof(AddAction), "cut")));

            for (int i = 0; i < copyList.Length; ++i)
            {
                firstParent.Children.Remove(copyList[i]);
                if (copyList[i] is SoundEffectEntity)
                {
                    string tempFile = System.IO.Path.GetTempFileName();
                    copyList[i].Save(tempFile);
                    str[i] = tempFile;
                }
                else
                    str[i] = XamlWriter.Save(copyList[i]);
            }

            artboard.SelectionAdorner.ClearSelection();

            Clipboard.SetDataObject(new DataObject(str));
        }

        /// <summary>
        /// Shared gate for cut, copy and delete: something must be selected and the default tool
        /// must be active. This is what gives those handlers a non-empty selection.
        /// </summary>
        public void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (artboard.SelectionAdorner.HasItemsSelected) && ToolManager.Current.ActiveTool == ToolManager.Current.DefaultTool;
            e.Handled = true;
        }
		
        /// <summary>
        /// Serialises the selection the same way as CutExecuted, but removes nothing and registers
        /// no undo action; the selection is still cleared afterwards.
        /// </summary>
        public void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			e.Handled = true;

            Entity[] copyList = artboard.SelectionAdorner.Selection.SelectedItems.ToArray();

            string[] str = new string[copyList.Length];
            ContainerEntity firstParent = (ContainerEntity)(Entity)copyList[0].Parent;

            for (int i = 0; i < copyList.Length; ++i)
            {
                if (copyList[i] is SoundEffectEntity)
                {
                    string tempFile = System.IO.Path.GetTempFileName();
                    copyList[i].Save(tempFile);
                    str[i] = tempFile;
                }
                else
                {
                    str[i] = XamlWriter.Save(copyList[i]);
                }
            }

            artboard.SelectionAdorner.ClearSelection();

            Clipboard.SetDataObject(new DataObject(str));
        }
		
        /// <summary>
        /// Hands the event and the selection adorner to the Paste command object.
        /// </summary>
        public void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.Paste.Execute(e, artboard.SelectionAdorner);
        }
		
        /// <summary>
        /// Registers an AddAction for the whole selection, then removes entities from the first
        /// selected entity's parent one at a time. The loop always removes SelectedItems[0] and
        /// reads Count again, so it ends only if removing an entity from its parent also drops it
        /// from the selection; ClearSelection then resets the adorner.
        /// </summary>
        public void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			e.Handled = true;
			
            Scene scene = Scene.GetScene(artboard.SelectionAdorner.Selection.SelectedItems[0]);
            scene.UndoManager.Register(new AddAction(artboard.SelectionAdorner.Selection.SelectedItems.ToArray(), false, StringTableHelper.GetString(typeof(AddAction), "delete")));
			

            ContainerEntity firstParent = (ContainerEntity)(Entity)artboard.SelectionAdorner.Selection.SelectedItems[0].Parent;
            while (artboard.SelectionAdorner.Selection.SelectedItems.Count > 0)
                firstParent.Children.Remove(artboard.SelectionAdorner.Selection.SelectedItems[0]);

            artboard.SelectionAdorner.ClearSelection();
        }

        public void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            artboard.SelectionAdorner.SelectAll();
        }

        public void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Select all is disabled on an empty container.
            e.CanExecute = Scene.Current.ActiveContainer.Children.Count > 0;
            e.Handled = true;
        }

        /// <summary>
        /// Collects the unlocked siblings of the first selected entity that are not selected
        /// themselves. Next and Previous are enabled when at least one such sibling exists, because
        /// either command then always has one to land on, wrapping round if needed. With nothing
        /// selected the list stays empty and both commands are disabled.
        /// </summary>
        public void SelectNextCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            List<Entity> list = artboard.SelectionAdorner.SelectedItems;
            List<Entity> entities = new List<Entity>();

            if (list.Count > 0)
            {
                Entity parentEntity = list[0].ParentEntity;

                foreach (Entity child in parentEntity.Children)
                {
                    if ((bool)child.GetValue(ContainerEntity.IsLockedProperty))
                        continue;
                    if (!list.Contains(child))
                        entities.Add(child);
                }
            }

            e.CanExecute = entities.Count > 0;
            e.Handled = true;
        }

        /// <summary>
        /// Moves the selection to an unlocked sibling, skipping locked children entirely. found
        /// switches to 1 at the first selected child; the first unselected child after that point
        /// is selected at once and the search stops. The first unselected child seen before any
        /// selected one is kept as a wrap-around choice, used only when nothing qualifies later.
        /// Example: with children A, B, C, D and C selected, D is selected; with D selected, A is
        /// kept and then selected.
        /// </summary>
        public void SelectNextExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            List<Entity> list = artboard.SelectionAdorner.SelectedItems;

            if (list.Count > 0)
            {
                int found = 0;
                Entity parentEntity = list[0].ParentEntity;
                Entity selectedEntity = null;
                foreach (Entity child in parentEntity.Children)
                {
                    if ((bool)child.GetValue(ContainerEntity.IsLockedProperty))
                        continue;

                    if (list.Contains(child))
                        found = 1;
                    else if (found == 1)
                    {
                        artboard.SelectionAdorner.Select(new Entity[] { child }, false);

                        // Cleared so that the wrap-around step below does not override the
                        // selection just made.
                        selectedEntity = null;
                        break;
                    }
                    else if (found == 0 && selectedEntity == null)
                    {
                        selectedEntity = child;
                    }
                }

                if (selectedEntity != null)
                {
                    artboard.SelectionAdorner.Select(new Entity[] { selectedEntity }, false);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Does the same walk as SelectNextExecuted over the children in reverse, so it picks the
        /// preceding unlocked unselected sibling and wraps round to the last one. Example: with A,
        /// B, C, D and B selected, A is selected; with A selected, D is kept as the candidate and
        /// then selected.
        /// </summary>
        public void SelectPreviousExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            List<Entity> list = artboard.SelectionAdorner.SelectedItems;

            if (list.Count > 0)
            {
                int found = 0;
                Entity parentEntity = list[0].ParentEntity;
                Entity selectedEntity = null;

                foreach (Entity child in parentEntity.Children.Reverse)
                {
                    if ((bool)child.GetValue(ContainerEntity.IsLockedProperty))
                        continue;

                    if (list.Contains(child))
                        found = 1;
                    else if (found == 1)
                    {
                        artboard.SelectionAdorner.Select(new Entity[] { child }, false);
                        selectedEntity = null;
                        break;
                    }
                    else if (found == 0 && selectedEntity == null)
                    {
                        selectedEntity = child;
                    }
                }

                if (selectedEntity != null)
                {
                    artboard.SelectionAdorner.Select(new Entity[] { selectedEntity }, false);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Paste needs the Paste command object's own check to pass and the default, zoom or pan
        /// tool to be active.
        /// </summary>
        public void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MyApplicationCommands.Paste.CanExecute(e, artboard.SelectionAdorner) && ((ToolManager.Current.ActiveTool == ToolManager.Current.DefaultTool)
                 || (ToolManager.Current.ActiveTool is ZoomAdorner) || (ToolManager.Current.ActiveTool is PanAdorner));
        }

        /// <summary>
        /// Registers an OrderAction, then removes every selected entity from the first one's parent
        /// and appends them again in selection order, so they become the last children and keep
        /// their relative order. Example: children A, B, C, D with B and C selected end as A, D, B,
        /// C.
        /// </summary>
        protected void BringToFrontExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			e.Handled = true;
			
            Scene scene = Scene.GetScene(artboard.SelectionAdorner.Selection.SelectedItems[0]);
            scene.UndoManager.Register(new OrderAction(artboard.SelectionAdorner.Selection.SelectedItems.ToArray(), StringTableHelper.GetString(typeof(SelectionAdorner), "bringToFront")));
            Entity[] list = artboard.SelectionAdorner.Selection.SelectedItems.ToArray();
            ContainerEntity firstParent = (ContainerEntity)(Entity)artboard.SelectionAdorner.Selection.SelectedItems[0].Parent;
	
            foreach (Entity entity in list)
            {
                firstParent.Children.Remove(entity);
            }

            foreach (Entity entity in list)
            {
                firstParent.Children.Add(entity);
            }

            artboard.SelectionAdorner.Select(list);
        }

        /// <summary>
        /// Moves each selected entity one place towards the end of the parent's child list, without
        /// letting the entities pass each other or the end. Positions are computed from the last
        /// selected entity backwards: the last may rise to Count - 1, and each earlier one is
        /// capped one below the new position of the one after it. The entities are then removed and
        /// inserted again in ascending target order, so each Insert index already counts the
        /// entities placed before it. The selection is expected to be ordered by child index.
        /// </summary>
        protected void BringForwardExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			e.Handled = true;
			
            Scene scene = Scene.GetScene(artboard.SelectionAdorner.Selection.SelectedItems[0]);
            scene.UndoManager.Register(new OrderAction(artboard.SelectionAdorner.Selection.SelectedItems.ToArray(), StringTableHelper.GetString(typeof(SelectionAdorner), "bringForward")));
            Entity[] list = artboard.SelectionAdorner.Selection.SelectedItems.ToArray();
            ContainerEntity firstParent = (ContainerEntity)(Entity)artboard.SelectionAdorner.Selection.SelectedItems[0].Parent;
            int[] newPosition = new int[list.Length];
            int i = list.Length;
            int max;
            while (i-- > 0)
            {
                // Example: with children A, B, C, D, E and B and D selected, D gets min(4, 4) = 4
                // and B gets min(2, 3) = 2, and inserting into A, C, E gives A, C, B, E, D. With D
                // and E selected, the caps keep them at 3 and 4, so nothing moves.
                max = (i != list.Length - 1) ? newPosition[i + 1] - 1 : firstParent.Children.Count - 1;
                newPosition[i] = System.Math.Min(firstParent.Children.IndexOf(list[i]) + 1, max);
            }

            foreach (Entity entity in list)
            {
                firstParent.Children.Remove(entity);
            }

            for (i = 0; i < list.Length; i++)
            {
                firstParent.Children.Insert(newPosition[i], list[i]);
            }

            artboard.SelectionAdorner.Select(list);
        }

        /// <summary>
        /// Mirrors BringForwardExecuted towards the start of the list. Positions are computed from
        /// the first selected entity onwards; each entity moves down one place, but never below 0
        /// and never below one past the new position of the entity before it. Example: with A, B,
        /// C, D, E and A and C selected, A gets max(-1, 0) = 0 and C gets max(1, 1) = 1, and
        /// inserting into B, D, E gives A, C, B, D, E.
        /// </summary>
        protected void SendBackwardExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			e.Handled = true;
			
            Scene scene = Scene.GetScene(artboard.SelectionAdorner.Selection.SelectedItems[0]);
            scene.UndoManager.Register(new OrderAction(artboard.SelectionAdorner.Selection.SelectedItems.ToArray(), StringTableHelper.GetString(typeof(SelectionAdorner), "sendBackward")));
            Entity[] list = artboard.SelectionAdorner.Selection.SelectedItems.ToArray();
            ContainerEntity firstParent = (ContainerEntity)(Entity)artboard.SelectionAdorner.Selection.SelectedItems[0].Parent;

            int[] newPosition = new int[list.Length];
            for (int i = 0; i < list.Length; i++)
            {
                int min = (i == 0) ? 0 : newPosition[i - 1] + 1;
                newPosition[i] = System.Math.Max(firstParent.Children.IndexOf(list[i]) - 1, min);
            }

            foreach (Entity entity in list)
            {
                firstParent.Children.Remove(entity);
            }

            for (int i = 0; i < list.Length; i++)
            {
                firstParent.Children.Insert(newPosition[i], list[i]);
            }

            artboard.SelectionAdorner.Select(list);
        }

        /// <summary>
        /// Removes the selected entities and inserts each one at index 0, walking the list from
        /// last to first, so they end at the start of the child list in their original relative
        /// order. Example: with A, B, C, D and B and D selected, the list becomes D, A, C and then
        /// B, D, A, C.
        /// </summary>
        protected void SendToBackExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			e.Handled = true;
			
            Scene scene = Scene.GetScene(artboard.SelectionAdorner.Selection.SelectedItems[0]);
            scene.UndoManager.Register(new OrderAction(artboard.SelectionAdorner.Selection.SelectedItems.ToArray(), StringTableHelper.GetString(typeof(SelectionAdorner), "sendToBack")));

            ContainerEntity firstParent = (ContainerEntity)(Entity)artboard.SelectionAdorner.Selection.SelectedItems[0].Parent;
            Entity[] list = artboard.SelectionAdorner.Selection.SelectedItems.ToArray();
	
            foreach (Entity entity in list)
            {
                firstParent.Children.Remove(entity);
            }

            int i = list.Length;
            while (i-- > 0)
            {
                firstParent.Children.Insert(0, list[i]);
            }

            artboard.SelectionAdorner.Select(list);
        }

        /// <summary>
        /// Disabled when there is no adorner or no selection. Otherwise it is enabled unless the
        /// first selected entity's index is at least Count minus the number selected; for a
        /// selection ordered by index, that means the selected entities already fill the last
        /// places. Example: with five children and two selected, it is enabled while the first
        /// one's index is below 3, so selecting D and E disables it.
        /// </summary>
        protected void BringForwardCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
			e.Handled = true;
            if (artboard.SelectionAdorner == null || !artboard.SelectionAdorner.HasItemsSelected) e.CanExecute = false;
            else
            {
                ContainerEntity firstParent = (ContainerEntity)(Entity)artboard.SelectionAdorner.Selection.SelectedItems[0].Parent;
                int indexOfFrontmost = firstParent.Children.IndexOf(artboard.SelectionAdorner.Selection.SelectedItems[0]);
                e.CanExecute = indexOfFrontmost < firstParent.Children.Count - artboard.SelectionAdorner.Selection.SelectedItems.Count;
            }
        }

        /// <summary>
        /// Uses the last selected entity: the command is enabled when that entity's index is at
        /// least the number selected, so the selection does not already fill the first places.
        /// Example: with five children, A and B selected give 1 + 1 - 2 = 0, which disables it; A
        /// and C give 1, which enables it.
        /// </summary>
        protected void SendBackwardCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
			e.Handled = true;
            if (artboard.SelectionAdorner == null || !artboard.SelectionAdorner.HasItemsSelected) e.CanExecute = false;
            else
            {
                ContainerEntity firstParent = (ContainerEntity)(Entity)artboard.SelectionAdorner.Selection.SelectedItems[0].Parent;
                int indexOfRearmost = firstParent.Children.IndexOf(artboard.SelectionAdorner.Selection.SelectedItems[artboard.SelectionAdorner.Selection.SelectedItems.Count - 1]);
                e.CanExecute = indexOfRearmost + 1 - artboard.SelectionAdorner.Selection.SelectedItems.Count > 0;
            }
        }

        /// <summary>
        /// A single check covers every align command: the TopEdges command object's CanExecute, run
        /// against the selection adorner.
        /// </summary>
        public void AlignCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MyApplicationCommands.TopEdges.CanExecute(e, artboard.SelectionAdorner);
        }

        /// <summary>
        /// Each align handler passes the event and the selection adorner to the matching command
        /// object, which does the work.
        /// </summary>
        public void TopEdgesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.TopEdges.Execute(e, artboard.SelectionAdorner);
        }

        public void BottomEdgesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.BottomEdges.Execute(e, artboard.SelectionAdorner);
        }

        public void LeftEdgesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.LeftEdges.Execute(e, artboard.SelectionAdorner);
        }

        public void RightEdgesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.RightEdges.Execute(e, artboard.SelectionAdorner);
        }

        public void VerticalCentersExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.VerticalCenters.Execute(e, artboard.SelectionAdorner);
        }

        public void HorizontalCentersExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.HorizontalCenters.Execute(e, artboard.SelectionAdorner);
        }

        public void CentersExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.Centers.Execute(e, artboard.SelectionAdorner);
        }

        /// <summary>
        /// Group, ungroup, fit to page, lock and unlock follow the same pattern: both the gate and
        /// the action belong to the command object and are applied to the selection adorner.
        /// </summary>
        public void GroupCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MyApplicationCommands.Group.CanExecute(e, artboard.SelectionAdorner);
        }

        public void GroupExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.Group.Execute(e, artboard.SelectionAdorner);
        }

        public void UngroupCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MyApplicationCommands.Ungroup.CanExecute(e, artboard.SelectionAdorner);
        }

        public void UngroupExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.Ungroup.Execute(e, artboard.SelectionAdorner);
        }

        public void FitToPageCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = SelectionCommands.FitToPage.CanExecute(e, artboard.SelectionAdorner);
        }

        public void FitToPageExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SelectionCommands.FitToPage.Execute(e, artboard.SelectionAdorner);
        }

        public void LockCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MyApplicationCommands.Lock.CanExecute(e, artboard.SelectionAdorner);
        }

        public void LockExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.Lock.Execute(e, artboard.SelectionAdorner);
        }

        public void UnlockCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MyApplicationCommands.Unlock.CanExecute(e, artboard.SelectionAdorner);
        }

        public void UnlockExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MyApplicationCommands.Unlock.Execute(e, artboard.SelectionAdorner);
        }

        #endregion

        #region ZoomViewer events

        /// <summary>
        /// Keeps the undo wiring and the edit pane in step with the scene shown on the artboard.
        /// The old scene's two undo managers are unhooked before the new scene's are hooked, so
        /// change notifications come only from the displayed scene. The new scene also becomes
        /// UndoManager.Current and Scene.Current, its undo and redo lists feed the edit pane, and
        /// it becomes its own active container. Old and new content are dereferenced through as
        /// casts to Scene and ComicScene, so both must be ComicScene instances.
        /// </summary>
        private void artboard_ContentChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.OldValue != null)
            {
                (e.OldValue as Scene).UndoManager.UndoManagerChanged -= UndoManager_UndoManagerChanged;

                (e.OldValue as ComicScene).AnimateUndoManager.UndoManagerChanged -= AnimateUndoManager_UndoManagerChanged;
            }

            if (e.NewValue != null)
            {
                (e.NewValue as Scene).UndoManager.UndoManagerChanged += UndoManager_UndoManagerChanged;

                // connect to the animation undo manager
                (e.NewValue as ComicScene).AnimateUndoManager.UndoManagerChanged += AnimateUndoManager_UndoManagerChanged;

                PelbeTro.Utilities.UndoManager.Current = (e.NewValue as ComicScene).UndoManager;

                editPane.undoOps.ItemsSource = (e.NewValue as ComicScene).UndoManager.UndoList;
                editPane.redoOps.ItemsSource = (e.NewValue as ComicScene).UndoManager.RedoList;

                // The scene graph view takes a collection, so the scene is wrapped in a one-item
                // collection to appear as the single root.
                ObservableCollection<Entity> sceneCollection = new ObservableCollection<Entity>();
                sceneCollection.Add(e.NewValue as Scene);
                editPane.sceneGraph.ItemsSource = sceneCollection;

                Scene.Current = e.NewValue as Scene;
                Scene.Current.ActiveContainer = e.NewValue as Scene;
            }
            else
            {
                // With no content the scene graph is emptied; Scene.Current and the undo list
                // bindings keep their last values.
                editPane.sceneGraph.ItemsSource = null;
            }
        }

        /// <summary>
        /// Marks the document as modified and refreshes the window title; called after page edits
        /// and undo history changes.
        /// </summary>
        void NeedToSave()
        {
            ComicDocument.Current.NeedToSave = true;
            Window1.Current.UpdateTitle();
        }

        /// <summary>
        /// A change in the animation undo history only marks the document as modified.
        /// </summary>
        void AnimateUndoManager_UndoManagerChanged(object sender)
        {
            NeedToSave();
        }

        /// <summary>
        /// A change in the scene's undo history marks the document as modified and clears the
        /// animation undo history of Scene.Current, both the scene-wide manager and each
        /// animation's own manager.
        /// </summary>
        void UndoManager_UndoManagerChanged(object sender)
        {
            NeedToSave();

            // clear animations
            (Scene.Current as ComicScene).AnimateUndoManager.Clear();
            foreach (Animation anim in (Scene.Current as ComicScene).Animations)
                anim.UndoManager.Clear();
        }

        #endregion

        #region Pages

        /// <summary>
        /// Leaving a page clears the active tool. Selecting exactly one page shows its scene on the
        /// designer unless that scene is already Scene.Current, and Content is reset to null before
        /// the new scene is assigned.
        /// </summary>
        void pages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			if (e.RemovedItems.Count == 1)
			{
				ToolManager.Current.ActiveTool = null;
			}
			
			if (e.AddedItems.Count == 1)
			{
				// A page's scene is the first entity of its DocElement; the renumbering code
				// relies on the same rule.
				Scene scene = ((DocElement)e.AddedItems[0]).Entities[0] as Scene;
				if (scene != Scene.Current)
				{
					Designer.Current.Content = null;
					Designer.Current.Content = scene;
				}
			}			
		}
		
        private void pages_CollectionChanged(object sender, DragListBoxCollectionChangedEventArgs e)
        {
            DocElement from = ((ListBoxItem)e.DragItem).Content as DocElement;
            DocElement to = ((ListBoxItem)e.DropItem).Content as DocElement;

            // The list moves nothing itself: the dragged page lands just before or after the one
            // it was dropped on (Move counts the places with the page taken out), then all pages
            // are renumbered.
            int drag = ComicDocument.Current.DocElements.IndexOf(from);
            int drop = ComicDocument.Current.DocElements.IndexOf(to);
            // Example: with pages P1 to P5, P2 (drag 1) dropped after P4 (drop 3) gives Move(1, 3)
            // and P1, P3, P4, P2, P5; dropped before P4 it gives Move(1, 2) and P1, P3, P2, P4,
            // P5. P5 dropped after P2 gives Move(4, 2) and P1, P2, P5, P3, P4.
            if (e.After)
                ComicDocument.Current.DocElements.Move(drag, drag > drop ? drop + 1 : drop);
            else
                ComicDocument.Current.DocElements.Move(drag, drag < drop ? drop - 1 : drop);

            // Page numbers follow list order, with the first page numbered 1.
            for (int i = 0; i < ComicDocument.Current.DocElements.Count; i++)
                (ComicDocument.Current.DocElements[i].Entities[0] as ComicScene).PageNumber = i + 1;

            NeedToSave();
        }

        #endregion

        #region Page Commands

        /// <summary>
        /// Index of the page selected in the window's page list, or -1 when no page is selected.
        /// The setter selects by index and needs 0 &lt;= value &lt; Count.
        /// </summary>
        public int SelectedPageIndex
        {
            get { return ComicDocument.Current.DocElements.IndexOf(Window1.Current.pages.SelectedValue as DocElement); }
            set { Window1.Current.pages.SelectedValue = ComicDocument.Current.DocElements[value]; }
        }

        // Page properties
        public DocElement SelectedPage
        {
            get { return Window1.Current.pages.SelectedValue as DocElement; }
            set { Window1.Current.pages.SelectedValue = value; }
        }

        /// <summary>
        /// Shared by every instance; the Loaded handler assigns it to the delete button and binds
        /// it on the window. The DeletePage setter replaces this shared field, but the commands
        /// already assigned or bound stay as they were.
        /// </summary>
        private static RoutedUICommand s_DeletePage = new RoutedUICommand("DeletePage", "DeletePage", typeof(EditionModule));
        public RoutedUICommand DeletePage
        {
            get { return s_DeletePage; }
            set { s_DeletePage = value; }
        }

        public static void DeletePageCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EditionModule module = ((Window1)sender).editionModule;
            // At least one page must always remain, and a page must be selected.
            e.CanExecute = ComicDocument.Current.DocElements.Count > 1 && module.SelectedPageIndex >= 0;
            e.Handled = true;
        }

        /// <summary>
        /// Deletes at once when the current scene has no children; otherwise it deletes only after
        /// the user confirms the warning box with OK.
        /// </summary>
        public static void DeletePageExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditionModule module = ((Window1)sender).editionModule;
            if (Scene.Current.Children.Count == 0 || Window1.Current.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "deletePageWarning"), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                module.OnDeletePage();

            e.Handled = true;
        }

        private void OnDeletePage()
        {
            // Example: with four pages, deleting index 3 leaves three, so min(3, 2) = 2 selects
            // the new last page; deleting index 1 selects index 1, which is the page that
            // followed.
            int index = SelectedPageIndex;
            ComicDocument.Current.DocElements.RemoveAt(index);

            // renumber all pages
            for (int i = 0; i < ComicDocument.Current.DocElements.Count; i++)
                (ComicDocument.Current.DocElements[i].Entities[0] as ComicScene).PageNumber = i + 1;

            // select the page now at the same position, or the last page if the last one was deleted
            SelectedPageIndex = System.Math.Min(index, ComicDocument.Current.DocElements.Count - 1);

            NeedToSave();
        }

        /// <summary>
        /// Adds a page, selects it and numbers it with the page count after the addition. While the
        /// module is entered, selecting the page shows its scene through pages_SelectionChanged.
        /// </summary>
        private void addPage_Click(object sender, RoutedEventArgs e)
        {
            SelectedPage = ComicDocument.Current.AddElement();
            (SelectedPage.Entities[0] as ComicScene).PageNumber = ComicDocument.Current.DocElements.Count;
            NeedToSave();
        }

        /// <summary>
        /// Copies the selected page by cloning each child of its scene, in order, into the scene of
        /// a new page; only the children are cloned, not the scene itself. The new page is numbered
        /// with the page count and then selected.
        /// </summary>
        private void duplicatePage_Click(object sender, RoutedEventArgs e)
        {
            DocElement page = SelectedPage;
            // With no page selected there is nothing to copy.
            if (page == null)
                return;

            DocElement newPage = ComicDocument.Current.AddElement();

            foreach (Entity entity in (page.Entities[0] as Scene).Children)
                (newPage.Entities[0] as Scene).Children.Add(entity.Clone() as Entity);

            (newPage.Entities[0] as ComicScene).PageNumber = ComicDocument.Current.DocElements.Count;
            SelectedPage = newPage;

            NeedToSave();
        }

        // Move Up
        public RoutedUICommand MoveUp
        {
            get { return s_MoveUp; }
            set { s_MoveUp = value; }
        }

        /// <summary>
        /// Enabled when a page is selected and it is not the first; -1 for no selection also fails
        /// the test.
        /// </summary>
        public static void MoveUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EditionModule module = ((Window1)sender).editionModule;
            e.CanExecute = module.SelectedPageIndex > 0;
            e.Handled = true;
        }

        /// <summary>
        /// Swaps the selected page with the one above it. The two page numbers are exchanged before
        /// the entry is moved, and only those two pages are renumbered. Example: at index 2, page 3
        /// becomes number 2, the page at index 1 becomes 3, and Move(2, 1) swaps them.
        /// MoveUpCanExecute guarantees index - 1 is at least 0.
        /// </summary>
        public static void MoveUpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditionModule module = ((Window1)sender).editionModule;
            int index = module.SelectedPageIndex;

            (ComicDocument.Current.DocElements[index].Entities[0] as ComicScene).PageNumber = index;
            (ComicDocument.Current.DocElements[index - 1].Entities[0] as ComicScene).PageNumber = index + 1;

            ComicDocument.Current.DocElements.Move(index, index - 1);

            (sender as Window1).pages.ScrollIntoView(ComicDocument.Current.DocElements[index - 1]);
            module.NeedToSave();
            e.Handled = true;
        }

        // Move Down
        public RoutedUICommand MoveDown
        {
            get { return s_MoveDown; }
            set { s_MoveDown = value; }
        }

        public static void MoveDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EditionModule module = ((Window1)sender).editionModule;
            // Enabled only when a page is selected and it is not the last.
            e.CanExecute = module.SelectedPageIndex >= 0 && module.SelectedPageIndex < ComicDocument.Current.DocElements.Count - 1;
            e.Handled = true;
        }

        /// <summary>
        /// Mirrors MoveUpExecuted. Example: at index 1, that page becomes number 3, the page at
        /// index 2 becomes 2, and Move(1, 2) swaps them. MoveDownCanExecute keeps index + 1 inside
        /// the list.
        /// </summary>
        public static void MoveDownExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditionModule module = ((Window1)sender).editionModule;
            int index = module.SelectedPageIndex;

            (ComicDocument.Current.DocElements[index].Entities[0] as ComicScene).PageNumber = index + 2;
            (ComicDocument.Current.DocElements[index + 1].Entities[0] as ComicScene).PageNumber = index + 1;

            ComicDocument.Current.DocElements.Move(index, index + 1);

            (sender as Window1).pages.ScrollIntoView(ComicDocument.Current.DocElements[index + 1]);
            module.NeedToSave();
            e.Handled = true;
        }

        #endregion

        #region IModule members

        /// <summary>
        /// Static initialisers run before any instance exists, so these commands are ready when the
        /// Loaded handler assigns them to the window buttons.
        /// </summary>
        private static RoutedUICommand s_MoveUp = new RoutedUICommand("MoveUp", "MoveUp", typeof(EditionModule));
        private static RoutedUICommand s_MoveDown = new RoutedUICommand("MoveDown", "MoveDown", typeof(EditionModule));

        /// <summary>
        /// Attaches the module to the main window. It styles the page list, hooks the page
        /// selection and drag-reorder events, and hooks ContentChanged before it sets the
        /// artboard's content, so the initial scene can pass through artboard_ContentChanged and
        /// get its undo wiring. Then it shows the page buttons; OnLeave reverses these steps.
        /// </summary>
        public void OnEnter()
        {
            // assign graph
            Window1 win = Window1.Current;
            win.pages.ItemContainerStyle = Application.Current.Resources["ComicOrangeListBoxItemStyle"] as Style;

            win.pages.SelectionChanged += new SelectionChangedEventHandler(pages_SelectionChanged);
            win.pages.CollectionChanged += new DragListBoxCollectionChangedEventHandler(pages_CollectionChanged);

            artboard.ContentChanged += artboard_ContentChanged;
            artboard.Content = Scene.Current;

            win.pageButtons.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Detaches the page events and resets the tool to the default. It clears the artboard
        /// content before unhooking ContentChanged, so artboard_ContentChanged can still unhook the
        /// old scene's undo handlers and empty the scene graph. Removing handlers with new delegate
        /// instances works because delegates compare equal by target and method.
        /// </summary>
        public void OnLeave()
        {
            Window1 win = Window1.Current;

            win.pages.SelectionChanged -= new SelectionChangedEventHandler(pages_SelectionChanged);
            win.pages.CollectionChanged -= new DragListBoxCollectionChangedEventHandler(pages_CollectionChanged);

            ToolManager.Current.ActiveTool = ToolManager.Current.DefaultTool;

            artboard.Content = null;

            artboard.ContentChanged -= artboard_ContentChanged;

            win.pageButtons.Visibility = Visibility.Hidden;
        }

        #endregion
    }
}
