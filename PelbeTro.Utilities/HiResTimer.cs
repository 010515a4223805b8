using System;
using System.Diagnostics;

namespace PelbeTro.Utilities
{
    /// <summary>
    /// A high resolution timer that adds up the time between each <see cref="Start"/> and
    /// <see cref="Stop"/>.
    /// </summary>
    public class HiResTimer
    {
        private Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Starts or resumes measuring.
        /// </summary>
        public void Start()
        {
            _stopwatch.Start();
        }

        /// <summary>
        /// Stops measuring.
        /// </summary>
        public void Stop()
        {
            _stopwatch.Stop();
        }
    }
}
