/*
 * Fills the about dialog from Infos and the running application's assembly: the icon, the version
 * text, and the application name appended to both titles.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTro.Comic
{
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            icon.Source = Infos.IconWindow;
            this.Icon = Infos.IconWindow;
            String appName = Infos.GetApplicationName();
            appVersion.Text = Application.Current.GetType().Assembly.GetName().Version.ToString();
            Title += " " + appName;
            AboutApplicationTitle.Text += " " + appName + " ";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window if it was opened with ShowDialog, which then
            // returns true.
            DialogResult = true;
        }

    }
}
