/*
 * Holds a pending set of audio clip timing, fade and volume values as an undoable action, and
 * swaps them with the clip's current values each time Commit runs. The constructor snapshots the
 * clip and then overwrites every field of that snapshot with the requested values. Commit pairs
 * each item in _items with the entry at the same index, applies the stored values and keeps the
 * values it replaced, so a second Commit puts the earlier values back. Two actions merge only when
 * the base allows it and their names match.
 */
using System.Collections.Generic;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities;

namespace PelbeTro.Comic.Modules.Animate
{
    /// <summary>
    /// Plain copy of the six clip values, read from the clip when constructed.
    /// </summary>
    public class AudioClipProperties
    {
        public double StartTime, Length, FadeIn, FadeOut, MediaStart, Volume;
        public AudioClipProperties(AudioClip audioClip)
        {
            this.StartTime = audioClip.StartTime;
            this.Length = audioClip.Length;
            this.FadeIn = audioClip.FadeIn;
            this.FadeOut = audioClip.FadeOut;
            this.MediaStart = audioClip.MediaStart;
            this.Volume = audioClip.Volume;
        }
    }
    public class AudioClipPropertyChangedAction : PelbeTro.Utilities.UndoAction
    {
        List<AudioClipProperties> _acProps = null;

        public override bool CanMerge(UndoAction previousAction)
        {
            if (!base.CanMerge(previousAction))
                return false;
            return this.Name == previousAction.Name;
        }
        public AudioClipPropertyChangedAction(AudioClip ac, double startOffset, double length, double fadeIn, double fadeOut, double mediaStart, double volume, string name)
            : base(ac)
        {
            _acProps = new List<AudioClipProperties>(1);
            // The snapshot only creates the entry: all six fields are replaced next, so the list
            // holds the requested values, not the clip's current ones.
            _acProps.Add(new AudioClipProperties(ac));

            _acProps[0].StartTime = startOffset;
            _acProps[0].Length = length;
            _acProps[0].FadeIn = fadeIn;
            _acProps[0].FadeOut = fadeOut;
            _acProps[0].MediaStart = mediaStart;
            _acProps[0].Volume = volume;

            this.Name = name;
        }


        public override void Commit()
        {
            int i = 0;
            foreach (AudioClip ac in _items)
            {
                // Read before the clip is changed, so after the swap the list holds the replaced
                // values and the next Commit reverses this one.
                AudioClipProperties acp = new AudioClipProperties(ac);

                ac.StartTime = _acProps[i].StartTime;
                ac.Length = _acProps[i].Length;
                ac.FadeIn = _acProps[i].FadeIn;
                ac.FadeOut = _acProps[i].FadeOut;
                ac.MediaStart = _acProps[i].MediaStart;
                ac.Volume = _acProps[i].Volume;

                _acProps[i] = acp;

                i++;
            }
        }
    }
}
