// Stand-in for Microsoft.WindowsAPICodePack.Taskbar: there is no taskbar to drive here, so
// IsPlatformSupported is false and the calls do nothing.
namespace Microsoft.WindowsAPICodePack.Taskbar
{
    /// <summary>
    /// State of the progress shown on the taskbar button.
    /// </summary>
    public enum TaskbarProgressBarState
    {
        /// <summary>No progress shown.</summary>
        NoProgress = 0
    }

    /// <summary>
    /// The taskbar button of the application.
    /// </summary>
    public class TaskbarManager
    {
        private static TaskbarManager s_instance = new TaskbarManager();

        private TaskbarManager()
        {
        }

        /// <summary>
        /// Always false: the stand-in drives no taskbar.
        /// </summary>
        public static bool IsPlatformSupported
        {
            get { return false; }
        }

        /// <summary>
        /// The single instance.
        /// </summary>
        public static TaskbarManager Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Would show <paramref name="currentValue"/> out of <paramref name="maximumValue"/>; does nothing.
        /// </summary>
        public void SetProgressValue(int currentValue, int maximumValue)
        {
        }

        /// <summary>
        /// Would change the progress state; does nothing.
        /// </summary>
        public void SetProgressState(TaskbarProgressBarState state)
        {
        }
    }

    /// <summary>
    /// The jump list of the application's taskbar button.
    /// </summary>
    public class JumpList
    {
        private JumpList()
        {
        }

        /// <summary>
        /// Creates the jump list of the application.
        /// </summary>
        public static JumpList CreateJumpList()
        {
            return new JumpList();
        }

        /// <summary>
        /// Would commit the list to the taskbar; does nothing.
        /// </summary>
        public void Refresh()
        {
        }
    }
}
