/*
 * Creates one routed UI command, HidePanels, in the static constructor and exposes it through a
 * read-only property for command bindings.
 */
using System.Windows.Input;

namespace PelbeTro.Comic.Commands
{
    public static class ModuleCommands
    {
        static RoutedUICommand hidePanels;

        public static RoutedUICommand HidePanels
        {
            get { return ModuleCommands.hidePanels; }
        }

        static ModuleCommands()
        {
            hidePanels = new RoutedUICommand("Hide Panels", "HidePanels", typeof(ModuleCommands));
        }
    }
}
