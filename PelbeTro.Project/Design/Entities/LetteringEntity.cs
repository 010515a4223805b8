using System.Collections.Generic;
using System.Globalization;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using PelbeTro.Controls;
using PelbeTro.Design;
using PelbeTro.Plugin;
using PelbeTro.Utilities;

namespace PelbeTro.Project.Design.Entities
{
    /// <summary>
    /// Styled lettering, such as a sound effect: each character of <see cref="Text"/> is placed,
    /// scaled and turned (with random jitter from <see cref="Seed"/>), the text is stretched over
    /// the entity or warped on its <see cref="WrapGrid"/>, then outlined with each of
    /// <see cref="Pens"/>, outermost first, and filled with the background.
    /// </summary>
    public class LetteringEntity : Entity
    {
        private const double EmSize = 100.0;
        private const double FlatteningTolerance = 0.25;

        /// <summary>
        /// The width of the space <see cref="WrapGrid"/>'s points are in (the entity's width when
        /// the grid was made); NaN when it is the entity's width. A property, as XamlWriter writes
        /// no field.
        /// </summary>
        public double _lastWidth { get; set; } = double.NaN;

        /// <summary>
        /// The height of the space <see cref="WrapGrid"/>'s points are in; NaN when it is the
        /// entity's height.
        /// </summary>
        public double _lastHeight { get; set; } = double.NaN;

        #region Dependency properties

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(LetteringEntity), new FrameworkPropertyMetadata("SFX", FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_Font", Category = "category_Text", ControlType = "FontComboBox")]
        public static readonly DependencyProperty FontProperty =
            DependencyProperty.Register("Font", typeof(FontFamily), typeof(LetteringEntity), new FrameworkPropertyMetadata(new FontFamily("Impact"), FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_FontStyle", Category = "category_Text", ControlType = "FontStyleControl")]
        public static readonly DependencyProperty FontStyleEnhProperty =
            DependencyProperty.Register("FontStyleEnh", typeof(FontStyleEnh), typeof(LetteringEntity), new FrameworkPropertyMetadata((FontStyleEnh)0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_Pens", Category = "category_Appearance", ControlType = "PenListBox", IsLarge = true)]
        public static readonly DependencyProperty PensProperty =
            DependencyProperty.Register("Pens", typeof(PenCollection), typeof(LetteringEntity), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_Seed", Category = "category_Lettering", ControlType = "SeedButton")]
        public static readonly DependencyProperty SeedProperty =
            DependencyProperty.Register("Seed", typeof(int), typeof(LetteringEntity), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_PositionJitter", Category = "category_Lettering", ControlType = "PercentBox", Minimum = 0, Maximum = 1)]
        public static readonly DependencyProperty PositionJitterProperty =
            DependencyProperty.Register("PositionJitter", typeof(double), typeof(LetteringEntity), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_RotationJitter", Category = "category_Lettering", ControlType = "AngleBox", Minimum = 0, Maximum = 180)]
        public static readonly DependencyProperty RotationJitterProperty =
            DependencyProperty.Register("RotationJitter", typeof(double), typeof(LetteringEntity), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_Waving", Category = "category_Lettering", ControlType = "PercentBox", Minimum = 0, Maximum = 1)]
        public static readonly DependencyProperty WavingProperty =
            DependencyProperty.Register("Waving", typeof(double), typeof(LetteringEntity), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_HorizontalScale", Category = "category_Lettering", ControlType = "PercentBox", Minimum = 0.1, Maximum = 4)]
        public static readonly DependencyProperty HorizontalScaleProperty =
            DependencyProperty.Register("HorizontalScale", typeof(double), typeof(LetteringEntity), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_VerticalScale", Category = "category_Lettering", ControlType = "PercentBox", Minimum = 0.1, Maximum = 4)]
        public static readonly DependencyProperty VerticalScaleProperty =
            DependencyProperty.Register("VerticalScale", typeof(double), typeof(LetteringEntity), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_CharacterRotation", Category = "category_Lettering", ControlType = "AngleBox", Minimum = -180, Maximum = 180)]
        public static readonly DependencyProperty CharacterRotationProperty =
            DependencyProperty.Register("CharacterRotation", typeof(double), typeof(LetteringEntity), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        [Argument(Name = "name_MergeCharacters", Category = "category_Lettering", ControlType = "CheckBox")]
        public static readonly DependencyProperty MergeCharactersProperty =
            DependencyProperty.Register("MergeCharacters", typeof(bool), typeof(LetteringEntity), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty WrapGridProperty =
            DependencyProperty.Register("WrapGrid", typeof(WrapGrid), typeof(LetteringEntity), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty UserNameProperty =
            DependencyProperty.Register("UserName", typeof(string), typeof(LetteringEntity), new FrameworkPropertyMetadata(null));

        #endregion

        /// <summary>
        /// Creates a lettering filled in yellow and outlined in black, unless its type's kept
        /// values set them.
        /// </summary>
        public LetteringEntity()
        {
            if (ReadLocalValue(BackgroundProperty) == DependencyProperty.UnsetValue)
                Background = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
            if (ReadLocalValue(PensProperty) == DependencyProperty.UnsetValue)
            {
                Pen pen = new Pen(Brushes.Black, 6.0);
                pen.LineJoin = PenLineJoin.Round;
                Pens = new PenCollection(new Pen[] { pen });
            }
        }

        /// <summary>
        /// Starts a XAML load, which adds the saved pens to <see cref="Pens"/>: they replace the
        /// default ones.
        /// </summary>
        public override void BeginInit()
        {
            base.BeginInit();
            Pens = new PenCollection();
        }

        #region Properties

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the font.
        /// </summary>
        public FontFamily Font
        {
            get { return (FontFamily)GetValue(FontProperty); }
            set { SetValue(FontProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the font: bold, italic, underlined.
        /// </summary>
        public FontStyleEnh FontStyleEnh
        {
            get { return (FontStyleEnh)GetValue(FontStyleEnhProperty); }
            set { SetValue(FontStyleEnhProperty, value); }
        }

        /// <summary>
        /// Gets or sets the pens of the outlines, outermost first.
        /// </summary>
        public PenCollection Pens
        {
            get { return (PenCollection)GetValue(PensProperty); }
            set { SetValue(PensProperty, value); }
        }

        /// <summary>
        /// Gets or sets the seed of the random jitter.
        /// </summary>
        public int Seed
        {
            get { return (int)GetValue(SeedProperty); }
            set { SetValue(SeedProperty, value); }
        }

        /// <summary>
        /// Gets or sets how far, in font heights, each character may be moved at random.
        /// </summary>
        public double PositionJitter
        {
            get { return (double)GetValue(PositionJitterProperty); }
            set { SetValue(PositionJitterProperty, value); }
        }

        /// <summary>
        /// Gets or sets how far, in degrees, each character may be turned at random.
        /// </summary>
        public double RotationJitter
        {
            get { return (double)GetValue(RotationJitterProperty); }
            set { SetValue(RotationJitterProperty, value); }
        }

        /// <summary>
        /// Gets or sets the height, in font heights, of the wave the characters follow (one wave
        /// over the text).
        /// </summary>
        public double Waving
        {
            get { return (double)GetValue(WavingProperty); }
            set { SetValue(WavingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the horizontal scale of each character about its centre.
        /// </summary>
        public double HorizontalScale
        {
            get { return (double)GetValue(HorizontalScaleProperty); }
            set { SetValue(HorizontalScaleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the vertical scale of each character about its centre.
        /// </summary>
        public double VerticalScale
        {
            get { return (double)GetValue(VerticalScaleProperty); }
            set { SetValue(VerticalScaleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the angle, in degrees, each character is turned by about its centre.
        /// </summary>
        public double CharacterRotation
        {
            get { return (double)GetValue(CharacterRotationProperty); }
            set { SetValue(CharacterRotationProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the characters are outlined as one shape rather than one over the
        /// other.
        /// </summary>
        public bool MergeCharacters
        {
            get { return (bool)GetValue(MergeCharactersProperty); }
            set { SetValue(MergeCharactersProperty, value); }
        }

        /// <summary>
        /// Gets or sets the grid the text is warped on, in the space of <see cref="_lastWidth"/>
        /// by <see cref="_lastHeight"/>; null stretches the text over the entity.
        /// </summary>
        public WrapGrid WrapGrid
        {
            get { return (WrapGrid)GetValue(WrapGridProperty); }
            set { SetValue(WrapGridProperty, value); }
        }

        /// <summary>
        /// Gets or sets the name the user gave the lettering.
        /// </summary>
        public string UserName
        {
            get { return (string)GetValue(UserNameProperty); }
            set { SetValue(UserNameProperty, value); }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Returns the drawing of the lettering in the entity's space.
        /// </summary>
        public Drawing GetDrawing()
        {
            DrawingGroup drawing = new DrawingGroup();
            List<Geometry> characters = new List<Geometry>();
            Size textSize = BuildCharacters(characters);
            if (characters.Count == 0)
                return drawing;

            if (MergeCharacters)
            {
                Geometry merged = characters[0];
                for (int i = 1; i < characters.Count; i++)
                    merged = Geometry.Combine(merged, characters[i], GeometryCombineMode.Union, null);
                characters.Clear();
                characters.Add(merged);
            }

            PenCollection pens = Pens;
            Brush fill = Background;
            foreach (Geometry character in characters)
            {
                Geometry geometry = Place(character, textSize);
                if (pens != null)
                {
                    foreach (Pen pen in pens)
                        drawing.Children.Add(new GeometryDrawing(null, pen, geometry));
                }
                if (fill != null)
                    drawing.Children.Add(new GeometryDrawing(fill, null, geometry));
            }
            return drawing;
        }

        /// <summary>
        /// Draws the lettering.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawDrawing(GetDrawing());
        }

        /// <summary>
        /// Lays the characters out on a line at <see cref="EmSize"/>, each moved, scaled and
        /// turned, and returns the size of the line (advances by line height).
        /// </summary>
        private Size BuildCharacters(List<Geometry> characters)
        {
            string text = Text;
            if (string.IsNullOrEmpty(text))
                return Size.Empty;
            FontStyleEnh style = FontStyleEnh;
            Typeface typeface = new Typeface(Font, (style & FontStyleEnh.Italic) != 0 ? FontStyles.Italic : FontStyles.Normal,
                (style & FontStyleEnh.Bold) != 0 ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);

            FormattedText[] glyphs = new FormattedText[text.Length];
            double width = 0.0;
            double height = 0.0;
            for (int i = 0; i < text.Length; i++)
            {
                glyphs[i] = new FormattedText(text[i].ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, EmSize, Brushes.Black, 1.0);
                if ((style & FontStyleEnh.Underline) != 0)
                    glyphs[i].SetTextDecorations(TextDecorations.Underline);
                width += glyphs[i].WidthIncludingTrailingWhitespace;
                height = System.Math.Max(height, glyphs[i].Height);
            }
            if (!(width > 0))
                return Size.Empty;

            SFMT random = new SFMT(Seed);
            double x = 0.0;
            foreach (FormattedText glyph in glyphs)
            {
                double advance = glyph.WidthIncludingTrailingWhitespace;
                Point center = new Point(x + advance * 0.5, height * 0.5);
                double jitterX = (random.NextDouble() * 2.0 - 1.0) * PositionJitter * EmSize;
                double jitterY = (random.NextDouble() * 2.0 - 1.0) * PositionJitter * EmSize;
                double jitterAngle = (random.NextDouble() * 2.0 - 1.0) * RotationJitter;
                double wave = Waving * EmSize * System.Math.Sin(2.0 * System.Math.PI * center.X / width);

                Matrix matrix = Matrix.Identity;
                matrix.ScaleAt(HorizontalScale, VerticalScale, center.X, center.Y);
                matrix.RotateAt(CharacterRotation + jitterAngle, center.X, center.Y);
                matrix.Translate(jitterX, jitterY - wave);

                GeometryGroup character = new GeometryGroup();
                character.Children.Add(glyph.BuildGeometry(new Point(x, 0.0)));
                character.Transform = new MatrixTransform(matrix);
                characters.Add(character);
                x += advance;
            }
            return new Size(width, height);
        }

        /// <summary>
        /// Maps a geometry laid out on a line of <paramref name="textSize"/> into the entity: the
        /// line's (u, v), from 0 to 1, goes to the warp grid's surface, scaled from its space to
        /// the entity's size, or stretched over the entity.
        /// </summary>
        private Geometry Place(Geometry geometry, Size textSize)
        {
            double width = Shape.GetLength(Width);
            double height = Shape.GetLength(Height);
            WrapGrid grid = WrapGrid;
            if (grid == null || grid.Points == null)
            {
                GeometryGroup group = new GeometryGroup();
                group.Children.Add(geometry);
                group.Transform = new ScaleTransform(width / textSize.Width, height / textSize.Height);
                return group;
            }

            double scaleX = (_lastWidth > 0) ? width / _lastWidth : 1.0;
            double scaleY = (_lastHeight > 0) ? height / _lastHeight : 1.0;
            PathGeometry flat = geometry.GetFlattenedPathGeometry(FlatteningTolerance, ToleranceType.Absolute);
            PathGeometry result = new PathGeometry();
            result.FillRule = flat.FillRule;
            foreach (PathFigure figure in flat.Figures)
            {
                PathFigure placed = new PathFigure();
                placed.IsClosed = figure.IsClosed;
                placed.IsFilled = figure.IsFilled;
                placed.StartPoint = Warp(grid, figure.StartPoint, textSize, scaleX, scaleY);
                PolyLineSegment segment = new PolyLineSegment();
                foreach (PathSegment part in figure.Segments)
                {
                    PolyLineSegment polyLine = part as PolyLineSegment;
                    if (polyLine != null)
                    {
                        foreach (Point point in polyLine.Points)
                            segment.Points.Add(Warp(grid, point, textSize, scaleX, scaleY));
                    }
                    else if (part is LineSegment)
                        segment.Points.Add(Warp(grid, ((LineSegment)part).Point, textSize, scaleX, scaleY));
                }
                placed.Segments.Add(segment);
                result.Figures.Add(placed);
            }
            return result;
        }

        private static Point Warp(WrapGrid grid, Point point, Size textSize, double scaleX, double scaleY)
        {
            Point surface = grid.GetPointCatmullRom(point.X / textSize.Width, point.Y / textSize.Height);
            return new Point(surface.X * scaleX, surface.Y * scaleY);
        }

        #endregion

        #region Saving / Loading

        /// <summary>
        /// Adds the text and its style to what the entity saves.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            element.SetAttribute("Text", Text);
            EntityXml.SetObject(element, "Font", Font);
            element.SetAttribute("FontStyleEnh", ((int)FontStyleEnh).ToString(CultureInfo.InvariantCulture));
            EntityXml.SetObject(element, "Pens", Pens);
            element.SetAttribute("Seed", Seed.ToString(CultureInfo.InvariantCulture));
            EntityXml.SetDouble(element, "PositionJitter", PositionJitter);
            EntityXml.SetDouble(element, "RotationJitter", RotationJitter);
            EntityXml.SetDouble(element, "Waving", Waving);
            EntityXml.SetDouble(element, "HorizontalScale", HorizontalScale);
            EntityXml.SetDouble(element, "VerticalScale", VerticalScale);
            EntityXml.SetDouble(element, "CharacterRotation", CharacterRotation);
            element.SetAttribute("MergeCharacters", MergeCharacters.ToString());
            EntityXml.SetObject(element, "WrapGrid", WrapGrid);
            EntityXml.SetDouble(element, "LastWidth", _lastWidth);
            EntityXml.SetDouble(element, "LastHeight", _lastHeight);
            if (UserName != null)
                element.SetAttribute("UserName", UserName);
        }

        /// <summary>
        /// Reads the text and its style back.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            if (element.HasAttribute("Text"))
                Text = element.GetAttribute("Text");
            Font = EntityXml.GetObject(element, "Font", Font);
            if (element.HasAttribute("FontStyleEnh"))
                FontStyleEnh = (FontStyleEnh)int.Parse(element.GetAttribute("FontStyleEnh"), CultureInfo.InvariantCulture);
            Pens = EntityXml.GetObject(element, "Pens", Pens);
            if (element.HasAttribute("Seed"))
                Seed = int.Parse(element.GetAttribute("Seed"), CultureInfo.InvariantCulture);
            PositionJitter = EntityXml.GetDouble(element, "PositionJitter", PositionJitter);
            RotationJitter = EntityXml.GetDouble(element, "RotationJitter", RotationJitter);
            Waving = EntityXml.GetDouble(element, "Waving", Waving);
            HorizontalScale = EntityXml.GetDouble(element, "HorizontalScale", HorizontalScale);
            VerticalScale = EntityXml.GetDouble(element, "VerticalScale", VerticalScale);
            CharacterRotation = EntityXml.GetDouble(element, "CharacterRotation", CharacterRotation);
            if (element.HasAttribute("MergeCharacters"))
                MergeCharacters = bool.Parse(element.GetAttribute("MergeCharacters"));
            WrapGrid = EntityXml.GetObject(element, "WrapGrid", WrapGrid);
            _lastWidth = EntityXml.GetDouble(element, "LastWidth", _lastWidth);
            _lastHeight = EntityXml.GetDouble(element, "LastHeight", _lastHeight);
            if (element.HasAttribute("UserName"))
                UserName = element.GetAttribute("UserName");
        }

        #endregion
    }

    /// <summary>
    /// A lettering made with the lettering create tool; it is copied through a saved file.
    /// </summary>
    public class SoundEffectEntity : LetteringEntity
    {
    }
}
