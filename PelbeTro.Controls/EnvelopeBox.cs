/*
 * Draws a value-over-time grid: gray horizontal lines labelled with values, gray vertical lines
 * labelled with times, and a ruler of ticks along the bottom. MinTime, MaxTime, MinValue and
 * MaxValue set the visible window. Each is a dependency property flagged AffectsRender, so
 * changing it redraws the control. Each change also raises a bubbling routed event with the old
 * and new value, passing through a static callback and then an overridable instance method. The
 * constructor fixes a starting window and fills the public env field with sample keyframes, and
 * OnRender picks a grid step per axis from one shared table.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using PelbeTro.Math;

namespace PelbeTro.Controls
{
    public class EnvelopeBox : Control
    {
        /// <summary>
        /// Registered with a default of 0.0, which the constructor replaces with -5; AffectsRender
        /// makes WPF call OnRender again after any change.
        /// </summary>
        public static readonly DependencyProperty MinTimeProperty =
            DependencyProperty.Register("MinTime", typeof(double), typeof(EnvelopeBox), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnMinTimeChanged));
        /// <summary>
        /// Bubbling, so a parent element can handle changes from any EnvelopeBox inside it;
        /// handlers receive the old and new values as doubles.
        /// </summary>
        public static readonly RoutedEvent MinTimeChangedEvent =
            EventManager.RegisterRoutedEvent("MinTimeChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(EnvelopeBox));
        public double MinTime
        {
            get
            {
                return (double)GetValue(MinTimeProperty);
            }
            set
            {
                SetValue(MinTimeProperty, value);
            }
        }
        /// <summary>
        /// Wraps AddHandler and RemoveHandler so the routed event can be subscribed to with
        /// ordinary C# event syntax.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> MinTimeChanged
        {
            add
            {
                AddHandler(MinTimeChangedEvent, value);
            }
            remove
            {
                RemoveHandler(MinTimeChangedEvent, value);
            }
        }
        /// <summary>
        /// WPF calls this static callback only when the effective value actually changes; it
        /// forwards to the virtual instance method so a subclass can add its own reaction.
        /// </summary>
        private static void OnMinTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((EnvelopeBox)d).OnMinTimeChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// A subclass that overrides this without calling the base stops the MinTimeChanged event
        /// from being raised.
        /// </summary>
        protected virtual void OnMinTimeChanged(double oldValue, double newValue)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, MinTimeChangedEvent));
        }

        /// <summary>
        /// Default 60.0, replaced by 80 in the constructor.
        /// </summary>
        public static readonly DependencyProperty MaxTimeProperty =
            DependencyProperty.Register("MaxTime", typeof(double), typeof(EnvelopeBox), new FrameworkPropertyMetadata(60.0, FrameworkPropertyMetadataOptions.AffectsRender, OnMaxTimeChanged));
        public static readonly RoutedEvent MaxTimeChangedEvent =
            EventManager.RegisterRoutedEvent("MaxTimeChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(EnvelopeBox));
        public double MaxTime
        {
            get
            {
                return (double)GetValue(MaxTimeProperty);
            }
            set
            {
                SetValue(MaxTimeProperty, value);
            }
        }
        public event RoutedPropertyChangedEventHandler<double> MaxTimeChanged
        {
            add
            {
                AddHandler(MaxTimeChangedEvent, value);
            }
            remove
            {
                RemoveHandler(MaxTimeChangedEvent, value);
            }
        }
        private static void OnMaxTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((EnvelopeBox)d).OnMaxTimeChanged((double)e.OldValue, (double)e.NewValue);
        }
        protected virtual void OnMaxTimeChanged(double oldValue, double newValue)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, MaxTimeChangedEvent));
        }

        /// <summary>
        /// Default 0.0; the constructor sets 0 again, which leaves the effective value unchanged,
        /// so no change callback or event follows.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(EnvelopeBox), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnMinValueChanged));
        public static readonly RoutedEvent MinValueChangedEvent =
            EventManager.RegisterRoutedEvent("MinValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(EnvelopeBox));
        public double MinValue
        {
            get
            {
                return (double)GetValue(MinValueProperty);
            }
            set
            {
                SetValue(MinValueProperty, value);
            }
        }
        public event RoutedPropertyChangedEventHandler<double> MinValueChanged
        {
            add
            {
                AddHandler(MinValueChangedEvent, value);
            }
            remove
            {
                RemoveHandler(MinValueChangedEvent, value);
            }
        }
        private static void OnMinValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((EnvelopeBox)d).OnMinValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        protected virtual void OnMinValueChanged(double oldValue, double newValue)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, MinValueChangedEvent));
        }

        /// <summary>
        /// Default 100.0, replaced by 120 in the constructor; MaxValue minus MinValue is the height
        /// of the visible value window used in OnRender.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(EnvelopeBox), new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender, OnMaxValueChanged));
        public static readonly RoutedEvent MaxValueChangedEvent =
            EventManager.RegisterRoutedEvent("MaxValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(EnvelopeBox));
        public double MaxValue
        {
            get
            {
                return (double)GetValue(MaxValueProperty);
            }
            set
            {
                SetValue(MaxValueProperty, value);
            }
        }
        public event RoutedPropertyChangedEventHandler<double> MaxValueChanged
        {
            add
            {
                AddHandler(MaxValueChangedEvent, value);
            }
            remove
            {
                RemoveHandler(MaxValueChangedEvent, value);
            }
        }
        private static void OnMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((EnvelopeBox)d).OnMaxValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        protected virtual void OnMaxValueChanged(double oldValue, double newValue)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, MaxValueChangedEvent));
        }

        /// <summary>
        /// Public field created with the control and filled by the constructor.
        /// </summary>
        public Envelope env = new Envelope();
        public EnvelopeBox()
        {
            // Keeps strokes that start left of x = 0, such as the first time line in the loop
            // below, from painting outside the control.
            this.ClipToBounds = true;
            // Three of these four differ from the registered defaults, so MinTimeChanged,
            // MaxTimeChanged and MaxValueChanged are raised during construction.
            MinTime = -5;
            MaxTime = 80;
            MinValue = 0;
            MaxValue = 120;
            env.Title = "Position.X";
            // AddKeyFrame returns the new keyframe, and k is reused to edit the second and third
            // keyframes right after they are added.
            KeyFrame k = env.AddKeyFrame(0, 0);
            k = env.AddKeyFrame(10, 50);
            // The keyframes at times 10 and 20 get a Custom incoming curve with five explicit
            // parameter values; the others keep the curve AddKeyFrame gives them.
            k.IncomingCurve = IncomingCurves.Custom;
            k.Parameters[0] = -3.3333;
            k.Parameters[1] = -1.6666501;
            k.Parameters[2] = 3.3333;
            k.Parameters[3] = 1.6666501;
            k.Parameters[4] = 30;
            k = env.AddKeyFrame(20, 30);
            k.IncomingCurve = IncomingCurves.Custom;
            k.Parameters[0] = -3.3333;
            k.Parameters[1] = -2.2221999;
            k.Parameters[2] = 3.3333;
            k.Parameters[3] = 1.1111;
            k.Parameters[4] = 20;
            env.AddKeyFrame(30, 90);
            env.AddKeyFrame(40, 10);
            env.AddKeyFrame(50, 50);
            env.AddKeyFrame(60, 100);
            // Only keyframes whose incoming curve is Linear after the setup above get a tension of
            // 1.0; the two Custom ones are left as they are.
            foreach (KeyFrame keyFrame in env.Keyframes)
            {
                if (keyFrame.IncomingCurve == IncomingCurves.Linear)
                    keyFrame.Tension = 1.0;
            }
        }

        /// <summary>
        /// Each layer is drawn on top of the last: background, ruler baseline, value grid, then the
        /// time grid with its ruler ticks.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Fills the whole render size, ruler strip included, and is drawn before the size
            // check so even a very small control shows its background.
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
            Pen blackPen = new Pen(Brushes.Black, 1);
            // Black at an alpha of 64 out of 255, so grid lines stay faint over the background.
            Pen grayPen = new Pen(new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)), 1);
            // The bottom 25 pixels are reserved for the time ruler's ticks and labels, so the grid
            // area ends above them; a control no higher than that, or with no width, has no grid.
            if (ActualHeight <= 25 || ActualWidth <= 0)
                return;
            // Example: a control 400 pixels high gives a grid area 375 pixels high, with the ruler
            // in the 25 pixels below y = 375.
            Rect rectFull = new Rect(0, 0, ActualWidth, ActualHeight - 25);
            Rect rect = rectFull;
            rect.Inflate(-25, -25);

            // These are candidate grid steps. The first step whose on-screen spacing reaches 50
            // pixels is used (the largest one when none does), and it is divided into 5 minor
            // steps.
            int[] subdivs = new int[] { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000 };

            // The ruler's baseline, along the bottom edge of the grid area.
            drawingContext.DrawLine(blackPen, new Point(0, rectFull.Bottom), new Point(ActualWidth, rectFull.Bottom));

            double horzvalpixel = rect.Width / (MaxValue - MinValue);
            double horztime100pixels = 100 / horzvalpixel;
            StreamGeometry geom = new StreamGeometry();
            StreamGeometryContext cont = geom.Open();
            cont.BeginFigure(new Point(0, 0), false, false);
            Rect contRect = rectFull;
            // Window in data units: x spans the time range and y the value range; only its width
            // and height are used below.
            Rect displayRect = new Rect(MinTime, MinValue, MaxTime - MinTime, MaxValue - MinValue);
            Typeface fontType = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            // Example: a grid area 300 pixels high over values 0 to 120 gives 2.5 pixels per unit;
            // steps 1, 2, 5 and 10 span 2.5, 5, 12.5 and 25 pixels, so the search stops at 20 (50
            // pixels) and a minor step is 10 pixels.
            double scale = contRect.Height / displayRect.Height;
            int i = 0;
            while (i < subdivs.Length - 1 && scale * subdivs[i] < 50) i++;
            double subdivision = scale * subdivs[i] / 5;
            double fullstepdown, fullstepup;
            // Integer division truncates toward zero, so each sign needs its own rounding. The
            // upper bound is the first multiple of the step at or above the value: non-negative
            // values are rounded up by adding step-1, and negative values, which truncation rounds
            // up already, have a whole step subtracted to give the lower bound. For example, a
            // MinValue of 0 with a step of 20 gives an upper bound of 0 and a lower bound of -20,
            // and a MinValue of -20 gives -20 and -40.
            if (MinValue >= 0)
            {
                // The cast truncates MinValue plus step-1 before the integer division, so a
                // fractional MinValue of 0.5 with step 20 gives 20.5, then 20, then 20/20*20 = 20.
                fullstepup = (int)(MinValue + (subdivs[i] - 1)) / subdivs[i] * subdivs[i];
                fullstepdown = fullstepup - subdivs[i];
            }
            else
            {
                fullstepdown = (int)(MinValue - subdivs[i]) / subdivs[i] * subdivs[i];
                fullstepup = fullstepdown + subdivs[i];
            }
            // pos is MinValue's fraction of the way through its major step, above 0 and up to 1.
            // minorLine counts minor steps so that every fifth one lands on a major line.
            // firstLineOffset is the sub-pixel offset of the first line.
            double pos = (MinValue - fullstepdown) / (fullstepup - fullstepdown);
            // Continuing the example: MinValue 0 gives pos 1, so minorLine starts at 5 and the
            // offset is 0, and the first line, at the bottom edge, is a major line labelled 0.
            int minorLine = (int)(pos * 5);
            double firstLineOffset = (pos * 5 - minorLine) * subdivision;

            // Labels are whole numbers; the first one is the rounded-up major value, 0 in the
            // example.
            int svalue = (int)fullstepup;
            // Lines are drawn from the bottom upward, and only every fifth line, where minorLine%5==0,
            // gets a gray line and a label. svalue starts at the rounded-up major value and grows
            // by one step per label.
            for (double yy = contRect.Bottom + firstLineOffset; yy >= contRect.Y; yy -= subdivision)
            {
                if (minorLine % 5 == 0)
                {
                    drawingContext.DrawLine(grayPen, new Point(contRect.X, yy), new Point(contRect.Right, yy));
                    FormattedText ft = new FormattedText(svalue.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, fontType, FontSize, Foreground);
                    // The label sits just above its line, at the left edge of the grid area.
                    drawingContext.DrawText(ft, new Point(contRect.X, yy - ft.Height));
                    svalue += subdivs[i];
                }
                minorLine++;
            }
            // Same step search for the time axis in pixels per unit of time. Example: 425 pixels
            // over the constructor's range of -5 to 80 gives 5 pixels per unit, so steps 1, 2 and
            // 5 are too narrow and 10 (50 pixels) is chosen, with 10 pixel minor steps.
            double tscale = contRect.Width / displayRect.Width;
            int tx = 0;
            while (tx < subdivs.Length - 1 && tscale * subdivs[tx] < 50)
                tx++;
            double tsubdiv = tscale * subdivs[tx] / 5;
            minorLine = svalue = 0;
            firstLineOffset = 0;
            // The time axis uses the same rounding. For example, a MinTime of -5 with a step of 10
            // gives (-5-10)/10*10 = -10, so the upper bound is 0, tpos is 0.5, minorLine is 2 and the
            // first line is half a minor step to the left.
            if (MinTime >= 0)
            {
                fullstepup = (int)(MinTime + (subdivs[tx] - 1)) / subdivs[tx] * subdivs[tx];
                fullstepdown = fullstepup - subdivs[tx];
            }
            else
            {
                fullstepdown = (int)(MinTime - subdivs[tx]) / subdivs[tx] * subdivs[tx];
                fullstepup = fullstepdown + subdivs[tx];
            }
            double tpos = (MinTime - fullstepdown) / (fullstepup - fullstepdown);
            minorLine = (int)(tpos * 5);
            // Time labels also start at the rounded-up major value.
            svalue = (int)fullstepup;
            firstLineOffset = (tpos * 5 - minorLine) * tsubdiv;
            // Continuing the time example: the loop starts at x = -5, and minorLine 2, 3 and 4
            // draw short ticks at -5, 5 and 15; minorLine 5 reaches x = 25, which is time 0 at 5
            // pixels per unit from -5, and draws a major line labelled 0.
            for (double xx = contRect.X - firstLineOffset; xx <= contRect.Right; xx += tsubdiv)
            {
                if (minorLine % 5 == 0)
                {
                    drawingContext.DrawLine(grayPen, new Point(xx, contRect.Y), new Point(xx, contRect.Bottom));
                    // Major lines get a 10 pixel black tick down into the ruler, twice the length
                    // of the minor ticks.
                    drawingContext.DrawLine(blackPen, new Point(xx, contRect.Bottom), new Point(xx, contRect.Bottom + 10));
                    FormattedText ft = new FormattedText(svalue.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, fontType, FontSize, Foreground);
                    ft.TextAlignment = TextAlignment.Center;
                    // With centered alignment the x position is the text's center, so each label
                    // is centered under its tick.
                    drawingContext.DrawText(ft, new Point(xx, contRect.Bottom + 10));
                    svalue += subdivs[tx];
                }
                else
                {
                    drawingContext.DrawLine(blackPen, new Point(xx, contRect.Bottom), new Point(xx, contRect.Bottom + 5));
                }
                minorLine++;
            }
        }
    }
}
