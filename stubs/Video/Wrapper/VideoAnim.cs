// Stand-in for the video encoder's VideoAnim (PelbeTro.Video.CallBack.Wrapper.dll): it pulls every
// frame through Callback and writes it uncompressed (MACbVideo.RawVideoWriter); no sound, no codec.
using System;
using System.Runtime.InteropServices;
using MACbVideo;

namespace PelbeTro.Video.CallBack
{
    /// <summary>
    /// Asks for the frame shown at <paramref name="time"/> (seconds): the callee fills
    /// <paramref name="data"/> with Width x Height BGRA pixels (stride Width x 4).
    /// </summary>
    public delegate void FrameCallback(IntPtr data, double time);

    /// <summary>
    /// Tells how far the encoding is, in percent.
    /// </summary>
    public delegate void EncodingProgress(int percent);

    /// <summary>
    /// A video to encode: set its size, rate and length and the callbacks, call New, then Encode.
    /// </summary>
    public class VideoAnim : IDisposable
    {
        private double _duration;
        private double _fps;
        private int _width;
        private int _height;
        private FrameCallback _callback;
        private EncodingProgress _encodingProgressCallback;
        private IntPtr _buffer = IntPtr.Zero;
        private volatile bool _cancelled;

        /// <summary>
        /// Length of the video, in seconds.
        /// </summary>
        public double Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        /// <summary>
        /// Frames per second.
        /// </summary>
        public double Fps
        {
            get { return _fps; }
            set { _fps = value; }
        }

        /// <summary>
        /// Frame width, in pixels.
        /// </summary>
        public int Width
        {
            get { return _width; }
            set { _width = value; }
        }

        /// <summary>
        /// Frame height, in pixels.
        /// </summary>
        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// Supplies each frame; called on the thread that runs <see cref="Encode"/>.
        /// </summary>
        public FrameCallback Callback
        {
            get { return _callback; }
            set { _callback = value; }
        }

        /// <summary>
        /// Receives the progress; called on the thread that runs <see cref="Encode"/>.
        /// </summary>
        public EncodingProgress EncodingProgressCallback
        {
            get { return _encodingProgressCallback; }
            set { _encodingProgressCallback = value; }
        }

        /// <summary>
        /// Starts a new video with the size set: takes the frame buffer handed to
        /// <see cref="Callback"/>.
        /// </summary>
        public void New()
        {
            _cancelled = false;
            _buffer = Marshal.AllocHGlobal(_width * _height * 4);
        }

        /// <summary>
        /// Adds a sound track at <paramref name="index"/>. The stand-in writes no sound, so it keeps nothing.
        /// </summary>
        public void InsertAudioTrack(int index)
        {
        }

        /// <summary>
        /// Places a sound file on a track, from <paramref name="startTime"/> to <paramref name="endTime"/>
        /// of the video. The stand-in writes no sound, so it keeps nothing.
        /// </summary>
        public void InsertAudioSource(int track, string fileName, double startTime, double endTime, double mediaStart, double fadeIn, double fadeOut)
        {
        }

        /// <summary>
        /// Encodes the video to <paramref name="fileName"/>: Duration x Fps frames (rounded), each
        /// asked of <see cref="Callback"/> at its time and written uncompressed, the progress told
        /// each time its percent changes. The stand-in compresses nothing, so it does not use
        /// <paramref name="profile"/>. Returns false when <see cref="CancelEncoding"/> stopped it;
        /// the frames written so far then stay in the file.
        /// </summary>
        public bool Encode(string fileName, EncodingProfile profile)
        {
            int frames = (int)System.Math.Round(_duration * _fps);
            int percent = -1;
            using (RawVideoWriter writer = new RawVideoWriter(fileName, _width, _height, _fps))
            {
                for (int i = 0; i < frames; i++)
                {
                    if (_cancelled)
                    {
                        return false;
                    }
                    _callback(_buffer, i / _fps);
                    writer.WriteFrame(_buffer);
                    if ((i + 1) * 100 / frames != percent)
                    {
                        percent = (i + 1) * 100 / frames;
                        _encodingProgressCallback(percent);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Stops the encoding running (or about to run) before its next frame.
        /// </summary>
        public void CancelEncoding()
        {
            _cancelled = true;
        }

        /// <summary>
        /// Frees the frame buffer.
        /// </summary>
        public void Dispose()
        {
            Marshal.FreeHGlobal(_buffer);
            _buffer = IntPtr.Zero;
        }
    }
}
