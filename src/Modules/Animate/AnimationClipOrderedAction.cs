using System;
using System.Collections.Generic;
using System.Windows;
using PelbeTro.Utilities;

namespace PelbeTro.Comic.Modules.Animate
{
  /// <summary>
  /// Undoable reordering of animation clips in a scene; each Commit moves the clips to the saved
  /// indices and keeps the indices they had, so calling it again reverses the move.
  /// </summary>
  public class AnimationClipOrderedAction : UndoAction
  {
    // saved state before ordering
    private int[] _order;
    private int[] SaveOrder()
    {
      int[] order = new int[_items.Length];
      for (int i = 0; i < _items.Length; ++i)
        order[i] = _scene.Animations.IndexOf(_items[i] as Project.Design.Animation.Animation);
      return order;
    }

    private ComicScene _scene = null;
    public AnimationClipOrderedAction(object[] items, ComicScene scene, string name)
      : base(items)
    {
      _scene = scene;
      _order = SaveOrder();
      Name = name;
    }
    public override void Commit()
    {
      Array.Sort(_order, _items);
      int[] save = SaveOrder();

      foreach (Project.Design.Animation.Animation a in _items)
        _scene.Animations.Remove(a);

      // The items are sorted by their target index above, so each insert is taken against a list
      // already holding the clips that go before it.
      for (int i = 0; i < _items.Length; ++i)
        _scene.Animations.Insert(_order[i], _items[i] as Project.Design.Animation.Animation);

      // Swapping in the pre-move indices is what lets the next Commit undo this one.
      _order = save;
    }
    public override bool CanMerge(UndoAction previousAction)
    {
      return false;
    }
  }
}
