using System;
using System.Runtime.InteropServices;

namespace PelbeTro.Utilities.Shell
{
    /// <summary>
    /// The shell32 functions that give the display names of the special folders.
    /// </summary>
    public static class ShellAPI
    {
        /// <summary>
        /// Special folders.
        /// </summary>
        public enum CSIDL
        {
            /// <summary>The desktop.</summary>
            CSIDL_DESKTOP = 0x0000,
            /// <summary>The user's documents.</summary>
            CSIDL_PERSONAL = 0x0005,
            /// <summary>The user's music.</summary>
            CSIDL_MYMUSIC = 0x000d,
            /// <summary>The user's pictures.</summary>
            CSIDL_MYPICTURES = 0x0027
        }

        /// <summary>
        /// What SHGetFileInfo returns.
        /// </summary>
        [Flags]
        public enum SHGFI : uint
        {
            /// <summary>The index of the icon in the system image list.</summary>
            SHGFI_SYSICONINDEX = 0x000004000,
            /// <summary>The display name.</summary>
            SHGFI_DISPLAYNAME = 0x000000200,
            /// <summary>The path is an item identifier list.</summary>
            SHGFI_PIDL = 0x000000008,
            /// <summary>The small icon.</summary>
            SHGFI_SMALLICON = 0x000000001
        }

        /// <summary>
        /// Information about a file or folder.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            /// <summary>The icon.</summary>
            public IntPtr hIcon;
            /// <summary>The index of the icon in the system image list.</summary>
            public int iIcon;
            /// <summary>The attributes.</summary>
            public uint dwAttributes;
            /// <summary>The display name.</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            /// <summary>The type name.</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Gets the item identifier list of a special folder, to free with Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, CSIDL nFolder, ref IntPtr ppidl);

        /// <summary>
        /// Gets information about a file or folder.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(IntPtr pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);
    }
}
