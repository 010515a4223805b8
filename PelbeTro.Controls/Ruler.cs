using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Ruler that holds guides (<see cref="Tick"/>), drawn across the content by
    /// <see cref="RulersAdorner"/>, which the user drags along the ruler, and that marks where the
    /// pointer is over the content.
    /// </summary>
    public class Ruler : RulerBase
    {
        private List<Tick> _children = new List<Tick>();
        private Tick _currentTick;
        private double _pointer = double.NaN;
        private Adorner _rulersAdorner;

        /// <summary>
        /// Raised when the user grabs a guide; OldValue and NewValue are its place.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> DragStart;

        /// <summary>
        /// Raised as the user drags a guide, from its former place (OldValue) to its new one
        /// (NewValue).
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> DragDelta;

        /// <summary>
        /// Gets the guides of the ruler.
        /// </summary>
        public List<Tick> Children
        {
            get { return _children; }
        }

        /// <summary>
        /// Gets the guide the user grabbed last, or null.
        /// </summary>
        public Tick CurrentTick
        {
            get { return _currentTick; }
        }

        /// <summary>
        /// Gets the adorner that draws the guides across the content, or null without content.
        /// </summary>
        public Adorner RulersAdorner
        {
            get { return _rulersAdorner; }
        }

        /// <summary>
        /// Adds a guide at value, in device independent units of the content.
        /// </summary>
        public void AddTick(double value)
        {
            _children.Add(new Tick(value));
            Refresh();
        }

        /// <summary>
        /// Adds the given guides, such as those a page saved.
        /// </summary>
        public void AddTicks(List<Tick> ticks)
        {
            _children.AddRange(ticks);
            Refresh();
        }

        /// <summary>
        /// Removes every guide.
        /// </summary>
        public void ClearTicks()
        {
            _children.Clear();
            _currentTick = null;
            Refresh();
        }

        /// <summary>
        /// Marks on the ruler where the pointer is over the content; hand it the MouseMove events
        /// of the element over the content.
        /// </summary>
        public void RulerAdorner_MouseMove(object sender, MouseEventArgs e)
        {
            if (Target != null)
            {
                _pointer = Along(e.GetPosition(Target));
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Moves the guides' adorner to the new content.
        /// </summary>
        protected override void OnTargetChanged(UIElement oldTarget, UIElement newTarget)
        {
            if (_rulersAdorner != null)
            {
                AdornerLayer oldLayer = VisualTreeHelper.GetParent(_rulersAdorner) as AdornerLayer;
                if (oldLayer != null)
                    oldLayer.Remove(_rulersAdorner);
                _rulersAdorner = null;
            }
            AdornerLayer layer = newTarget != null ? AdornerLayer.GetAdornerLayer(newTarget) : null;
            if (layer != null)
            {
                _rulersAdorner = new GuidesAdorner(this, newTarget);
                layer.Add(_rulersAdorner);
            }
        }

        /// <summary>
        /// Grabs the guide within 4 pixels of the pointer, if any.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            double position = Along(e.GetPosition(this));
            foreach (Tick tick in _children)
            {
                if (System.Math.Abs(ToRuler(tick.Value) - position) <= 4d)
                {
                    _currentTick = tick;
                    CaptureMouse();
                    e.Handled = true;
                    if (DragStart != null)
                        DragStart(this, new RoutedPropertyChangedEventArgs<double>(tick.Value, tick.Value));
                    Refresh();
                    break;
                }
            }
        }

        /// <summary>
        /// Moves the grabbed guide with the pointer.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured && _currentTick != null)
            {
                double oldValue = _currentTick.Value;
                _currentTick.Value = FromRuler(Along(e.GetPosition(this)));
                Refresh();
                if (DragDelta != null)
                    DragDelta(this, new RoutedPropertyChangedEventArgs<double>(oldValue, _currentTick.Value));
            }
        }

        /// <summary>
        /// Lets the guide go.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Draws the graduations, then the guides and the pointer's place.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double thickness = Orientation == Orientation.Horizontal ? ActualHeight : ActualWidth;
            foreach (Tick tick in _children)
            {
                dc.DrawRectangle(tick == _currentTick ? Brushes.Blue : Brushes.DeepSkyBlue, null, Span(ToRuler(tick.Value) - 1d, 3d, 0d, thickness));
            }
            if (!double.IsNaN(_pointer))
                dc.DrawRectangle(Brushes.Red, null, Span(ToRuler(_pointer), 1d, 0d, thickness));
        }

        private void Refresh()
        {
            InvalidateVisual();
            if (_rulersAdorner != null)
                _rulersAdorner.InvalidateVisual();
        }

        /// <summary>
        /// Draws a ruler's guides as lines across the content it adorns.
        /// </summary>
        private class GuidesAdorner : Adorner
        {
            private Ruler _ruler;

            public GuidesAdorner(Ruler ruler, UIElement adornedElement)
                : base(adornedElement)
            {
                _ruler = ruler;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc)
            {
                Size size = AdornedElement.RenderSize;
                bool horizontal = _ruler.Orientation == Orientation.Horizontal;
                // One screen pixel wide whatever the zoom.
                double width = 1d / System.Math.Abs(_ruler.ScaleFactor);
                foreach (Tick tick in _ruler._children)
                {
                    Pen pen = new Pen(tick == _ruler._currentTick ? Brushes.Blue : Brushes.DeepSkyBlue, width);
                    if (horizontal)
                        dc.DrawLine(pen, new Point(tick.Value, 0d), new Point(tick.Value, size.Height));
                    else
                        dc.DrawLine(pen, new Point(0d, tick.Value), new Point(size.Width, tick.Value));
                }
            }
        }
    }
}
