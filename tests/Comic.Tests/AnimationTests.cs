using System;
using System.IO;
using PelbeTro.Comic;
using PelbeTro.Comic.Modules.Animate;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities;
using PelbeTro.Video.CallBack;
using Xunit;

namespace Comic.Tests
{
    /// <summary>
    /// The animation's WPF-free parts: audio clips and their undo steps, and the export dialog's
    /// profiles. Animation, Actor and the scene's entities are WPF objects and cannot load here.
    /// </summary>
    public class AnimationTests
    {
        /// <summary>
        /// Changes the clip as the audio properties do: the action holds the values before the
        /// change, is registered after it and is registered again at each change.
        /// </summary>
        private static void Change(UndoManager manager, AudioClip clip, double startTime, double length, string name)
        {
            AudioClipPropertyChangedAction action = new AudioClipPropertyChangedAction(clip, clip.StartTime, clip.Length, clip.FadeIn, clip.FadeOut, clip.MediaStart, clip.Volume, name);
            action.IsRepeated = true;
            clip.StartTime = startTime;
            clip.Length = length;
            clip.FadeIn = length / 4;
            manager.Register(action);
        }

        /// <summary>
        /// A clip of 8 seconds; its file does not exist, so its media length is 0.
        /// </summary>
        private static AudioClip NewClip()
        {
            AudioClip clip = new AudioClip("audio://nowhere.wav");
            clip.Length = 8;
            return clip;
        }

        [Fact]
        public void AudioClipPropertyChangedAction_UndoRedo_SwapsTheClipValues()
        {
            UndoManager manager = new UndoManager();
            AudioClip clip = NewClip();
            Change(manager, clip, 2, 4, "AudioClip moved");

            Assert.Same(clip, manager.Undo()[0]);
            Assert.Equal(new double[] { 0, 8, 0 }, new double[] { clip.StartTime, clip.Length, clip.FadeIn });
            manager.Redo();
            Assert.Equal(new double[] { 2, 4, 1 }, new double[] { clip.StartTime, clip.Length, clip.FadeIn });
        }

        [Fact]
        public void AudioClipPropertyChangedAction_MergesOnlyWithTheSameName()
        {
            UndoManager manager = new UndoManager();
            AudioClip clip = NewClip();
            Change(manager, clip, 1, 6, "AudioClip moved");
            Change(manager, clip, 2, 4, "AudioClip moved");
            Change(manager, clip, 3, 2, "AudioClip trimmed");
            Assert.Equal(2, manager.UndoList.Count);

            manager.Undo();
            Assert.Equal(2, clip.StartTime);
            manager.Undo();
            Assert.Equal(new double[] { 0, 8 }, new double[] { clip.StartTime, clip.Length });
        }

        [Fact]
        public void AudioClip_GetVolumeAt_AppliesTheFadesInsideTheClip()
        {
            AudioClip clip = NewClip();
            clip.Volume = 0.8;
            clip.FadeIn = 2;
            clip.FadeOut = 4;
            Assert.Equal(new double[] { 0, 0.4, 0.8, 0.2, 0 }, new double[] { clip.GetVolumeAt(-0.5), clip.GetVolumeAt(1), clip.GetVolumeAt(3), clip.GetVolumeAt(7), clip.GetVolumeAt(8) });
        }

        [Fact]
        public void BoxedProfile_ReadsTheAudioSettingsOfItsFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "BoxedProfile" + Guid.NewGuid().ToString("N") + ".prx");
            File.WriteAllText(file, "<profile name=\"HD\"><video width=\"1280\" height=\"720\" fps=\"25\" vbrQuality=\"90\"/>"
                + "<audio vbrQuality=\"90\" samplesPerSec=\"48000\"/></profile>");
            try
            {
                BoxedProfile boxed = new BoxedProfile(new EncodingProfile(file), "Custom", file);
                Assert.Equal(new object[] { "Custom", 48000, 90, 1280 }, new object[] { boxed.ToString(), boxed.SamplesPerSec, boxed.VBRQuality, boxed.Profile.Width });
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
