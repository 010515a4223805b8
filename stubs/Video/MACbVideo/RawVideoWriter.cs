// Stand-in for the video encoder core (MACbVideo.dll): it compresses nothing and writes the frames
// as they come. File: the 4 ASCII bytes "BGRA", then width and height (Int32) and frames per second
// (Double), little-endian, then each frame, Width x Height pixels of 4 bytes B, G, R, A, rows from
// the top, with no padding.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MACbVideo
{
    /// <summary>
    /// Writes 32-bit BGRA frames, uncompressed, to a file.
    /// </summary>
    public class RawVideoWriter : IDisposable
    {
        private BinaryWriter _writer;
        private byte[] _frame;

        /// <summary>
        /// Creates (or overwrites) <paramref name="fileName"/> and writes the header.
        /// </summary>
        public RawVideoWriter(string fileName, int width, int height, double fps)
        {
            _frame = new byte[width * height * 4];
            _writer = new BinaryWriter(File.Create(fileName));
            _writer.Write(new byte[] { (byte)'B', (byte)'G', (byte)'R', (byte)'A' });
            _writer.Write(width);
            _writer.Write(height);
            _writer.Write(fps);
        }

        /// <summary>
        /// Appends the frame held at <paramref name="data"/> (Width x Height x 4 bytes).
        /// </summary>
        public void WriteFrame(IntPtr data)
        {
            Marshal.Copy(data, _frame, 0, _frame.Length);
            _writer.Write(_frame);
        }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Dispose()
        {
            _writer.Close();
        }
    }
}
