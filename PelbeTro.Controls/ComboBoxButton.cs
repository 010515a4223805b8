using System.Windows;
using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A combo box whose closed part is a Button showing the selected item: the owner points the
    /// Button's command at the item chosen, so one click runs it again.
    /// </summary>
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    public class ComboBoxButton : ComboBox
    {
        private Button _button;

        static ComboBoxButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ComboBoxButton), new FrameworkPropertyMetadata(typeof(ComboBoxButton)));
        }

        /// <summary>
        /// The button of the closed part; null until the template is applied.
        /// </summary>
        public Button Button
        {
            get { return _button; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _button = GetTemplateChild("PART_Button") as Button;
        }
    }
}
