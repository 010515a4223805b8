/*
 * A Designer subclass that only subscribes ComicDesigner_Loaded to its Loaded event in the
 * constructor. The Loaded, LostFocus and GotFocus handlers all have empty bodies, so it adds no
 * behavior beyond Designer's own.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using PelbeTro.IO;
using PelbeTro.Utilities;
using PelbeTro.Project.Design;


namespace PelbeTro.Comic
{
    public class ComicDesigner:Designer
    {

        public ComicDesigner() {
            
            this.Loaded += new RoutedEventHandler(ComicDesigner_Loaded);
        }

        void ComicDesigner_Loaded(object sender, RoutedEventArgs e) {
          
        }

        void ComicDesigner_LostFocus(object sender, RoutedEventArgs e) {
        }

        void ComicDesigner_GotFocus(object sender, RoutedEventArgs e) {
        }
    }
}
