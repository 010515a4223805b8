using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A button for a command: without Content of its own it shows the command's text.
    /// </summary>
    public class ImageButton : Button
    {
        static ImageButton()
        {
            CommandProperty.OverrideMetadata(typeof(ImageButton), new FrameworkPropertyMetadata(OnCommandChanged));
        }

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ImageButton button = (ImageButton)d;
            RoutedUICommand command = e.NewValue as RoutedUICommand;
            if (command != null && button.Content == null)
                button.SetCurrentValue(ContentProperty, command.Text);
        }
    }
}
