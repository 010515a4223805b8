using System;
using System.Reflection;
using System.Windows;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Dependency object helpers.
    /// </summary>
    public static class DependencyObjectHelper
    {
        /// <summary>
        /// Returns the dependency property <paramref name="name"/> of an object, from its public
        /// static field "<paramref name="name"/>Property", looked up in its base classes too when
        /// <paramref name="inherited"/> is true; null when there is none.
        /// </summary>
        public static DependencyProperty GetDependencyProperty(this DependencyObject obj, string name, bool inherited)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            flags |= inherited ? BindingFlags.FlattenHierarchy : BindingFlags.DeclaredOnly;
            FieldInfo field = obj.GetType().GetField(name + "Property", flags);
            return (field != null) ? field.GetValue(null) as DependencyProperty : null;
        }
    }
}
