using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Math;
using PelbeTro.Project.Design.Animation.Adorners;
using PelbeTro.Project.Design.Animation.UndoActions;

namespace PelbeTro.Project.Design.Animation.Controls
{
    /// <summary>
    /// The keys of the selected actors of the current shot (<see cref="Animation.Current"/>), a row
    /// per channel. A click on keys selects them (with Ctrl, adds them to the selection).
    /// </summary>
    public class TimelineControl : TimelineBase
    {
        /// <summary>
        /// A selected key, with the envelope and the actor it belongs to.
        /// </summary>
        public class SelectedKey
        {
            private Actor _actor;
            private Envelope _envelope;
            private KeyFrame _key;

            /// <summary>
            /// Creates the selection of <paramref name="key"/>.
            /// </summary>
            public SelectedKey(Actor actor, Envelope envelope, KeyFrame key)
            {
                _actor = actor;
                _envelope = envelope;
                _key = key;
            }

            /// <summary>Gets the actor.</summary>
            public Actor Actor
            {
                get { return _actor; }
            }

            /// <summary>Gets the envelope that holds the key.</summary>
            public Envelope Envelope
            {
                get { return _envelope; }
            }

            /// <summary>Gets the key.</summary>
            public KeyFrame Key
            {
                get { return _key; }
            }
        }

        private const double KeySize = 4;
        private const double RowHeight = 18;

        private ObservableCollection<SelectedKey> _selectedKeys = new ObservableCollection<SelectedKey>();
        private AnimationAdorner _animationAdorner;

        /// <summary>
        /// Gets the selected keys.
        /// </summary>
        public ObservableCollection<SelectedKey> SelectedKeys
        {
            get { return _selectedKeys; }
        }

        /// <summary>
        /// Gets or sets the motion editor on the page, redrawn when keys change.
        /// </summary>
        public AnimationAdorner AnimationAdorner
        {
            get { return _animationAdorner; }
            set { _animationAdorner = value; }
        }

        /// <summary>
        /// Gets the width of the column of the channels' names.
        /// </summary>
        protected override double HeaderWidth
        {
            get { return 70; }
        }

        private static Actor[] GetSelectedActors()
        {
            return Animation.Current == null ? new Actor[0] : Animation.Current.GetSelectedActors();
        }

        #region Keys

        /// <summary>
        /// The frames that hold keys of the selected actors, in order.
        /// </summary>
        public List<int> GetKeys()
        {
            List<int> frames = new List<int>();
            foreach (Actor actor in GetSelectedActors())
            {
                foreach (Envelope envelope in actor.GetEnvelopes())
                {
                    foreach (KeyFrame key in envelope.Keyframes)
                    {
                        int frame = (int)System.Math.Round(key.Time * Animation.FramesPerSecond);
                        if (!frames.Contains(frame))
                            frames.Add(frame);
                    }
                }
            }
            frames.Sort();
            return frames;
        }

        /// <summary>
        /// Moves to the next frame, from the last to the first.
        /// </summary>
        public void OnNextFrame()
        {
            CurrentFrame = CurrentFrame >= TotalFrames ? 0 : CurrentFrame + 1;
        }

        /// <summary>
        /// Moves to the previous frame, from the first to the last.
        /// </summary>
        public void OnPreviousFrame()
        {
            CurrentFrame = CurrentFrame <= 0 ? TotalFrames : CurrentFrame - 1;
        }

        /// <summary>
        /// Moves to the next frame with keys, from the last to the first.
        /// </summary>
        public void OnNextKey()
        {
            List<int> frames = GetKeys();
            if (frames.Count > 0)
            {
                int index = frames.FindIndex(delegate(int frame) { return frame > CurrentFrame; });
                CurrentFrame = frames[index < 0 ? 0 : index];
            }
        }

        /// <summary>
        /// Moves to the previous frame with keys, from the first to the last.
        /// </summary>
        public void OnPreviousKey()
        {
            List<int> frames = GetKeys();
            if (frames.Count > 0)
            {
                int index = frames.FindLastIndex(delegate(int frame) { return frame < CurrentFrame; });
                CurrentFrame = frames[index < 0 ? frames.Count - 1 : index];
            }
        }

        /// <summary>
        /// Gives the selected keys the curve <paramref name="curve"/>, as one undo step of the shot.
        /// </summary>
        public void SetShape(IncomingCurves curve)
        {
            List<Actor> actors = new List<Actor>();
            foreach (SelectedKey selected in _selectedKeys)
            {
                if (!actors.Contains(selected.Actor))
                    actors.Add(selected.Actor);
            }
            if (actors.Count == 0)
                return;
            Animation.Current.UndoManager.Register(new ActorEnvelopeChangedAction(actors.ToArray(), 63));
            foreach (SelectedKey selected in _selectedKeys)
                selected.Key.IncomingCurve = curve;
            Animation.Current.Update();
            InvalidateVisual();
            if (_animationAdorner != null)
                _animationAdorner.InvalidateVisual();
        }

        #endregion

        #region Rendering and mouse

        /// <summary>
        /// Asks for the height of the ruler and of a row per channel.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(0, RulerHeight + Actor.ChannelTitles.Length * RowHeight);
        }

        /// <summary>
        /// The row of channel <paramref name="channel"/> in <paramref name="area"/>.
        /// </summary>
        private static Rect GetRow(Rect area, int channel)
        {
            double height = area.Height / Actor.ChannelTitles.Length;
            return new Rect(area.X, area.Y + channel * height, area.Width, height);
        }

        /// <summary>
        /// Draws a row per channel with its name and the keys of the selected actors.
        /// </summary>
        protected override void OnRenderFrames(DrawingContext drawingContext, Rect area)
        {
            Pen rowPen = new Pen(Brushes.DimGray, 1);
            for (int channel = 0; channel < Actor.ChannelTitles.Length; channel++)
            {
                Rect row = GetRow(area, channel);
                drawingContext.DrawLine(rowPen, row.BottomLeft, row.BottomRight);
                drawingContext.DrawText(CreateText(Actor.ChannelTitles[channel], Brushes.LightGray), new Point(4, row.Y + 2));
            }
            foreach (Actor actor in GetSelectedActors())
            {
                Envelope[] envelopes = actor.GetEnvelopes();
                for (int channel = 0; channel < envelopes.Length; channel++)
                {
                    double y = GetRow(area, channel).Y + GetRow(area, channel).Height * 0.5;
                    foreach (KeyFrame key in envelopes[channel].Keyframes)
                    {
                        double x = FrameToX(key.Time * Animation.FramesPerSecond);
                        if (x < HeaderWidth)
                            continue;
                        StreamGeometry diamond = new StreamGeometry();
                        using (StreamGeometryContext context = diamond.Open())
                        {
                            context.BeginFigure(new Point(x, y - KeySize), true, true);
                            context.PolyLineTo(new Point[] { new Point(x + KeySize, y), new Point(x, y + KeySize), new Point(x - KeySize, y) }, true, false);
                        }
                        bool selected = _selectedKeys.Count > 0 && FindSelected(key) >= 0;
                        drawingContext.DrawGeometry(selected ? Brushes.Orange : Brushes.White, rowPen, diamond);
                    }
                }
            }
        }

        private int FindSelected(KeyFrame key)
        {
            for (int i = 0; i < _selectedKeys.Count; i++)
            {
                if (_selectedKeys[i].Key == key)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Selects the keys under the pointer (with Ctrl, adds them to the selection or removes
        /// them); a press beside the keys clears the selection (without Ctrl) and moves the cursor.
        /// </summary>
        protected override bool OnFramesMouseDown(Point position, MouseButtonEventArgs e)
        {
            bool add = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (!add)
                _selectedKeys.Clear();
            Rect area = new Rect(0, RulerHeight, ActualWidth, System.Math.Max(0, ActualHeight - RulerHeight));
            bool hit = false;
            foreach (Actor actor in GetSelectedActors())
            {
                Envelope[] envelopes = actor.GetEnvelopes();
                for (int channel = 0; channel < envelopes.Length; channel++)
                {
                    if (!GetRow(area, channel).Contains(position))
                        continue;
                    foreach (KeyFrame key in envelopes[channel].Keyframes)
                    {
                        if (System.Math.Abs(FrameToX(key.Time * Animation.FramesPerSecond) - position.X) > KeySize)
                            continue;
                        hit = true;
                        int index = FindSelected(key);
                        if (index >= 0)
                            _selectedKeys.RemoveAt(index);
                        else
                            _selectedKeys.Add(new SelectedKey(actor, envelopes[channel], key));
                    }
                }
            }
            InvalidateVisual();
            return hit;
        }

        #endregion
    }
}
