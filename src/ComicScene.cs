/*
 * Draws a page of a comic: the whole render area is filled with the document's page color and,
 * when numbering is on, a page number is centered near the bottom edge. All of these settings are
 * read from ComicDocument.Current at render time. The page number is also written to and read from
 * the scene's XML element when saving and loading.
 */
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PelbeTro.Controls;
using PelbeTro.Design;
using System.Xml;
using PelbeTro.Utilities;

namespace PelbeTro.Comic
{
	public class ComicScene : Scene
	{
		/// <summary>
		/// AffectsRender makes any change to PageNumber run OnRender again, so the printed number
		/// stays current.
		/// </summary>
		public static readonly DependencyProperty PageNumberProperty = DependencyProperty.Register("PageNumber", typeof(int), typeof(ComicScene), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));
		public int PageNumber
		{
			get { return (int)GetValue(PageNumberProperty); }
			set { SetValue(PageNumberProperty, value); }
		}

		public List<Tick> HorizontalTicks = new List<Tick>();
		public List<Tick> VerticalTicks = new List<Tick>();

		public ComicScene()
			: base()
		{
			Background = Brushes.White;
			PageNumber = 1;
			this.ClipToBounds = false;
		}

		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(ComicDocument.Current.PageColor, null, new Rect(RenderSize));
			if (ComicDocument.Current.Numbering)
			{
				// The shown number is shifted by the start count: PageNumber 3 with StartCount 5
				// displays "7".
				string number = (PageNumber - 1 + ComicDocument.Current.StartCount).ToString();
				FormattedText txt = new FormattedText(number, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(ComicDocument.Current.Font), ComicDocument.Current.FontSize, ComicDocument.Current.FontColor);
				Point p = new Point();
				// The text's top edge is placed so that its bottom sits Spacing above the scene's
				// bottom edge.
				p.Y = Height - txt.Height - ComicDocument.Current.Spacing;
				p.X = (Width - txt.Width) * 0.5;
				dc.DrawText(txt, p);
			}
		}

		#region Saving / Loading


		public override void Save(Package package, XmlElement element)
		{
			base.Save(package, element);
			element.SetAttribute("PageNumber", PageNumber.ToString());
		}

		public override void Load(Package package, XmlElement element)
		{
			base.Load(package, element);
			// When the element has no PageNumber attribute, the value set before loading stays,
			// which is 1 after the constructor; a non-numeric value makes int.Parse throw.
			if (element.HasAttribute("PageNumber"))
			{
				PageNumber = int.Parse(element.GetAttribute("PageNumber"));
			}
		}

		#endregion Saving / Loading

		/// <summary>
		/// used from animation
		/// </summary>
		private UndoManager _animateUndoManager = new UndoManager();
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public UndoManager AnimateUndoManager
		{
			get { return _animateUndoManager; }
			set { _animateUndoManager = value; }
		}
	}
}
