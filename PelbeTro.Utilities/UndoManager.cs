using System;
using System.Collections.ObjectModel;

namespace PelbeTro.Utilities
{
    /// <summary>
    /// Handles a change of an <see cref="UndoManager"/>'s history.
    /// </summary>
    public delegate void UndoManagerChangedEventHandler(object sender);

    /// <summary>
    /// An undo history: the actions that can be undone and those that can be redone, most recent
    /// first, as the undo and redo lists show them.
    /// </summary>
    public class UndoManager
    {
        private static UndoManager s_current;

        private ObservableCollection<UndoAction> _undoList = new ObservableCollection<UndoAction>();
        private ObservableCollection<UndoAction> _redoList = new ObservableCollection<UndoAction>();
        private bool _isEnabled = true;
        private bool _canMerge;

        /// <summary>
        /// Raised when an action is registered, undone or redone.
        /// </summary>
        public event UndoManagerChangedEventHandler UndoManagerChanged;

        /// <summary>
        /// Gets or sets the manager of the view being edited.
        /// </summary>
        public static UndoManager Current
        {
            get { return s_current; }
            set { s_current = value; }
        }

        /// <summary>
        /// Gets the actions that can be undone, most recent first.
        /// </summary>
        public ObservableCollection<UndoAction> UndoList
        {
            get { return _undoList; }
        }

        /// <summary>
        /// Gets the actions that can be redone, most recent first.
        /// </summary>
        public ObservableCollection<UndoAction> RedoList
        {
            get { return _redoList; }
        }

        /// <summary>
        /// Gets or sets whether <see cref="Register"/> records actions. Callers turn it off while
        /// they make changes that must leave no undo step.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        /// <summary>
        /// Gets whether there is an action to undo.
        /// </summary>
        public bool CanUndo
        {
            get { return _undoList.Count > 0; }
        }

        /// <summary>
        /// Gets whether there is an action to redo.
        /// </summary>
        public bool CanRedo
        {
            get { return _redoList.Count > 0; }
        }

        /// <summary>
        /// Records an action whose change is already made, and empties the redo list. An action
        /// that can merge with the last one registered, with no undo or redo since, is dropped,
        /// the last one keeping the older state.
        /// </summary>
        public void Register(UndoAction action)
        {
            if (!_isEnabled || action == null)
                return;
            _redoList.Clear();
            if (!_canMerge || !action.CanMerge(_undoList[0]))
                _undoList.Insert(0, action);
            _canMerge = true;
            OnUndoManagerChanged();
        }

        /// <summary>
        /// Undoes the last action and returns the objects it changed.
        /// </summary>
        public object[] Undo()
        {
            return Move(_undoList, _redoList);
        }

        /// <summary>
        /// Redoes the last undone action and returns the objects it changed.
        /// </summary>
        public object[] Redo()
        {
            return Move(_redoList, _undoList);
        }

        /// <summary>
        /// Empties both lists.
        /// </summary>
        public void Clear()
        {
            _undoList.Clear();
            _redoList.Clear();
            _canMerge = false;
        }

        private object[] Move(ObservableCollection<UndoAction> from, ObservableCollection<UndoAction> to)
        {
            if (from.Count == 0)
                return null;
            UndoAction action = from[0];
            from.RemoveAt(0);
            _canMerge = false;
            // The change that Commit makes is not a new step: what a handler of that change
            // registers is ignored.
            bool isEnabled = _isEnabled;
            _isEnabled = false;
            try
            {
                action.Commit();
            }
            finally
            {
                _isEnabled = isEnabled;
            }
            to.Insert(0, action);
            OnUndoManagerChanged();
            return action._items;
        }

        private void OnUndoManagerChanged()
        {
            if (UndoManagerChanged != null)
                UndoManagerChanged(this);
        }
    }
}
