using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities;

namespace PelbeTro.Comic.Modules.Animate {
	/// <summary>
	/// Undo entry for one animation's position, size, frame count and transition length.
	/// </summary>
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

		public AnimationClipPropertyChangedAction(Animation a, double positionX, double positionY, double width, double height, int duration, int transitionDuration, string name) : base(new Animation[] { a }) {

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
		/// Besides the base rules, it merges only with a previous action carrying the same name.
		/// </summary>
		public override bool CanMerge(UndoAction previousAction) {

			return base.CanMerge(previousAction) && Name == previousAction.Name;
		}

		/// <summary>
		/// Swaps the stored values with the animation's current ones, so a second Commit restores
		/// what the first replaced.
		/// </summary>
		public override void Commit() {

			Animation v = (Animation)_items[0];

			// Read the current values before overwriting them; they become the stored values for
			// the next Commit.
			double positionX = v.PositionX;
			double positionY = v.PositionY;
			double width = v.Width;
			double height = v.Height;
			int duration = v.TotalFrames;
			int transitionDuration = v.TransitionDuration;

			v.PositionX = _positionX;
			v.PositionY = _positionY;
			v.Width = _width;
			v.Height = _height;
			v.TotalFrames = _duration;
			v.TransitionDuration = _transitionDuration;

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
