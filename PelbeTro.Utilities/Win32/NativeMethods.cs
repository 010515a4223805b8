using System;
using System.Runtime.InteropServices;

namespace PelbeTro.Utilities.Win32
{
    /// <summary>
    /// A point in screen coordinates, as user32 gives it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        /// <summary>The horizontal coordinate.</summary>
        public int X;

        /// <summary>The vertical coordinate.</summary>
        public int Y;
    }

    /// <summary>
    /// The user32 functions the helpers call.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Gives the mouse capture to a window; returns the window that had it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SetCapture(IntPtr hWnd);

        /// <summary>
        /// Returns the window that has the mouse capture.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetCapture();

        /// <summary>
        /// Reads the cursor position in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(out POINT point);
    }
}
