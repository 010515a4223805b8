using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PelbeTro.Controls;

namespace PelbeTro.Design
{
    /// <summary>
    /// The surface a page is edited on: it shows its content zoomed, panned and turned in the
    /// <see cref="ZoomContentPresenter"/> of its template (PART_ZoomContentPresenter, in an adorner
    /// decorator), with rulers (PART_HorizontalRuler, PART_VerticalRuler), a grid and the margins
    /// (<see cref="GridAdorner"/>). Over everything lies <see cref="ArtboardAdorner"/>, which
    /// receives the mouse and keyboard input that derived classes hand to the active tool;
    /// <see cref="AddAdorner"/> keeps it on top.
    /// </summary>
    public class Artboard2 : ZoomViewer
    {
        /// <summary>
        /// Identifies the <see cref="IsGridVisible"/> property.
        /// </summary>
        public static readonly DependencyProperty IsGridVisibleProperty = DependencyProperty.Register(
            "IsGridVisible", typeof(bool), typeof(Artboard2), new FrameworkPropertyMetadata(false, OnVisibilityChanged));

        /// <summary>
        /// Identifies the <see cref="IsMarginVisible"/> property.
        /// </summary>
        public static readonly DependencyProperty IsMarginVisibleProperty = DependencyProperty.Register(
            "IsMarginVisible", typeof(bool), typeof(Artboard2), new FrameworkPropertyMetadata(true, OnVisibilityChanged));

        /// <summary>
        /// Identifies the <see cref="IsRulerVisible"/> property.
        /// </summary>
        public static readonly DependencyProperty IsRulerVisibleProperty = DependencyProperty.Register(
            "IsRulerVisible", typeof(bool), typeof(Artboard2), new FrameworkPropertyMetadata(true, OnVisibilityChanged));

        /// <summary>
        /// Identifies the <see cref="LayoutChanged"/> event.
        /// </summary>
        public static readonly RoutedEvent LayoutChangedEvent = EventManager.RegisterRoutedEvent(
            "LayoutChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Artboard2));

        private AdornerLayer _adornerLayer;
        private Adorner _artboardAdorner;
        private GridAdorner _gridAdorner;
        private Ruler _horizontalRuler;
        private Ruler _verticalRuler;
        private Matrix _pageMatrix;
        private Size _viewport;

        static Artboard2()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Artboard2), new FrameworkPropertyMetadata(typeof(Artboard2)));
        }

        /// <summary>
        /// Creates an empty artboard.
        /// </summary>
        public Artboard2()
        {
            LayoutUpdated += Artboard2_LayoutUpdated;
        }

        /// <summary>
        /// Raised when the place, zoom or turn of the page in the view, or the view's size,
        /// changed.
        /// </summary>
        public event RoutedEventHandler LayoutChanged
        {
            add { AddHandler(LayoutChangedEvent, value); }
            remove { RemoveHandler(LayoutChangedEvent, value); }
        }

        /// <summary>
        /// Gets or sets whether the grid is shown.
        /// </summary>
        public bool IsGridVisible
        {
            get { return (bool)GetValue(IsGridVisibleProperty); }
            set { SetValue(IsGridVisibleProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the margins are shown.
        /// </summary>
        public bool IsMarginVisible
        {
            get { return (bool)GetValue(IsMarginVisibleProperty); }
            set { SetValue(IsMarginVisibleProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the rulers are shown.
        /// </summary>
        public bool IsRulerVisible
        {
            get { return (bool)GetValue(IsRulerVisibleProperty); }
            set { SetValue(IsRulerVisibleProperty, value); }
        }

        /// <summary>
        /// Gets the layer of the adorners over the page, or null before the template is applied.
        /// </summary>
        public AdornerLayer AdornerLayer
        {
            get { return _adornerLayer; }
        }

        /// <summary>
        /// Gets the transparent adorner over the whole view that receives the user's input.
        /// </summary>
        public Adorner ArtboardAdorner
        {
            get { return _artboardAdorner; }
        }

        /// <summary>
        /// Gets the adorner that draws the grid and the margins.
        /// </summary>
        public GridAdorner GridAdorner
        {
            get { return _gridAdorner; }
        }

        /// <summary>
        /// Gets the ruler above the view, or null.
        /// </summary>
        public Ruler HorizontalRuler
        {
            get { return _horizontalRuler; }
        }

        /// <summary>
        /// Gets the ruler left of the view, or null.
        /// </summary>
        public Ruler VerticalRuler
        {
            get { return _verticalRuler; }
        }

        /// <summary>
        /// Adds <paramref name="adorner"/> to <see cref="AdornerLayer"/>, under
        /// <see cref="ArtboardAdorner"/>.
        /// </summary>
        public void AddAdorner(Adorner adorner)
        {
            if (_adornerLayer == null || adorner == null)
                return;
            if (_artboardAdorner != null)
                _adornerLayer.Remove(_artboardAdorner);
            _adornerLayer.Add(adorner);
            if (_artboardAdorner != null)
                _adornerLayer.Add(_artboardAdorner);
        }

        /// <summary>
        /// Finds the parts of the template and puts the grid and the input adorner over the view.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _horizontalRuler = GetTemplateChild("PART_HorizontalRuler") as Ruler;
            _verticalRuler = GetTemplateChild("PART_VerticalRuler") as Ruler;
            UpdateRulers();
            ZoomContentPresenter presenter = ZoomContentPresenter;
            _adornerLayer = presenter != null ? AdornerLayer.GetAdornerLayer(presenter) : null;
            if (_adornerLayer != null)
            {
                _gridAdorner = new GridAdorner(presenter);
                _gridAdorner.HideGrid = !IsGridVisible;
                _gridAdorner.HideMargins = !IsMarginVisible;
                _adornerLayer.Add(_gridAdorner);
                _artboardAdorner = new InputAdorner(presenter);
                _adornerLayer.Add(_artboardAdorner);
            }
        }

        /// <summary>
        /// Applies the template first, so that derived classes find the adorner layer when they
        /// attach their adorners to the new content.
        /// </summary>
        protected override void OnChildChanged(object oldContent, object newContent)
        {
            ApplyTemplate();
            base.OnChildChanged(oldContent, newContent);
        }

        /// <summary>
        /// Shows or hides the grid.
        /// </summary>
        protected virtual void OnIsGridVisibleChanged(bool oldValue, bool newValue)
        {
            if (_gridAdorner != null)
                _gridAdorner.HideGrid = !newValue;
        }

        /// <summary>
        /// Shows or hides the margins.
        /// </summary>
        protected virtual void OnIsMarginVisibleChanged(bool oldValue, bool newValue)
        {
            if (_gridAdorner != null)
                _gridAdorner.HideMargins = !newValue;
        }

        /// <summary>
        /// Shows or hides the rulers.
        /// </summary>
        protected virtual void OnIsRulerVisibleChanged(bool oldValue, bool newValue)
        {
            UpdateRulers();
        }

        private static void OnVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Artboard2 artboard = (Artboard2)d;
            bool oldValue = (bool)e.OldValue;
            bool newValue = (bool)e.NewValue;
            if (e.Property == IsGridVisibleProperty)
                artboard.OnIsGridVisibleChanged(oldValue, newValue);
            else if (e.Property == IsMarginVisibleProperty)
                artboard.OnIsMarginVisibleChanged(oldValue, newValue);
            else
                artboard.OnIsRulerVisibleChanged(oldValue, newValue);
        }

        private void UpdateRulers()
        {
            Visibility visibility = IsRulerVisible ? Visibility.Visible : Visibility.Collapsed;
            if (_horizontalRuler != null)
                _horizontalRuler.Visibility = visibility;
            if (_verticalRuler != null)
                _verticalRuler.Visibility = visibility;
        }

        /// <summary>
        /// After each layout pass, redraws the grid and raises LayoutChanged if the page moved in
        /// the view or the view was resized.
        /// </summary>
        private void Artboard2_LayoutUpdated(object sender, EventArgs e)
        {
            if (_gridAdorner == null)
                return;
            Transform transform = _gridAdorner.GetPageTransform();
            Matrix matrix = transform != null ? transform.Value : Matrix.Identity;
            Size viewport = _gridAdorner.AdornedElement.RenderSize;
            if (matrix != _pageMatrix || viewport != _viewport)
            {
                _pageMatrix = matrix;
                _viewport = viewport;
                _gridAdorner.InvalidateVisual();
                RaiseEvent(new RoutedEventArgs(LayoutChangedEvent, this));
            }
        }

        /// <summary>
        /// A transparent adorner over the whole view, hit by every press on it.
        /// </summary>
        private class InputAdorner : Adorner
        {
            public InputAdorner(UIElement adornedElement)
                : base(adornedElement)
            {
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            }
        }
    }
}
