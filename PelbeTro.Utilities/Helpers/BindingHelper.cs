using System;
using System.Windows;
using System.Windows.Data;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Binding helpers.
    /// </summary>
    public static class BindingHelper
    {
        /// <summary>
        /// Binds the property <paramref name="property"/> of <paramref name="target"/> to the
        /// property at <paramref name="path"/> of <paramref name="source"/>.
        /// </summary>
        public static BindingExpressionBase SetBinding(string path, object source, DependencyObject target, DependencyProperty property, BindingMode mode)
        {
            Binding binding = new Binding(path);
            binding.Source = source;
            binding.Mode = mode;
            return BindingOperations.SetBinding(target, property, binding);
        }
    }
}
