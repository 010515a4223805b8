using System.IO.Packaging;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;

namespace PelbeTro.Project.Design.Entities
{
    /// <summary>
    /// A text box: a rich text document laid out in the entity's rectangle, over its background
    /// and within its stroke.
    /// </summary>
    public class RichText : Shape
    {
        private const double Padding = 4.0;

        private static Brush s_defaultBackground;
        private static double s_defaultStrokeThickness = 1.0;

        private FlowDocument _document = new FlowDocument();

        /// <summary>
        /// Creates an empty text box with the default background and stroke thickness, unless its
        /// type's kept values (<see cref="PelbeTro.Design.Entity.UpdateDefaultValues"/>) set them.
        /// </summary>
        public RichText()
        {
            if (ReadLocalValue(BackgroundProperty) == DependencyProperty.UnsetValue && s_defaultBackground != null)
                Background = s_defaultBackground.Clone();
            if (ReadLocalValue(StrokeThicknessProperty) == DependencyProperty.UnsetValue)
                StrokeThickness = s_defaultStrokeThickness;
        }

        /// <summary>
        /// Gets or sets the background new text boxes start with.
        /// </summary>
        public static Brush DefaultBackground
        {
            get { return s_defaultBackground; }
            set { s_defaultBackground = value; }
        }

        /// <summary>
        /// Gets or sets the stroke thickness new text boxes start with.
        /// </summary>
        public static double DefaultStrokeThickness
        {
            get { return s_defaultStrokeThickness; }
            set { s_defaultStrokeThickness = value; }
        }

        /// <summary>
        /// Gets or sets the text. Whoever edits it in place redraws the entity.
        /// </summary>
        public FlowDocument Document
        {
            get { return _document; }
            set
            {
                _document = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Draws the box, then the text inside it.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double inset = Padding + StrokeThickness * 0.5;
            Rect rect = new Rect(inset, inset, GetLength(Width) - 2 * inset, GetLength(Height) - 2 * inset);
            Drawing text = CreateDrawing(_document, rect, false);
            if (text != null)
                drawingContext.DrawDrawing(text);
        }

        /// <summary>
        /// Returns a drawing of <paramref name="document"/> laid out in <paramref name="rect"/>,
        /// centred vertically with <paramref name="center"/>, else from the top; null when the
        /// rectangle is empty.
        /// </summary>
        internal static Drawing CreateDrawing(FlowDocument document, Rect rect, bool center)
        {
            if (document == null || !(rect.Width > 0) || !(rect.Height > 0))
                return null;
            document.PagePadding = new Thickness(0);
            document.ColumnWidth = double.PositiveInfinity;
            DocumentPaginator paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
            paginator.PageSize = rect.Size;
            DocumentPage page = paginator.GetPage(0);

            double top = rect.Y;
            if (center)
            {
                Rect content = VisualTreeHelper.GetDescendantBounds(page.Visual);
                if (!content.IsEmpty)
                    top += (rect.Height - content.Height) * 0.5 - content.Y;
            }
            VisualBrush brush = new VisualBrush(page.Visual);
            brush.Stretch = Stretch.None;
            brush.AlignmentX = AlignmentX.Left;
            brush.AlignmentY = AlignmentY.Top;
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Viewbox = new Rect(rect.Size);
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.Viewport = new Rect(rect.X, top, rect.Width, rect.Height);
            return new GeometryDrawing(brush, null, new RectangleGeometry(rect));
        }

        /// <summary>
        /// Writes <paramref name="document"/> as the XAML text of a child element.
        /// </summary>
        internal static void SaveDocument(XmlElement element, FlowDocument document)
        {
            XmlElement child = element.OwnerDocument.CreateElement("Document");
            child.InnerText = XamlWriter.Save(document);
            element.AppendChild(child);
        }

        /// <summary>
        /// Reads the document written by <see cref="SaveDocument"/>, or null.
        /// </summary>
        internal static FlowDocument LoadDocument(XmlElement element)
        {
            XmlElement child = element["Document"];
            return child != null ? XamlReader.Parse(child.InnerText) as FlowDocument : null;
        }

        /// <summary>
        /// Adds the text to what the shape saves.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            SaveDocument(element, _document);
        }

        /// <summary>
        /// Reads the text back.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            FlowDocument document = LoadDocument(element);
            if (document != null)
                Document = document;
        }
    }
}
