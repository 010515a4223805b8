using System.Windows.Media;

namespace PelbeTro.Project
{
    /// <summary>
    /// A printed sheet, showing the pages of one document element.
    /// </summary>
    public class Page
    {
        private static Brush s_watermarkBrush;

        private DocElement _element;

        /// <summary>
        /// Creates the sheet of <paramref name="element"/>.
        /// </summary>
        public Page(DocElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Gets or sets the brush drawn over every printed sheet, or null for none.
        /// </summary>
        public static Brush WatermarkBrush
        {
            get { return s_watermarkBrush; }
            set { s_watermarkBrush = value; }
        }

        /// <summary>
        /// Gets the document element the sheet shows.
        /// </summary>
        public DocElement Element
        {
            get { return _element; }
        }
    }
}
