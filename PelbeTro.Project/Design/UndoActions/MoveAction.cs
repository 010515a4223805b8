using System.Windows;
using PelbeTro.Design;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Project.Design.UndoActions
{
    /// <summary>
    /// Undoes the moving of entities; it is built before they move.
    /// </summary>
    public class MoveAction : UndoAction
    {
        private Point[] _positions;

        /// <summary>
        /// Creates the action, keeping the positions of <paramref name="items"/>.
        /// </summary>
        public MoveAction(Entity[] items)
            : base(items)
        {
            Name = StringTableHelper.GetString(typeof(MoveAction), "move");
            _positions = new Point[items.Length];
            for (int i = 0; i < items.Length; i++)
                _positions[i] = items[i].Position;
        }

        /// <summary>
        /// Swaps the kept positions with the current ones.
        /// </summary>
        public override void Commit()
        {
            for (int i = 0; i < _items.Length; i++)
            {
                Entity entity = (Entity)_items[i];
                Point position = entity.Position;
                entity.Position = _positions[i];
                _positions[i] = position;
            }
        }
    }
}
