using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using PelbeTro.Design.Entities;
using PelbeTro.IO;

namespace PelbeTro.Photos
{
    /// <summary>
    /// A picture of the document: an image file, referenced by its <see cref="FileManager"/> path,
    /// decoded on demand (full size or as a thumbnail) and shown through its effects.
    /// </summary>
    [TypeConverter(typeof(PhotoConverter))]
    public class Photo
    {
        private string _path;
        private bool _loadAsThumbnail;
        private bool _isReleased;
        private bool _effectsPending;
        private BitmapSource _source;
        private ImageSource _image;
        private int _width;
        private int _height;
        private EffectCollection _effects = new EffectCollection();

        /// <summary>
        /// Raised when <see cref="Image"/> changes.
        /// </summary>
        public event EventHandler ImageChanged;

        /// <summary>
        /// Creates the photo of the image file at <paramref name="path"/> (a
        /// <see cref="FileManager"/> path); nothing is read until the image is needed.
        /// </summary>
        public Photo(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The <see cref="FileManager"/> path of the image file.
        /// </summary>
        public string Path
        {
            get { return _path; }
        }

        /// <summary>
        /// Gets or sets whether the photo shows its thumbnail instead of the full image (pages
        /// that are not being edited). A loaded image is reloaded at the new quality.
        /// </summary>
        public bool LoadAsThumbnail
        {
            get { return _loadAsThumbnail; }
            set
            {
                if (_loadAsThumbnail != value)
                {
                    _loadAsThumbnail = value;
                    if (_source != null)
                        DoLoadImage();
                }
            }
        }

        /// <summary>
        /// The pixel width of the loaded image (0 before it is loaded).
        /// </summary>
        public int Width
        {
            get { return _width; }
        }

        /// <summary>
        /// The pixel height of the loaded image (0 before it is loaded).
        /// </summary>
        public int Height
        {
            get { return _height; }
        }

        /// <summary>
        /// The effects applied to the image, in order.
        /// </summary>
        public EffectCollection Effects
        {
            get { return _effects; }
        }

        /// <summary>
        /// The image to show: the decoded image through the effects. It is loaded on first use,
        /// unless <see cref="CleanUp(bool)"/> released it; null when the file cannot be read.
        /// </summary>
        public ImageSource Image
        {
            get
            {
                if (_source == null && !_isReleased)
                    DoLoadImage();
                return _image;
            }
        }

        /// <summary>
        /// Decodes the image file, full size or as its thumbnail (the stored one, else the image
        /// decoded at <see cref="LPhoto.ThumbnailSize"/> pixels wide). The result is frozen;
        /// decoded images are shared through the photo cache of <see cref="LPhoto"/>.
        /// </summary>
        public ImageSource LoadImageSource(bool thumbnail)
        {
            string key = (thumbnail ? "thumb:" : "photo:") + _path;
            BitmapSource image = LPhoto.GetImage(key) as BitmapSource;
            if (image != null)
                return image;

            FileSystemInfos infos;
            Stream stream = null;
            bool decodeSmall = false;
            if (thumbnail)
                stream = FileManager.Current.ReadThumb(_path, true, out infos);
            if (stream == null)
            {
                stream = FileManager.Current.Read(_path, true, out infos);
                decodeSmall = thumbnail;
            }
            using (stream)
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                if (decodeSmall)
                    bitmap.DecodePixelWidth = LPhoto.ThumbnailSize;
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            LPhoto.CacheImage(key, image, (long)image.PixelHeight * ((image.PixelWidth * image.Format.BitsPerPixel + 7) / 8));
            return image;
        }

        /// <summary>
        /// Loads the image at the current quality (<see cref="LoadAsThumbnail"/>), sets
        /// <see cref="Width"/> and <see cref="Height"/> and applies the effects. A file that cannot
        /// be read leaves the photo empty.
        /// </summary>
        public void DoLoadImage()
        {
            _isReleased = false;
            try
            {
                _source = (BitmapSource)LoadImageSource(_loadAsThumbnail);
            }
            catch (Exception ex)
            {
                // Not tried again until the next explicit load.
                System.Diagnostics.Trace.WriteLine(ex.Message);
                _source = null;
                _isReleased = true;
            }
            if (_source != null)
            {
                _width = _source.PixelWidth;
                _height = _source.PixelHeight;
                ApplyEffects();
            }
            else
                SetImage(null);
        }

        /// <summary>
        /// Loads the full image again, after <see cref="CleanUp(bool)"/> (the page is shown).
        /// </summary>
        public void Reload()
        {
            _loadAsThumbnail = false;
            DoLoadImage();
        }

        /// <summary>
        /// Releases the full image and keeps the thumbnail shown.
        /// </summary>
        public void CleanUp()
        {
            CleanUp(true);
        }

        /// <summary>
        /// Releases the full image (the page is no longer edited): with
        /// <paramref name="keepThumbnail"/> the photo shows its thumbnail, else it holds no image
        /// until <see cref="Reload"/>, <see cref="DoLoadImage"/> or <see cref="DoEffects"/>.
        /// </summary>
        public void CleanUp(bool keepThumbnail)
        {
            if (keepThumbnail)
            {
                _loadAsThumbnail = true;
                DoLoadImage();
            }
            else
            {
                _source = null;
                _isReleased = true;
                SetImage(null);
            }
        }

        /// <summary>
        /// Gives the full image with its effects: a released image or a thumbnail is replaced by
        /// the full image (see <see cref="Reload"/>), else the effects are applied again.
        /// </summary>
        public void DoEffects()
        {
            if (_source == null || _loadAsThumbnail)
                Reload();
            else
                ApplyEffects();
        }

        /// <summary>
        /// Applies the effects again once the current work is done (several changes in a row are
        /// applied once).
        /// </summary>
        public void InvalidateEffects()
        {
            if (_effectsPending || _source == null)
                return;
            _effectsPending = true;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
            {
                if (_effectsPending)
                    DoEffects();
            }));
        }

        /// <summary>
        /// Writes the photo into <paramref name="element"/>: its file (see
        /// <see cref="ReferencedFile"/>) and its effects.
        /// </summary>
        public void Save(Package package, XmlElement element)
        {
            ReferencedFile.Save(package, element, "Source", _path);
            foreach (Effect effect in _effects)
            {
                XmlElement effectElement = element.OwnerDocument.CreateElement("Effect");
                effect.Save(effectElement);
                element.AppendChild(effectElement);
            }
        }

        /// <summary>
        /// Returns the photo that <see cref="Save"/> wrote, without its effects whose plug-in is
        /// missing; nothing is decoded yet.
        /// </summary>
        public static Photo Load(Package package, XmlElement element)
        {
            Photo photo = new Photo(ReferencedFile.Load(package, element, "Source"));
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement effectElement = node as XmlElement;
                if (effectElement == null || effectElement.Name != "Effect")
                    continue;
                Effect effect = Effect.Load(effectElement);
                if (effect != null)
                    photo._effects.Add(effect);
            }
            return photo;
        }

        private void ApplyEffects()
        {
            _effectsPending = false;
            BitmapSource image = _source;
            foreach (Effect effect in _effects)
                image = effect.Apply(image);
            if (!image.IsFrozen && image.CanFreeze)
                image.Freeze();
            SetImage(image);
        }

        private void SetImage(ImageSource image)
        {
            _image = image;
            if (ImageChanged != null)
                ImageChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Converts a photo to the path of its file and back, so that an entity holding a photo can
    /// be written as XAML (copy and paste).
    /// </summary>
    public class PhotoConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string path = value as string;
            return path != null ? new Photo(path) : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            Photo photo = value as Photo;
            if (photo != null && destinationType == typeof(string))
                return photo.Path;
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
