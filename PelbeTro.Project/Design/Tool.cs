using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeTro.Design
{
    /// <summary>
    /// An adorner the user works with on the artboard: the artboard hands the mouse and keyboard
    /// input to the tool that <see cref="ToolManager.ActiveTool"/> names. Its coordinates are those
    /// of the adorned element. A tool that is in no adorner layer when it is activated is put in
    /// the layer of its adorned element, and taken out again when it is deactivated.
    /// </summary>
    public class Tool : Adorner
    {
        private Cursor _defaultCursor;
        private bool _isAttachedByManager;

        /// <summary>
        /// Raised after the tool was deactivated.
        /// </summary>
        public event RoutedEventHandler Deactivated;

        /// <summary>
        /// Creates a tool working on <paramref name="adornedElement"/>.
        /// </summary>
        public Tool(UIElement adornedElement)
            : base(adornedElement)
        {
            Focusable = true;
            FocusVisualStyle = null;
        }

        /// <summary>
        /// Gets or sets the cursor the artboard shows while the tool is active, or null.
        /// </summary>
        public Cursor DefaultCursor
        {
            get { return _defaultCursor; }
            set { _defaultCursor = value; }
        }

        /// <summary>
        /// Called when the tool becomes the active one; returns false to refuse, in which case the
        /// default tool is activated instead.
        /// </summary>
        public virtual bool OnActivate()
        {
            return true;
        }

        /// <summary>
        /// Called when the tool stops being the active one.
        /// </summary>
        public virtual void OnDeactivate()
        {
        }

        /// <summary>
        /// Returns the length, in units of the adorned element, of one device independent pixel on
        /// the screen, so that handles and lines keep their size at any zoom.
        /// </summary>
        protected double GetScale()
        {
            PresentationSource source = PresentationSource.FromVisual(AdornedElement);
            if (source == null || source.RootVisual == null)
                return 1.0;
            Transform transform = AdornedElement.TransformToAncestor(source.RootVisual) as Transform;
            if (transform == null)
                return 1.0;
            double determinant = System.Math.Abs(transform.Value.Determinant);
            return determinant > 0.0 ? 1.0 / System.Math.Sqrt(determinant) : 1.0;
        }

        /// <summary>
        /// Puts the tool in the adorner layer of its adorned element if it is in none.
        /// </summary>
        internal void Attach()
        {
            if (VisualTreeHelper.GetParent(this) != null)
                return;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(AdornedElement);
            if (layer != null)
            {
                layer.Add(this);
                _isAttachedByManager = true;
            }
        }

        /// <summary>
        /// Takes the tool out of the layer <see cref="Attach"/> put it in, and raises
        /// <see cref="Deactivated"/>.
        /// </summary>
        internal void Detach()
        {
            if (_isAttachedByManager)
            {
                AdornerLayer layer = VisualTreeHelper.GetParent(this) as AdornerLayer;
                if (layer != null)
                    layer.Remove(this);
                _isAttachedByManager = false;
            }
            if (Deactivated != null)
                Deactivated(this, new RoutedEventArgs());
        }
    }
}
