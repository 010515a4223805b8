/*
 * Code-behind for a WPF user control that only loads its XAML layout and adds no behavior of its
 * own.
 */
using PelbeTro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PelbeTro.Comic.Controls
{
    /// <summary>
    /// Interaction logic for BrushControl.xaml
    /// </summary>
    public partial class BrushControl :UserControl
    {
        public BrushControl()
        {
            // Builds the elements declared in the XAML; named elements stay null until this call
            // runs.
            InitializeComponent();
        }
    }
}
