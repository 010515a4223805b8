using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using PelbeTro.Design;
using PelbeTro.Plugin;
using PelbeTro.Project.Design.Entities.Shapes;

namespace PelbeTro.Project.Design.Entities
{
    /// <summary>
    /// One balloon of a <see cref="BalloonEntity"/>: an outline stretched over
    /// <see cref="Rect"/> (an ellipse, or the <see cref="OuterGeometry"/> of a balloon asset),
    /// tails, and a text laid out in its inner area.
    /// </summary>
    public class BalloonShape
    {
        private Rect _rect;
        private Geometry _outerGeometry;
        private Geometry _innerGeometry;
        private PathSegmentCollection _tails = new PathSegmentCollection();
        private RichText _richText = new RichText();
        private Drawing _drawing;

        /// <summary>
        /// Creates a balloon with an empty, centred text.
        /// </summary>
        public BalloonShape()
        {
            _richText.Document.TextAlignment = TextAlignment.Center;
        }

        /// <summary>
        /// Gets or sets the rectangle of the balloon, in the entity's space.
        /// </summary>
        public Rect Rect
        {
            get { return _rect; }
            set
            {
                if (value.Size != _rect.Size)
                    _drawing = null;
                _rect = value;
            }
        }

        /// <summary>
        /// Gets or sets the outline, in any space; null is an ellipse.
        /// </summary>
        public Geometry OuterGeometry
        {
            get { return _outerGeometry; }
            set
            {
                _outerGeometry = value;
                _drawing = null;
            }
        }

        /// <summary>
        /// Gets or sets the area of the text, in the space of <see cref="OuterGeometry"/>; null is
        /// the rectangle inside the ellipse.
        /// </summary>
        public Geometry InnerGeometry
        {
            get { return _innerGeometry; }
            set
            {
                _innerGeometry = value;
                _drawing = null;
            }
        }

        /// <summary>
        /// Gets or sets the tails, each ending at its last point, in the entity's space.
        /// </summary>
        public PathSegmentCollection Tails
        {
            get { return _tails; }
            set { _tails = value; }
        }

        /// <summary>
        /// Gets or sets the text, whose <see cref="Entities.RichText.Document"/> is edited in place
        /// (then <see cref="UpdateDrawing"/> is called).
        /// </summary>
        public RichText RichText
        {
            get { return _richText; }
            set
            {
                _richText = value;
                _drawing = null;
            }
        }

        /// <summary>
        /// Gets the drawing of the text, in the space of the balloon's rectangle (its top left
        /// corner at 0,0).
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Drawing Drawing
        {
            get
            {
                if (_drawing == null)
                    UpdateDrawing();
                return _drawing;
            }
        }

        /// <summary>
        /// Lays the text out again.
        /// </summary>
        public void UpdateDrawing()
        {
            Rect area = GetTextArea();
            area.Offset(-_rect.X, -_rect.Y);
            _drawing = RichText.CreateDrawing(_richText.Document, area, true);
            if (_drawing == null)
                _drawing = new DrawingGroup();
        }

        /// <summary>
        /// Returns the outline with its tails, in the entity's space.
        /// </summary>
        public Geometry GetGeometry()
        {
            Geometry geometry = _outerGeometry == null ? new EllipseGeometry(_rect) : BalloonGeometry.Transform(_outerGeometry, BalloonGeometry.Fit(_outerGeometry, _rect));
            foreach (PathSegment tail in _tails)
            {
                Geometry wedge = BalloonGeometry.CreateTail(_rect, tail);
                if (wedge != null)
                    geometry = Geometry.Combine(geometry, wedge, GeometryCombineMode.Union, null);
            }
            return geometry;
        }

        /// <summary>
        /// Returns the area of the text in the entity's space.
        /// </summary>
        private Rect GetTextArea()
        {
            if (_innerGeometry == null || _outerGeometry == null)
            {
                Rect area = _rect;
                double inset = (1.0 - 1.0 / System.Math.Sqrt(2.0)) * 0.5;
                area.Inflate(-_rect.Width * inset, -_rect.Height * inset);
                return area;
            }
            return BalloonGeometry.Transform(_innerGeometry, BalloonGeometry.Fit(_outerGeometry, _rect)).Bounds;
        }

        /// <summary>
        /// Scales the balloon and its tails by (<paramref name="scaleX"/>,
        /// <paramref name="scaleY"/>) from the entity's origin.
        /// </summary>
        internal void Scale(double scaleX, double scaleY)
        {
            Matrix matrix = Matrix.Identity;
            matrix.Scale(scaleX, scaleY);
            Rect = new Rect(_rect.X * scaleX, _rect.Y * scaleY, _rect.Width * scaleX, _rect.Height * scaleY);
            foreach (PathSegment tail in _tails)
            {
                if (tail is LineSegment)
                    ((LineSegment)tail).Point = matrix.Transform(((LineSegment)tail).Point);
                else if (tail is BezierSegment)
                {
                    BezierSegment bezier = (BezierSegment)tail;
                    bezier.Point1 = matrix.Transform(bezier.Point1);
                    bezier.Point2 = matrix.Transform(bezier.Point2);
                    bezier.Point3 = matrix.Transform(bezier.Point3);
                }
                else if (tail is PolyLineSegment)
                    Transform(((PolyLineSegment)tail).Points, matrix);
                else if (tail is PolyBezierSegment)
                    Transform(((PolyBezierSegment)tail).Points, matrix);
            }
        }

        private static void Transform(PointCollection points, Matrix matrix)
        {
            for (int i = 0; i < points.Count; i++)
                points[i] = matrix.Transform(points[i]);
        }

        /// <summary>
        /// Returns a copy that shares nothing this one's editing changes.
        /// </summary>
        internal BalloonShape Clone()
        {
            BalloonShape copy = new BalloonShape();
            copy._rect = _rect;
            copy._outerGeometry = _outerGeometry;
            copy._innerGeometry = _innerGeometry;
            copy._tails = _tails.Clone();
            copy._richText.Document = (FlowDocument)XamlReader.Parse(XamlWriter.Save(_richText.Document));
            return copy;
        }

        /// <summary>
        /// Writes the balloon into <paramref name="element"/>.
        /// </summary>
        internal void Save(XmlElement element)
        {
            element.SetAttribute("Rect", _rect.ToString(System.Globalization.CultureInfo.InvariantCulture));
            EntityXml.SetObject(element, "OuterGeometry", _outerGeometry);
            EntityXml.SetObject(element, "InnerGeometry", _innerGeometry);
            EntityXml.SetObject(element, "Tails", _tails);
            RichText.SaveDocument(element, _richText.Document);
        }

        /// <summary>
        /// Returns the balloon that <see cref="Save"/> wrote.
        /// </summary>
        internal static BalloonShape Load(XmlElement element)
        {
            BalloonShape balloon = new BalloonShape();
            balloon._rect = Rect.Parse(element.GetAttribute("Rect"));
            balloon._outerGeometry = EntityXml.GetObject<Geometry>(element, "OuterGeometry", null);
            balloon._innerGeometry = EntityXml.GetObject<Geometry>(element, "InnerGeometry", null);
            balloon._tails = EntityXml.GetObject(element, "Tails", balloon._tails);
            FlowDocument document = RichText.LoadDocument(element);
            if (document != null)
                balloon._richText.Document = document;
            return balloon;
        }
    }

    /// <summary>
    /// The balloons of a <see cref="BalloonEntity"/>.
    /// </summary>
    public class BalloonCollection : ObservableCollection<BalloonShape>
    {
    }

    /// <summary>
    /// Speech balloons: one or more <see cref="BalloonShape"/>s merged in one outline, filled with
    /// the background and stroked, with their texts.
    /// </summary>
    public class BalloonEntity : Entity
    {
        [Argument(Name = "name_Stroke", Category = "category_Appearance", ControlType = "BrushBox")]
        public static readonly DependencyProperty StrokeBrushProperty = Shape.StrokeBrushProperty.AddOwner(typeof(BalloonEntity));

        [Argument(Name = "name_StrokeThickness", Category = "category_Appearance", ControlType = "DistanceBox", Minimum = 0, Maximum = 100)]
        public static readonly DependencyProperty StrokeThicknessProperty = Shape.StrokeThicknessProperty.AddOwner(typeof(BalloonEntity), new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

        private BalloonCollection _balloons = new BalloonCollection();
        private bool _isRestoring;

        /// <summary>
        /// Creates an entity with no balloons, white unless its type's kept values set its
        /// background; it gets one balloon filling it when it is first laid out without any.
        /// </summary>
        public BalloonEntity()
        {
            if (ReadLocalValue(BackgroundProperty) == DependencyProperty.UnsetValue)
                Background = Brushes.White;
            _balloons.CollectionChanged += Balloons_CollectionChanged;
        }

        /// <summary>
        /// Gets or sets the brush of the outline.
        /// </summary>
        public Brush StrokeBrush
        {
            get { return (Brush)GetValue(StrokeBrushProperty); }
            set { SetValue(StrokeBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the width of the outline.
        /// </summary>
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        /// <summary>
        /// Gets the balloons, drawn in order.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public BalloonCollection Balloons
        {
            get { return _balloons; }
        }

        /// <summary>
        /// Adds a balloon: the size of the entity when it has none, else the size of the last one,
        /// below and to the right of it.
        /// </summary>
        public void AddBalloon()
        {
            BalloonShape balloon = new BalloonShape();
            if (_balloons.Count == 0)
                balloon.Rect = new Rect(0.0, 0.0, Shape.GetLength(Width), Shape.GetLength(Height));
            else
            {
                Rect last = _balloons[_balloons.Count - 1].Rect;
                balloon.Rect = new Rect(last.X + last.Width * 0.75, last.Y + last.Height * 0.75, last.Width, last.Height);
            }
            _balloons.Add(balloon);
        }

        /// <summary>
        /// Returns the outline of all the balloons and their tails, merged, in the entity's space.
        /// </summary>
        public Geometry GenerateGeometry()
        {
            Geometry geometry = Geometry.Empty;
            foreach (BalloonShape balloon in _balloons)
                geometry = Geometry.Combine(geometry, balloon.GetGeometry(), GeometryCombineMode.Union, null);
            return geometry;
        }

        /// <summary>
        /// Puts back balloons, size and position kept by an undo step.
        /// </summary>
        internal void Restore(BalloonShape[] balloons, double width, double height, Point position)
        {
            _isRestoring = true;
            _balloons.Clear();
            foreach (BalloonShape balloon in balloons)
                _balloons.Add(balloon);
            Width = width;
            Height = height;
            Position = position;
            _isRestoring = false;
        }

        /// <summary>
        /// The outline of the balloons, or the entity's rectangle while it has none.
        /// </summary>
        protected override Geometry GetOutline()
        {
            return _balloons.Count > 0 ? GenerateGeometry() : base.GetOutline();
        }

        /// <summary>
        /// Gives an entity created without balloons (by the create tool) one that fills it.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (_balloons.Count == 0 && Shape.GetLength(Width) > 0 && Shape.GetLength(Height) > 0)
                AddBalloon();
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Draws the merged outline, filled and stroked, then the texts.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            Pen pen = Shape.CreatePen(StrokeBrush, StrokeThickness);
            if (pen != null)
                pen.StartLineCap = pen.EndLineCap = PenLineCap.Round;
            if (Background != null || pen != null)
                drawingContext.DrawGeometry(Background, pen, GenerateGeometry());
            foreach (BalloonShape balloon in _balloons)
            {
                drawingContext.PushTransform(new TranslateTransform(balloon.Rect.X, balloon.Rect.Y));
                drawingContext.DrawDrawing(balloon.Drawing);
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// A new width or height scales the balloons with it, when they fill the entity (not while
        /// the balloon tool fits the entity to balloons it moved, nor while an undo restores them).
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            bool isWidth = e.Property == WidthProperty;
            if ((!isWidth && e.Property != HeightProperty) || _isRestoring || _balloons.Count == 0)
                return;
            double oldValue = (double)e.OldValue;
            double newValue = (double)e.NewValue;
            if (!(oldValue > 0) || !(newValue > 0))
                return;
            Rect bounds = GenerateGeometry().Bounds;
            double start = isWidth ? bounds.X : bounds.Y;
            double length = isWidth ? bounds.Width : bounds.Height;
            // Merged outlines are flattened, so their bounds are only as close as that.
            double tolerance = 1.0 + oldValue * 1e-3;
            if (System.Math.Abs(start) > tolerance || System.Math.Abs(length - oldValue) > tolerance)
                return;
            foreach (BalloonShape balloon in _balloons)
                balloon.Scale(isWidth ? newValue / oldValue : 1.0, isWidth ? 1.0 : newValue / oldValue);
            InvalidateVisual();
        }

        private void Balloons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Adds the stroke and the balloons to what the entity saves.
        /// </summary>
        public override void Save(Package package, XmlElement element)
        {
            base.Save(package, element);
            EntityXml.SetObject(element, "StrokeBrush", StrokeBrush);
            EntityXml.SetDouble(element, "StrokeThickness", StrokeThickness);
            XmlElement balloons = element.OwnerDocument.CreateElement("Balloons");
            foreach (BalloonShape balloon in _balloons)
            {
                XmlElement balloonElement = element.OwnerDocument.CreateElement("Balloon");
                balloon.Save(balloonElement);
                balloons.AppendChild(balloonElement);
            }
            element.AppendChild(balloons);
        }

        /// <summary>
        /// Reads the stroke and the balloons back.
        /// </summary>
        public override void Load(Package package, XmlElement element)
        {
            base.Load(package, element);
            StrokeBrush = EntityXml.GetObject(element, "StrokeBrush", StrokeBrush);
            StrokeThickness = EntityXml.GetDouble(element, "StrokeThickness", StrokeThickness);
            XmlElement balloons = element["Balloons"];
            if (balloons == null)
                return;
            _balloons.Clear();
            foreach (XmlNode node in balloons.ChildNodes)
            {
                if (node is XmlElement)
                    _balloons.Add(BalloonShape.Load((XmlElement)node));
            }
        }
    }
}
