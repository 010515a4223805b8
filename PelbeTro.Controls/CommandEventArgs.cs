using System.Windows;

namespace PelbeTro.Controls
{
    /// <summary>
    /// The arguments of a named command that a control hands on to its owner, such as the
    /// WelcomeControl's Command event.
    /// </summary>
    public class CommandEventArgs : RoutedEventArgs
    {
        private string _command;

        public CommandEventArgs(RoutedEvent routedEvent, string command)
            : base(routedEvent)
        {
            _command = command;
        }

        /// <summary>
        /// The name of the command.
        /// </summary>
        public string Command
        {
            get { return _command; }
        }
    }
}
