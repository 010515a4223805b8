/*
 * Code-behind for the Home user control: after InitializeComponent builds the markup, its two
 * click handlers switch the named timeline element between showing time in seconds and in frames
 * by setting its TimeFormat property.
 */
using PelbeTro.Controls;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Project.Design.Animation.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PelbeTro.Comic
{
    public partial class Home : UserControl
    {
        public Home()
        {
            // Required to initialize variables
            InitializeComponent();
        }

        private void seconds_Click(object sender, RoutedEventArgs e)
        {
            timeline.TimeFormat = TimeFormat.Seconds;
        }

        private void frames_Click(object sender, RoutedEventArgs e)
        {
            timeline.TimeFormat = TimeFormat.Frames;
        }
    }
}
