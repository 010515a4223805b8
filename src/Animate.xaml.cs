/*
 * Animate is the page-animation module of the comic editor. It shows the current scene on an
 * artboard, with a keyframe timeline and an audio timeline below it. OnEnter attaches it to the
 * page list, gives a default shot to each page that has none, and rebuilds the audio timeline and
 * the global actor envelopes. OnLeave reverses this and resets the animated pose of every entity.
 * Static handlers turn changes to shot values and sound values into undo steps on the current
 * UndoManager. Command bindings made on Loaded route undo, redo, delete and frame stepping.
 */
using System;
using System.Collections.Generic;
using System.IO;


using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Data;
using System.Collections.Specialized;
using System.ComponentModel;

using PelbeTro.Design;
using PelbeTro.Project;
using PelbeTro.Project.Design.Commands;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Comic.Modules.Animate;
using PelbeTro.Controls;
using PelbeTro.Photos;

using PelbeTro.Math;
using PelbeTro.Video.CallBack;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;
using PelbeTro.IO;

using Microsoft.WindowsAPICodePack.Dialogs;
using Unity;
using System.Diagnostics;

namespace PelbeTro.Comic {

	/// <summary>
	/// Interaction logic for Animate.xaml
	/// </summary>
	public partial class Animate : UserControl, IComicModule {

		#region Singleton stuff

		// Singleton's current instance
		private static Animate s_current;

		/// <summary>
		/// Returns the instance the constructor stored last, so it is null until an Animate has
		/// been constructed.
		/// </summary>
		public static Animate Current {
			get { return s_current; }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public Animate() {

			// Store the current instance
			//
			s_current = this;

			// Initialize UI
			//
			InitializeComponent();

			// Command bindings and the page-list handler are set up in Animate_Loaded rather than
			// here.
			Loaded += new RoutedEventHandler(Animate_Loaded);

			// A change to the first, last or total frame count of the audio timeline recomputes
			// the horizontal scroll bar.
			audioTimeline.FirstFrameChanged += new RoutedPropertyChangedEventHandler<int>(timeline_UpdateScrollBar);
			audioTimeline.LastFrameChanged += new RoutedPropertyChangedEventHandler<int>(timeline_UpdateScrollBar);
			audioTimeline.TotalFramesChanged += new RoutedPropertyChangedEventHandler<int>(timeline_UpdateScrollBar);
			audioTimeline.CurrentFrameChanged += new RoutedPropertyChangedEventHandler<int>(audioTimeline_CurrentFrameChanged);
			audioTimeline.AudioClipSelectedChanged += new RoutedPropertyChangedEventHandler<int>(audioTimeline_AudioClipSelectedChanged);

			horizontalScrollBar.Scroll += new ScrollEventHandler(horizontalScrollBar_Scroll);

			// These are class-level events of Animation and AudioClip, so the static handlers see
			// changes on every shot and clip; they filter out anything that is not being edited.
			Animation.ValueChanged += Animation_ValueChanged;
			AudioClip.ValueChanging += AudioClip_ValueChanging;
		}

		/// <summary>
		/// The handler attached here is removed and attached again in OnEnter, so a page change is
		/// handled only once.
		/// </summary>
		private void Animate_Loaded(object sender, RoutedEventArgs e) {

			var window = Window1.Current;
			window.pages.SelectionChanged += pages_SelectionChanged;

			// Register the commands handled by this module
			//
			CommandBindings.Add(new CommandBinding(MyApplicationCommands.Undo, UndoExecuted, UndoCanExecute));
			CommandBindings.Add(new CommandBinding(MyApplicationCommands.Redo, RedoExecuted, RedoCanExecute));
			CommandBindings.Add(new CommandBinding(MyApplicationCommands.Delete, DeleteExecuted, DeleteCanExecute));
			CommandBindings.Add(new CommandBinding(s_GotoFirstFrame, GotoFirstFrameExecuted, GotoFirstFrameCanExecute));
			CommandBindings.Add(new CommandBinding(s_GotoLastFrame, GotoLastFrameExecuted, GotoLastFrameCanExecute));
			CommandBindings.Add(new CommandBinding(s_GotoPreviousKey, GotoPreviousKeyExecuted));
			CommandBindings.Add(new CommandBinding(s_GotoNextKey, GotoNextKeyExecuted));

			gotoFirstFrame.Command = s_GotoFirstFrame;
			gotoLastFrame.Command = s_GotoLastFrame;
			gotoPrevFrame.Command = s_GotoPreviousKey;
			gotoNextFrame.Command = s_GotoNextKey;
		}

		/// <summary>
		/// Runs when the selected sound changes; -1 means none. With a selection, the clip's values
		/// are bound two-way to the pane's number boxes and their limits are set from the clip. For
		/// example, Duration 10 and MediaStart 2 allow a length from 0.1 to 8 and a media start up
		/// to 9.9. Nothing happens while no shot is current.
		/// </summary>
		void audioTimeline_AudioClipSelectedChanged(object sender, RoutedPropertyChangedEventArgs<int> e) {

			if (Animation.Current != null) {

				if (e.NewValue != -1) {

					var clip = audioTimeline.GetSelectedClip();
					BindingHelper.SetBinding("StartTime", clip, animatePane.startOffset, NumericBox.ValueProperty, BindingMode.TwoWay);
					BindingHelper.SetBinding("Length", clip, animatePane.duration, NumericBox.ValueProperty, BindingMode.TwoWay);
					BindingHelper.SetBinding("FadeIn", clip, animatePane.fadeIn, NumericBox.ValueProperty, BindingMode.TwoWay);
					BindingHelper.SetBinding("FadeOut", clip, animatePane.fadeOut, NumericBox.ValueProperty, BindingMode.TwoWay);
					BindingHelper.SetBinding("MediaStart", clip, animatePane.mediaStart, NumericBox.ValueProperty, BindingMode.TwoWay);

					animatePane.startOffset.Maximum = clip.Duration;
					animatePane.duration.Minimum = 0.1;
					animatePane.duration.Maximum = clip.Duration - clip.MediaStart;
					animatePane.fadeIn.Maximum = clip.Length;
					animatePane.fadeOut.Maximum = clip.Length;
					animatePane.mediaStart.Maximum = clip.Duration - 0.1;
				}

				// Visibility and enabled state follow the selection in both cases, so clearing it
				// hides and disables the boxes without unbinding them.
				animatePane.audioProperties.Visibility = e.NewValue != -1 ? Visibility.Visible : Visibility.Collapsed;
				animatePane.startOffset.IsEnabled = e.NewValue != -1;
				animatePane.duration.IsEnabled = e.NewValue != -1;
				animatePane.fadeIn.IsEnabled = e.NewValue != -1;
				animatePane.fadeOut.IsEnabled = e.NewValue != -1;
				animatePane.mediaStart.IsEnabled = e.NewValue != -1;
			}
		}

		void timeline_UpdateScrollBar(object sender, RoutedPropertyChangedEventArgs<int> e) {

			UpdateScrollBars();
		}

		/// <summary>
		/// True while the user drags the thumb; it stops UpdateScrollBars from moving the thumb
		/// under the pointer.
		/// </summary>
		private bool _isScrolling = false;

		void horizontalScrollBar_Scroll(object sender, ScrollEventArgs e) {

			// Lock the updates to synchronize the view
			// This will avoid resetting the ScrollBar position while the user
			// is dragging the thumb
			//
			_isScrolling = true;

			// The thumb is the actual current scroll position
			//
			var size = audioTimeline.LastFrame - audioTimeline.FirstFrame;
			// The visible width is kept as it is. For example, frames 100 to 250 (size 150) with
			// the thumb at 320.4 become frames 320 to 470.
			audioTimeline.FirstFrame = (int)System.Math.Round(horizontalScrollBar.Value);
			audioTimeline.LastFrame = audioTimeline.FirstFrame + size;

			// Only unlock when the user has finished scrolling
			//
			if (e.ScrollEventType == ScrollEventType.EndScroll) {
				// The recompute waits for the end of the drag because the range depends on
				// FirstFrame.
				_isScrolling = false;
				UpdateScrollBars();
			}
		}

		/// <summary>
		/// Sets up the scroll bar from the view [FirstFrame, LastFrame] and the whole range [0,
		/// TotalFrames]. For a view inside the range, Minimum becomes 0 and Maximum becomes
		/// FirstFrame plus the frames right of the view. For example, total 500 and view 100 to 250
		/// give a viewport of 150, Minimum 0, Maximum 350, SmallChange 35 and LargeChange 87.5.
		/// </summary>
		private void UpdateScrollBars() {

			if (!_isScrolling) {

				// Calculate ViewPort and TotalView
				//
				var viewport = new Rect(audioTimeline.FirstFrame, 0, audioTimeline.LastFrame - audioTimeline.FirstFrame, 1);
				var totalView = new Rect(0, 0, audioTimeline.TotalFrames, 1);


				// Calculate the ScrollBar parameters
				//
				horizontalScrollBar.ViewportSize = viewport.Width;
				horizontalScrollBar.Value = audioTimeline.FirstFrame;

				// If the view runs past either end, the overshoot widens the range so that the
				// current FirstFrame stays reachable.
				horizontalScrollBar.Minimum = audioTimeline.FirstFrame -
					System.Math.Max(System.Math.Max(0, viewport.Right - totalView.Right), System.Math.Max(0, viewport.Left - totalView.Left));

				horizontalScrollBar.Maximum = audioTimeline.FirstFrame +
					System.Math.Max(System.Math.Max(0, totalView.Left - viewport.Left), System.Math.Max(0, totalView.Right - viewport.Right));

				horizontalScrollBar.SmallChange = (horizontalScrollBar.Maximum - horizontalScrollBar.Minimum) * 0.1;
				horizontalScrollBar.LargeChange = (horizontalScrollBar.Maximum - horizontalScrollBar.Minimum) * 0.25;

			}
		}

		#endregion

		#region User events

		/// <summary>
		/// Motion mode edits keyframes; the adorner and the key timeline are redrawn so they show
		/// that mode.
		/// </summary>
		private void editMotions_Click(object sender, RoutedEventArgs e) {

			artboard.EditMode = AnimationDesigner.AnimateEditMode.EditMotions;

			artboard.AnimationAdorner.InvalidateVisual();
			timeline.timeline.InvalidateVisual();
		}

		private void editShots_Click(object sender, RoutedEventArgs e) {

			artboard.EditMode = AnimationDesigner.AnimateEditMode.EditShots;
		}

		/// <summary>
		/// Moves the module from one scene to another; either can be null. The new scene's undo
		/// manager is made current before the scene goes on the artboard, and the shot-list handler
		/// moves with the scene.
		/// </summary>
		private void ChangePage(ComicScene oldScene, ComicScene newScene) {

			animatePane.ChangePage(oldScene, newScene);

			if (oldScene != null) {

				artboard.Content = null;

				oldScene.Animations.CollectionChanged -= Clips_CollectionChanged;

				// Leaving a scene always returns to shot mode.
				artboard.EditMode = AnimationDesigner.AnimateEditMode.EditShots;

				animatePane.undoOps.ItemsSource = null;
				animatePane.redoOps.ItemsSource = null;
			}

			if (newScene != null) {

				MakeUndoManagerCurrent(newScene.AnimateUndoManager);

				artboard.Content = newScene;
				// Scene.Current is only replaced when a new scene is given; with null,
				// RefreshAudioTimeline below still rebuilds from the previous scene.
				Scene.Current = newScene;

				newScene.Animations.CollectionChanged += Clips_CollectionChanged;

				animatePane.undoOps.ItemsSource = newScene.AnimateUndoManager.UndoList;
				animatePane.redoOps.ItemsSource = newScene.AnimateUndoManager.RedoList;
			}


			RefreshAudioTimeline();
		}

		/// <summary>
		/// Each page item is a DocElement whose first entity is its ComicScene; the removed and
		/// added items give the old and new scene.
		/// </summary>
		void pages_SelectionChanged(object sender, SelectionChangedEventArgs e) {

			//Just change current page if Animate isn't hidden.
			//Switching to a new page will be taken care in OnEnter()
			if (Visibility == Visibility.Visible) {
				ChangePage(
					e.RemovedItems.Count > 0 ? (ComicScene)((DocElement)e.RemovedItems[0]).Entities[0] : null,
							e.AddedItems.Count > 0 ? (ComicScene)((DocElement)e.AddedItems[0]).Entities[0] : null
				);
			}
		}

		/// <summary>
		/// Any change to the list of shots rebuilds the timeline length and the global envelopes.
		/// The first shot is then selected if none is.
		/// </summary>
		private void Clips_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {

			RefreshAudioTimeline();

			// Select current shot if there is at least one
			if (animatePane.clips.Items.Count > 0 && animatePane.clips.SelectedItem == null)
				animatePane.clips.SelectedIndex = 0;

		}

		/// <summary>
		/// Stops both timelines and encodes the current page into a temporary .wmv through the
		/// EncodeStatus dialog. It needs at least one .pry profile in the profiles directory; the
		/// first one found sets the frame rate and size.
		/// </summary>
		private void preview_Click(object sender, RoutedEventArgs e) {

			timeline.timeline.Stop();
			audioTimeline.Stop();

			var status = new EncodeStatus();

			// Encode the preview into a temporary video file
			//
			string fileName = System.IO.Path.GetTempFileName();
			// GetTempFileName creates the empty .tmp file, which is recorded to be removed with the
			// other temp files. The preview takes its name with the .wmv extension, which is not
			// created on disk here; it is recorded too.
			Window1.Current.TempFiles.Add(fileName);
			fileName = fileName.Replace(".tmp", ".wmv");
			Window1.Current.TempFiles.Add(fileName);

			status.FileName = fileName;
			status.Owner = Application.Current.MainWindow;
			status.Page = Window1.Current.pages.SelectedIndex;

			string[] profiles = Directory.GetFiles(Infos.ProfilesDirectory, "*.pry");
			status.Profile = new EncodingProfile(profiles[0]);
			status.VideoFps = status.Profile.Fps;
			status.VideoWidth = status.Profile.Width;
			status.VideoHeight = status.Profile.Height;

			// Detach the scene from the artboard while encoding
			//
			object content = Current.artboard.Content;
			Current.artboard.Content = null;

			// When the dialog reports success, the shell opens the video with its default player.
			if (status.ShowDialog().Value) {
				Process.Start(new ProcessStartInfo(status.FileName) { UseShellExecute = true });
			}

			// The scene goes back on the artboard whether or not encoding succeeded.
			Current.artboard.Content = content;
		}

		/// <summary>
		/// With a sound selected, the tooltip shows the clip's file name and adds a MediaElement
		/// for the file. The file's stored name is resolved to a full local path through the file
		/// manager. Without a selection, a show duration of zero keeps the tooltip from appearing.
		/// </summary>
		private void ToolTip_Opened(object sender, RoutedEventArgs e) {

			var toolTip = (ToolTip)sender;

			if (audioTimeline.AudioClipSelected != -1) {

				var grid = toolTip.Content as Grid;
				var media = new MediaElement();

				var clip = audioTimeline.GetSelectedClip();
				string fileName = clip.FileName;
				string relativePath;
				var fileSystem = FileManager.Current.FindFileSystem(fileName, out relativePath);
				string fullPath = System.IO.Path.Combine(fileSystem.Uri.LocalPath, relativePath);
				media.Source = new Uri(fullPath);

				// The duration is in milliseconds, so the tooltip stays open for about 16 minutes.
				ToolTipService.SetShowDuration(toolTip.PlacementTarget, 1000000);

				(grid.Children[0] as TextBlock).Text = System.IO.Path.GetFileName(clip.FileName);
				grid.Children.Add(media);
			}
			else {
				ToolTipService.SetShowDuration(toolTip.PlacementTarget, 0);
			}
		}

		/// <summary>
		/// The grid holds the text block plus the media player added on opening; removing the
		/// second child makes the next opening start from the text block alone.
		/// </summary>
		private void ToolTip_Closed(object sender, RoutedEventArgs e) {

			var toolTip = (ToolTip)sender;
			var grid = toolTip.Content as Grid;

			// Remove the media player added when the tooltip was opened
			if (grid.Children.Count == 2) {
				grid.Children.RemoveAt(grid.Children.Count - 1);
			}
		}

		private void publish_Click(object sender, RoutedEventArgs e) {

			ComicDocument.Current.SaveAnimation();
		}
		#endregion

		#region Undo Manager stuff

		/// <summary>
		/// The instance exposed by the UndoManager property; the handlers below work through
		/// UndoManager.Current instead.
		/// </summary>
		private UndoManager _undoManager = new UndoManager();

		/// <summary>
		/// The shot values that an AnimationClipPropertyChangedAction holds, in the order of its
		/// constructor.
		/// </summary>
		private static readonly DependencyProperty[] s_clipProperties = {
			Animation.PositionXProperty, Animation.PositionYProperty, Animation.WidthProperty,
			Animation.HeightProperty, Animation.TotalFramesProperty, Animation.TransitionDurationProperty };

		/// <summary>
		/// A change of a value of the shot being edited, made while the current undo manager is
		/// enabled, is an undo step; the next changes of the same value merge with it.
		/// </summary>
		private static void Animation_ValueChanged(object sender, DependencyPropertyChangedEventArgs e) {

			Animation animation = (Animation)sender;
			// Only the current shot and the six listed values are recorded; other shots and other
			// properties are ignored.
			int index = Array.IndexOf(s_clipProperties, e.Property);
			if (animation != Animation.Current || index < 0 || UndoManager.Current == null)
				return;
			// The action takes the values before the change: the changed one is the old value.
			double[] values = { animation.PositionX, animation.PositionY, animation.Width, animation.Height, animation.TotalFrames, animation.TransitionDuration };
			// The event fires after the change, so the values read above are the new ones. For
			// example, when Width goes from 200 to 250, slot 2 is reset to 200 and the others keep
			// their present values.
			values[index] = Convert.ToDouble(e.OldValue);
			UndoManager.Current.Register(new AnimationClipPropertyChangedAction(animation, values[0], values[1], values[2], values[3], (int)values[4], (int)values[5], e.Property.Name) { IsRepeated = true });
		}

		/// <summary>
		/// A change of a value of a sound of the shot being edited, made while the current undo
		/// manager is enabled, is an undo step that keeps all the sound's values as they were; the
		/// next changes of the same value merge with it.
		/// </summary>
		private static void AudioClip_ValueChanging(object sender, PropertyChangingEventArgs e) {

			AudioClip clip = (AudioClip)sender;
			// Unlike the shot handler, this runs before the change, so the clip's current values
			// are already the old ones and need no patching. Only sounds of the current shot are
			// recorded.
			if (UndoManager.Current != null && Animation.Current != null && Animation.Current.AudioClips.Contains(clip))
				UndoManager.Current.Register(new AudioClipPropertyChangedAction(clip, clip.StartTime, clip.Length, clip.FadeIn, clip.FadeOut, clip.MediaStart, clip.Volume, e.PropertyName) { IsRepeated = true });
		}

		public UndoManager UndoManager {
			get { return _undoManager; }
		}

		private void UndoCanExecute(object sender, CanExecuteRoutedEventArgs e) {

			// Disabled while no undo manager is current, which is the case between OnLeave and the
			// next page change.
			e.CanExecute = UndoManager.Current != null && UndoManager.Current.CanUndo;
			e.Handled = true;
		}

		private void UndoExecuted(object sender, ExecutedRoutedEventArgs e) {

			if (UndoManager.Current != null) {

				// The first target of the undone action decides what to redraw in shot mode: the
				// shot frames for a shot, the audio timeline for a sound. In motion mode the
				// current shot is recomputed and its adorner redrawn.
				object[] targets = UndoManager.Current.Undo();

				if (artboard.EditMode == AnimationDesigner.AnimateEditMode.EditShots) {
					if (targets[0] is Animation)
						artboard.ClipAdorner.InvalidateVisual();
					else if (targets[0] is AudioClip)
						audioTimeline.InvalidateVisual();
				}
				else {
					Animation.Current.Update();
					artboard.AnimationAdorner.InvalidateVisual();
				}

				e.Handled = true;
			}
		}

		private void RedoCanExecute(object sender, CanExecuteRoutedEventArgs e) {

			e.CanExecute = UndoManager.Current != null && UndoManager.Current.CanRedo;
			e.Handled = true;
		}

		private void RedoExecuted(object sender, ExecutedRoutedEventArgs e) {

			if (UndoManager.Current != null) {

				// Same redraw rules as UndoExecuted, applied to the redone action.
				object[] targets = UndoManager.Current.Redo();

				if (artboard.EditMode == AnimationDesigner.AnimateEditMode.EditShots) {
					if (targets[0] is Animation)
						artboard.ClipAdorner.InvalidateVisual();
					else if (targets[0] is AudioClip)
						audioTimeline.InvalidateVisual();
				}
				else {
					Animation.Current.Update();
					artboard.AnimationAdorner.InvalidateVisual();
				}

				e.Handled = true;
			}
		}

		#endregion

		#region Auxilary functions

		/// <summary>
		/// Any change to the current undo manager marks the document as needing a save and
		/// refreshes the window title.
		/// </summary>
		private void UndoManagerChanged(object sender) {

			var document = ComicDocument.Current;
			document.NeedToSave = true;
			Window1.Current.UpdateTitle();
		}

		/// <summary>
		/// Unhooks the old manager before switching, so only the current one marks the document
		/// dirty. Passing null detaches all undo recording and empties the pane's undo and redo
		/// lists.
		/// </summary>
		public void MakeUndoManagerCurrent(UndoManager undoManager) {

			if (UndoManager.Current != null) UndoManager.Current.UndoManagerChanged -= UndoManagerChanged;

			UndoManager.Current = undoManager;

			if (UndoManager.Current != null) {
				UndoManager.Current.UndoManagerChanged += UndoManagerChanged;

				animatePane.undoOps.ItemsSource = UndoManager.Current.UndoList;
				animatePane.redoOps.ItemsSource = UndoManager.Current.RedoList;
			}
			else {
				animatePane.undoOps.ItemsSource = null;
				animatePane.redoOps.ItemsSource = null;
			}
		}

		#endregion

		#region Global envelopes

		/// <summary>
		/// Maps each entity to one actor whose envelopes span all shots of the scene in order.
		/// GlobalizeEnvelopes fills it and audioTimeline_CurrentFrameChanged reads it; it is null
		/// before the first GlobalizeEnvelopes.
		/// </summary>
		private Dictionary<Entity, Actor> _actors;

		/// <summary>
		/// Appends the source keys to dest, shifted by startTime in seconds. For example, keys at 0
		/// s and 2 s with startTime 3.5 land at 3.5 s and 5.5 s. The first appended key always has
		/// a Hold curve, so nothing interpolates across the boundary between shots.
		/// </summary>
		private void ConcatEnvelope(Envelope dest, Envelope source, double startTime, bool dropFirstFrame) {

			for (int i = 0; i < source.Keyframes.Count; i++) {

				KeyFrame sourceKey = source.Keyframes[i];
				var key = new KeyFrame();
				key.Time = startTime + sourceKey.Time;

				if (i == 0 && dropFirstFrame) {
					// Continue from the value the destination envelope ends with
					key.Value = dest.Evaluate(dest.EndTime);
					key.IncomingCurve = IncomingCurves.Hold;
				}
				else {
					key.Value = sourceKey.Value;
					key.IncomingCurve = i == 0 ? IncomingCurves.Hold : sourceKey.IncomingCurve;
					// Curve parameters are copied only for keys that keep the source value.
					for (int p = 0; p < 5; p++) key.Parameters[p] = sourceKey.Parameters[p];
				}

				dest.Keyframes.Add(key);
			}
		}

		/// <summary>
		/// Builds _actors by laying the shots end to end, starting 1 s in. Each shot after the
		/// first also waits out its transition. For example, at 25 fps a 50-frame first shot starts
		/// at 1.0 s. A second shot with a 10-frame transition then starts at 1.0 + 2.0 + 0.4 = 3.4
		/// s.
		/// </summary>
		private void GlobalizeEnvelopes() {

			_actors = new Dictionary<Entity, Actor>();

			double startTime = 1.0;

			for (int i = 0; i < Scene.Current.Animations.Count; i++) {

				var animation = Scene.Current.Animations[i];

				if (i != 0) startTime += (double)animation.TransitionDuration / (double)Animation.FramesPerSecond;

				foreach (Actor actor in animation.GetAllActors()) {

					Actor globalActor = null;

					if (!_actors.TryGetValue(actor.Entity, out globalActor)) {
						// The new actor's envelopes are emptied so that they hold only the
						// concatenated keys.
						globalActor = new Actor(actor.Entity);
						_actors.Add(actor.Entity, globalActor);

						globalActor.envPosX.Keyframes.Clear();
						globalActor.envPosY.Keyframes.Clear();
						globalActor.envRotB.Keyframes.Clear();
						globalActor.envScaX.Keyframes.Clear();
						globalActor.envScaY.Keyframes.Clear();
						globalActor.envOpacity.Keyframes.Clear();
					}

					// The HasKeyZero slots 0 to 5 go with position X, position Y, rotation, scale
					// X, scale Y and opacity. Keys of the first shot are never replaced, whatever
					// its flags.
					ConcatEnvelope(globalActor.envPosX, actor.envPosX, startTime, i != 0 && !actor.HasKeyZero[0]);
					ConcatEnvelope(globalActor.envPosY, actor.envPosY, startTime, i != 0 && !actor.HasKeyZero[1]);
					ConcatEnvelope(globalActor.envRotB, actor.envRotB, startTime, i != 0 && !actor.HasKeyZero[2]);
					ConcatEnvelope(globalActor.envScaX, actor.envScaX, startTime, i != 0 && !actor.HasKeyZero[3]);
					ConcatEnvelope(globalActor.envScaY, actor.envScaY, startTime, i != 0 && !actor.HasKeyZero[4]);
					ConcatEnvelope(globalActor.envOpacity, actor.envOpacity, startTime, i != 0 && !actor.HasKeyZero[5]);
				}

				// The offset moves past the shot's own frames, so the next shot starts after it.
				startTime += (double)animation.TotalFrames / (double)Animation.FramesPerSecond;
			}
		}

		/// <summary>
		/// Turns the timeline frame into seconds on the same clock as GlobalizeEnvelopes, so frame
		/// 85 at 25 fps is 3.4 s. Every Updated flag is cleared in a pass of its own before any
		/// actor is updated. OnEnter calls this with null arguments, which it does not read.
		/// </summary>
		private void audioTimeline_CurrentFrameChanged(object sender, RoutedPropertyChangedEventArgs<int> e) {

			double time = audioTimeline.CurrentFrame / (double)Animation.FramesPerSecond;

			foreach (KeyValuePair<Entity, Actor> pair in _actors) {
				pair.Value.Updated = false;
			}

			foreach (KeyValuePair<Entity, Actor> pair in _actors) {
				pair.Value.Update(time);
			}
		}

		/// <summary>
		/// The length is a one-second lead, every shot's frames, every transition except the first
		/// shot's, and a one-second tail. With the shots above at 25 fps this is 25 + 50 + 10 + 75
		/// + 25 = 185 frames. The view is reset to show all of them.
		/// </summary>
		public void RefreshAudioTimeline() {

			int totalFrames = Animation.FramesPerSecond;

			foreach (Animation animation in Scene.Current.Animations) {
				if (Scene.Current.Animations.IndexOf(animation) != 0) totalFrames += animation.TransitionDuration;
				totalFrames += animation.TotalFrames;
			}

			totalFrames += Animation.FramesPerSecond;

			audioTimeline.FirstFrame = 0;
			audioTimeline.LastFrame = totalFrames;
			audioTimeline.TotalFrames = totalFrames;

			// Key-zero flags are restored before GlobalizeEnvelopes, which reads HasKeyZero.
			Scene.Current.RestoreKeyZero();
			GlobalizeEnvelopes();
		}

		#endregion

		#region Commands

		/// <summary>
		/// The commands are static, so the setters below replace them for every instance.
		/// Animate_Loaded binds whatever these fields hold at that moment.
		/// </summary>
		private static RoutedUICommand s_GotoFirstFrame = new RoutedUICommand("GotoFirstFrame", "GotoFirstFrame", typeof(Timeline));
		private static RoutedUICommand s_GotoLastFrame = new RoutedUICommand("GotoLastFrame", "GotoLastFrame", typeof(Animate));
		private static RoutedUICommand s_GotoPreviousKey = new RoutedUICommand("GotoPreviousKey", "GotoPreviousKey", typeof(Animate));
		private static RoutedUICommand s_GotoNextKey = new RoutedUICommand("GotoNextKey", "GotoNextKey", typeof(Animate));

		public RoutedUICommand GotoFirstFrame {
			get { return s_GotoFirstFrame; }
			set { s_GotoFirstFrame = value; }
		}

		public RoutedUICommand GotoLastFrame {
			get { return s_GotoLastFrame; }
			set { s_GotoLastFrame = value; }
		}

		public RoutedUICommand GotoPreviousKey {
			get { return s_GotoPreviousKey; }
			set { s_GotoPreviousKey = value; }
		}

		public RoutedUICommand GotoNextKey {
			get { return s_GotoNextKey; }
			set { s_GotoNextKey = value; }
		}

		/// <summary>
		/// Bound on this control, so the sender is the Animate that handles the command.
		/// </summary>
		public static void GotoFirstFrameCanExecute(object sender, CanExecuteRoutedEventArgs e) {

			var animate = (Animate)sender;
			e.CanExecute = animate.audioTimeline.CurrentFrame != animate.audioTimeline.FirstFrame;
			e.Handled = true;
		}

		public static void GotoFirstFrameExecuted(object sender, ExecutedRoutedEventArgs e) {

			var animate = (Animate)sender;
			animate.audioTimeline.CurrentFrame = animate.audioTimeline.FirstFrame;
			e.Handled = true;
		}

		public static void GotoLastFrameCanExecute(object sender, CanExecuteRoutedEventArgs e) {

			var animate = (Animate)sender;
			e.CanExecute = animate.audioTimeline.CurrentFrame != animate.audioTimeline.LastFrame;
			e.Handled = true;
		}

		public static void GotoLastFrameExecuted(object sender, ExecutedRoutedEventArgs e) {

			var animate = (Animate)sender;
			animate.audioTimeline.CurrentFrame = animate.audioTimeline.LastFrame;
			e.Handled = true;
		}

		/// <summary>
		/// Steps back one frame rather than to a key; from the first frame it wraps to the last.
		/// For example, with frames 0 to 185, frame 0 goes to 185 and frame 40 to 39.
		/// </summary>
		public static void GotoPreviousKeyExecuted(object sender, ExecutedRoutedEventArgs e) {

			var animate = (Animate)sender;

			// Wrap around to the last frame
			animate.audioTimeline.CurrentFrame = animate.audioTimeline.CurrentFrame == animate.audioTimeline.FirstFrame
				? animate.audioTimeline.LastFrame
				: animate.audioTimeline.CurrentFrame - 1;
			e.Handled = true;
		}

		/// <summary>
		/// Steps forward one frame; from the last frame it wraps to the first.
		/// </summary>
		public static void GotoNextKeyExecuted(object sender, ExecutedRoutedEventArgs e) {

			var animate = (Animate)sender;

			// Wrap around to the first frame
			animate.audioTimeline.CurrentFrame = animate.audioTimeline.CurrentFrame == animate.audioTimeline.LastFrame
				? animate.audioTimeline.FirstFrame
				: animate.audioTimeline.CurrentFrame + 1;
			e.Handled = true;
		}

		/// <summary>
		/// In shot mode a selected sound can always be deleted, while a shot can only be deleted
		/// when the scene has more than one, so the last shot stays. In motion mode it needs at
		/// least one selected key.
		/// </summary>
		public static void DeleteCanExecute(object sender, CanExecuteRoutedEventArgs e) {

			var animate = (Animate)sender;
			e.CanExecute = false;

			if (animate.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditShots) {
				if (animate.audioTimeline.AudioClipSelected != -1)
					e.CanExecute = true;
				else if (Scene.Current.Animations.Count > 1)
					e.CanExecute = true;
			}
			else {
				e.CanExecute = Current.timeline.timeline.SelectedKeys.Count > 0;
			}

			e.Handled = true;
		}

		public static void DeleteExecuted(object sender, ExecutedRoutedEventArgs e) {

			var animate = (Animate)sender;

			// A selected sound is deleted in preference to the selected shot.
			if (animate.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditShots) {
				if (animate.audioTimeline.AudioClipSelected != -1)
					animate.audioTimeline.DeleteSelectedAudioClip();
				else
					animate.artboard.ClipAdorner.DeleteClip();
			}
			else {
				Current.timeline.OnDeleteKey();
			}

			e.Handled = true;
		}

		#endregion

		#region IComicModule Members

		/// <summary>
		/// Setting a different shot makes it current, selects it in the pane's list and redraws the
		/// audio timeline and the shot frames; setting the same shot does nothing.
		/// </summary>
		public Animation CurrentAnimation {
			get { return Animation.Current; }
			set {

				if (Animation.Current != value) {

					Animation.Current = value;

					// Select current shot
					animatePane.clips.SelectedItem = value;

					// Refresh UI
					audioTimeline.InvalidateVisual();
					artboard.ClipAdorner.InvalidateVisual();
				}
			}
		}

		/// <summary>
		/// Ties the module to the page list and shows the current scene. Each page without shots
		/// gets one shot per panel, taken from that panel's position, size and rotation. A page
		/// without panels gets one shot that covers the whole scene from its center. It then poses
		/// the actors at the current frame and loads the soundtrack.
		/// </summary>
		public void OnEnter() {

			var window = Window1.Current;

			window.pages.ItemContainerStyle = Application.Current.Resources["ComicPurpleListBoxItemStyle"] as Style;
			// Loaded may have attached the handler already: it is attached once, so that a page
			// change is handled once.
			window.pages.SelectionChanged -= pages_SelectionChanged;
			window.pages.SelectionChanged += pages_SelectionChanged;

			// Change to current page
			//
			ChangePage(null, (ComicScene)Scene.Current);

			// *** upgrade stuff ***

			foreach (DocElement page in ComicDocument.Current.DocElements) {

				ComicScene scene = (ComicScene)page.Entities[0];

				if (scene.Animations.Count == 0) {

					bool haveContainers = false;

					// This is the manager ChangePage just made current; disabling it keeps the
					// generated shots out of undo history.
					UndoManager.Current.IsEnabled = false;

					foreach (Entity entity in scene.GetChildren()) {

						if (entity is PanelEntity) {
							var animation = new Animation(scene) {
								PositionX = entity.Position.X,
								PositionY = entity.Position.Y,
								Width = entity.Width,
								Height = entity.Height,
								Rotation = entity.Rotation
							};
							scene.Animations.Add(animation);

							haveContainers = true;
						}
					}

					if (!haveContainers) {
						var animation = new Animation(scene) {
							PositionX = scene.Width * 0.5,
							PositionY = scene.Height * 0.5,
							Width = scene.Width,
							Height = scene.Height,
							Rotation = scene.Rotation
						};
						scene.Animations.Add(animation);
						haveContainers = true;
					}

					UndoManager.Current.IsEnabled = true;
				}
			}


			// The timeline is rebuilt first, then the actors are posed at the current frame, then
			// the scroll bar is fitted to the new length.
			RefreshAudioTimeline();
			audioTimeline_CurrentFrameChanged(null, null);
			UpdateScrollBars();

			// Update Soundtrack with current one
			animatePane.soundtrack.ItemsSource = ComicDocument.Current.Soundtrack;
		}

		/// <summary>
		/// Reverses OnEnter: unhooks the page list, clears the artboard and stops both timelines.
		/// It restores each entity's edit opacity and identity model, so other modules see the
		/// unanimated pose.
		/// </summary>
		public void OnLeave() {

			// Update Soundtrack
			animatePane.soundtrack.ItemsSource = null;

			// Stop audio timeline.
			//Each time a timeline is changed, it will call Stop (and hide) other timelines
			Current.audioTimeline.Stop();

			var window = Window1.Current;

			window.pages.SelectionChanged -= pages_SelectionChanged;
			// ChangePage with no new scene leaves the undo manager in place, so it is detached
			// explicitly at the end.
			ChangePage((ComicScene)Scene.Current, null);

			// Take care of the collections
			//
			timeline.timeline.Stop();

			foreach (DocElement page in ComicDocument.Current.DocElements) {

				var scene = (ComicScene)page.Entities[0];

				foreach (Entity entity in scene.GetChildren()) {

					entity.Opacity = entity.EditOpacity;
					entity.Model = Matrix.Identity;
				}
			}

			// detach undo manager not to receice events while other modules change the document
			//
			MakeUndoManagerCurrent(null);
		}

		#endregion
	}
}
