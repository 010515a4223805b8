using System.Windows;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Asks which kinds of the selected keys to delete: one check box per animated property.
    /// </summary>
    public partial class DeleteKeyDialog : Window
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DeleteKeyDialog()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
