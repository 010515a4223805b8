using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using PelbeTro.Design;
using PelbeTro.Project.Design.Animation;

namespace PelbeTro.Project
{
    /// <summary>
    /// A document made of elements, each holding pages of <typeparamref name="T"/>, with the paper
    /// it is printed on. It is saved as a package (OPC) file: subclasses write and read their own
    /// parts in <see cref="SaveDocument"/> and <see cref="LoadDocument"/>.
    /// </summary>
    public abstract class Document<T> where T : Scene, new()
    {
        private ObservableCollection<DocElement> _docElements = new ObservableCollection<DocElement>();
        private ObservableCollection<AudioClip> _soundtrack = new ObservableCollection<AudioClip>();
        private Paper _paper = Paper.Load(0);
        private Thickness _margin;
        private bool _isLandscape;
        private bool _rectoVerso;
        private bool _needToSave;
        private string _filename;

        #region Properties

        /// <summary>
        /// Gets the elements of the document, in page order.
        /// </summary>
        public ObservableCollection<DocElement> DocElements
        {
            get { return _docElements; }
        }

        /// <summary>
        /// Gets the audio clips played under the whole document's video, which subclasses save.
        /// </summary>
        public ObservableCollection<AudioClip> Soundtrack
        {
            get { return _soundtrack; }
        }

        /// <summary>
        /// Gets or sets the paper. Setting it, even to the same paper, sizes every page to its zone.
        /// </summary>
        public Paper Paper
        {
            get { return _paper; }
            set
            {
                _paper = value;
                foreach (DocElement element in _docElements)
                    element.SetSize(_paper);
            }
        }

        /// <summary>
        /// Gets or sets the margins of the pages, in device independent units.
        /// </summary>
        public Thickness Margin
        {
            get { return _margin; }
            set { _margin = value; }
        }

        /// <summary>
        /// Gets or sets whether the sheets are printed in landscape orientation.
        /// </summary>
        public bool IsLandscape
        {
            get { return _isLandscape; }
            set { _isLandscape = value; }
        }

        /// <summary>
        /// Gets or sets whether the sheets are printed on both sides.
        /// </summary>
        public bool RectoVerso
        {
            get { return _rectoVerso; }
            set { _rectoVerso = value; }
        }

        /// <summary>
        /// Gets or sets whether the document has changes that are not saved.
        /// </summary>
        public bool NeedToSave
        {
            get { return _needToSave; }
            set { _needToSave = value; }
        }

        /// <summary>
        /// Gets or sets the file the document was last saved to or loaded from, or null.
        /// </summary>
        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        #endregion

        #region Elements

        /// <summary>
        /// Adds an element with empty pages sized to the paper, and returns it.
        /// </summary>
        public DocElement AddElement()
        {
            DocElement element = new DocElement();
            element.Create(_paper, typeof(T));
            _docElements.Add(element);
            return element;
        }

        /// <summary>
        /// Empties the document and its soundtrack and gives it back the default paper, no margins,
        /// no file and no unsaved changes.
        /// </summary>
        public virtual void Clear()
        {
            _docElements.Clear();
            _soundtrack.Clear();
            Paper = Paper.Load(0);
            _margin = new Thickness();
            _isLandscape = false;
            _rectoVerso = false;
            _filename = null;
            _needToSave = false;
        }

        #endregion

        #region Saving / Loading

        /// <summary>
        /// Saves the document into the package file <paramref name="filename"/>, which becomes its
        /// file.
        /// </summary>
        public virtual void Save(string filename)
        {
            using (Package package = Package.Open(filename, FileMode.Create))
                SaveDocument(filename, package, true);
            _filename = filename;
            _needToSave = false;
        }

        /// <summary>
        /// Empties the document and loads the package file <paramref name="filename"/>, which
        /// becomes its file.
        /// </summary>
        public virtual void Load(string filename)
        {
            Clear();
            using (Package package = Package.Open(filename, FileMode.Open, FileAccess.Read))
                LoadDocument(package);
            _filename = filename;
            _needToSave = false;
        }

        /// <summary>
        /// Writes the document into <paramref name="package"/>, saved as <paramref name="filename"/>.
        /// </summary>
        protected abstract void SaveDocument(string filename, Package package, bool thumb);

        /// <summary>
        /// Reads the document from <paramref name="package"/>.
        /// </summary>
        protected abstract void LoadDocument(Package package);

        #endregion

        #region Printing

        /// <summary>
        /// Prints the document with no border, in the normal way.
        /// </summary>
        public bool Print()
        {
            return Print(null, 0.0, false);
        }

        /// <summary>
        /// Asks for a printer and prints the chosen sheets, each page framed by
        /// <paramref name="borderBrush"/> when not null and mirrored when
        /// <paramref name="reverseMode"/> is true; returns false when the user cancels.
        /// </summary>
        public virtual bool Print(Brush borderBrush, double borderThickness, bool reverseMode)
        {
            System.Windows.Controls.PrintDialog dialog = InitPrint();
            if (dialog == null)
                return false;
            List<Page> pages = GetPages();
            int from = 0;
            int to = pages.Count - 1;
            if (dialog.PageRangeSelection == PageRangeSelection.UserPages)
            {
                from = dialog.PageRange.PageFrom - 1;
                to = System.Math.Min(dialog.PageRange.PageTo, pages.Count) - 1;
            }
            FixedDocument document = new FixedDocument();
            for (int i = from; i <= to; i++)
                PrintPage(pages[i], document, borderBrush, borderThickness, reverseMode);
            dialog.PrintDocument(document.DocumentPaginator, System.IO.Path.GetFileName(_filename ?? ""));
            return true;
        }

        /// <summary>
        /// Shows the print dialog, with one sheet per element, and returns it with the document's
        /// orientation and sides set, or null when the user cancels.
        /// </summary>
        public System.Windows.Controls.PrintDialog InitPrint()
        {
            System.Windows.Controls.PrintDialog dialog = new System.Windows.Controls.PrintDialog();
            dialog.UserPageRangeEnabled = true;
            dialog.MinPage = 1;
            dialog.MaxPage = (uint)System.Math.Max(1, _docElements.Count);
            dialog.PageRange = new PageRange(1, (int)dialog.MaxPage);
            if (dialog.ShowDialog() != true)
                return null;
            dialog.PrintTicket.PageOrientation = _isLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;
            dialog.PrintTicket.Duplexing = _rectoVerso ? Duplexing.TwoSidedLongEdge : Duplexing.OneSided;
            return dialog;
        }

        /// <summary>
        /// Returns the sheets to print, one per element.
        /// </summary>
        public List<Page> GetPages()
        {
            List<Page> pages = new List<Page>();
            foreach (DocElement element in _docElements)
                pages.Add(new Page(element));
            return pages;
        }

        /// <summary>
        /// Adds <paramref name="page"/> to <paramref name="document"/>: each page of the element in
        /// its zone of the paper, framed by <paramref name="borderBrush"/> when not null, the whole
        /// mirrored when <paramref name="reverseMode"/> is true, and
        /// <see cref="Page.WatermarkBrush"/> over it when set.
        /// </summary>
        public void PrintPage(Page page, FixedDocument document, Brush borderBrush, double borderThickness, bool reverseMode)
        {
            double coeff = _paper.GetUnitCoeff();
            Size size = new Size(_paper.Size.Width * coeff, _paper.Size.Height * coeff);
            FixedPage fixedPage = new FixedPage();
            fixedPage.Width = size.Width;
            fixedPage.Height = size.Height;

            Canvas sheet = new Canvas();
            sheet.Width = size.Width;
            sheet.Height = size.Height;
            if (reverseMode)
                sheet.RenderTransform = new ScaleTransform(-1.0, 1.0, size.Width * 0.5, 0.0);
            for (int i = 0; i < page.Element.Entities.Count && i < _paper.Zones.Count; i++)
            {
                Entity scene = page.Element.Entities[i];
                Size sceneSize = new Size(scene.Width, scene.Height);
                if (VisualTreeHelper.GetParent(scene) == null)
                {
                    // A page that is not shown has had no layout yet.
                    scene.Measure(sceneSize);
                    scene.Arrange(new Rect(sceneSize));
                    scene.UpdateLayout();
                }
                VisualBrush brush = new VisualBrush(scene);
                brush.ViewboxUnits = BrushMappingMode.Absolute;
                brush.Viewbox = new Rect(sceneSize);
                Rectangle rectangle = new Rectangle();
                rectangle.Width = sceneSize.Width;
                rectangle.Height = sceneSize.Height;
                rectangle.Fill = brush;
                if (borderBrush != null && borderThickness > 0.0)
                {
                    rectangle.Stroke = borderBrush;
                    rectangle.StrokeThickness = borderThickness;
                }
                Canvas.SetLeft(rectangle, _paper.Zones[i].Offset.X * coeff);
                Canvas.SetTop(rectangle, _paper.Zones[i].Offset.Y * coeff);
                sheet.Children.Add(rectangle);
            }
            fixedPage.Children.Add(sheet);

            if (Page.WatermarkBrush != null)
            {
                Rectangle watermark = new Rectangle();
                watermark.Width = size.Width;
                watermark.Height = size.Height;
                watermark.Fill = Page.WatermarkBrush;
                fixedPage.Children.Add(watermark);
            }

            fixedPage.Measure(size);
            fixedPage.Arrange(new Rect(size));
            PageContent content = new PageContent();
            content.Child = fixedPage;
            document.Pages.Add(content);
        }

        #endregion
    }
}
