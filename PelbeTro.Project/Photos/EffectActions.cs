using System.Collections.Generic;
using System.Windows;
using PelbeTro.Utilities;

namespace PelbeTro.Photos
{
    /// <summary>
    /// Undo step for a change of a photo's effect list (an effect added, removed or moved): it
    /// keeps the list as it was.
    /// </summary>
    public class EffectAction : UndoAction
    {
        private List<Effect[]> _effects = new List<Effect[]>();

        /// <summary>
        /// Snapshots the effect lists of <paramref name="photos"/> before the change.
        /// </summary>
        public EffectAction(object[] photos, string name)
            : base(photos)
        {
            Name = name;
            foreach (Photo photo in photos)
                _effects.Add(ToArray(photo.Effects));
        }

        /// <summary>
        /// Merges with nothing: each list change is its own step.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return false;
        }

        /// <summary>
        /// Swaps the stored lists with the photos' current ones.
        /// </summary>
        public override void Commit()
        {
            for (int i = 0; i < _items.Length; i++)
            {
                Photo photo = (Photo)_items[i];
                Effect[] current = ToArray(photo.Effects);
                photo.Effects.Reset(_effects[i]);
                _effects[i] = current;
                photo.InvalidateEffects();
            }
        }

        private static Effect[] ToArray(EffectCollection effects)
        {
            Effect[] array = new Effect[effects.Count];
            effects.CopyTo(array, 0);
            return array;
        }
    }

    /// <summary>
    /// Undo step for a change of one parameter of an effect, registered at each change of it.
    /// </summary>
    public class EffectPropertyChangedAction : UndoAction
    {
        private Effect _effect;
        private DependencyProperty _property;
        private object _value;

        /// <summary>
        /// Keeps the value the parameter had before the change <paramref name="e"/>.
        /// </summary>
        public EffectPropertyChangedAction(Photo photo, Effect effect, DependencyPropertyChangedEventArgs e, string name)
            : base(photo)
        {
            Name = name;
            IsRepeated = true;
            _effect = effect;
            _property = e.Property;
            _value = e.OldValue;
        }

        /// <summary>
        /// Merges with the previous change of the same parameter of the same effect (a drag on a
        /// slider is one step).
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            EffectPropertyChangedAction previous = previousAction as EffectPropertyChangedAction;
            return base.CanMerge(previousAction) && previous._effect == _effect && previous._property == _property;
        }

        /// <summary>
        /// Swaps the stored value with the parameter's current one.
        /// </summary>
        public override void Commit()
        {
            DependencyObject plugin = (DependencyObject)_effect.Plugin;
            object current = plugin.GetValue(_property);
            plugin.SetValue(_property, _value);
            _value = current;
            ((Photo)_items[0]).InvalidateEffects();
        }
    }

    /// <summary>
    /// Undo step for switching an effect on or off.
    /// </summary>
    public class EffectVisibilityChangedAction : UndoAction
    {
        private Effect _effect;
        private bool _isEnabled;

        /// <summary>
        /// Keeps <paramref name="isEnabled"/>, the state before the change.
        /// </summary>
        public EffectVisibilityChangedAction(Photo photo, Effect effect, bool isEnabled)
            : base(photo)
        {
            Name = effect.Name;
            _effect = effect;
            _isEnabled = isEnabled;
        }

        /// <summary>
        /// Merges with nothing.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return false;
        }

        /// <summary>
        /// Swaps the stored state with the effect's current one.
        /// </summary>
        public override void Commit()
        {
            bool current = _effect._isEnabled;
            _effect.SetIsEnabled(_isEnabled);
            _isEnabled = current;
            ((Photo)_items[0]).InvalidateEffects();
        }
    }
}
