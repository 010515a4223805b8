using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// An entry of a SplitRadioButton's drop-down: Content is what the drop-down shows, Tag what the
    /// button part shows while the entry is selected, Command what it runs.
    /// </summary>
    public class SplitRadioButtonItem : Button
    {
        protected override void OnClick()
        {
            SplitRadioButton owner = ItemsControl.ItemsControlFromItemContainer(this) as SplitRadioButton;
            if (owner != null)
                owner.Choose(this);
            base.OnClick();
        }
    }
}
