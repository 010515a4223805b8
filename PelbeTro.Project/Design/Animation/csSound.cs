using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PelbeTro.Project.Design.Animation
{
    /// <summary>
    /// A sound file opened on the Windows multimedia device (MCI): its length, and playback from a
    /// given time at a given volume. Where no audio device or multimedia library is found, the file
    /// does not open and the sound stays silent.
    /// </summary>
    public class csSound
    {
        private static int s_count;

        private string _alias;
        private double _length;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

        /// <summary>
        /// Sends an MCI command string; false when it fails or there is no multimedia library.
        /// </summary>
        private static bool Send(string command, StringBuilder returnValue)
        {
            try
            {
                return mciSendString(command, returnValue, returnValue == null ? 0 : returnValue.Capacity, IntPtr.Zero) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the length of the open file, in seconds (0 when none is open).
        /// </summary>
        public double Length
        {
            get { return _length; }
        }

        /// <summary>
        /// Opens the sound file at the local path <paramref name="fileName"/>, closing the file open
        /// before, and reads its length. Returns false when the file cannot be played.
        /// </summary>
        public bool Open(string fileName)
        {
            Close();
            string alias = "csSound" + (++s_count).ToString(CultureInfo.InvariantCulture);
            if (!Send("open \"" + fileName + "\" type mpegvideo alias " + alias, null))
                return false;
            _alias = alias;
            StringBuilder length = new StringBuilder(32);
            if (Send("set " + alias + " time format milliseconds", null) && Send("status " + alias + " length", length))
            {
                double ms;
                if (double.TryParse(length.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out ms))
                    _length = ms / 1000.0;
            }
            return true;
        }

        /// <summary>
        /// Plays the open file from <paramref name="time"/> seconds into it.
        /// </summary>
        public void Play(double time)
        {
            if (_alias != null)
                Send("play " + _alias + " from " + ((int)(time * 1000.0)).ToString(CultureInfo.InvariantCulture), null);
        }

        /// <summary>
        /// Sets the volume, from 0 (silent) to 1 (full).
        /// </summary>
        public void SetVolume(double volume)
        {
            if (_alias != null)
            {
                int level = (int)(System.Math.Max(0.0, System.Math.Min(1.0, volume)) * 1000.0);
                Send("setaudio " + _alias + " volume to " + level.ToString(CultureInfo.InvariantCulture), null);
            }
        }

        /// <summary>
        /// Closes the open file.
        /// </summary>
        public void Close()
        {
            if (_alias != null)
            {
                Send("close " + _alias, null);
                _alias = null;
                _length = 0;
            }
        }
    }
}
