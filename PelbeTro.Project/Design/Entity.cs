using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using PelbeTro.Design.Core;
using PelbeTro.Photos;
using PelbeTro.Plugin;
using PelbeTro.Project.Design.Entities;

namespace PelbeTro.Design
{
    /// <summary>
    /// An element of a page. <see cref="Position"/> is its centre in its parent's space; it is
    /// scaled by <see cref="ScaleX"/> and <see cref="ScaleY"/>, then turned by
    /// <see cref="Rotation"/> (degrees) about that centre, then moved by <see cref="Model"/>, the
    /// pose an animation gives it. Its children are drawn in its own space, (0,0) being its top
    /// left corner and (Width,Height) its bottom right one, the last child in front.
    /// </summary>
    [ContentProperty("Children")]
    public class Entity : FrameworkElement
    {
        #region Fields

        private static bool s_serializePhotoAsReference;
        private static string s_exportPath;
        private static Dictionary<Type, Dictionary<DependencyProperty, object>> s_defaultValues = new Dictionary<Type, Dictionary<DependencyProperty, object>>();
        private static Dictionary<Type, List<DependencyProperty>> s_arguments = new Dictionary<Type, List<DependencyProperty>>();
        private static readonly Uri s_entityPartUri = new Uri("/Entity.xml", UriKind.Relative);

        private EntityCollection _children;
        private Matrix _model = Matrix.Identity;

        #endregion

        #region Dependency properties

        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(Point), typeof(Entity), new FrameworkPropertyMetadata(new Point(), OnTransformChanged));

        public static readonly DependencyProperty RotationProperty =
            DependencyProperty.Register("Rotation", typeof(double), typeof(Entity), new FrameworkPropertyMetadata(0.0, OnTransformChanged));

        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(Entity), new FrameworkPropertyMetadata(1.0, OnTransformChanged));

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(Entity), new FrameworkPropertyMetadata(1.0, OnTransformChanged));

        public static readonly DependencyProperty EditOpacityProperty =
            DependencyProperty.Register("EditOpacity", typeof(double), typeof(Entity), new FrameworkPropertyMetadata(1.0, OnEditOpacityChanged));

        [Argument(Name = "name_background", Category = "category_Appearance", ControlType = "BrushBox")]
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(Entity), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly new DependencyProperty NameProperty =
            DependencyProperty.Register("Name", typeof(string), typeof(Entity), new FrameworkPropertyMetadata(string.Empty));

        public static readonly DependencyProperty PhotoProperty =
            DependencyProperty.Register("Photo", typeof(Photo), typeof(Entity), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPhotoChanged));

        #endregion

        /// <summary>
        /// Creates an entity with the values last kept by <see cref="UpdateDefaultValues"/> for its
        /// type.
        /// </summary>
        public Entity()
        {
            _children = new EntityCollection(this);
            Dictionary<DependencyProperty, object> values;
            if (s_defaultValues.TryGetValue(GetType(), out values))
            {
                foreach (KeyValuePair<DependencyProperty, object> pair in values)
                {
                    Freezable freezable = pair.Value as Freezable;
                    SetValue(pair.Key, (freezable != null && !freezable.IsFrozen) ? freezable.Clone() : pair.Value);
                }
            }
        }

        #region Static properties

        /// <summary>
        /// Gets or sets whether pictures are saved as the path of their file rather than their
        /// content.
        /// </summary>
        public static bool SerializePhotoAsReference
        {
            get { return s_serializePhotoAsReference; }
            set { s_serializePhotoAsReference = value; }
        }

        /// <summary>
        /// Gets or sets the folder of the document being exported or loaded, in which the files
        /// that entities refer to are copied or looked for; null otherwise.
        /// </summary>
        public static string ExportPath
        {
            get { return s_exportPath; }
            set { s_exportPath = value; }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the centre of the entity in its parent's space.
        /// </summary>
        public Point Position
        {
            get { return (Point)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the angle, in degrees clockwise, the entity is turned by about its centre.
        /// </summary>
        public double Rotation
        {
            get { return (double)GetValue(RotationProperty); }
            set { SetValue(RotationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the horizontal scale of the entity about its centre.
        /// </summary>
        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        /// <summary>
        /// Gets or sets the vertical scale of the entity about its centre.
        /// </summary>
        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        /// <summary>
        /// Gets or sets the opacity the user gave the entity. Setting it sets
        /// <see cref="UIElement.Opacity"/>, which an animation then changes frame by frame.
        /// </summary>
        public double EditOpacity
        {
            get { return (double)GetValue(EditOpacityProperty); }
            set { SetValue(EditOpacityProperty, value); }
        }

        /// <summary>
        /// Gets or sets the brush the entity's outline is filled with, or null.
        /// </summary>
        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the name the user gives the entity, kept as typed: unlike
        /// FrameworkElement.Name, it need not be an identifier. A binding to "Name" finds this
        /// property before FrameworkElement's; XamlWriter leaves it out, as XAML would register
        /// it as an identifier.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        /// <summary>
        /// Gets or sets the picture shown in the entity's outline, over its background, or null.
        /// </summary>
        public Photo Photo
        {
            get { return (Photo)GetValue(PhotoProperty); }
            set { SetValue(PhotoProperty, value); }
        }

        /// <summary>
        /// Gets or sets the transform an animation adds, in the parent's space, after the entity's
        /// own placement; identity while editing.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Matrix Model
        {
            get { return _model; }
            set
            {
                _model = value;
                UpdateTransform();
            }
        }

        /// <summary>
        /// Gets the children of the entity.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public EntityCollection Children
        {
            get { return _children; }
        }

        /// <summary>
        /// Gets the entity that holds this one, or null.
        /// </summary>
        public Entity ParentEntity
        {
            get { return Parent as Entity; }
        }

        /// <summary>
        /// Gets the outline of the entity in its parent's space, with every transform applied.
        /// </summary>
        public Geometry VisualGeometry
        {
            get
            {
                GeometryGroup geometry = new GeometryGroup();
                geometry.Children.Add(GetOutline());
                geometry.Transform = new MatrixTransform(GetParentMatrix());
                return geometry;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns whether <paramref name="point"/>, in the parent's space, lies inside the entity.
        /// </summary>
        public bool HitTest(Point point)
        {
            return VisualGeometry.FillContains(point);
        }

        /// <summary>
        /// Returns a copy of the entity and its children, made by saving it and loading it again.
        /// </summary>
        public object Clone()
        {
            using (MemoryStream stream = new MemoryStream())
            using (Package package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
            {
                XmlElement element = new XmlDocument().CreateElement(GetType().Name);
                Save(package, element);
                return Create(package, element);
            }
        }

        /// <summary>
        /// Keeps the current values of the properties the user edits (those marked with an
        /// ArgumentAttribute) as the values new entities of this type start with.
        /// </summary>
        public void UpdateDefaultValues()
        {
            Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
            foreach (DependencyProperty property in GetArguments(GetType()))
                values[property] = GetValue(property);
            s_defaultValues[GetType()] = values;
        }

        /// <summary>
        /// Starts a XAML load: the values kept for the entity's type give way, so that it gets
        /// exactly the values read.
        /// </summary>
        public override void BeginInit()
        {
            base.BeginInit();
            ClearDefaultValues();
        }

        /// <summary>
        /// Clears the values the constructor took from the type's kept values; an entity read back
        /// gets only its saved ones.
        /// </summary>
        private void ClearDefaultValues()
        {
            Dictionary<DependencyProperty, object> values;
            if (s_defaultValues.TryGetValue(GetType(), out values))
            {
                foreach (DependencyProperty property in values.Keys)
                    ClearValue(property);
            }
        }

        /// <summary>
        /// Returns the properties of <paramref name="type"/> that the user edits: those whose
        /// field is marked with an ArgumentAttribute.
        /// </summary>
        private static List<DependencyProperty> GetArguments(Type type)
        {
            List<DependencyProperty> properties;
            if (s_arguments.TryGetValue(type, out properties))
                return properties;
            properties = new List<DependencyProperty>();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy))
            {
                DependencyProperty property = field.GetValue(null) as DependencyProperty;
                if (property == null || property.ReadOnly)
                    continue;
                foreach (object attribute in field.GetCustomAttributes(true))
                {
                    if (attribute.GetType().Name == "ArgumentAttribute")
                    {
                        properties.Add(property);
                        break;
                    }
                }
            }
            s_arguments[type] = properties;
            return properties;
        }

        /// <summary>
        /// Returns the outline of the entity in its own space; by default its rectangle.
        /// </summary>
        protected virtual Geometry GetOutline()
        {
            return new RectangleGeometry(new Rect(0.0, 0.0, GetSize(Width), GetSize(Height)));
        }

        /// <summary>
        /// Returns the transform from the entity's space to its parent's one; identity when it has
        /// no parent entity.
        /// </summary>
        internal Matrix GetParentMatrix()
        {
            Matrix matrix = Matrix.Identity;
            if (ParentEntity == null)
                return matrix;
            matrix.Translate(-GetSize(Width) * 0.5, -GetSize(Height) * 0.5);
            matrix.Scale(ScaleX, ScaleY);
            matrix.Rotate(Rotation);
            matrix.Translate(Position.X, Position.Y);
            matrix.Append(_model);
            return matrix;
        }

        /// <summary>
        /// Places the entity in its parent entity from its position, scale, rotation and model.
        /// An entity outside any entity, such as a page, is left where its host puts it.
        /// </summary>
        internal void UpdateTransform()
        {
            if (ParentEntity != null)
                SetCurrentValue(RenderTransformProperty, new MatrixTransform(GetParentMatrix()));
        }

        private static double GetSize(double value)
        {
            return double.IsNaN(value) ? 0.0 : value;
        }

        private static void OnTransformChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Entity)d).UpdateTransform();
        }

        private static void OnPhotoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Entity entity = (Entity)d;
            if (e.OldValue != null)
                ((Photo)e.OldValue).ImageChanged -= entity.Photo_ImageChanged;
            if (e.NewValue != null)
                ((Photo)e.NewValue).ImageChanged += entity.Photo_ImageChanged;
        }

        private void Photo_ImageChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        private static void OnEditOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Entity)d).Opacity = (double)e.NewValue;
        }

        /// <summary>
        /// Places the entity again when its size changes, as its centre is its position. A change
        /// of a property the user edits (such as from the properties panel) of an entity on a page
        /// is a step of the page's undo history; callers that make such changes within a step of
        /// their own turn the undo manager off. A selected entity's step holds the property of
        /// every selected entity that has it: the panel changes them one after the other, the
        /// others are not changed yet, and their changes merge with this step, so that one change
        /// of the selection is one step.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == WidthProperty || e.Property == HeightProperty)
                UpdateTransform();
            else if (ParentEntity != null && GetArguments(GetType()).Contains(e.Property))
            {
                Scene scene = Scene.GetScene(this);
                if (scene == null)
                    return;
                Entity[] items = new Entity[] { this };
                if (scene.SelectedItems.Contains(this))
                    items = scene.SelectedItems.FindAll(delegate(Entity item) { return GetArguments(item.GetType()).Contains(e.Property); }).ToArray();
                EntitiesAction action = new EntitiesAction(items, new DependencyProperty[] { e.Property }, e.Property.Name);
                action.SetOldValue(this, e.OldValue);
                action.IsRepeated = true;
                scene.UndoManager.Register(action);
            }
        }

        /// <summary>
        /// Fills the entity's outline with its background, then with its photo, which covers the
        /// outline's bounds keeping its proportions.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            Brush background = Background;
            if (background != null)
                drawingContext.DrawGeometry(background, null, GetOutline());
            Photo photo = Photo;
            if (photo != null && photo.Image != null)
            {
                ImageBrush brush = new ImageBrush(photo.Image);
                brush.Stretch = Stretch.UniformToFill;
                drawingContext.DrawGeometry(brush, null, GetOutline());
            }
        }

        #endregion

        #region Children

        /// <summary>
        /// Makes <paramref name="child"/>, just added to <see cref="Children"/>, a child of this
        /// entity.
        /// </summary>
        internal void AttachChild(Entity child)
        {
            AddLogicalChild(child);
            AddVisualChild(child);
            child.UpdateTransform();
            InvalidateMeasure();
        }

        /// <summary>
        /// Detaches <paramref name="child"/>, just removed from <see cref="Children"/>, and
        /// unselects it.
        /// </summary>
        internal void DetachChild(Entity child)
        {
            RemoveVisualChild(child);
            RemoveLogicalChild(child);
            InvalidateMeasure();
            Scene scene = Scene.GetScene(this);
            if (scene != null)
                scene.Deselect(child);
        }

        /// <summary>
        /// Puts <paramref name="child"/> back in the visual tree after its place in
        /// <see cref="Children"/> changed, so that it is drawn in its new order.
        /// </summary>
        internal void ReorderChild(Entity child)
        {
            RemoveVisualChild(child);
            AddVisualChild(child);
        }

        protected override int VisualChildrenCount
        {
            get { return _children.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _children[index];
        }

        protected override IEnumerator LogicalChildren
        {
            get { return _children.GetEnumerator(); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            foreach (Entity child in _children)
                child.Measure(infinite);
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (Entity child in _children)
                child.Arrange(new Rect(child.DesiredSize));
            return finalSize;
        }

        #endregion

        #region Saving / Loading

        /// <summary>
        /// Writes the entity into <paramref name="element"/>: its type and properties as
        /// attributes, its children as elements of a "Children" element. Subclasses add their own
        /// properties after calling this; they may add parts to <paramref name="package"/>.
        /// </summary>
        public virtual void Save(Package package, XmlElement element)
        {
            Type type = GetType();
            element.SetAttribute("Type", type.FullName + ", " + type.Assembly.GetName().Name);
            element.SetAttribute("Name", Name);
            element.SetAttribute("Position", Position.ToString(CultureInfo.InvariantCulture));
            EntityXml.SetDouble(element, "Width", Width);
            EntityXml.SetDouble(element, "Height", Height);
            EntityXml.SetDouble(element, "Rotation", Rotation);
            EntityXml.SetDouble(element, "ScaleX", ScaleX);
            EntityXml.SetDouble(element, "ScaleY", ScaleY);
            EntityXml.SetDouble(element, "EditOpacity", EditOpacity);
            if (Background != null)
                element.SetAttribute("Background", XamlWriter.Save(Background));
            if ((bool)GetValue(ContainerEntity.IsLockedProperty))
                element.SetAttribute("IsLocked", bool.TrueString);
            if (Photo != null)
            {
                XmlElement photo = element.OwnerDocument.CreateElement("Photo");
                Photo.Save(package, photo);
                element.AppendChild(photo);
            }

            if (_children.Count > 0)
            {
                XmlElement children = element.OwnerDocument.CreateElement("Children");
                foreach (Entity child in _children)
                {
                    XmlElement childElement = element.OwnerDocument.CreateElement(child.GetType().Name);
                    child.Save(package, childElement);
                    children.AppendChild(childElement);
                }
                element.AppendChild(children);
            }
        }

        /// <summary>
        /// Reads what <see cref="Save(Package, XmlElement)"/> wrote; a missing attribute leaves its
        /// property as it is.
        /// </summary>
        public virtual void Load(Package package, XmlElement element)
        {
            if (element.HasAttribute("Name"))
                Name = element.GetAttribute("Name");
            if (element.HasAttribute("Position"))
                Position = Point.Parse(element.GetAttribute("Position"));
            Width = EntityXml.GetDouble(element, "Width", Width);
            Height = EntityXml.GetDouble(element, "Height", Height);
            Rotation = EntityXml.GetDouble(element, "Rotation", Rotation);
            ScaleX = EntityXml.GetDouble(element, "ScaleX", ScaleX);
            ScaleY = EntityXml.GetDouble(element, "ScaleY", ScaleY);
            EditOpacity = EntityXml.GetDouble(element, "EditOpacity", EditOpacity);
            if (element.HasAttribute("Background"))
                Background = (Brush)XamlReader.Parse(element.GetAttribute("Background"));
            if (element.HasAttribute("IsLocked"))
                SetValue(ContainerEntity.IsLockedProperty, bool.Parse(element.GetAttribute("IsLocked")));
            if (element["Photo"] != null)
                Photo = Photo.Load(package, element["Photo"]);

            XmlElement children = element["Children"];
            if (children != null)
            {
                foreach (XmlNode node in children.ChildNodes)
                {
                    if (node is XmlElement)
                        _children.Add(Create(package, (XmlElement)node));
                }
            }
        }

        /// <summary>
        /// Saves the entity alone into the package file <paramref name="filename"/>, which
        /// <see cref="Load(string)"/> reads back.
        /// </summary>
        public void Save(string filename)
        {
            using (Package package = Package.Open(filename, FileMode.Create))
            {
                XmlDocument document = new XmlDocument();
                XmlElement element = document.CreateElement(GetType().Name);
                document.AppendChild(element);
                Save(package, element);
                PackagePart part = package.CreatePart(s_entityPartUri, "text/xml", CompressionOption.Maximum);
                using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
                    document.Save(stream);
            }
        }

        /// <summary>
        /// Returns the entity that <see cref="Save(string)"/> wrote into <paramref name="filename"/>.
        /// </summary>
        public static Entity Load(string filename)
        {
            using (Package package = Package.Open(filename, FileMode.Open, FileAccess.Read))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                using (Stream stream = package.GetPart(s_entityPartUri).GetStream(FileMode.Open, FileAccess.Read))
                    document.Load(stream);
                return Create(package, document.DocumentElement);
            }
        }

        /// <summary>
        /// Creates an entity of the type that <paramref name="element"/> names and loads it.
        /// </summary>
        internal static Entity Create(Package package, XmlElement element)
        {
            Type type = Type.GetType(element.GetAttribute("Type"), true);
            Entity entity = (Entity)Activator.CreateInstance(type);
            entity.ClearDefaultValues();
            entity.Load(package, element);
            return entity;
        }

        #endregion
    }
}
