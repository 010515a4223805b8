using System.Linq;
using System.Windows;
using PelbeTro.Utilities;

namespace PelbeTro.Project.Design.UndoActions
{
    /// <summary>
    /// Undoes the change of several dependency properties of one object; it is built with their
    /// values before the change.
    /// </summary>
    public class DependencyPropertiesAction : UndoAction
    {
        private DependencyProperty[] _properties;
        private object[] _values;

        /// <summary>
        /// Creates the action on <paramref name="properties"/> of <paramref name="target"/>, whose
        /// values were <paramref name="values"/>.
        /// </summary>
        public DependencyPropertiesAction(DependencyObject target, DependencyProperty[] properties, object[] values)
            : base(target)
        {
            Name = string.Join(", ", properties.Select(delegate(DependencyProperty property) { return property.Name; }));
            _properties = properties;
            _values = values;
        }

        /// <summary>
        /// Only a change of the same properties of the same object merges.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return base.CanMerge(previousAction) && ((DependencyPropertiesAction)previousAction)._properties.SequenceEqual(_properties);
        }

        /// <summary>
        /// Swaps the kept values with the current ones.
        /// </summary>
        public override void Commit()
        {
            DependencyObject target = (DependencyObject)_items[0];
            for (int i = 0; i < _properties.Length; i++)
            {
                object value = target.GetValue(_properties[i]);
                target.SetValue(_properties[i], _values[i]);
                _values[i] = value;
            }
        }
    }
}
