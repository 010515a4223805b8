using System;
using PelbeTro.Utilities.Win32;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Mouse position and capture at the level of the screen, beyond the program's windows.
    /// </summary>
    public static class MouseHelper
    {
        /// <summary>
        /// Gets the cursor position in screen pixels.
        /// </summary>
        public static POINT CursorPos
        {
            get
            {
                POINT point;
                NativeMethods.GetCursorPos(out point);
                return point;
            }
        }

        /// <summary>
        /// Gives the mouse capture to the window <paramref name="hWnd"/>, so that it gets the mouse
        /// messages from anywhere on the screen; returns the window that had the capture.
        /// </summary>
        public static int SetCapture(int hWnd)
        {
            return NativeMethods.SetCapture(new IntPtr(hWnd)).ToInt32();
        }

        /// <summary>
        /// Returns the window that has the mouse capture, to compare with the caller's window
        /// <paramref name="hWnd"/>.
        /// </summary>
        public static int GetCapture(int hWnd)
        {
            return NativeMethods.GetCapture().ToInt32();
        }
    }
}
