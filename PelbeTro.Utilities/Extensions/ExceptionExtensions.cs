using System;
using System.Diagnostics;
using System.IO;

namespace PelbeTro.Utilities.Extensions
{
    /// <summary>
    /// Reporting of exceptions.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Appends the date, the exception and its inner exceptions, with their stack traces, to
        /// the log file <paramref name="file"/>.
        /// </summary>
        public static void LogException(this Exception exception, string file)
        {
            File.AppendAllText(file, DateTime.Now.ToString("u") + Environment.NewLine + exception.ToString() + Environment.NewLine + Environment.NewLine);
        }

        /// <summary>
        /// Writes the exception and its stack trace to the trace listeners.
        /// </summary>
        public static void TraceException(this Exception exception)
        {
            Trace.WriteLine(exception.ToString());
        }
    }
}
