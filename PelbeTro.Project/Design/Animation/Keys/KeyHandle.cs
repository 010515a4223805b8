using System.Windows;

namespace PelbeTro.Project.Design.Animation.Keys
{
    /// <summary>
    /// A position key of an actor as the motion path on the artboard shows it.
    /// </summary>
    public class KeyHandle
    {
        private double _time;
        private Point _position;

        /// <summary>
        /// Creates the handle of a key at <paramref name="time"/> seconds, shown at
        /// <paramref name="position"/> on the page.
        /// </summary>
        public KeyHandle(double time, Point position)
        {
            _time = time;
            _position = position;
        }

        /// <summary>Gets the time of the key, in seconds.</summary>
        public double Time
        {
            get { return _time; }
        }

        /// <summary>Gets where the key is on the page.</summary>
        public Point Position
        {
            get { return _position; }
        }
    }
}
