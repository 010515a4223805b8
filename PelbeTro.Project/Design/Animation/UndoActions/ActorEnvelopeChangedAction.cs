using System.Collections.Generic;
using PelbeTro.Math;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Project.Design.Animation.UndoActions
{
    /// <summary>
    /// Undo step of a change to some envelopes of some actors: it holds their keys, and the keys set
    /// at time 0, as they were before the change. The keys stay the same objects, so a selection of
    /// keys outlives undo and redo.
    /// </summary>
    public class ActorEnvelopeChangedAction : UndoAction
    {
        /// <summary>
        /// A key and its values.
        /// </summary>
        private class KeyState
        {
            public KeyFrame Key;
            public double Time;
            public double Value;
            public IncomingCurves IncomingCurve;
            public double[] Parameters;

            public KeyState(KeyFrame key)
            {
                Key = key;
                Time = key.Time;
                Value = key.Value;
                IncomingCurve = key.IncomingCurve;
                Parameters = (double[])key.Parameters.Clone();
            }

            public KeyFrame Restore()
            {
                Key.Time = Time;
                Key.Value = Value;
                Key.IncomingCurve = IncomingCurve;
                Parameters.CopyTo(Key.Parameters, 0);
                return Key;
            }
        }

        private int _mask;
        private List<KeyState>[] _keys;
        private bool[] _hasKeyZero;

        /// <summary>
        /// Saves the envelopes of <paramref name="actors"/> whose bits are set in
        /// <paramref name="mask"/> (bit n for the channel n of <see cref="Actor.ChannelTitles"/>).
        /// </summary>
        public ActorEnvelopeChangedAction(Actor[] actors, int mask)
            : base(actors)
        {
            _mask = mask;
            Name = StringTableHelper.GetString(typeof(ActorEnvelopeChangedAction), "motionChanged");
            Save(out _keys, out _hasKeyZero);
        }

        private void Save(out List<KeyState>[] keys, out bool[] hasKeyZero)
        {
            int channels = Actor.ChannelTitles.Length;
            keys = new List<KeyState>[_items.Length * channels];
            hasKeyZero = new bool[keys.Length];
            for (int i = 0; i < _items.Length; i++)
            {
                Actor actor = (Actor)_items[i];
                Envelope[] envelopes = actor.GetEnvelopes();
                for (int c = 0; c < channels; c++)
                {
                    if ((_mask & (1 << c)) == 0)
                        continue;
                    keys[i * channels + c] = envelopes[c].Keyframes.ConvertAll<KeyState>(delegate(KeyFrame key) { return new KeyState(key); });
                    hasKeyZero[i * channels + c] = actor.HasKeyZero[c];
                }
            }
        }

        /// <summary>
        /// Each change is its own step.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return false;
        }

        /// <summary>
        /// Swaps the saved keys with the envelopes' current ones.
        /// </summary>
        public override void Commit()
        {
            List<KeyState>[] keys;
            bool[] hasKeyZero;
            Save(out keys, out hasKeyZero);
            int channels = Actor.ChannelTitles.Length;
            for (int n = 0; n < _keys.Length; n++)
            {
                if (_keys[n] == null)
                    continue;
                Actor actor = (Actor)_items[n / channels];
                List<KeyFrame> keyframes = actor.GetEnvelopes()[n % channels].Keyframes;
                keyframes.Clear();
                foreach (KeyState state in _keys[n])
                    keyframes.Add(state.Restore());
                actor.HasKeyZero[n % channels] = _hasKeyZero[n];
            }
            _keys = keys;
            _hasKeyZero = hasKeyZero;
        }
    }
}
