using System.Windows;
using PelbeTro.Project.Design.Entities;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Project.Design.UndoActions
{
    /// <summary>
    /// Undoes the changes made to a balloon entity's balloons (moved, resized, tails, text,
    /// shape) and to its size and position; it is built before the changes.
    /// </summary>
    public class BalloonChangedAction : UndoAction
    {
        private BalloonShape[] _balloons;
        private double _width;
        private double _height;
        private Point _position;

        /// <summary>
        /// Keeps a copy of the balloons of <paramref name="balloon"/>, its size and position.
        /// </summary>
        public BalloonChangedAction(BalloonEntity balloon)
            : base(balloon)
        {
            Name = StringTableHelper.GetString(typeof(BalloonChangedAction), "balloon");
            _balloons = new BalloonShape[balloon.Balloons.Count];
            for (int i = 0; i < _balloons.Length; i++)
                _balloons[i] = balloon.Balloons[i].Clone();
            _width = balloon.Width;
            _height = balloon.Height;
            _position = balloon.Position;
        }

        /// <summary>
        /// Each edit of balloons is its own step.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return false;
        }

        /// <summary>
        /// Swaps the kept balloons, size and position with the entity's.
        /// </summary>
        public override void Commit()
        {
            BalloonEntity balloon = (BalloonEntity)_items[0];
            BalloonShape[] balloons = new BalloonShape[balloon.Balloons.Count];
            balloon.Balloons.CopyTo(balloons, 0);
            double width = balloon.Width;
            double height = balloon.Height;
            Point position = balloon.Position;
            balloon.Restore(_balloons, _width, _height, _position);
            _balloons = balloons;
            _width = width;
            _height = height;
            _position = position;
        }
    }
}
