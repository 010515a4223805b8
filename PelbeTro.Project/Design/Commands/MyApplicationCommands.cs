using System.Windows.Input;

namespace PelbeTro.Project.Design.Commands
{
    /// <summary>
    /// The commands of the program's menus and tool bars. The window and the edition module carry
    /// out most of them; the selection adorner carries out the paste, align, group and lock
    /// commands on its selection.
    /// </summary>
    public static class MyApplicationCommands
    {
        /// <summary>
        /// New (Ctrl+N).
        /// </summary>
        public static readonly RoutedUICommand New = Create("New", "New", new KeyGesture(Key.N, ModifierKeys.Control));

        /// <summary>
        /// Open (Ctrl+O).
        /// </summary>
        public static readonly RoutedUICommand Open = Create("Open", "Open", new KeyGesture(Key.O, ModifierKeys.Control));

        /// <summary>
        /// Save (Ctrl+S).
        /// </summary>
        public static readonly RoutedUICommand Save = Create("Save", "Save", new KeyGesture(Key.S, ModifierKeys.Control));

        /// <summary>
        /// Save As (Ctrl+Shift+S).
        /// </summary>
        public static readonly RoutedUICommand SaveAs = Create("Save As", "SaveAs", new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));

        /// <summary>
        /// Print (Ctrl+P).
        /// </summary>
        public static readonly RoutedUICommand Print = Create("Print", "Print", new KeyGesture(Key.P, ModifierKeys.Control));

        /// <summary>
        /// Close.
        /// </summary>
        public static readonly RoutedUICommand Close = Create("Close", "Close");

        /// <summary>
        /// Scan.
        /// </summary>
        public static readonly RoutedUICommand Twain = Create("Scan", "Twain");

        /// <summary>
        /// Help (F1).
        /// </summary>
        public static readonly RoutedUICommand Help = Create("Help", "Help", new KeyGesture(Key.F1));

        /// <summary>
        /// Undo (Ctrl+Z).
        /// </summary>
        public static readonly RoutedUICommand Undo = Create("Undo", "Undo", new KeyGesture(Key.Z, ModifierKeys.Control));

        /// <summary>
        /// Redo (Ctrl+Y).
        /// </summary>
        public static readonly RoutedUICommand Redo = Create("Redo", "Redo", new KeyGesture(Key.Y, ModifierKeys.Control));

        /// <summary>
        /// Cut (Ctrl+X).
        /// </summary>
        public static readonly RoutedUICommand Cut = Create("Cut", "Cut", new KeyGesture(Key.X, ModifierKeys.Control));

        /// <summary>
        /// Copy (Ctrl+C).
        /// </summary>
        public static readonly RoutedUICommand Copy = Create("Copy", "Copy", new KeyGesture(Key.C, ModifierKeys.Control));

        /// <summary>
        /// Paste (Ctrl+V).
        /// </summary>
        public static readonly RoutedUICommand Paste = Create("Paste", "Paste", new KeyGesture(Key.V, ModifierKeys.Control));

        /// <summary>
        /// Delete (Delete).
        /// </summary>
        public static readonly RoutedUICommand Delete = Create("Delete", "Delete", new KeyGesture(Key.Delete));

        /// <summary>
        /// Select All (Ctrl+A).
        /// </summary>
        public static readonly RoutedUICommand SelectAll = Create("Select All", "SelectAll", new KeyGesture(Key.A, ModifierKeys.Control));

        /// <summary>
        /// Select Next.
        /// </summary>
        public static readonly RoutedUICommand SelectNext = Create("Select Next", "SelectNext");

        /// <summary>
        /// Select Previous.
        /// </summary>
        public static readonly RoutedUICommand SelectPrevious = Create("Select Previous", "SelectPrevious");

        /// <summary>
        /// Group (Ctrl+G).
        /// </summary>
        public static readonly RoutedUICommand Group = Create("Group", "Group", new KeyGesture(Key.G, ModifierKeys.Control));

        /// <summary>
        /// Ungroup (Ctrl+Shift+G).
        /// </summary>
        public static readonly RoutedUICommand Ungroup = Create("Ungroup", "Ungroup", new KeyGesture(Key.G, ModifierKeys.Control | ModifierKeys.Shift));

        /// <summary>
        /// Lock.
        /// </summary>
        public static readonly RoutedUICommand Lock = Create("Lock", "Lock");

        /// <summary>
        /// Unlock.
        /// </summary>
        public static readonly RoutedUICommand Unlock = Create("Unlock", "Unlock");

        /// <summary>
        /// Bring to Front.
        /// </summary>
        public static readonly RoutedUICommand BringToFront = Create("Bring to Front", "BringToFront");

        /// <summary>
        /// Bring Forward.
        /// </summary>
        public static readonly RoutedUICommand BringForward = Create("Bring Forward", "BringForward");

        /// <summary>
        /// Send Backward.
        /// </summary>
        public static readonly RoutedUICommand SendBackward = Create("Send Backward", "SendBackward");

        /// <summary>
        /// Send to Back.
        /// </summary>
        public static readonly RoutedUICommand SendToBack = Create("Send to Back", "SendToBack");

        /// <summary>
        /// Align Top Edges.
        /// </summary>
        public static readonly RoutedUICommand TopEdges = Create("Align Top Edges", "TopEdges");

        /// <summary>
        /// Align Bottom Edges.
        /// </summary>
        public static readonly RoutedUICommand BottomEdges = Create("Align Bottom Edges", "BottomEdges");

        /// <summary>
        /// Align Left Edges.
        /// </summary>
        public static readonly RoutedUICommand LeftEdges = Create("Align Left Edges", "LeftEdges");

        /// <summary>
        /// Align Right Edges.
        /// </summary>
        public static readonly RoutedUICommand RightEdges = Create("Align Right Edges", "RightEdges");

        /// <summary>
        /// Align Horizontal Centers.
        /// </summary>
        public static readonly RoutedUICommand HorizontalCenters = Create("Align Horizontal Centers", "HorizontalCenters");

        /// <summary>
        /// Align Vertical Centers.
        /// </summary>
        public static readonly RoutedUICommand VerticalCenters = Create("Align Vertical Centers", "VerticalCenters");

        /// <summary>
        /// Align Centers.
        /// </summary>
        public static readonly RoutedUICommand Centers = Create("Align Centers", "Centers");

        private static RoutedUICommand Create(string text, string name, params InputGesture[] gestures)
        {
            return new RoutedUICommand(text, name, typeof(MyApplicationCommands), new InputGestureCollection(gestures));
        }
    }
}
