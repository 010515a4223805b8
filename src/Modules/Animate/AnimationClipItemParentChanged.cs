/*
 * Undo action for an actor that moved to a different parent. It stores the parent and child index
 * the actor came from. Each Commit puts the actor back there and stores the parent and index it
 * was just taken from, so successive Commits move it back and forth.
 */
using System;
using System.Collections.Generic;
using PelbeTro.Controls;
using PelbeTro.Project.Design.Animation;
using System.Windows;
using PelbeTro.Utilities;

namespace PelbeTro.Comic.Modules.Animate
{
    public class AnimationClipItemParentChanged : UndoAction
    {
        Actor _oldParent;
        int _index;
        string _name;

        public AnimationClipItemParentChanged(Actor item, Actor oldParent, string name)
            : base(new object[] { item })
        {
            _name = name;
            _oldParent = oldParent;
            // The index is read here, so the action must be built while the item is still among
            // its old parent's children.
            _index = oldParent.Children.IndexOf(item);
        }

        public override void Commit()
        {
            int n = 0;
            foreach (Actor it in _items)
            {
                Actor newParent = it.Parent;
                int newIndex = (newParent == null ? 0 : newParent.Children.IndexOf(it));

                if (it.Parent != _oldParent)
                {
                    if (it.Parent != null)
                        it.Parent.Children.Remove(it);
                    it.Parent = _oldParent;
                    if (_oldParent != null)
                        _oldParent.Children.Insert(_index, it);
                }

                _oldParent = newParent;
                _index = newIndex;
                n++;
            }
        }

        public override string ToString()
        {
            return (_name != null) ? _name : base.ToString();
        }
    }
}
