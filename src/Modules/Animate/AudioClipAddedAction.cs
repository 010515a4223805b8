/*
 * Makes adding or removing audio clips on an animation undoable. Commit removes the items when
 * _add is true and adds them back otherwise, then flips the flag, so each later Commit reverses
 * the one before. Actions of this type never merge.
 */
using System.Collections.Generic;
using System.Windows;
using PelbeTro.Utilities;
using PelbeTro.Project.Design.Animation;

namespace PelbeTro.Comic.Modules.Animate
{
  public class AudioClipAddedAction : UndoAction
  {
    // add / remove
    private bool _add = false;
    private Animation _clip = null;
    public AudioClipAddedAction(object[] entities, Animation clip, bool add, string name)
      : base(entities)
    {
      _add = add;
      _clip = clip;
      Name = name;
    }

    public override bool CanMerge(UndoAction previousAction)
    {
      return false;
    }

    public override void Commit()
    {
      if (_add)
      {
        foreach (AudioClip ac in _items)
          _clip.AudioClips.Remove(ac);
      }
      else
      {
        for (int i = 0; i < _items.Length; ++i)
          _clip.AudioClips.Add(_items[i] as AudioClip);
      }
      _add = !_add;
    }
  }
}
