using System.Windows;

namespace PelbeTro.Project.Design.UndoActions
{
    /// <summary>
    /// Undoes the change of one dependency property; it is built with the value before the change.
    /// </summary>
    public class DependencyPropertyAction : DependencyPropertiesAction
    {
        /// <summary>
        /// Creates the action on <paramref name="property"/> of <paramref name="target"/>, whose
        /// value was <paramref name="value"/>.
        /// </summary>
        public DependencyPropertyAction(DependencyObject target, object value, DependencyProperty property)
            : base(target, new DependencyProperty[] { property }, new object[] { value })
        {
        }
    }
}
