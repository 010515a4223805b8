using System.Windows;
using System.Windows.Input;

namespace PelbeTro.Design
{
    /// <summary>
    /// A tool that edits one entity, its adorned element, in place (a balloon, a lettering...).
    /// It ends with <see cref="Finish"/>, which gives the hand back to the default tool: on a
    /// press outside the entity, or on Escape, unless the derived tool handles them.
    /// </summary>
    public class EditTool : Tool
    {
        /// <summary>
        /// Creates a tool editing <paramref name="adornedElement"/>.
        /// </summary>
        public EditTool(UIElement adornedElement)
            : base(adornedElement)
        {
        }

        /// <summary>
        /// Ends the edit: the default tool becomes the active one again.
        /// </summary>
        protected void Finish()
        {
            if (ToolManager.Current.ActiveTool == this)
                ToolManager.Current.ActiveTool = ToolManager.Current.DefaultTool;
        }

        /// <summary>
        /// Ends the edit when the press is outside the edited entity.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!new Rect(AdornedElement.RenderSize).Contains(e.GetPosition(this)))
            {
                Finish();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the edit on Escape.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Escape)
            {
                Finish();
                e.Handled = true;
            }
        }
    }
}
