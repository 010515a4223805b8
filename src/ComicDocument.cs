/*
 * Holds a comic project's page settings, scenes and soundtrack, and reads and writes them as a
 * package whose Document.xml part carries the settings as attributes of a Document element, an
 * Elements list and an optional Soundtrack list. Save and Load wrap the base class's package
 * handling, which calls SaveDocument and LoadDocument. Design.Entity.ExportPath is shared static
 * state that both set around that work, so clip and element code can resolve files beside the
 * package. During an export, Save puts back the document's file name and save flag. SaveAnimation
 * encodes the scenes to video through two dialogs, switching scenes and artboards into an export
 * state and restoring them afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using PelbeTro.Utilities;
using PelbeTro.IO;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Utilities.Extensions;
using PelbeTro.Project;
using PelbeTro.Project.Design.Animation;
using System.IO.Packaging;
using System.IO;
using System.Windows.Controls.Primitives;

namespace PelbeTro.Comic
{
    public class ComicDocument : Document<ComicScene>
    {
        /// <summary>
        /// Set each time the constructor runs, so Current returns the most recently created
        /// ComicDocument; Clear leaves it unchanged.
        /// </summary>
        static private ComicDocument _current;

        private string _font;
        public string Font { get => _font; set => _font = value; }
        private int _fontSize;
        public int FontSize { get => _fontSize; set => _fontSize = value; }
        private Brush _fontColor;
        public Brush FontColor { get => _fontColor; set => _fontColor = value; }
        private double _spacing;
        public double Spacing { get => _spacing; set => _spacing = value; }
        private int _startCount;
        public int StartCount { get => _startCount; set => _startCount = value; }
        private Brush _pageColor;
        public Brush PageColor { get => _pageColor; set => _pageColor = value; }
        private bool _numbering;
        public bool Numbering { get => _numbering; set => _numbering = value; }

        /// <summary>
        /// Sets the defaults a new comic starts with and makes this instance Current. Spacing and
        /// margin are scaled by the paper's unit coefficient, giving half a unit and one unit of
        /// paper measure.
        /// </summary>
        public ComicDocument()
        {
            Font = "Arial";
            FontSize = 10;
            FontColor = Brushes.Black;
            PageColor = Brushes.White;
            Spacing = 0.5 * Paper.GetUnitCoeff();
            StartCount = 1;
            Numbering = true;
            _current = this;
            FramesPerSecond = 30;
            Margin = new Thickness(1 * Paper.GetUnitCoeff());
        }

        /// <summary>
        /// Resets the same defaults as the constructor after the base clear. Current and
        /// IsExporting are not touched, so a cleared document stays current and keeps its export
        /// flag.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            Font = "Arial";
            FontSize = 10;
            FontColor = Brushes.Black;
            PageColor = Brushes.White;
            Spacing = 0.5 * Paper.GetUnitCoeff();
            StartCount = 1;
            Numbering = true;
            FramesPerSecond = 30;
            Margin = new Thickness(1 * Paper.GetUnitCoeff());
        }

        static public ComicDocument Current => _current;

        /// <summary>
        /// When true, Save writes a copy and SaveDocument sets ExportPath so referenced audio is
        /// copied beside the target; this class never resets the flag itself.
        /// </summary>
        private bool _isExporting;

        public bool IsExporting { get => _isExporting; set => _isExporting = value; }

        /// <summary>
        /// While exporting, writes the copy and leaves the document's file and its need to save as
        /// they were.
        /// </summary>
        public override void Save(string filename)
        {
            // Taken before base.Save so both can be put back afterwards when the save is only an
            // export.
            string documentFile = Filename;
            bool needToSave = NeedToSave;
            base.Save(filename);
            if (IsExporting)
            {
                Filename = documentFile;
                NeedToSave = needToSave;
            }
        }

        private int _framesPerSecond;
        public int FramesPerSecond { get => _framesPerSecond; set => _framesPerSecond = value; }

        /// <summary>
        /// Writes the Document.xml part with maximum compression. Element Save calls receive the
        /// package so they can add their own parts, and embedded audio is added under /audio/; the
        /// XML itself is serialised last, after those parts exist.
        /// </summary>
        protected override void SaveDocument(string filename, Package package, bool thumb)
        {
            var partUriDocument = PackUriHelper.CreatePartUri(new Uri("/Document.xml", UriKind.Relative));
            var docPart = package.CreatePart(partUriDocument, "text/xml", CompressionOption.Maximum);

            var doc = new XmlDocument();
            var declaration = doc.CreateProcessingInstruction("xml", "version='1.0' encoding='utf-8'");
            var document = doc.CreateElement("Document");

            var attrTitle = doc.CreateAttribute("Title");
            // The title is the target file name without its extension, e.g. "C:\Comics\Hero.comic"
            // gives "Hero"; LoadDocument does not read it back.
            attrTitle.Value = System.IO.Path.GetFileNameWithoutExtension(filename);
            document.Attributes.Append(attrTitle);

            {
                var attr = doc.CreateAttribute("Margin");
                attr.Value = ConverterHelper.ToString(Margin);
                document.Attributes.Append(attr);

                attr = doc.CreateAttribute("PaperId");
                attr.Value = Paper.Id.ToString();
                document.Attributes.Append(attr);

                attr = doc.CreateAttribute("IsLandscape");
                attr.Value = IsLandscape.ToString();
                document.Attributes.Append(attr);

                attr = doc.CreateAttribute("IsRectoVerso");
                attr.Value = RectoVerso.ToString();
                document.Attributes.Append(attr);

                document.SetAttribute("Font", Font);
                document.SetAttribute("FontSize", FontSize.ToString());
                var converter = new ColorConverter();
                document.SetAttribute("FontColor", converter.ConvertToString(FontColor));
                document.SetAttribute("PageColor", converter.ConvertToString(PageColor));
                // Any comma is turned into a point, so a culture with a decimal comma still writes
                // "0.5" rather than "0,5"; LoadDocument reads it back through
                // ConverterHelper.ParseDouble.
                document.SetAttribute("Spacing", Spacing.ToString().Replace(',', '.'));
                document.SetAttribute("StartCount", StartCount.ToString());
                document.SetAttribute("Numbering", Numbering.ToString());
                document.SetAttribute("PageWidth", converter.ConvertToString(Paper.Size.Width));
                document.SetAttribute("PageHeight", converter.ConvertToString(Paper.Size.Height));
            }

            var elements = doc.CreateElement("Elements");
            // ExportPath is set while the elements and the soundtrack save and is reset after, so
            // element and clip code see a target folder only during an export.
            Design.Entity.ExportPath = IsExporting ? System.IO.Path.GetDirectoryName(filename) : null;
            // Each DocElement writes itself into its own Element node in list order. LoadDocument
            // rebuilds the list in the same order and uses the first element's scene as the size
            // source when the page size attributes are missing.
            foreach (var element in DocElements)
            {
                var e = doc.CreateElement("Element");
                element.Save(package, e);

                elements.AppendChild(e);
            }
            document.AppendChild(elements);

            // The Soundtrack node is written only when there are clips, so an empty soundtrack
            // leaves no node and loads back as no clips.
            if (Soundtrack.Count > 0)
            {
                var _soundtrack = doc.CreateElement("Soundtrack");
                foreach (var clip in Soundtrack)
                {
                    var _clip = doc.CreateElement("AudioClip");
                    _clip.SetAttribute("StartTime", clip.StartTime.ToString());
                    _clip.SetAttribute("Duration", clip.Duration.ToString());
                    _clip.SetAttribute("Length", clip.Length.ToString());
                    _clip.SetAttribute("MediaStart", clip.MediaStart.ToString());
                    _clip.SetAttribute("FadeIn", clip.FadeIn.ToString());
                    _clip.SetAttribute("FadeOut", clip.FadeOut.ToString());
                    _clip.SetAttribute("Volume", clip.Volume.ToString());

                    // Builds the package part name from the clip path: the first three characters
                    // are dropped, backslashes become slashes, parentheses and hyphens become
                    // underscores, and spaces are removed. For example, "C:\Music\a (1).wav" gives
                    // "Music/a_1_.wav" and the part "/audio/Music/a_1_.wav".
                    string s = clip.FileName.Substring(3);
                    s = s.Replace('\\', '/');
                    s = s.Replace('(', '_');
                    s = s.Replace(')', '_');
                    s = s.Replace('-', '_');
                    s = s.Replace(" ", "");
                    
                    // In reference mode the clip keeps its original file name as Source, and no
                    // audio is stored in the package.
                    if (Design.Entity.SerializePhotoAsReference)
                    {
                        _clip.SetAttribute("Source", clip.FileName);

                        if (Design.Entity.ExportPath != null && Design.Entity.ExportPath.Length > 0)
                        {
                            string relativePath;
                            var fs = FileManager.Current.GetFileSystems(clip.FileName, out relativePath)[0];
                            if (fs is LocalFileSystem)
                            {
                                try
                                {
                                    string path = System.IO.Path.Combine(Design.Entity.ExportPath, fs.Name);
                                    path = System.IO.Path.Combine(path, relativePath);
                                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                                    using (FileStream target = new FileStream(path, FileMode.Create))
                                    using (Stream source = FileManager.Current.Read(clip.FileName))
                                    {
                                        // The whole source is read into one buffer of its length
                                        // and written in one call; FileMode.Create replaces any
                                        // file already at that path.
                                        int length = (int)source.Length;
                                        byte[] buffer = new byte[length];
                                        source.Read(buffer, 0, length);
                                        target.Write(buffer, 0, length);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        // GetPart throws when the part is absent, so the catch creates the part
                        // and fills it from the clip file on disk. Clips whose names map to the
                        // same part share it, and its bytes are written only once.
                        string uri = "/audio/" + s;
                        PackagePart part;
                        try
                        {
                            part = package.GetPart(new Uri(uri, UriKind.Relative));
                        }
                        catch (Exception)
                        {
                            part = package.CreatePart(new Uri(uri, UriKind.Relative), System.Net.Mime.MediaTypeNames.Application.Octet);

                            using (Stream stream = part.GetStream(FileMode.OpenOrCreate))
                            {
                                var array = System.IO.File.ReadAllBytes(clip.FileName);
                                stream.Write(array, 0, array.Length);
                            }
                        }
                        _clip.SetAttribute("Source", uri);
                    }
                    _soundtrack.AppendChild(_clip);
                }
                document.AppendChild(_soundtrack);
            }
            // Cleared after the soundtrack, so later saves and loads do not see this export's
            // folder.
            Design.Entity.ExportPath = null;

            // The declaration is appended before the Document element so it heads the saved XML.
            doc.AppendChild(declaration);
            doc.AppendChild(document);

            using (var s = docPart.GetStream(FileMode.OpenOrCreate, FileAccess.Write))
                doc.Save(s);
        }

        /// <summary>
        /// Reads Document.xml back in this order: paper and page settings, then the scenes, the
        /// page size and finally the soundtrack. PaperId must be present and numeric, since it is
        /// parsed without a check; every other setting keeps its current value when its attribute
        /// is absent.
        /// </summary>
        protected override void LoadDocument(Package package)
        {
            var uriDocument = PackUriHelper.CreatePartUri(new Uri("/Document.xml", UriKind.Relative));
            var docPart = package.GetPart(uriDocument);

            var doc = new XmlDocument();
            // With no resolver, loading does not fetch external entities or DTDs named in the
            // part.
            doc.XmlResolver = null;

            using (var stream = docPart.GetStream(FileMode.Open, FileAccess.Read))
                doc.Load(stream);

            var document = doc.GetElementsByTagName("Document")[0] as XmlElement;

            Paper = Paper.Load(int.Parse(document.Attributes["PaperId"].Value));
            // A Margin that fails to parse falls back to one paper unit, the same default the
            // constructor uses.
            if (document.HasAttribute("Margin"))
            {
                try
                {
                    Margin = ConverterHelper.ParseThickness(document.Attributes["Margin"].Value);
                }
                catch (Exception)
                {
                    Margin = new Thickness(1 * Paper.GetUnitCoeff());
                }
            }

            if (document.HasAttribute("IsLandscape"))
                IsLandscape = bool.Parse(document.Attributes["IsLandscape"].Value);

            if (document.HasAttribute("IsRectoVerso"))
                RectoVerso = bool.Parse(document.Attributes["IsRectoVerso"].Value);

            if (document.HasAttribute("Font"))
                Font = document.GetAttribute("Font");

            if (document.HasAttribute("FontSize"))
                FontSize = int.Parse(document.GetAttribute("FontSize"));

            // Colour strings are converted to a Color and wrapped in a new SolidColorBrush, so the
            // loaded brushes are always solid ones.
            var converter = new ColorConverter();
            if (document.HasAttribute("FontColor"))
            {
                string s = document.GetAttribute("FontColor");
                var c = converter.ConvertFrom(s);
                FontColor = new SolidColorBrush((Color)c);
            }

            if (document.HasAttribute("PageColor"))
            {
                string s = document.GetAttribute("PageColor");
                var c = converter.ConvertFrom(s);
                PageColor = new SolidColorBrush((Color)c);
            }

            if (document.HasAttribute("Spacing"))
                Spacing = ConverterHelper.ParseDouble(document.GetAttribute("Spacing"));

            if (document.HasAttribute("StartCount"))
                StartCount = int.Parse(document.GetAttribute("StartCount"));

            if (document.HasAttribute("Numbering"))
                Numbering = bool.Parse(document.GetAttribute("Numbering"));

            // Scenes are rebuilt as ComicScene entities from each Element in order. Clipping is
            // turned off for editing; SaveAnimation turns it on only while encoding.
            DocElements.Clear();
            var elements = doc.GetElementsByTagName("Elements");
            foreach (XmlElement e in elements[0].ChildNodes)
            {
                var docScene = new DocElement();
                docScene.Load(package, Paper, e, typeof(ComicScene));

                DocElements.Add(docScene);
                (docScene.Entities[0] as ComicScene).ClipToBounds = false;
            }

            // Page size comes from the saved attributes when both exist. Otherwise it is derived
            // from the first scene by dividing its size by the unit coefficient, e.g. a scene 2100
            // wide with coefficient 10 gives width 210, which needs at least one Element. Paper is
            // then assigned to itself so its setter runs again with the new size.
            if (document.HasAttribute("PageWidth") && document.HasAttribute("PageHeight"))
            {
                var s = new Size();
                s.Width = double.Parse(document.GetAttribute("PageWidth"));
                s.Height = double.Parse(document.GetAttribute("PageHeight"));
                Paper.Size = s;
                Paper.Zones[0].Element.Size = s;
                Paper = Paper;
            }
            else
            {
                var s = new Size();
                s.Width = DocElements[0].Entities[0].Width / Paper.GetUnitCoeff();
                s.Height = DocElements[0].Entities[0].Height / Paper.GetUnitCoeff();
                Paper.Size = s;
                Paper.Zones[0].Element.Size = s;
                Paper = Paper;
            }

            // Load soundtrack
            foreach (XmlElement elt in document)
            {
                if (elt.Name == "Soundtrack")
                {
                    for (int k = 0; k < elt.ChildNodes.Count; k++)
                    {
                        var node = (XmlElement)elt.ChildNodes[k];
                        AudioClip clip = null;
                        // In reference mode a clip plays its source file; an embedded clip plays a
                        // temporary copy of its package part.
                        if (Design.Entity.SerializePhotoAsReference)
                        {
                            // When FileManager cannot find the Source, it is looked up first in
                            // the export layout under ExportPath and then through
                            // ContentManager.SelectAlternate. If neither finds it, the clip is
                            // still created from the original name.
                            var filename = node.GetAttribute("Source");
                            if (!FileManager.Current.Exists(filename))
                            {
                                bool tryAlternate = true;
                                if (Design.Entity.ExportPath != null && Design.Entity.ExportPath.Length > 0)
                                {
                                    var exportedFile = Design.Entity.ExportPath.Replace(@":\", @"://") + "//" + filename.Replace(@"://", "//");
                                    if (FileManager.Current.Exists(exportedFile))
                                    {
                                        filename = exportedFile;
                                        tryAlternate = false;
                                    }
                                }

                                if (tryAlternate && Design.ContentManager.Singleton != null)
                                {
                                    if (Design.ContentManager.Singleton.SelectAlternate(filename, out string name))
                                    {
                                        filename = name;
                                    }
                                }
                            }
                            clip = new AudioClip(filename);
                        }
                        else
                        {
                            var uri = new Uri(node.GetAttribute("Source"), UriKind.Relative);
                            // The part is copied to a temp file with a random name that keeps the
                            // part's extension, e.g. "/audio/x.wav" gives "<guid>.wav" in the temp
                            // folder. The file is then registered with the application as a
                            // temporary file.
                            var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(uri.OriginalString));
                            using (Stream source = package.GetPart(uri).GetStream(FileMode.Open, FileAccess.Read))
                            using (Stream target = System.IO.File.Create(tempFile))
                                source.CopyTo(target);
                            Application.Current.AddTemporaryFile(tempFile);
                            clip = new AudioClip(tempFile);
                        }

                        if (clip != null)
                        {

                            // Each timing, fade or volume attribute that is absent leaves the
                            // AudioClip's own default; present values are parsed with
                            // ConverterHelper.ParseDouble.
                            if (node.HasAttribute("StartTime"))
                                clip.StartTime = ConverterHelper.ParseDouble(node.GetAttribute("StartTime"));

                            if (node.HasAttribute("Duration"))
                                clip.Duration = ConverterHelper.ParseDouble(node.GetAttribute("Duration"));

                            if (node.HasAttribute("Length"))
                                clip.Length = ConverterHelper.ParseDouble(node.GetAttribute("Length"));

                            if (node.HasAttribute("MediaStart"))
                                clip.MediaStart = ConverterHelper.ParseDouble(node.GetAttribute("MediaStart"));

                            if (node.HasAttribute("FadeIn"))
                                clip.FadeIn = ConverterHelper.ParseDouble(node.GetAttribute("FadeIn"));

                            if (node.HasAttribute("FadeOut"))
                                clip.FadeOut = ConverterHelper.ParseDouble(node.GetAttribute("FadeOut"));

                            if (node.HasAttribute("Volume"))
                                clip.Volume = ConverterHelper.ParseDouble(node.GetAttribute("Volume"));

                            Soundtrack.Add(clip);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ExportPath is set to the package's folder for the whole base load, so reference clips
        /// can be found in an export layout next to it, and it is cleared afterwards.
        /// </summary>
        public override void Load(string filename)
        {
            Design.Entity.ExportPath = System.IO.Path.GetDirectoryName(filename);
            base.Load(filename);

            // Scenes from the second on load photos as thumbnails and mark metafiles as
            // thumbnails, while the first scene keeps full content. An entity with a photo never
            // gets the metafile flag.
            for (int i = 1; i < DocElements.Count; i++)
            {
                var scene = DocElements[i].Entities[0] as Design.Scene;
                var entities = scene.GetChildren();
                foreach (var entity in entities)
                {
                    if (entity.Photo != null)
                        entity.Photo.LoadAsThumbnail = true;
                    else
                        if (entity is Project.Design.Entities.MetafileEntity)
                        ((Project.Design.Entities.MetafileEntity)entity).IsThumbnail = true;
                }
            }
            Design.Entity.ExportPath = null;

            // Cleared after the thumbnail changes, so a freshly loaded document starts out
            // unmodified.
            NeedToSave = false;
        }

        /// <summary>
        /// Ignores the border and mode arguments and shows the comic print dialog. It returns true
        /// only when the dialog returns true, and false for a cancel or a null result.
        /// </summary>
        public override bool Print(Brush borderBrush, double borderThickness, bool reverseMode)
        {
            var dlg = new Comic.Controls.PrintDialog();
            dlg.Owner = PelbeTro.Window1.Current;
            return dlg.ShowDialog() == true;
        }

        /// <summary>
        /// Stops both timelines, asks for export settings and, if they are confirmed, runs the
        /// encode inside the EncodeStatus dialog. Scenes are clipped, metafiles are switched and
        /// the artboard showing content is emptied for the encode; all of these are restored after
        /// the dialog, whether or not it throws.
        /// </summary>
        public void SaveAnimation()
        {
            var window = (Window1)Application.Current.MainWindow;
            window.animateModule.audioTimeline.Stop();
            window.animateModule.timeline.timeline.Stop();
            var dlg = new ExportAnimation();
            dlg.Owner = Application.Current.MainWindow;
            bool result = (bool)dlg.ShowDialog();
            if (result)
            {
                var status = new EncodeStatus();
                status.FileName = dlg.fileName.Text;
                // Format index 0 gives WMV; any other index gives MP4.
                status.Format = dlg._format.SelectedIndex == 0 ? VideoFormat.WMV : VideoFormat.MP4;
                BoxedProfile profile = (BoxedProfile)dlg._profileList.SelectedValue;
                status.Profile = profile.Profile;
                status.VideoFps = dlg._fps.Value;
                status.VideoWidth = dlg._width.Value;
                status.VideoHeight = dlg._height.Value;
                status.GrayscaleEffect = dlg._grayscale.IsChecked.Value;
                bool bitmapCaching = dlg._bitmapCaching.IsChecked.Value;

                // Indexes 0 to 5 pick 2500 down to 384, e.g. index 2 gives 1024; any other index
                // leaves the status's own value.
                switch (dlg._videoBitrate.SelectedIndex)
                {
                    case 0: status.VideoBitrate = 2500; break;
                    case 1: status.VideoBitrate = 1500; break;
                    case 2: status.VideoBitrate = 1024; break;
                    case 3: status.VideoBitrate = 768; break;
                    case 4: status.VideoBitrate = 512; break;
                    case 5: status.VideoBitrate = 384; break;
                }

                // Indexes 0 to 5 pick 192 down to 48, e.g. index 2 gives 128; any other index
                // leaves the status's own value.
                switch (dlg._audioBitrate.SelectedIndex)
                {
                    case 0: status.AudioBitrate = 192; break;
                    case 1: status.AudioBitrate = 160; break;
                    case 2: status.AudioBitrate = 128; break;
                    case 3: status.AudioBitrate = 96; break;
                    case 4: status.AudioBitrate = 64; break;
                    case 5: status.AudioBitrate = 48; break;
                }

                // Whichever artboard currently shows content is emptied for the encode, and its
                // content is kept in previousContent to be put back afterwards.
                bool animateShowsContent = Animate.Current.artboard.Content != null;
                object previousContent = null;
                foreach (var element in DocElements)
                {
                    var scene = (Design.Scene)element.Entities[0];
                    // During the encode, scenes clip to their bounds and metafiles draw as vectors
                    // unless bitmap caching was chosen.
                    scene.ClipToBounds = true;
                    var entities = scene.GetChildren();
                    for (int j = 0; j < entities.Length; j++)
                    {
                        if (entities[j] is Project.Design.Entities.MetafileEntity)
                        {
                            ((Project.Design.Entities.MetafileEntity)entities[j]).IsVector = !bitmapCaching;
                        }
                    }
                }

                if (animateShowsContent)
                {
                    previousContent = Animate.Current.artboard.Content;
                    Animate.Current.artboard.Content = null;
                }
                else
                {
                    previousContent = PelbeTro.EditionModule.Singleton.artboard.Content;
                    PelbeTro.EditionModule.Singleton.artboard.Content = null;
                }

                // A failure of the dialog is thrown again, with its stack trace, once the scenes
                // and the artboard are restored.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo error = null;
                try
                {
                    status.Owner = Application.Current.MainWindow;
                    result = (bool)status.ShowDialog();

                }
                catch (Exception ex)
                {
                    error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
                }

                // This restore runs even when the dialog threw. Clipping goes off again, and every
                // metafile is set to non-vector whatever its state was before the export.
                foreach (var element in DocElements)
                {
                    var scene = (Design.Scene)element.Entities[0];
                    scene.ClipToBounds = false;
                    var entities = scene.GetChildren();
                    for (int j = 0; j < entities.Length; j++)
                    {
                        if (entities[j] is Project.Design.Entities.MetafileEntity)
                        {
                            ((Project.Design.Entities.MetafileEntity)entities[j]).IsVector = false;
                        }
                    }
                }

                if (animateShowsContent)
                    Animate.Current.artboard.Content = previousContent;
                else
                {
                    // Only when the edition artboard was used is each entity reset to its
                    // EditOpacity with an identity Model.
                    PelbeTro.EditionModule.Singleton.artboard.Content = previousContent;
                    foreach (var element in DocElements)
                    {
                        var scene = (ComicScene)element.Entities[0];
                        foreach (var entity in scene.GetChildren())
                        {
                            entity.Opacity = entity.EditOpacity;
                            entity.Model = Matrix.Identity;
                        }
                    }
                }
                if (error != null)
                    error.Throw();
            }
        }
    }
}
