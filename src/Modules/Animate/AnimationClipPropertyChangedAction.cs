/*
 * An undoable change to an animation clip's position, size, frame count and transition duration.
 * The action holds one set of values, and Commit swaps them with the clip's current ones, so the
 * same call both applies and reverts the change.
 */
using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities;

namespace PelbeTro.Comic.Modules.Animate {
	public class AnimationClipPropertyChangedAction : UndoAction {

		#region fields

		private double _positionX;
		private double _positionY;
		private double _width;
		private double _height;
		private int _duration;
		private int _transitionDuration;

		#endregion

		#region constructors

		public AnimationClipPropertyChangedAction(Animation animation, double positionX, double positionY, double width, double height, int duration, int transitionDuration, string name) : base(new Animation[] { animation }) {

			Name = name;

			_positionX = positionX;
			_positionY = positionY;
			_width = width;
			_height = height;
			_duration = duration;
			_transitionDuration = transitionDuration;
		}

		#endregion

		#region public methods

		/// <summary>
		/// Adds a match on Name to the base check, so successive edits recorded under one name can
		/// collapse into one undo step.
		/// </summary>
		public override bool CanMerge(UndoAction previousAction) {

			return base.CanMerge(previousAction) && Name == previousAction.Name;
		}

		/// <summary>
		/// For example, with a clip width of 100 and a stored width of 200, Commit sets the clip to
		/// 200 and stores 100; a second Commit restores 100.
		/// </summary>
		public override void Commit() {

			Animation animation = (Animation)_items[0];

			double positionX = animation.PositionX;
			double positionY = animation.PositionY;
			double width = animation.Width;
			double height = animation.Height;
			int duration = animation.TotalFrames;
			int transitionDuration = animation.TransitionDuration;

			animation.PositionX = _positionX;
			animation.PositionY = _positionY;
			animation.Width = _width;
			animation.Height = _height;
			animation.TotalFrames = _duration;
			animation.TransitionDuration = _transitionDuration;

			_positionX = positionX;
			_positionY = positionY;
			_width = width;
			_height = height;
			_duration = duration;
			_transitionDuration = transitionDuration;
		}

		#endregion
	}
}
