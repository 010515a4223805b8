/*
 * Clips the template's "border" part to the rendered shape of its "rectangle" part, and recomputes
 * that clip whenever the rectangle changes size.
 */
#region using

using System.Windows;
using System.Windows.Controls;
using PelbeTro.Utilities;
using PelbeTro.Controls;
using System.Windows.Shapes;

#endregion using

namespace PelbeTro.Comic.Controls
{
	public class MenuImageToggleButton : ImageToggleButton
	{
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			Rectangle rect = GetTemplateChild("rectangle") as Rectangle;
			// The template must contain a Rectangle named "rectangle", or rect is null here.
			rect.SizeChanged += new SizeChangedEventHandler(rectangle_SizeChanged);
		}

		private void rectangle_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			Rectangle rect = GetTemplateChild("rectangle") as Rectangle;
			Border border = GetTemplateChild("border") as Border;
			border.Clip = rect.RenderedGeometry;
		}
	}
}
