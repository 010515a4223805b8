using System;
using System.Collections.Generic;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities;

namespace PelbeTro.Comic.Modules.Animate
{
    /// <summary>
    /// Undo record for clips added to or removed from the scene. When _add is true, the clips are
    /// currently in the scene and Commit removes them.
    /// </summary>
    public class AnimationClipAddedAction : UndoAction
    {
        private int[] _order;

        /// <summary>
        /// Stores each clip's index in scene.Animations when the action is created. The constructor
        /// therefore has to run while the clips are still in that list.
        /// </summary>
        private int[] SaveOrder()
        {
            int[] retval = new int[_items.Length];
            for (int n = 0; n < _items.Length; n++)
            {
                retval[n] = _scene.Animations.IndexOf((Animation)_items[n]);
            }
            return retval;
        }
        bool _add = false;
        ComicScene _scene = null;

        public AnimationClipAddedAction(object[] entities, ComicScene scene, bool add, string name)
            : base(entities)
        {
            _add = add;
            _scene = scene;
            _order = SaveOrder();
            Name = name;
        }

        /// <summary>
        /// Returns false so that each add or remove stays its own undo step.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return false;
        }

        public override void Commit()
        {
            if (_add)
            {
                foreach (Animation it in _items)
                {
                    _scene.Animations.Remove(it);
                }
            }
            else
            {
                // Clips are reinserted at their saved indices, lowest first so that each insert
                // lands where it was with the clips before it already back, and _add is flipped
                // after each Commit so the action alternates between removing and restoring.
                Array.Sort(_order, _items);
                for (int n = 0; n < _items.Length; n++)
                {
                    _scene.Animations.Insert(_order[n], (Animation)_items[n]);
                }
            }
            _add = !_add;
        }
    }
}
