using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A drop-down button: clicking it opens a list of its items (buttons or menu entries, each with
    /// its own command); a click on an item closes the list again.
    /// </summary>
    [TemplatePart(Name = "PART_Toggle", Type = typeof(ToggleButton))]
    public class ComboButton : ItemsControl
    {
        private ToggleButton _toggle;

        static ComboButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ComboButton), new FrameworkPropertyMetadata(typeof(ComboButton)));
        }

        public ComboButton()
        {
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnItemClick));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _toggle = GetTemplateChild("PART_Toggle") as ToggleButton;
        }

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            if (_toggle != null && e.OriginalSource != _toggle)
                _toggle.IsChecked = false;
        }
    }
}
