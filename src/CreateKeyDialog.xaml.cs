using System.Windows;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Asks at which frame to create a key of the selected actors.
    /// </summary>
    public partial class CreateKeyDialog : Window
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public CreateKeyDialog()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
