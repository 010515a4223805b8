// Stand-in for the IWshRuntimeLibrary interop assembly (Windows Script Host): late-bound on the
// "WScript.Shell" COM class, which does the work on Windows; throws where there is no COM.
using Interop;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// A shell shortcut (.lnk) being built.
    /// </summary>
    public interface IWshShortcut
    {
        /// <summary>
        /// Path the shortcut points at.
        /// </summary>
        string TargetPath { get; set; }

        /// <summary>
        /// Writes the shortcut to its file.
        /// </summary>
        void Save();
    }

    /// <summary>
    /// The Windows Script Host shell.
    /// </summary>
    public class WshShellClass
    {
        private object _shell = ComObject.Create("WScript.Shell");

        /// <summary>
        /// Builds, in memory, the shortcut stored at <paramref name="pathLink"/>; returns an
        /// <see cref="IWshShortcut"/>. Nothing is written before Save.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(ComObject.Invoke(_shell, "CreateShortcut", pathLink));
        }

        private class WshShortcut : IWshShortcut
        {
            private object _shortcut;

            public WshShortcut(object shortcut)
            {
                _shortcut = shortcut;
            }

            public string TargetPath
            {
                get { return (string)ComObject.Get(_shortcut, "TargetPath"); }
                set { ComObject.Set(_shortcut, "TargetPath", value); }
            }

            public void Save()
            {
                ComObject.Invoke(_shortcut, "Save");
            }
        }
    }
}
