using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using PelbeTro.Design;
using PelbeTro.Design.Entities;
using PelbeTro.IO;
using PelbeTro.Photos;

namespace PelbeTro.Project.Design.Entities
{
    /// <summary>
    /// A drawing from a file: a XAML drawing (a Canvas, as the backdrops, characters and props of
    /// the asset databases are) or a Windows metafile (wmf, emf), shown stretched over the entity
    /// through <see cref="Viewbox"/>.
    /// </summary>
    public class MetafileEntity : Entity
    {
        private Viewbox _viewbox = new Viewbox();
        private string _uriSource;
        private Canvas _drawing;
        private bool _isVector;
        private bool _isThumbnail;

        /// <summary>
        /// Creates an empty drawing, cached as a bitmap while it is edited.
        /// </summary>
        public MetafileEntity()
        {
            _viewbox.Stretch = Stretch.Fill;
            _viewbox.CacheMode = new BitmapCache();
            AddVisualChild(_viewbox);
        }

        /// <summary>
        /// Gets or sets the <see cref="FileManager"/> path of the drawing's file; setting it loads
        /// the drawing.
        /// </summary>
        public string UriSource
        {
            get { return _uriSource; }
            set
            {
                _uriSource = value;
                _drawing = LoadDrawing(value);
                _viewbox.Child = _isThumbnail ? CreateThumbnail() : _drawing;
            }
        }

        /// <summary>
        /// Gets the view box showing the drawing; its child is a Canvas of the drawing's size.
        /// </summary>
        public Viewbox Viewbox
        {
            get { return _viewbox; }
        }

        /// <summary>
        /// Gets or sets whether the drawing is drawn as vectors (to print and export) rather than
        /// through a bitmap cache (while editing).
        /// </summary>
        public bool IsVector
        {
            get { return _isVector; }
            set
            {
                _isVector = value;
                _viewbox.CacheMode = value ? null : new BitmapCache();
            }
        }

        /// <summary>
        /// Gets or sets whether a small picture of the drawing stands in for it (pages not being
        /// edited), which frees the drawing's elements.
        /// </summary>
        public bool IsThumbnail
        {
            get { return _isThumbnail; }
            set
            {
                if (_isThumbnail == value)
                    return;
                _isThumbnail = value;
                if (value)
                {
                    _viewbox.Child = CreateThumbnail();
                    _drawing = null;
                }
                else
                {
                    if (_drawing == null)
                        _drawing = LoadDrawing(_uriSource);
                    _viewbox.Child = _drawing;
                }
            }
        }

        /// <summary>
        /// Reads the drawing of a file into a Canvas of its size; an empty one when the file cannot
        /// be read.
        /// </summary>
        private static Canvas LoadDrawing(string path)
        {
            Canvas canvas = null;
            try
            {
                using (Stream stream = FileManager.Current.Read(path))
                {
                    string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                    if (extension == ".wmf" || extension == ".emf")
                        canvas = CreateCanvas(new Image(), RenderMetafile(stream));
                    else
                    {
                        object content = XamlReader.Load(stream);
                        canvas = content as Canvas;
                        if (canvas == null && content is FrameworkElement)
                        {
                            FrameworkElement element = (FrameworkElement)content;
                            canvas = new Canvas();
                            canvas.Width = element.Width;
                            canvas.Height = element.Height;
                            canvas.Children.Add(element);
                        }
                        else if (canvas == null && content is ImageSource)
                            canvas = CreateCanvas(new Image(), (ImageSource)content);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
            if (canvas == null)
            {
                canvas = new Canvas();
                canvas.Width = canvas.Height = 1.0;
            }
            return canvas;
        }

        /// <summary>
        /// Draws a Windows metafile into a bitmap of its size.
        /// </summary>
        private static BitmapSource RenderMetafile(Stream stream)
        {
            using (System.Drawing.Imaging.Metafile metafile = new System.Drawing.Imaging.Metafile(stream))
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(metafile.Width, metafile.Height))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                    graphics.DrawImage(metafile, 0, 0, metafile.Width, metafile.Height);
                MemoryStream png = new MemoryStream();
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                png.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = png;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Returns a Canvas of the picture's size holding it in <paramref name="image"/>.
        /// </summary>
        private static Canvas CreateCanvas(Image image, ImageSource source)
        {
            Canvas canvas = new Canvas();
            image.Source = source;
            image.Stretch = Stretch.Fill;
            canvas.Width = image.Width = source.Width;
            canvas.Height = image.Height = source.Height;
            canvas.Children.Add(image);
            return canvas;
        }

        /// <summary>
        /// Returns a Canvas of the drawing's size showing its stored thumbnail, else a picture of
        /// the drawing <see cref="LPhoto.ThumbnailSize"/> pixels wide.
        /// </summary>
        private Canvas CreateThumbnail()
        {
            Canvas drawing = _drawing != null ? _drawing : LoadDrawing(_uriSource);
            ImageSource thumbnail = null;
            try
            {
                FileSystemInfos infos;
                using (Stream stream = FileManager.Current.ReadThumb(_uriSource, true, out infos))
                {
                    if (stream != null)
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                        image.Freeze();
                        thumbnail = image;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }

            if (thumbnail == null)
            {
                double scale = LPhoto.ThumbnailSize / drawing.Width;
                Size size = new Size(drawing.Width, drawing.Height);
                drawing.Measure(size);
                drawing.Arrange(new Rect(size));
                RenderTargetBitmap bitmap = new RenderTargetBitmap(System.Math.Max(1, (int)(drawing.Width * scale)), System.Math.Max(1, (int)(drawing.Height * scale)), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                bitmap.Render(drawing);
                bitmap.Freeze();
                thumbnail = bitmap;
            }
            Canvas canvas = CreateCanvas(new Image(), thumbnail);
            canvas.Width = drawing.Width;
            canvas.Height = drawing.Height;
            ((Image)canvas.Children[0]).Width = drawing.Width;
            ((Image)canvas.Children[0]).Height = drawing.Height;
            return canvas;
        }

        protected override int VisualChildrenCount
        {
            get { return base.VisualChildrenCount + 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return index == 0 ? _viewbox : base.GetVisualChild(index - 1);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _viewbox.Measure(new Size(Shape.GetLength(Width), Shape.GetLength(Height)));
            return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _viewbox.Arrange(new Rect(0.0, 0.0, Shape.GetLength(Width), Shape.GetLength(Height)));
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Adds the drawing's file to what the entity saves.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            if (_uriSource != null)
                ReferencedFile.Save(package, element, "Source", _uriSource);
        }

        /// <summary>
        /// Reads the drawing's file back and loads the drawing.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            string path = ReferencedFile.Load(package, element, "Source");
            if (path != null)
                UriSource = path;
        }
    }
}
