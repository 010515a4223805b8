using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTro.Controls;

namespace PelbeTro.Project.Design.Animation.Controls
{
    /// <summary>
    /// A strip of frames, from <see cref="FirstFrame"/> to <see cref="LastFrame"/> of the frames 0 to
    /// <see cref="TotalFrames"/>, under a ruler of frame numbers or seconds and with a cursor at
    /// <see cref="CurrentFrame"/>. A click or a drag on the ruler moves the cursor, the mouse wheel
    /// zooms around the pointer, and <see cref="IsPlaying"/> plays the frames at
    /// <see cref="Animation.FramesPerSecond"/>, from the start again after the last, until it is
    /// cleared (a pause, where the cursor is) or <see cref="Stop"/> (back to frame 0).
    /// </summary>
    public class TimelineBase : FrameworkElement
    {
        /// <summary>Height of the ruler at the top.</summary>
        protected const double RulerHeight = 20;

        private static readonly Brush s_background = CreateBrush(0x2D);
        private static readonly Brush s_rulerBackground = CreateBrush(0x46);
        private static readonly Pen s_tickPen = new Pen(Brushes.Gray, 1);

        private Brush _cursorBrush = Brushes.Red;
        private DispatcherTimer _timer;
        private Stopwatch _clock;
        private int _playStart;
        private bool _scrubbing;

        private static Brush CreateBrush(byte gray)
        {
            Brush brush = new SolidColorBrush(Color.FromRgb(gray, gray, gray));
            brush.Freeze();
            return brush;
        }

        #region Dependency properties

        /// <summary>Identifies the <see cref="FirstFrame"/> property.</summary>
        public static readonly DependencyProperty FirstFrameProperty = RegisterFrame("FirstFrame");
        /// <summary>Identifies the <see cref="LastFrame"/> property.</summary>
        public static readonly DependencyProperty LastFrameProperty = RegisterFrame("LastFrame");
        /// <summary>Identifies the <see cref="CurrentFrame"/> property.</summary>
        public static readonly DependencyProperty CurrentFrameProperty = RegisterFrame("CurrentFrame");
        /// <summary>Identifies the <see cref="TotalFrames"/> property.</summary>
        public static readonly DependencyProperty TotalFramesProperty = RegisterFrame("TotalFrames");
        /// <summary>Identifies the <see cref="IsPlaying"/> property.</summary>
        public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register("IsPlaying", typeof(bool), typeof(TimelineBase),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsPlayingChanged));
        /// <summary>Identifies the <see cref="TimeFormat"/> property.</summary>
        public static readonly DependencyProperty TimeFormatProperty = DependencyProperty.Register("TimeFormat", typeof(TimeFormat), typeof(TimelineBase),
            new FrameworkPropertyMetadata(TimeFormat.Frames, FrameworkPropertyMetadataOptions.AffectsRender));

        private static DependencyProperty RegisterFrame(string name)
        {
            return DependencyProperty.Register(name, typeof(int), typeof(TimelineBase),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnFrameChanged));
        }

        private static void OnFrameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelineBase timeline = (TimelineBase)d;
            RoutedPropertyChangedEventHandler<int> handler = timeline.TotalFramesChanged;
            if (e.Property == FirstFrameProperty)
                handler = timeline.FirstFrameChanged;
            else if (e.Property == LastFrameProperty)
                handler = timeline.LastFrameChanged;
            else if (e.Property == CurrentFrameProperty)
                handler = timeline.CurrentFrameChanged;
            else if (timeline.LastFrame <= timeline.FirstFrame || timeline.LastFrame == (int)e.OldValue)
                timeline.LastFrame = timeline.TotalFrames; // the whole length stays in view
            if (handler != null)
                handler(timeline, new RoutedPropertyChangedEventArgs<int>((int)e.OldValue, (int)e.NewValue));
        }

        private static void OnIsPlayingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelineBase timeline = (TimelineBase)d;
            if ((bool)e.NewValue)
            {
                timeline._playStart = timeline.CurrentFrame < timeline.TotalFrames ? timeline.CurrentFrame : 0;
                timeline._clock = Stopwatch.StartNew();
                timeline._timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / Animation.FramesPerSecond), DispatcherPriority.Render, timeline.OnTick, timeline.Dispatcher);
            }
            else
            {
                timeline._timer.Stop();
                timeline._timer = null;
            }
        }

        #endregion

        #region Events

        /// <summary>Raised when <see cref="FirstFrame"/> changes.</summary>
        public event RoutedPropertyChangedEventHandler<int> FirstFrameChanged;
        /// <summary>Raised when <see cref="LastFrame"/> changes.</summary>
        public event RoutedPropertyChangedEventHandler<int> LastFrameChanged;
        /// <summary>Raised when <see cref="CurrentFrame"/> changes.</summary>
        public event RoutedPropertyChangedEventHandler<int> CurrentFrameChanged;
        /// <summary>Raised when <see cref="TotalFrames"/> changes.</summary>
        public event RoutedPropertyChangedEventHandler<int> TotalFramesChanged;

        #endregion

        #region Properties

        /// <summary>Gets or sets the first frame in view.</summary>
        public int FirstFrame
        {
            get { return (int)GetValue(FirstFrameProperty); }
            set { SetValue(FirstFrameProperty, value); }
        }

        /// <summary>Gets or sets the last frame in view.</summary>
        public int LastFrame
        {
            get { return (int)GetValue(LastFrameProperty); }
            set { SetValue(LastFrameProperty, value); }
        }

        /// <summary>Gets or sets the frame under the cursor.</summary>
        public int CurrentFrame
        {
            get { return (int)GetValue(CurrentFrameProperty); }
            set { SetValue(CurrentFrameProperty, value); }
        }

        /// <summary>Gets or sets the last frame of the timeline.</summary>
        public int TotalFrames
        {
            get { return (int)GetValue(TotalFramesProperty); }
            set { SetValue(TotalFramesProperty, value); }
        }

        /// <summary>Gets or sets whether the frames are playing.</summary>
        public bool IsPlaying
        {
            get { return (bool)GetValue(IsPlayingProperty); }
            set { SetValue(IsPlayingProperty, value); }
        }

        /// <summary>Gets or sets whether the ruler counts frames or seconds.</summary>
        public TimeFormat TimeFormat
        {
            get { return (TimeFormat)GetValue(TimeFormatProperty); }
            set { SetValue(TimeFormatProperty, value); }
        }

        /// <summary>Gets or sets the brush of the cursor.</summary>
        public Brush CursorBrush
        {
            get { return _cursorBrush; }
            set
            {
                _cursorBrush = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Gets the width of the column left of the frames, for the rows' names.
        /// </summary>
        protected virtual double HeaderWidth
        {
            get { return 0; }
        }

        #endregion

        #region Playback

        /// <summary>
        /// Stops playing, and goes back to frame 0.
        /// </summary>
        public void Stop()
        {
            IsPlaying = false;
            CurrentFrame = 0;
        }

        private void OnTick(object sender, EventArgs e)
        {
            int frame = _playStart + (int)(_clock.Elapsed.TotalSeconds * Animation.FramesPerSecond);
            if (frame > TotalFrames)
            {
                _playStart = frame = 0;
                _clock.Reset();
                _clock.Start();
            }
            CurrentFrame = frame;
        }

        #endregion

        #region Frames and positions

        /// <summary>
        /// The horizontal position of <paramref name="frame"/>.
        /// </summary>
        protected double FrameToX(double frame)
        {
            return HeaderWidth + (frame - FirstFrame) * (ActualWidth - HeaderWidth) / System.Math.Max(1, LastFrame - FirstFrame);
        }

        /// <summary>
        /// The frame at the horizontal position <paramref name="x"/>, within 0 and
        /// <see cref="TotalFrames"/>.
        /// </summary>
        protected int XToFrame(double x)
        {
            return System.Math.Max(0, System.Math.Min(TotalFrames, (int)System.Math.Round(XToFrames(x))));
        }

        private double XToFrames(double x)
        {
            return FirstFrame + (x - HeaderWidth) * System.Math.Max(1, LastFrame - FirstFrame) / System.Math.Max(1.0, ActualWidth - HeaderWidth);
        }

        /// <summary>
        /// Text drawn on the timeline.
        /// </summary>
        protected FormattedText CreateText(string text, Brush brush)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Draws the background, the ruler, what <see cref="OnRenderFrames"/> draws and the cursor.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect bounds = new Rect(RenderSize);
            drawingContext.DrawRectangle(s_background, null, bounds);
            drawingContext.DrawRectangle(s_rulerBackground, null, new Rect(0, 0, bounds.Width, RulerHeight));

            // A tick every so many frames that ticks stay 50 pixels apart at least.
            int fps = Animation.FramesPerSecond;
            int[] steps = new int[] { 1, 2, 5, 10, fps / 2, fps, 2 * fps, 5 * fps, 10 * fps, 30 * fps, 60 * fps };
            int step = steps[0];
            for (int i = 1; i < steps.Length && FrameToX(step) - FrameToX(0) < 50; i++)
                step = steps[i];
            for (int frame = FirstFrame / step * step; frame <= LastFrame; frame += step)
            {
                double x = FrameToX(frame);
                if (x < HeaderWidth)
                    continue;
                drawingContext.DrawLine(s_tickPen, new Point(x, RulerHeight * 0.5), new Point(x, RulerHeight));
                string label = TimeFormat == TimeFormat.Frames ? frame.ToString() : (frame / (double)fps).ToString("0.##") + " s";
                drawingContext.DrawText(CreateText(label, Brushes.LightGray), new Point(x + 2, 0));
            }

            OnRenderFrames(drawingContext, new Rect(0, RulerHeight, bounds.Width, System.Math.Max(0, bounds.Height - RulerHeight)));

            double cursor = FrameToX(CurrentFrame);
            if (cursor >= HeaderWidth)
                drawingContext.DrawRectangle(_cursorBrush, null, new Rect(cursor - 1, 0, System.Math.Max(2, FrameToX(1) - FrameToX(0)), bounds.Height));
        }

        /// <summary>
        /// Draws the rows of a derived timeline, in <paramref name="area"/> (under the ruler).
        /// </summary>
        protected virtual void OnRenderFrames(DrawingContext drawingContext, Rect area)
        {
        }

        #endregion

        #region Mouse

        /// <summary>
        /// A press under the ruler that a derived timeline takes; otherwise the cursor follows the
        /// pointer until the button is released.
        /// </summary>
        protected virtual bool OnFramesMouseDown(Point position, MouseButtonEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Moves the cursor, unless a derived timeline takes the press.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point position = e.GetPosition(this);
            if (position.Y >= RulerHeight && OnFramesMouseDown(position, e))
                return;
            _scrubbing = CaptureMouse();
            CurrentFrame = XToFrame(position.X);
            e.Handled = true;
        }

        /// <summary>
        /// Moves the cursor with the pointer while the button is down.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_scrubbing)
                CurrentFrame = XToFrame(e.GetPosition(this).X);
        }

        /// <summary>
        /// Ends the move of the cursor.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_scrubbing)
            {
                _scrubbing = false;
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Zooms in (wheel forward) or out around the frame under the pointer.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            double pivot = XToFrames(e.GetPosition(this).X);
            int first = (int)System.Math.Round(pivot - (pivot - FirstFrame) * factor);
            int last = System.Math.Max(first + 10, (int)System.Math.Round(pivot + (LastFrame - pivot) * factor));
            LastFrame = last;
            FirstFrame = first;
            e.Handled = true;
        }

        #endregion
    }
}
