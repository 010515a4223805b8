using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Comic.Modules.Animate;
using PelbeTro.Design;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Project.Design.Animation.Controls;
using PelbeTro.Utilities;

namespace PelbeTro.Comic
{
    /// <summary>
    /// The sound track of the current page, under its shots: a second of lead, each shot after its
    /// transition, a second of tail (the frames that Animate.RefreshAudioTimeline counts). The
    /// sounds of the current shot can be selected and moved in time, as undo steps of the page;
    /// while playing, the sounds under the cursor play.
    /// </summary>
    public class AudioTimelineControl : TimelineBase
    {
        private const double ShotsHeight = 16;
        private const double ClipHeight = 18;

        /// <summary>Identifies the <see cref="AudioClipSelected"/> property.</summary>
        public static readonly DependencyProperty AudioClipSelectedProperty = DependencyProperty.Register("AudioClipSelected", typeof(int), typeof(AudioTimelineControl),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender, OnAudioClipSelectedChanged));

        private Dictionary<AudioClip, csSound> _sounds = new Dictionary<AudioClip, csSound>();
        private AudioClip _dragged;
        private double _dragStartTime;
        private double _dragX;

        /// <summary>
        /// Raised when <see cref="AudioClipSelected"/> changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<int> AudioClipSelectedChanged;

        private static void OnAudioClipSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AudioTimelineControl timeline = (AudioTimelineControl)d;
            if (timeline.AudioClipSelectedChanged != null)
                timeline.AudioClipSelectedChanged(timeline, new RoutedPropertyChangedEventArgs<int>((int)e.OldValue, (int)e.NewValue));
        }

        /// <summary>
        /// Gets or sets the index of the selected sound among the current shot's, -1 for none.
        /// </summary>
        public int AudioClipSelected
        {
            get { return (int)GetValue(AudioClipSelectedProperty); }
            set { SetValue(AudioClipSelectedProperty, value); }
        }

        /// <summary>
        /// The selected sound, or null.
        /// </summary>
        public AudioClip GetSelectedClip()
        {
            int index = AudioClipSelected;
            return Animation.Current != null && index >= 0 && index < Animation.Current.AudioClips.Count ? Animation.Current.AudioClips[index] : null;
        }

        /// <summary>
        /// Removes the selected sound from its shot, as an undo step.
        /// </summary>
        public void DeleteSelectedAudioClip()
        {
            AudioClip clip = GetSelectedClip();
            if (clip == null)
                return;
            AudioClipSelected = -1;
            Animation.Current.AudioClips.Remove(clip);
            UndoManager.Current.Register(new AudioClipAddedAction(new object[] { clip }, Animation.Current, false, "AudioClip deleted"));
            InvalidateVisual();
        }

        /// <summary>
        /// The first frame of each shot of the current page.
        /// </summary>
        private static int[] GetShotStarts()
        {
            AnimationCollection shots = Scene.Current.Animations;
            int[] starts = new int[shots.Count];
            int frame = Animation.FramesPerSecond;
            for (int i = 0; i < shots.Count; i++)
            {
                if (i != 0)
                    frame += shots[i].TransitionDuration;
                starts[i] = frame;
                frame += shots[i].TotalFrames;
            }
            return starts;
        }

        /// <summary>
        /// The sounds of the page with the boxes they are drawn in, on the first row where each fits.
        /// </summary>
        private List<KeyValuePair<AudioClip, Rect>> GetClipBoxes(Rect area)
        {
            List<KeyValuePair<AudioClip, Rect>> boxes = new List<KeyValuePair<AudioClip, Rect>>();
            if (Scene.Current == null)
                return boxes;
            int[] starts = GetShotStarts();
            List<double> rowEnds = new List<double>();
            for (int i = 0; i < starts.Length; i++)
            {
                foreach (AudioClip clip in Scene.Current.Animations[i].AudioClips)
                {
                    double start = FrameToX(starts[i] + clip.StartTime * Animation.FramesPerSecond);
                    double end = FrameToX(starts[i] + (clip.StartTime + clip.Length) * Animation.FramesPerSecond);
                    int row = rowEnds.FindIndex(delegate(double rowEnd) { return rowEnd <= start; });
                    if (row < 0)
                    {
                        row = rowEnds.Count;
                        rowEnds.Add(end);
                    }
                    rowEnds[row] = end;
                    boxes.Add(new KeyValuePair<AudioClip, Rect>(clip, new Rect(start, area.Y + ShotsHeight + row * ClipHeight, System.Math.Max(1, end - start), ClipHeight - 2)));
                }
            }
            return boxes;
        }

        /// <summary>
        /// Asks for the height of the ruler, the shots and the rows of sounds (one at least).
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double height = RulerHeight + ShotsHeight + ClipHeight;
            foreach (KeyValuePair<AudioClip, Rect> pair in GetClipBoxes(new Rect(0, RulerHeight, ActualWidth, ActualHeight)))
                height = System.Math.Max(height, pair.Value.Bottom + 2);
            return new Size(0, height);
        }

        /// <summary>
        /// Draws the shots, then the sounds with their fades; the current shot's sounds stand out.
        /// </summary>
        protected override void OnRenderFrames(DrawingContext drawingContext, Rect area)
        {
            // The rows change with the sounds, and the first measure has no width to place them
            // in: the strip asks again when the height it needs changed.
            if (MeasureOverride(RenderSize).Height != DesiredSize.Height)
                InvalidateMeasure();
            if (Scene.Current == null)
                return;
            int[] starts = GetShotStarts();
            for (int i = 0; i < starts.Length; i++)
            {
                Animation shot = Scene.Current.Animations[i];
                Rect box = new Rect(FrameToX(starts[i]), area.Y, System.Math.Max(1, FrameToX(starts[i] + shot.TotalFrames) - FrameToX(starts[i])), ShotsHeight - 2);
                drawingContext.DrawRectangle(shot == Animation.Current ? Brushes.MediumPurple : Brushes.DimGray, null, box);
                drawingContext.DrawText(CreateText((i + 1).ToString(), Brushes.White), new Point(box.X + 2, box.Y));
            }
            Pen fadePen = new Pen(Brushes.White, 1);
            AudioClip selected = GetSelectedClip();
            foreach (KeyValuePair<AudioClip, Rect> pair in GetClipBoxes(area))
            {
                AudioClip clip = pair.Key;
                Rect box = pair.Value;
                bool current = Animation.Current != null && Animation.Current.AudioClips.Contains(clip);
                drawingContext.DrawRectangle(current ? Brushes.SteelBlue : Brushes.Gray, clip == selected ? new Pen(Brushes.Orange, 2) : null, box);
                double scale = box.Width / System.Math.Max(clip.Length, 0.001);
                drawingContext.DrawLine(fadePen, box.BottomLeft, new Point(box.X + clip.FadeIn * scale, box.Y));
                drawingContext.DrawLine(fadePen, new Point(box.Right - clip.FadeOut * scale, box.Y), box.BottomRight);
                drawingContext.PushClip(new RectangleGeometry(box));
                drawingContext.DrawText(CreateText(clip.ToString(), Brushes.White), new Point(box.X + 2, box.Y + 2));
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// A press on a sound of the current shot selects it and starts moving it; elsewhere it
        /// clears the selection.
        /// </summary>
        protected override bool OnFramesMouseDown(Point position, MouseButtonEventArgs e)
        {
            AudioClipSelected = -1;
            foreach (KeyValuePair<AudioClip, Rect> pair in GetClipBoxes(new Rect(0, RulerHeight, ActualWidth, ActualHeight)))
            {
                if (pair.Value.Contains(position) && Animation.Current != null && Animation.Current.AudioClips.Contains(pair.Key))
                {
                    AudioClipSelected = Animation.Current.AudioClips.IndexOf(pair.Key);
                    _dragged = pair.Key;
                    _dragStartTime = _dragged.StartTime;
                    _dragX = position.X;
                    CaptureMouse();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the sound being dragged.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragged != null)
            {
                double frames = XToFrame(e.GetPosition(this).X) - XToFrame(_dragX);
                // The drag is one step, registered when it ends.
                UndoManager.Current.IsEnabled = false;
                _dragged.StartTime = System.Math.Max(0, _dragStartTime + frames / Animation.FramesPerSecond);
                UndoManager.Current.IsEnabled = true;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Ends the move of a sound, registering it as an undo step when it moved.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragged != null)
            {
                ReleaseMouseCapture();
                if (_dragged.StartTime != _dragStartTime)
                    UndoManager.Current.Register(new AudioClipPropertyChangedAction(_dragged, _dragStartTime, _dragged.Length, _dragged.FadeIn, _dragged.FadeOut, _dragged.MediaStart, _dragged.Volume, "AudioClip moved"));
                _dragged = null;
            }
        }

        /// <summary>
        /// While playing, plays the sounds under the cursor, at their volume with the fades; stops
        /// them all when the playing stops.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property != CurrentFrameProperty && e.Property != IsPlayingProperty)
                return;
            if (!IsPlaying || Scene.Current == null)
            {
                foreach (csSound sound in _sounds.Values)
                    sound.Close();
                _sounds.Clear();
                return;
            }
            double time = CurrentFrame / (double)Animation.FramesPerSecond;
            int[] starts = GetShotStarts();
            for (int i = 0; i < starts.Length; i++)
            {
                foreach (AudioClip clip in Scene.Current.Animations[i].AudioClips)
                {
                    double t = time - starts[i] / (double)Animation.FramesPerSecond - clip.StartTime;
                    csSound sound;
                    bool playing = _sounds.TryGetValue(clip, out sound);
                    if (t >= 0 && t < clip.Length)
                    {
                        if (!playing)
                        {
                            sound = new csSound();
                            if (sound.Open(AudioClip.GetLocalFileName(clip.FileName)))
                                sound.Play(clip.MediaStart + t);
                            _sounds.Add(clip, sound);
                        }
                        sound.SetVolume(clip.GetVolumeAt(t));
                    }
                    else if (playing)
                    {
                        sound.Close();
                        _sounds.Remove(clip);
                    }
                }
            }
        }
    }
}
