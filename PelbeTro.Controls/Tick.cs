using System.Collections.Generic;
using System.Windows;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A guide set on a ruler: its place along the ruler and the elements snapped to it, which move
    /// with it when it is dragged.
    /// </summary>
    public class Tick
    {
        private double _value;
        private List<UIElement> _attachedElements = new List<UIElement>();

        /// <summary>
        /// Creates a guide at <paramref name="value"/> along the ruler.
        /// </summary>
        public Tick(double value)
        {
            _value = value;
        }

        /// <summary>
        /// Gets or sets the place of the guide along the ruler, in device independent units.
        /// </summary>
        public double Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Gets the elements whose edge lies on this guide.
        /// </summary>
        public List<UIElement> AttachedElements
        {
            get { return _attachedElements; }
        }
    }
}
