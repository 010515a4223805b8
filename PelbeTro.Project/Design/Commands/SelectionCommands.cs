using System.Windows.Input;

namespace PelbeTro.Project.Design.Commands
{
    /// <summary>
    /// The commands the selection adorner carries out on its selection besides those of
    /// <see cref="MyApplicationCommands"/>.
    /// </summary>
    public static class SelectionCommands
    {
        /// <summary>
        /// Scales the selected entity to fit the container it is in and centres it there.
        /// </summary>
        public static readonly RoutedUICommand FitToPage = new RoutedUICommand("Fit to Page", "FitToPage", typeof(SelectionCommands));
    }
}
