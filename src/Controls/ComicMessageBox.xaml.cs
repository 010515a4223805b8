/*
 * A modal message window that takes its icon and title from PelbeTro.Comic.Infos when it is
 * constructed. Each button handler stores the matching MessageBoxResult in Result and then sets
 * DialogResult to true, which closes a window opened with ShowDialog. Because DialogResult is true
 * for every button, including cancel, callers must read Result to tell which button was pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using PelbeTro.Design;

namespace PelbeTro.Comic.Controls
{
    /// <summary>
    /// Interaction logic for ComicMessageBox.xaml
    /// </summary>
    public partial class ComicMessageBox : Window
    {
        /// <summary>
        /// Keeps its default, MessageBoxResult.None, if the window closes without any button being
        /// pressed.
        /// </summary>
        private MessageBoxResult _result;

        public ComicMessageBox()
        {
            InitializeComponent();
            this.Icon = PelbeTro.Comic.Infos.IconWindow;
            Title = PelbeTro.Comic.Infos.GetApplicationName();
        }

        public MessageBoxResult Result
        {
            get { return _result; }
            set{ _result = value; }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            // Result is set before DialogResult because setting DialogResult closes the window at
            // once, so anything reacting to the close already sees the chosen result.
            Result = MessageBoxResult.OK;
            DialogResult = true;
        }

        private void yes_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            DialogResult = true;      
        }

        private void no_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = true;
        }
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            DialogResult = true;
        }

    }
}
