using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A radio button with a drop-down of SplitRadioButtonItems: the button part shows the selected
    /// item (its Tag) and clicking it checks the button and runs that item's command again;
    /// choosing an item from the drop-down selects it, checks the button and runs its command.
    /// </summary>
    [TemplatePart(Name = "PART_Button", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_DropDown", Type = typeof(ToggleButton))]
    public class SplitRadioButton : Selector
    {
        private ToggleButton _dropDown;

        static SplitRadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitRadioButton), new FrameworkPropertyMetadata(typeof(SplitRadioButton)));
        }

        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool), typeof(SplitRadioButton), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Whether the tool of the selected item is the active one.
        /// </summary>
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ButtonBase button = GetTemplateChild("PART_Button") as ButtonBase;
            if (button != null)
                button.Click += delegate { Run(SelectedItem as SplitRadioButtonItem); };
            _dropDown = GetTemplateChild("PART_DropDown") as ToggleButton;
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is SplitRadioButtonItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new SplitRadioButtonItem();
        }

        /// <summary>
        /// An item of the drop-down was clicked: it becomes the selected one and the button is
        /// checked; the item itself then runs its command.
        /// </summary>
        internal void Choose(SplitRadioButtonItem item)
        {
            object data = ItemContainerGenerator.ItemFromContainer(item);
            SelectedItem = data != DependencyProperty.UnsetValue ? data : item;
            IsChecked = true;
            if (_dropDown != null)
                _dropDown.IsChecked = false;
        }

        private void Run(SplitRadioButtonItem item)
        {
            IsChecked = true;
            if (item == null || item.Command == null)
                return;
            RoutedCommand routed = item.Command as RoutedCommand;
            if (routed != null)
            {
                if (routed.CanExecute(item.CommandParameter, this))
                    routed.Execute(item.CommandParameter, this);
            }
            else if (item.Command.CanExecute(item.CommandParameter))
                item.Command.Execute(item.CommandParameter);
        }
    }
}
