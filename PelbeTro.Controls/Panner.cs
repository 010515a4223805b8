using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeTro.Controls
{
    /// <summary>
    /// A drag handle that stays in place: while it is dragged, each DragDelta carries the mouse move
    /// since the previous DragDelta (not since the drag started), so a handler can add it to a
    /// value. The value boxes use it as their drag handle.
    /// </summary>
    public class Panner : Thumb
    {
        private Point _last;

        static Panner()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Panner), new FrameworkPropertyMetadata(typeof(Panner)));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _last = e.GetPosition(this);
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!IsDragging)
                return;
            Point point = e.GetPosition(this);
            if (point != _last)
            {
                RaiseEvent(new DragDeltaEventArgs(point.X - _last.X, point.Y - _last.Y));
                _last = point;
            }
        }
    }
}
