using System.IO;
using System.Windows;

namespace PelbeTro.Comic.Controls
{
    /// <summary>
    /// Asks for a license key when the installed one does not pass the check. The component that
    /// verifies keys is not part of this program, so no key is ever accepted: the check and the
    /// dialog always refuse.
    /// </summary>
    public partial class LicenseDialog : Window
    {
        public LicenseDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Whether a license key file is installed (<see cref="Infos.LicenseKey"/>).
        /// </summary>
        public static bool HasLicense
        {
            get { return File.Exists(Infos.LicenseKey); }
        }

        /// <summary>
        /// Verifies the installed license key. Without the verifying component, no key passes.
        /// </summary>
        public static bool VerifKey()
        {
            return false;
        }

        /// <summary>
        /// Refuses the key entered and keeps the dialog open; Cancel closes it unlicensed.
        /// </summary>
        private void ok_Click(object sender, RoutedEventArgs e)
        {
            refused.Visibility = Visibility.Visible;
        }
    }
}
