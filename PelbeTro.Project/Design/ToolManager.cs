using System;

namespace PelbeTro.Design
{
    /// <summary>
    /// Knows the tool the user works with (<see cref="ActiveTool"/>) and the one to go back to when
    /// another tool is done (<see cref="DefaultTool"/>). There is one manager for the program.
    /// </summary>
    public class ToolManager
    {
        private static readonly ToolManager s_current = new ToolManager();

        private Tool _activeTool;
        private Tool _defaultTool;

        /// <summary>
        /// Raised after a tool was activated; the sender is the tool.
        /// </summary>
        public event EventHandler ToolActivated;

        /// <summary>
        /// Raised after a tool was deactivated; the sender is the tool.
        /// </summary>
        public event EventHandler ToolDeactivated;

        /// <summary>
        /// Gets the manager of the program.
        /// </summary>
        public static ToolManager Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// Gets or sets the tool to go back to when another tool is done.
        /// </summary>
        public Tool DefaultTool
        {
            get { return _defaultTool; }
            set { _defaultTool = value; }
        }

        /// <summary>
        /// Gets or sets the tool that receives the user's input, or null. Setting it deactivates
        /// the previous tool, then activates the new one. A handler of the deactivation may set
        /// another tool; that one then stays active.
        /// </summary>
        public Tool ActiveTool
        {
            get { return _activeTool; }
            set
            {
                if (value == _activeTool)
                    return;
                Tool oldTool = _activeTool;
                _activeTool = value;
                if (oldTool != null)
                {
                    oldTool.OnDeactivate();
                    oldTool.Detach();
                    if (ToolDeactivated != null)
                        ToolDeactivated(oldTool, EventArgs.Empty);
                }
                if (value == null || _activeTool != value)
                    return;
                value.Attach();
                if (!value.OnActivate())
                {
                    ActiveTool = (value != _defaultTool) ? _defaultTool : null;
                    return;
                }
                if (ToolActivated != null)
                    ToolActivated(value, EventArgs.Empty);
            }
        }
    }
}
