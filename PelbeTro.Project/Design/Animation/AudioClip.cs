using System.ComponentModel;
using PelbeTro.IO;

namespace PelbeTro.Project.Design.Animation
{
    /// <summary>
    /// A sound placed in a shot (or in the document's soundtrack): which part of the media file it
    /// plays, when, and how loud. Times are in seconds.
    /// </summary>
    public class AudioClip : INotifyPropertyChanged
    {
        private string _fileName;
        private double _startTime;
        private double _duration;
        private double _length;
        private double _mediaStart;
        private double _fadeIn;
        private double _fadeOut;
        private double _volume = 1.0;

        /// <summary>
        /// Raised when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised for any clip before one of its values changes, so that the program can keep the
        /// values as they were as an undo step.
        /// </summary>
        public static event PropertyChangingEventHandler ValueChanging;

        /// <summary>
        /// Creates a clip that plays the whole media file <paramref name="fileName"/> (a file
        /// manager path or a local path), whose length is read from the file; it is 0 when the file
        /// cannot be opened for playback.
        /// </summary>
        public AudioClip(string fileName)
        {
            _fileName = fileName;
            csSound sound = new csSound();
            if (sound.Open(GetLocalFileName(fileName)))
            {
                _duration = _length = sound.Length;
                sound.Close();
            }
        }

        /// <summary>
        /// The local path of a file manager path: in the first file system named by the path that
        /// holds the file; else the path itself.
        /// </summary>
        public static string GetLocalFileName(string fileName)
        {
            string relativePath;
            FileSystem fileSystem = FileManager.Current.FindFileSystem(fileName, out relativePath);
            return fileSystem != null ? System.IO.Path.Combine(fileSystem.Uri.LocalPath, relativePath) : fileName;
        }

        /// <summary>
        /// Gets the media file, as given to the constructor.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
        }

        /// <summary>
        /// Gets or sets when the clip starts, from the start of its shot.
        /// </summary>
        public double StartTime
        {
            get { return _startTime; }
            set { SetValue(ref _startTime, value, "StartTime"); }
        }

        /// <summary>
        /// Gets or sets the length of the whole media.
        /// </summary>
        public double Duration
        {
            get { return _duration; }
            set { SetValue(ref _duration, value, "Duration"); }
        }

        /// <summary>
        /// Gets or sets how long the clip plays.
        /// </summary>
        public double Length
        {
            get { return _length; }
            set { SetValue(ref _length, value, "Length"); }
        }

        /// <summary>
        /// Gets or sets where in the media the clip starts playing.
        /// </summary>
        public double MediaStart
        {
            get { return _mediaStart; }
            set { SetValue(ref _mediaStart, value, "MediaStart"); }
        }

        /// <summary>
        /// Gets or sets how long the sound rises from silence at the start.
        /// </summary>
        public double FadeIn
        {
            get { return _fadeIn; }
            set { SetValue(ref _fadeIn, value, "FadeIn"); }
        }

        /// <summary>
        /// Gets or sets how long the sound falls to silence at the end.
        /// </summary>
        public double FadeOut
        {
            get { return _fadeOut; }
            set { SetValue(ref _fadeOut, value, "FadeOut"); }
        }

        /// <summary>
        /// Gets or sets the volume, from 0 (silent) to 1 (full).
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set { SetValue(ref _volume, value, "Volume"); }
        }

        /// <summary>
        /// The volume at <paramref name="time"/> seconds from the start of the clip, with the fades
        /// applied; 0 outside the clip.
        /// </summary>
        public double GetVolumeAt(double time)
        {
            if (time < 0 || time >= _length)
                return 0.0;
            double volume = _volume;
            if (time < _fadeIn)
                volume *= time / _fadeIn;
            if (_length - time < _fadeOut)
                volume *= (_length - time) / _fadeOut;
            return volume;
        }

        /// <summary>
        /// Returns the file name without its folder, as the soundtrack list shows it.
        /// </summary>
        public override string ToString()
        {
            return System.IO.Path.GetFileName(_fileName);
        }

        private void SetValue(ref double field, double value, string name)
        {
            if (field != value)
            {
                if (ValueChanging != null)
                    ValueChanging(this, new PropertyChangingEventArgs(name));
                field = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
