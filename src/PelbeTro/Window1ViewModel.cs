/*
 * Wraps a lazily created taskbar jump list and resolves a special folder's shell display name
 * through Win32 shell calls.
 */
using System;
using System.Runtime.InteropServices;
using PelbeTro.Utilities.Shell;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace PelbeTro
{
    public class Window1ViewModel
    {
        JumpList _jumpList;

        JumpList JumpList
        {
            get
            {
                // Created and refreshed only on first access; later reads return the same
                // instance.
                if (_jumpList == null)
                {
                    _jumpList = JumpList.CreateJumpList();
                    _jumpList.Refresh();
                }
                return _jumpList;
            }
        }

        string GetDisplayName(ShellAPI.CSIDL path)
        {
            IntPtr pIDL = IntPtr.Zero;
            ShellAPI.SHGetSpecialFolderLocation(IntPtr.Zero, path, ref pIDL);

            ShellAPI.SHFILEINFO info = new ShellAPI.SHFILEINFO();
            // SHGFI_PIDL makes the first argument an item ID list instead of a path string.
            ShellAPI.SHGetFileInfo(pIDL, 0, out info, (uint)Marshal.SizeOf(info), ShellAPI.SHGFI.SHGFI_SYSICONINDEX | ShellAPI.SHGFI.SHGFI_PIDL | ShellAPI.SHGFI.SHGFI_DISPLAYNAME | ShellAPI.SHGFI.SHGFI_SMALLICON);
            string result = info.szDisplayName;
            // The ID list is freed only after the name has been copied, and only when one was
            // obtained.
            if (!pIDL.Equals(IntPtr.Zero)) Marshal.FreeCoTaskMem(pIDL);
            return result;
        }
    }
}
