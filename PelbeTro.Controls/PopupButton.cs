using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A button that opens its ContextMenu below itself when clicked.
    /// </summary>
    public class PopupButton : Button
    {
        protected override void OnClick()
        {
            base.OnClick();
            if (ContextMenu != null)
            {
                ContextMenu.PlacementTarget = this;
                ContextMenu.Placement = PlacementMode.Bottom;
                ContextMenu.IsOpen = true;
            }
        }
    }
}
