/*
 * Edits a scene's animation clips, the actors inside the selected clip, audio clips and the
 * document soundtrack, and browses a folder of audio files. Routed commands are static fields
 * bound to their handlers in the constructor; their CanExecute handlers read the shared globals
 * Scene.Current, Animation.Current and the artboard edit mode held by Animate.Current. Opening a
 * clip goes through SetClip, which makes it current, switches the artboard to motion editing,
 * binds the timeline to the clip's frames and animates the camera onto the clip's bounds. Numeric
 * boxes key actor channels through UpdateProperty, while drag start and completion pair up through
 * _tempAction and _isDragging to record one undo step per drag. The audio handlers share snapshot
 * fields so fades are rescaled from the values held when a change began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Windows.Media;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Media.Animation;
using System.Globalization;

using PelbeTro.Comic;
using PelbeTro.Comic.Controls;
using PelbeTro.Controls;
using PelbeTro.Design;
using PelbeTro.Math;
using PelbeTro.Project;
using PelbeTro.Project.Design;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Project.Design.Animation.Adorners;
using PelbeTro.Project.Design.Animation.Controls;
using PelbeTro.Project.Design.Animation.UndoActions;
using PelbeTro.Project.Design.Commands;
using PelbeTro.Utilities;
using System.Windows.Interop;
using System.Windows.Threading;
using PelbeTro.IO;
using PelbeTro.Utilities.Helpers;
namespace PelbeTro.Comic
{
	/// <summary>
	/// Interactionlogic for AnimatePane.xaml
	/// </summary>
	public partial class AnimatePane : UserControl
	{
        #region Commands
        #region MoveBackward
        /// <summary>
        /// The command object is static and shared by every AnimatePane; the instance property
        /// reads and writes that same static field, so setting it through one pane changes it for
        /// all of them.
        /// </summary>
        private static RoutedUICommand s_MoveBackward = new RoutedUICommand("MoveBackward", "MoveBackward", typeof(AnimatePane));
		public RoutedUICommand MoveBackward
		{
			get { return s_MoveBackward; }
			set { s_MoveBackward = value; }
		}
		/// <summary>
		/// Enabled only in motion-edit mode when the selected clip sits above index 0 of the
		/// scene's list. No selection gives IndexOf -1, which fails index &gt; 0. When Animations
		/// is null, CanExecute keeps its default of false. Example: with three clips, a selection
		/// at index 2 is enabled and one at index 0 is not.
		/// </summary>
		public static void MoveBackwardCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			if (Scene.Current.Animations != null)
			{
				int index = Scene.Current.Animations.IndexOf(animatePanel.clips.SelectedItem as Animation);
                e.CanExecute = Animate.Current.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditMotions && Scene.Current.Animations.Count > 0 && index > 0;
            }
			e.Handled = true;
		}

		/// <summary>
		/// Shifts the selected clip one place earlier, e.g. from index 2 to index 1, and redraws
		/// the clip adorner so the artboard shows the new order.
		/// </summary>
		public static void MoveBackwardExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
            e.Handled = true;
            Animation clip = animatePanel.clips.SelectedItem as Animation;
            int index = Scene.Current.Animations.IndexOf(clip);
            // The undo action is built before Move runs, so it is constructed while the clip still
            // sits at its old index.
            UndoManager.Current.Register(new PelbeTro.Comic.Modules.Animate.AnimationClipOrderedAction(new object[] { clip }, Scene.Current as ComicScene , "AnimationClip order changed"));
            Scene.Current.Animations.Move(index, index - 1);
            Animate.Current.artboard.ClipAdorner.InvalidateVisual();
		}
		#endregion
		#region MoveForward
		private static RoutedUICommand s_MoveForward = new RoutedUICommand("MoveForward", "MoveForward", typeof(AnimatePane));
		public RoutedUICommand MoveForward
		{
			get { return s_MoveForward; }
			set { s_MoveForward = value; }
		}
		/// <summary>
		/// Needs at least two clips and a selected clip that is not last. Example: with three
		/// clips, index 1 passes (1 &lt; 2) and index 2 fails; no selection gives -1 and fails
		/// index &gt;= 0.
		/// </summary>
		public static void MoveForwardCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			if (Scene.Current.Animations != null)
			{
				int index = Scene.Current.Animations.IndexOf(animatePanel.clips.SelectedItem as Animation);
                e.CanExecute = Animate.Current.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditMotions && Scene.Current.Animations.Count > 1 && index >= 0 && index < Scene.Current.Animations.Count - 1;
            }
			e.Handled = true;
		}

		/// <summary>
		/// Mirror of MoveBackwardExecuted: registers the undo action first, then moves the clip
		/// from index to index + 1.
		/// </summary>
		public static void MoveForwardExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
      e.Handled = true;
      Animation clip = animatePanel.clips.SelectedItem as Animation;
      int index = Scene.Current.Animations.IndexOf(clip);
      UndoManager.Current.Register(new PelbeTro.Comic.Modules.Animate.AnimationClipOrderedAction(new object[] { clip }, Scene.Current as ComicScene, "AnimationClip order changed"));
      Scene.Current.Animations.Move(index, index + 1);
      Animate.Current.artboard.ClipAdorner.InvalidateVisual();
		}
		#endregion
		#region Delete
		private static RoutedUICommand s_Delete = new RoutedUICommand("Delete", "Delete", typeof(AnimatePane));
		public RoutedUICommand Delete
		{
			get { return s_Delete; }
			set { s_Delete = value; }
		}
		/// <summary>
		/// Needs two or more clips in the list and a selection, so this command can never delete
		/// the last remaining clip.
		/// </summary>
		public static void DeleteCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			e.CanExecute = Animate.Current.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditMotions && animatePanel.clips.Items.Count>1 && animatePanel.clips.SelectedItem != null;
      e.Handled = true;
		}

		/// <summary>
		/// The clip adorner removes the clip. The list selection is then moved to whatever clip is
		/// current afterwards, so the list and Animation.Current agree.
		/// </summary>
		public static void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
      e.Handled = true;
      Animate.Current.artboard.ClipAdorner.DeleteClip();
			if (Animation.Current != null)
			{
				animatePanel.clips.SelectedIndex = animatePanel.clips.Items.IndexOf(Animation.Current);
			}
		}
		#endregion
		#region Edit
		/// <summary>
		/// This command has no property and is wired up only through the constructor's
		/// CommandBinding.
		/// </summary>
		private static RoutedUICommand s_edit = new RoutedUICommand("Edit", "edit", typeof(AnimatePane));
		public static void CanExecuteEditCommand(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			e.CanExecute = Animate.Current.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditMotions && animatePanel.clips.SelectedItem != null;
			e.Handled = true;
		}

		/// <summary>
		/// Opens the selected clip for motion editing through SetClip, which also moves the camera
		/// onto it.
		/// </summary>
		public static void ExecuteEditCommand(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			animatePanel.SetClip(animatePanel.clips.SelectedItem as Animation);
			e.Handled = true;
		}
		#endregion
		#endregion
		#region Fields
    /// <summary>
    /// One ChannelPresetFolder per subdirectory of the local "Animation Presets" folder, rebuilt by
    /// UpdateChannels.
    /// </summary>
    private ObservableCollection<ChannelPresetFolder> _presetFolders;
    /// <summary>
    /// The audio folder shown in the explorer list, persisted in LastAudioClipDir whenever it
    /// changes.
    /// </summary>
    internal string _lastDir = "";
    /// <summary>
    /// UTF-8 XML bytes of the envelopes copied by CopyChannels. While it is null, PasteChannels
    /// stays disabled.
    /// </summary>
    internal byte[] _bufferToPaste = null;
    private PelbeTro.Project.Design.Animation.csSound _sound;
    /// <summary>
    /// Holds the undo action created when a drag starts, until the drag completes; it is null
    /// between drags.
    /// </summary>
    private PelbeTro.Utilities.UndoAction _tempAction=null;
    /// <summary>
    /// The clip opened by SetClip. UpdateProperty, UpdateSelection and the scene-graph handlers
    /// read the actor selection from it.
    /// </summary>
    private Animation _currentClip;
    /// <summary>
    /// Start and end of the camera move begun by SetClip. Center, scale and rotation are
    /// interpolated between these pairs on each clock tick.
    /// </summary>
    private Point centerFrom;
    private Point centerTo;

    private double scaleFrom;
    private double scaleTo;

    private double rotateFrom;
    private double rotateTo;
    /// <summary>
    /// Snapshot of the selected audio clip's media start, length and fades. It is taken at drag
    /// start, or on every change when no drag is active, so proportional fade rescaling works from
    /// the values held before the drag.
    /// </summary>
    private double _startMediaStart;
    private double _startLength;
    private double _startFadeIn;
    private double _startFadeOut;
    /// <summary>
    /// Shared by actor-channel drags and audio drags. While it is true, UpdateProperty registers no
    /// per-change undo and the audio handlers keep their drag-start snapshot.
    /// </summary>
    private bool _isDragging = false;

        #endregion
        #region Properties
        public ObservableCollection<ChannelPresetFolder> PresetFolders
    {
      get { return _presetFolders; }
      set { _presetFolders = value; }
    }
    #endregion
    #region Construction
    /// <summary>
    /// Loads presets and the last audio folder, then binds every command to its handlers and
    /// buttons. It also sets the ranges and step sizes of the clip and audio number boxes.
    /// </summary>
    public AnimatePane()
		{
			InitializeComponent();
      
			_sound = new csSound();
            PresetFolders = new ObservableCollection<ChannelPresetFolder>();
            UpdateChannels();
            channelPresets.ItemsSource = PresetFolders;
			_lastDir = PelbeTro.Comic.Properties.Settings.Default.LastAudioClipDir;
      ExplorerDirectory expDir;
      // If the saved folder can no longer be opened, the catch clears the stored folder, saves the
      // settings and opens the explorer again with the cleared path.
      try
      {
         expDir = new ExplorerDirectory(_lastDir, ContentFlags.Audio);
        explorer.ItemsSource = expDir.Files; 
      }
      catch (Exception)//folder can be deprecated
      {
        _lastDir = "";
        PelbeTro.Comic.Properties.Settings.Default.LastAudioClipDir = _lastDir;
        PelbeTro.Comic.Properties.Settings.Default.Save();
        expDir = new ExplorerDirectory(_lastDir, ContentFlags.Audio);
        explorer.ItemsSource = expDir.Files; 
      }
			explorer.MouseDoubleClick += new MouseButtonEventHandler( explorer_MouseDoubleClick);
			this.CommandBindings.Add(new CommandBinding(s_Delete, DeleteExecuted, DeleteCanExecute));
			this.CommandBindings.Add(new CommandBinding(s_MoveForward, MoveForwardExecuted, MoveForwardCanExecute));
			this.CommandBindings.Add(new CommandBinding(s_MoveBackward, MoveBackwardExecuted, MoveBackwardCanExecute));
			this.CommandBindings.Add(new CommandBinding(s_edit, ExecuteEditCommand, CanExecuteEditCommand));
      this.CommandBindings.Add(new CommandBinding(s_CopyChannels, CopyChannelsExecuted, CopyChannelsCanExecute));
      this.CommandBindings.Add(new CommandBinding(s_PasteChannels, PasteChannelsExecuted, PasteChannelsCanExecute));
      // Shares CopyChannelsCanExecute, so creating a preset is enabled only when exactly one actor
      // is selected.
      this.CommandBindings.Add(new CommandBinding(s_AddChannelPreset, AddChannelPresetExecuted, CopyChannelsCanExecute));
      delete.Command = s_Delete;
			movePrevious.Command = s_MoveBackward;
			moveNext.Command = s_MoveForward;
      copyChannels.Command = s_CopyChannels;
      pasteChannels.Command = s_PasteChannels;
      addChannelPreset.Command = s_AddChannelPreset;
      undo.Command = MyApplicationCommands.Undo;
      redo.Command = MyApplicationCommands.Redo;

      // Clip width and height are limited to the span from 1cm to 60cm, each converted into the
      // unit "idu".
      clipWidth.Minimum = clipHeight.Minimum = Unit.Convert("1cm", "idu", "idu");
      clipWidth.Maximum = clipHeight.Maximum = Unit.Convert("60cm", "idu", "idu");

      // Each spin step moves one frame expressed in seconds; for example, at 25 frames per second
      // a step is 0.04.
      fadeIn.ValueChange = 1.0 / Animation.FramesPerSecond;
      fadeOut.ValueChange = 1.0 / Animation.FramesPerSecond;
      mediaStart.ValueChange = 1.0 / Animation.FramesPerSecond;

      startOffset.ValueChange = 1.0 / Animation.FramesPerSecond;
      duration.ValueChange = 1.0 / Animation.FramesPerSecond;

      this.CommandBindings.Add(new CommandBinding(s_MoveTrackUp, MoveTrackUpExecuted, MoveTrackUpCanExecute));
			this.CommandBindings.Add(new CommandBinding(s_MoveTrackDown, MoveTrackDownExecuted, MoveTrackDownCanExecute));
			this.CommandBindings.Add(new CommandBinding(s_DeleteTrack, DeleteTrackExecuted, DeleteTrackCanExecute));
      moveTrackUp.Command = s_MoveTrackUp;
      moveTrackDown.Command = s_MoveTrackDown;
      deleteTrack.Command = s_DeleteTrack;
		}
    #endregion
    #region Event Handlers
    /// <summary>
    /// Rebuilds the preset list from the subdirectories of the presets folder. Files lying directly
    /// in that folder are not listed, and a missing folder leaves the list empty.
    /// </summary>
    private void UpdateChannels()
    {
      this.PresetFolders.Clear();

      string appdatalocal = Path.Combine(Infos.LocalAppDataDirectory, "Animation Presets");
      if (Directory.Exists(appdatalocal))
      {
        var subdir = Directory.GetDirectories(appdatalocal);
        foreach (var dir in subdir)
        {
          var item = new ChannelPresetFolder(dir);
          this.PresetFolders.Add(item);
        }
      }

    }
    /// <summary>
    /// The adorner may not exist yet, so the redraw is guarded by a null check.
    /// </summary>
    private void clipPositionX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      if (Animate.Current.artboard.ClipAdorner != null)
        Animate.Current.artboard.ClipAdorner.InvalidateVisual();
    }
    

    /// <summary>
    /// Only in shot-edit mode does a duration change refresh the audio timeline.
    /// </summary>
    private void duration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      if (Animate.Current.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditShots)
        Animate.Current.RefreshAudioTimeline();
    }

    private void transitionDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      if (Animate.Current.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditShots)
        Animate.Current.RefreshAudioTimeline();
    }
    #endregion
    /// <summary>
    /// Walks up the visual tree from the clicked element to its ListViewItem; a double click
    /// outside any item does nothing. A directory entry switches the list to that folder and
    /// persists it. Any other entry is handled as an audio file only when a clip is current.
    /// </summary>
    private void explorer_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			DependencyObject element = (DependencyObject)e.OriginalSource;
			while (element != null && !(element is ListViewItem))
				element = System.Windows.Media.VisualTreeHelper.GetParent(element);

			if (element == null)
				return;
			ExplorerDirectory directory = explorer.ItemContainerGenerator.ItemFromContainer(element) as ExplorerDirectory;
			if (directory != null)
			{
				var expFiles = this.explorer.ItemsSource as ObservableCollection<ExplorerFile>;
				_lastDir = directory.Path;

				PelbeTro.Comic.Properties.Settings.Default.LastAudioClipDir = _lastDir;
				PelbeTro.Comic.Properties.Settings.Default.Save();
				// The old folder's file collection is cleared before the list switches to the new
				// folder's files.
				if (expFiles != null)
				expFiles.Clear();
				explorer.ItemsSource = directory.Files;
			}
			else if (Animation.Current != null)
			{
				ExplorerFile file = explorer.ItemContainerGenerator.ItemFromContainer(element) as ExplorerFile;
				if (file != null)
				{
					string path = file.Path;
					// Undo is off while the AudioClip is constructed and is turned back on in both
					// branches before anything else happens, so only the explicit
					// AudioClipAddedAction is registered for this add.
					UndoManager.Current.IsEnabled = false;
					AudioClip clip = new AudioClip(path);
          // A duration of zero or less counts as audio that could not be opened; the user is shown
          // the noAudioHardware message and nothing is added.
          if (clip.Duration > 0)
          {
            UndoManager.Current.IsEnabled = true;
            Animation.Current.AudioClips.Add(clip);
            UndoManager.Current.Register(new PelbeTro.Comic.Modules.Animate.AudioClipAddedAction(new object[] { clip }, Animation.Current, true, "AudioClip added"));
            Animate.Current.audioTimeline.InvalidateVisual();
          }
          else
          {

            UndoManager.Current.IsEnabled = true;
            PelbeTro.Window1.Current.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "noAudioHardware"), MessageBoxButton.OK);
          }
            
				}
			}
		}

		/// <summary>
		/// Keys one channel of every selected actor at the clip's current time. The name is the
		/// channel title and pos is its index 0 to 5. The undo mask is 1 &lt;&lt; pos, e.g. pos 3
		/// (Scale.X) gives 8, matching the mask used by scaleX_DragStarted.
		/// </summary>
		private void UpdateProperty(string name, double value,int pos)
		{
			// UpdateSelection sets DontUpdate while it rebinds the boxes, so value changes caused
			// by rebinding only redraw the timeline and never write keyframes.
			if (Actor.DontUpdate)
			{
				Animate.Current.timeline.timeline.InvalidateVisual();
				return;
			}

			Actor[] actors = _currentClip.GetSelectedActors();

			// Outside a drag, each change registers its own undo step at once. During a drag, the
			// action created at drag start covers every change and is registered when the drag
			// completes.
			if (!_isDragging)
			{
				_tempAction = new ActorEnvelopeChangedAction(actors, 1 << pos);
				UndoManager.Current.Register(_tempAction);
				_tempAction = null;
			}

			// A key written at time 0.0 also marks that channel's HasKeyZero flag for the actor.
			double time = _currentClip.Time;
			foreach (Actor actor in actors)
			{
				actor.GetChannel(name).AddKeyFrame(time, value);
				if (time == 0.0)
					actor.HasKeyZero[pos] = true;
			}
			// After keying, the clip is re-evaluated and redrawn, then UpdateSelection rebinds the
			// boxes to the new actor values.
			_currentClip.Update();
			Animate.Current.artboard.AnimationAdorner.InvalidateVisual();
			Animate.Current.timeline.timeline.InvalidateVisual();
			UpdateSelection();
		}
		#region positionX_DragStarted
		/// <summary>
		/// Mask 1 is 1 &lt;&lt; 0, the Position.X channel. The action is created before any value
		/// changes, so it is built from the state at drag start.
		/// </summary>
		private void positionX_DragStarted(object sender, DragStartedEventArgs e)
		{
			_isDragging = true;
			Actor[] actors = _currentClip.GetSelectedActors();
			_tempAction = new ActorEnvelopeChangedAction(actors, 1);
		}
		#endregion
		#region positionX_DragCompleted
		/// <summary>
		/// Ends the drag and registers the single undo action that covers every Position.X change
		/// made during it.
		/// </summary>
		private void positionX_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			_isDragging = false;
			UndoManager.Current.Register(_tempAction);
			_tempAction = null;
		}
		#endregion

		#region positionY_DragStarted
		/// <summary>
		/// Mask 2 is 1 &lt;&lt; 1, Position.Y. The later drag handlers follow the same pattern with
		/// 4, 8, 16 and 32 for channels 2 to 5.
		/// </summary>
		private void positionY_DragStarted(object sender, DragStartedEventArgs e)
		{
			_isDragging = true;
			Actor[] actors = _currentClip.GetSelectedActors();
			_tempAction = new ActorEnvelopeChangedAction(actors, 2);
		}
		#endregion
		#region rotationB_DragStarted
		private void rotationB_DragStarted(object sender, DragStartedEventArgs e)
		{
			_isDragging = true;
			Actor[] actors = _currentClip.GetSelectedActors();
			_tempAction = new ActorEnvelopeChangedAction(actors, 4);
		}
		#endregion
		#region scaleX_DragStarted
		private void scaleX_DragStarted(object sender, DragStartedEventArgs e)
		{
			_isDragging = true;
			Actor[] actors = _currentClip.GetSelectedActors();
			_tempAction = new ActorEnvelopeChangedAction(actors, 8);
		}
		#endregion
		#region scaleY_DragStarted
		private void scaleY_DragStarted(object sender, DragStartedEventArgs e)
		{
			_isDragging = true;
			Actor[] actors = _currentClip.GetSelectedActors();
			_tempAction = new ActorEnvelopeChangedAction(actors, 16);
		}
		#endregion
		#region opacity_DragStarted
		/// <summary>
		/// Mask 32 is 1 &lt;&lt; 5, the Opacity channel.
		/// </summary>
		private void opacity_DragStarted(object sender, DragStartedEventArgs e)
		{
			_isDragging = true;
			Actor[] actors = _currentClip.GetSelectedActors();
			_tempAction = new ActorEnvelopeChangedAction(actors, 32);
		}
		#endregion

		#region positionX_ValueChanged
		/// <summary>
		/// Forwards the box value to channel "Position.X", index 0. The handlers below use indices
		/// 1 to 5 in the same order as the drag masks.
		/// </summary>
		private void positionX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateProperty("Position.X", positionX.Value, 0);
		}
		#endregion
		#region positionY_ValueChanged
		private void positionY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateProperty("Position.Y", positionY.Value, 1);
		}
		#endregion
		#region rotationB_ValueChanged
		private void rotationB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateProperty("Rotation", rotationB.Value, 2);
		}
		#endregion
		#region scaleX_ValueChanged
		private void scaleX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateProperty("Scale.X", scaleX.Value, 3);
		}
		#endregion
		#region scaleY_ValueChanged
		private void scaleY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateProperty("Scale.Y", scaleY.Value, 4);
		}
		#endregion
		#region opacity_ValueChanged
		private void opacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateProperty("Opacity", opacity.Value, 5);
            // Opacity changes also refresh the timeline's show/hide button.
            Animate.Current.timeline.UpdateShowHideButton();
		}
		#endregion
		#region SetPage
		/// <summary>
		/// Returns the artboard to shot-edit mode and shows the page's clips. Selecting index 0
		/// triggers clips_SelectionChanged, which in shot mode only rebinds the clip boxes and does
		/// not open the clip.
		/// </summary>
		internal void SetPage(ComicScene page)
		{

			Animate.Current.artboard.EditMode = AnimationDesigner.AnimateEditMode.EditShots;
			if (Animate.Current.artboard.AnimationAdorner != null)
				Animate.Current.artboard.AnimationAdorner.InvalidateVisual();
			Animate.Current.timeline.timeline.InvalidateVisual();
			Animate.Current.audioTimeline.InvalidateVisual();
			clips.ItemsSource = page.Animations;
			clips.SelectedIndex = 0;
		}
		#endregion
		#region SetClip
		/// <summary>
		/// Makes the clip current and gives it its own undo manager, so undo history follows the
		/// opened clip. It then switches to motion editing and binds the timeline's frame count and
		/// current frame two-way to the clip. Finally it starts a camera move that fits the clip's
		/// bounds into the viewport.
		/// </summary>
		internal void SetClip(Animation clip)
		{
            Animation.Current = clip;
            Animate.Current.MakeUndoManagerCurrent( clip.UndoManager );
			Animate.Current.artboard.EditMode = AnimationDesigner.AnimateEditMode.EditMotions;
			Animate.Current.artboard.AnimationAdorner.InvalidateVisual();
			Animate.Current.timeline.timeline.InvalidateVisual();
			Animate.Current.timeline.timeline.Stop();
			Animate.Current.timeline.UpdateScrollBars();
			// Once the clip is current, the scene restores the key-zero state of its actors.
			Scene.Current.RestoreKeyZero();

			Animation.Current = clip;
			Binding binding = new Binding("TotalFrames");
			binding.Mode = BindingMode.TwoWay;
			binding.Source = clip;
			// These two-way bindings let timeline scrubbing change the clip's CurrentFrame and let
			// the clip's changes move the timeline. The adorner shares the CurrentFrame binding.
			Animate.Current.timeline.timeline.SetBinding(TimelineBase.TotalFramesProperty, binding);
			binding = new Binding("CurrentFrame");
			binding.Mode = BindingMode.TwoWay;
			binding.Source = clip;
			Animate.Current.timeline.timeline.SetBinding(TimelineBase.CurrentFrameProperty, binding);
			if (Animate.Current.artboard.AnimationAdorner != null)
				Animate.Current.artboard.AnimationAdorner.SetBinding(AnimationAdorner.CurrentFrameProperty, binding);

			_currentClip = clip;
			if (clip != null)
			{
				clip.Update();
				ObservableCollection<Actor> items = new ObservableCollection<Actor>();
				items.Add(clip.RootActor);
				sceneGraph.ItemsSource = items;
			}
			else
			{
				sceneGraph.ItemsSource = null;
			}
			// The camera clock is stopped before the start values are read, so the move begins
			// from the view as it currently stands.
			Animate.Current.artboard.CameraClock.Controller.Stop();
			Rect bounds;
			ZoomContentPresenter contentPresenter = Animate.Current.artboard.ZoomContentPresenter;
			// The bounds are centered on the clip position. The fit scale is the smaller of the
			// two viewport-to-clip ratios: a viewport of 800 by 600 and a clip of 400 by 200 give
			// x = 2 and y = 3, so scale = 2 and the whole clip fits.
			bounds = new Rect(clip.PositionX - clip.Width * 0.5, clip.PositionY - clip.Height * 0.5, clip.Width, clip.Height);
			double x = contentPresenter.Viewport.Width / bounds.Width;
			double y = contentPresenter.Viewport.Height / bounds.Height;
			double scale = System.Math.Min(x, y);
			Point center = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);

			// The target center is multiplied by the target scale; it is then interpolated against
			// centerFrom, which is read from the presenter's Offset.
			center.X = center.X * scale;
			center.Y = center.Y * scale;

			centerFrom = contentPresenter.Offset;
			centerTo = center;

			rotateFrom = contentPresenter.Rotation;
			rotateTo = 0;

			scaleFrom = contentPresenter.Scale;
			scaleTo = scale;

			// Both handlers are attached for each camera move and detached again in
			// CameraClock_Completed.
			Animate.Current.artboard.CameraClock.Completed += new EventHandler(CameraClock_Completed);
			Animate.Current.artboard.CameraClock.CurrentTimeInvalidated += new EventHandler(CameraClock_CurrentTimeInvalidated);
			Animate.Current.artboard.CameraClock.Controller.Begin();
		}

		/// <summary>
		/// Reads the clock's progress from artboard.Time and eases it with Smoothstep, then blends
		/// each from/to pair linearly. For example, scaleFrom 1, scaleTo 2 and an eased t of 0.25
		/// give scale 1.25.
		/// </summary>
		private void CameraClock_CurrentTimeInvalidated(object sender, EventArgs e)
		{
			double t = Animate.Current.artboard.Time;
			t = PelbeTro.Math.MathHelper.Smoothstep(t);

			Point center = new Point(centerFrom.X + (centerTo.X - centerFrom.X) * t, centerFrom.Y + (centerTo.Y - centerFrom.Y) * t);
			double scale = scaleFrom + (scaleTo - scaleFrom) * t;
			double rotate = rotateFrom + (rotateTo - rotateFrom) * t;

			Animate.Current.artboard.ZoomContentPresenter.SetView(center, scale, rotate);
		}

		/// <summary>
		/// Removing with a new delegate works because delegates with the same target and method
		/// compare equal, so the handlers attached in SetClip are detached here.
		/// </summary>
		private void CameraClock_Completed(object sender, EventArgs e)
		{
			Animate.Current.artboard.CameraClock.Completed -= new EventHandler(CameraClock_Completed);
			Animate.Current.artboard.CameraClock.CurrentTimeInvalidated -= new EventHandler(CameraClock_CurrentTimeInvalidated);
		}
		#endregion
		#region UpdateSelection
		/// <summary>
		/// Rebinds the six actor boxes one-way to the selected actors with DontUpdate set, so the
		/// resulting ValueChanged events write no keyframes. When no actor is selected, every box
		/// is disabled.
		/// </summary>
		internal void UpdateSelection()
		{
			Actor[] actors = _currentClip.GetSelectedActors();
			Actor.DontUpdate = true;
			positionX.SetMultiBinding(actors, "PositionX", BindingMode.OneWay);
			positionY.SetMultiBinding(actors, "PositionY", BindingMode.OneWay);
			rotationB.SetMultiBinding(actors, "Rotation", BindingMode.OneWay);
			scaleX.SetMultiBinding(actors, "ScaleX", BindingMode.OneWay);
			scaleY.SetMultiBinding(actors, "ScaleY", BindingMode.OneWay);
			opacity.SetMultiBinding(actors, "Opacity", BindingMode.OneWay);
			Actor.DontUpdate = false;
			positionX.IsEnabled = !(actors.Length == 0);
			positionY.IsEnabled = !(actors.Length == 0);
			rotationB.IsEnabled = !(actors.Length == 0);
			scaleX.IsEnabled = !(actors.Length == 0);
			scaleY.IsEnabled = !(actors.Length == 0);
			opacity.IsEnabled = !(actors.Length == 0);
			Animate.Current.artboard.AnimationAdorner.InvalidateVisual();
			Animate.Current.timeline.timeline.InvalidateVisual();
            Animate.Current.timeline.UpdateShowHideButton();
            Animate.Current.timeline.UpdateShapeCombo();
		}

		private void PART_Selected_Click(object sender, RoutedEventArgs e)
		{
			this.UpdateSelection();
		}
		#endregion
		#region sceneGraph_CanDropCenter
		/// <summary>
		/// A drop is allowed only where the dragged actor's entity has the same parent as the
		/// target's entity. Dropping on the empty area compares against the root actor.
		/// </summary>
		private void sceneGraph_CanDropCenter(object sender, CanDropRoutedEventArgs e)
		{
			Actor dragActor = e.DragSource as Actor;
			Actor dropActor = e.DropTarget as Actor;
			if (dropActor == null)
				dropActor = _currentClip.RootActor;
			e.CanDrop = dragActor.Entity.Parent == dropActor.Entity.Parent;
			e.Handled = true;
		}
		#endregion
		#region sceneGraph_CollectionChanged
		/// <summary>
		/// Moves the dropped actor before, after or into the actor it was dropped on, or into the
		/// root actor for the empty area.
		/// </summary>
		private void sceneGraph_CollectionChanged(object sender, DragListBoxCollectionChangedEventArgs e)
		{
			Actor dragActor = e.DragItem.DataContext as Actor;
			Actor dropActor = (e.DropItem == null) ? _currentClip.RootActor : e.DropItem.DataContext as Actor;
			// Dropping into an actor, or onto the root (whose Parent is null), makes the drop
			// actor the new parent; otherwise the dragged actor becomes a sibling of the drop
			// actor.
			Actor parent = (e.Into || dropActor.Parent == null) ? dropActor : dropActor.Parent;
			// The root actor is never moved, and an actor is never placed under itself.
			if (dragActor.Parent == null || dragActor == parent)
				return;
			UndoManager.Current.Register(new PelbeTro.Comic.Modules.Animate.AnimationClipItemParentChanged(dragActor, dragActor.Parent, "Actor parent changed"));
			dragActor.Parent.Children.Remove(dragActor);
			dragActor.Parent = parent;
			// The dragged actor was removed first, so the index reflects the list without it. Into
			// a parent it is appended at the end; next to a sibling with children [A, B, C] and a
			// drop after B, it is inserted at index 2.
			parent.Children.Insert((parent == dropActor) ? parent.Children.Count : parent.Children.IndexOf(dropActor) + (e.After ? 1 : 0), dragActor);
		}
		#endregion
		#region clips_SelectionChanged
		/// <summary>
		/// Clears the clip boxes' old bindings and deselects any audio clip, then rebinds the boxes
		/// to the newly selected clip. When the selection is cleared, the boxes stay unbound. In
		/// motion-edit mode the new clip is also opened through SetClip.
		/// </summary>
		private void clips_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			BindingOperations.ClearAllBindings(clipPositionX);
			BindingOperations.ClearAllBindings(clipPositionY);
			BindingOperations.ClearAllBindings(clipWidth);
			BindingOperations.ClearAllBindings(clipHeight);
			BindingOperations.ClearAllBindings(transitionDuration);

            Animate.Current.audioTimeline.AudioClipSelected = -1;
			Animate.Current.audioTimeline.InvalidateVisual();

			if (e.AddedItems.Count == 1)
			{
                Animation.Current = (Animation)e.AddedItems[0];
				if (Animate.Current.artboard.EditMode == AnimationDesigner.AnimateEditMode.EditMotions)
				{
						SetClip(Animation.Current);
               
				}
				Binding binding = new Binding("PositionX");
				binding.Source = Animation.Current;
				binding.Mode = BindingMode.TwoWay;
				clipPositionX.SetBinding(NumericBox.ValueProperty, binding);
				binding = new Binding("PositionY");
				binding.Source = Animation.Current;
				binding.Mode = BindingMode.TwoWay;
				clipPositionY.SetBinding(NumericBox.ValueProperty, binding);
				binding = new Binding("Width");
				binding.Source = Animation.Current;
				binding.Mode = BindingMode.TwoWay;
				clipWidth.SetBinding(NumericBox.ValueProperty, binding);
				binding = new Binding("Height");
				binding.Source = Animation.Current;
				binding.Mode = BindingMode.TwoWay;
				clipHeight.SetBinding(NumericBox.ValueProperty, binding);

				binding = new Binding("TransitionDuration");
				binding.Source = Animation.Current;
				binding.Mode = BindingMode.TwoWay;
				// TransitionDuration is stored in frames and shown in seconds through the
				// converter; each spin step is 1/30 of a second.
				binding.Converter = new FrameToSecondConverter(); 
				transitionDuration.ValueChange = 1.0 / 30.0;
				transitionDuration.SetBinding(NumericBox.ValueProperty, binding);
       

			}
		}
		#endregion
		#region clips_CollectionChanged
		private void clips_CollectionChanged(object sender, DragListBoxCollectionChangedEventArgs e)
		{
			// Both DragItem and DropItem are cast to ListBoxItem and their Content read as the
			// clip.
			Animation dragItem = ((ListBoxItem)e.DragItem).Content as Animation;
			Animation dropItem = ((ListBoxItem)e.DropItem).Content as Animation;
			int drag = Scene.Current.Animations.IndexOf(dragItem);
			int drop = Scene.Current.Animations.IndexOf(dropItem);
			if (e.After)
			{
				// When dropping after an item, the dragged clip lands just after it; otherwise just
				// before it. Move counts the places with the clip taken out.
				Scene.Current.Animations.Move(drag, drag > drop ? drop + 1 : drop);
			}
			else
			{
				// Example: dragging index 0 before the clip at index 3 calls Move(0, 2); with the
				// dragged clip taken out, that is just before the drop clip.
				Scene.Current.Animations.Move(drag, drag < drop ? drop - 1 : drop);
			}
		}
		#endregion
		#region clips_MouseDoubleClick
		/// <summary>
		/// Walks up from the clicked element to its ListBoxItem and opens that clip through SetClip
		/// in any edit mode.
		/// </summary>
		private void clips_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			DependencyObject element = (DependencyObject)e.OriginalSource;
			while (element != null && !(element is ListBoxItem))
				element = System.Windows.Media.VisualTreeHelper.GetParent(element);

			if (element == null)
				return;

			Animation animation = this.clips.ItemContainerGenerator.ItemFromContainer(element) as Animation;
			if (animation != null)
			{
				SetClip(animation);	
			}
		}
		#endregion		
		#region CopyChannels
		private static RoutedUICommand s_CopyChannels = new RoutedUICommand("CopyChannels", "CopyChannels", typeof(AnimatePane));
		public RoutedUICommand CopyChannels
		{
			get { return s_CopyChannels; }
			set { s_CopyChannels = value; }
		}
		/// <summary>
		/// Copying is enabled only when exactly one actor of the current clip is selected.
		/// </summary>
		public static void CopyChannelsCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
      e.Handled = true;
      if (Animation.Current != null)
			{
				Actor[] actors = Animation.Current.GetSelectedActors();
				e.CanExecute = actors.Length == 1;
			}
			else
				e.CanExecute = false;
			e.Handled = true;
		}

		/// <summary>
		/// Writes each envelope of the first selected actor as an "Envelope" element under an
		/// "Envelopes" root, preceded by an xml declaration. The document is saved to memory and
		/// kept as bytes in this pane's paste buffer.
		/// </summary>
		public static void CopyChannelsExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			Actor[] actors = Animation.Current.GetSelectedActors();

			if (actors.Length > 0)
			{
				XmlDocument doc = new XmlDocument();
				XmlElement root = doc.CreateElement("Envelopes");
				Envelope[] envArray = actors[0].GetEnvelopes();
				foreach (Envelope env in envArray)
				{
					XmlElement xe = doc.CreateElement("Envelope");
					env.WriteToXml(xe);
					root.AppendChild(xe);
				}

				XmlProcessingInstruction version = doc.CreateProcessingInstruction(
						"xml", "version='1.0' encoding='utf-8'");
				doc.AppendChild(version);
				doc.AppendChild(root);

				using (MemoryStream stream = new MemoryStream())
				{
					doc.Save(stream);
					animatePanel._bufferToPaste = new byte[stream.Length];
					// The stream is rewound after saving so the whole document is read back into
					// the buffer.
					stream.Seek(0, SeekOrigin.Begin);
					stream.Read(animatePanel._bufferToPaste, 0, (int)stream.Length);
				}
			}
			e.Handled = true;
		}
		#endregion

		#region PasteChannels
		private static RoutedUICommand s_PasteChannels = new RoutedUICommand("PasteChannels", "PasteChannels", typeof(AnimatePane));
		public RoutedUICommand PasteChannels
		{
			get { return s_PasteChannels; }
			set { s_PasteChannels = value; }
		}
		public static void PasteChannelsCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			if (Animation.Current != null)
			{
				Actor[] actors = Animation.Current.GetSelectedActors();
				e.CanExecute = animatePanel._bufferToPaste != null && actors.Length > 0;
			}
			else
				e.CanExecute = false;
			e.Handled = true;
		}

		/// <summary>
		/// Reloads the copied XML and gives every selected actor a fresh Envelope read from each
		/// element, so actors do not share envelope instances. Envelopes are assigned by title; an
		/// unknown title is neither assigned nor flagged.
		/// </summary>
		public static void PasteChannelsExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			Actor[] actors = Animation.Current.GetSelectedActors();
			XmlDocument doc = new XmlDocument();
			// With the resolver set to null, loading resolves no external resources.
			doc.XmlResolver = null;
    
			using (MemoryStream stream = new MemoryStream(animatePanel._bufferToPaste))
			{
				doc.Load(stream);
				foreach (XmlElement xe in doc.GetElementsByTagName("Envelope"))
				{
					foreach (Actor actor in actors)
					{
						Envelope env = new Envelope();
						env.ReadFromXml(xe);
						if (env.Title == "Position.X")
							actor.envPosX = env;
						else if (env.Title == "Position.Y")
							actor.envPosY = env;
						else if (env.Title == "Rotation")
							actor.envRotB = env;
						else if (env.Title == "Scale.X")
							actor.envScaX = env;
						else if (env.Title == "Scale.Y")
							actor.envScaY = env;
						else if (env.Title == "Opacity")
							actor.envOpacity = env;
						// The pasted envelope brings its key at time zero, which RestoreKeyZero then
						// keeps (it clears the flag of an envelope that has none).
						int channel = Array.IndexOf(Actor.ChannelTitles, env.Title);
						if (channel >= 0)
							actor.HasKeyZero[channel] = true;
					}
				}
			}
			e.Handled = true;
		}
		#endregion
		#region AddChannelPreset
		private static RoutedUICommand s_AddChannelPreset = new RoutedUICommand("AddChannelPreset", "AddChannelPreset", typeof(AnimatePane));
		public RoutedUICommand AddChannelPreset
		{
			get { return s_AddChannelPreset; }
			set { s_AddChannelPreset = value; }
		}
		/// <summary>
		/// Opens the preset dialog owned by the main window; only when it is confirmed is the
		/// preset list reloaded from disk.
		/// </summary>
		public static void AddChannelPresetExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;

			CreatePresetDialog dialog = new CreatePresetDialog();
			dialog.Owner = App.Current.MainWindow;
			if (dialog.ShowDialog().Value)
			{
				animatePanel.UpdateChannels();
			}
			e.Handled = true;

		}
		#endregion
		/// <summary>
		/// The clicked button's templated parent presents the ChannelPreset. Its file is loaded and
		/// applied to every selected actor by the same title matching and HasKeyZero marking as
		/// PasteChannels.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			ChannelPreset preset = (((sender as Button).TemplatedParent as ContentPresenter).Content as ChannelPreset);
			Actor[] actors = Animation.Current.GetSelectedActors();

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(preset.FileName);

			foreach (XmlElement xe in doc.GetElementsByTagName("Envelope"))
			{
				foreach (Actor actor in actors)
				{
					Envelope env = new Envelope();
					env.ReadFromXml(xe);
					if (env.Title == "Position.X")
						actor.envPosX = env;
					else if (env.Title == "Position.Y")
						actor.envPosY = env;
					else if (env.Title == "Rotation")
						actor.envRotB = env;
					else if (env.Title == "Scale.X")
						actor.envScaX = env;
					else if (env.Title == "Scale.Y")
						actor.envScaY = env;
					else if (env.Title == "Opacity")
						actor.envOpacity = env;
					int channel = Array.IndexOf(Actor.ChannelTitles, env.Title);
					if (channel >= 0)
						actor.HasKeyZero[channel] = true;
				}
			}
		}
		#region AudioUpdateProperty

		private void AudioUpdateProperty(string name, double value)
		{
		}
		#endregion

		private void edit_Checked(object sender, RoutedEventArgs e)
		{
			// Editing needs a selected clip, as the Edit command does: with none the toggle goes
			// back and the artboard stays in shot mode.
			if (clips.SelectedItem == null)
				edit.IsChecked = false;
			else
				SetClip(clips.SelectedItem as Animation);
		}

		/// <summary>
		/// Leaving edit mode empties the scene graph and returns the artboard to shot editing.
		/// </summary>
		private void edit_Unchecked(object sender, RoutedEventArgs e)
		{
			sceneGraph.ItemsSource = null;
			Animate.Current.artboard.EditMode = AnimationDesigner.AnimateEditMode.EditShots;

		}

    /// <summary>
    /// The camera button restores the default tool; the two handlers below switch to the artboard's
    /// zoom and pan adorners.
    /// </summary>
    private void camera_Click(object sender, RoutedEventArgs e)
    {
      ToolManager.Current.ActiveTool = ToolManager.Current.DefaultTool;
    }

    private void ZoomAdorner_Click(object sender, RoutedEventArgs e)
    {
      ToolManager.Current.ActiveTool = Animate.Current.artboard.ZoomAdorner;
    }

    private void RadioButton_Click(object sender, RoutedEventArgs e)
    {
      ToolManager.Current.ActiveTool = Animate.Current.artboard.PanAdorner;
    }

    /// <summary>
    /// Without Ctrl or Shift held, every actor is deselected before the clicked one is selected.
    /// Clicking the root actor clears the whole selection. A null new value is ignored.
    /// </summary>
    private void sceneGraph_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if(e.NewValue != null)
      {
        if (e.NewValue != Animation.Current.RootActor)
        {
          bool multiSelect = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
          if (!multiSelect)
          {
            var actors = Animation.Current.GetAllActors();
            foreach (Actor actor in actors)
            {
              actor.IsSelected = false;
            }
          }
          (e.NewValue as Actor).IsSelected = true;
          UpdateSelection();
        }
        else
        {
          var actors = Animation.Current.GetAllActors();
          foreach (Actor actor in actors)
          {
            actor.IsSelected = false;
          }
          UpdateSelection();
        }
      }
    }
    #region ChangePage
    /// <summary>
    /// Detaches the old scene's lists, then loads the new scene through SetPage; passing null for
    /// either scene skips that half.
    /// </summary>
    internal void ChangePage(ComicScene oldScene, ComicScene newScene)
    {
      if(oldScene != null)
      {
        clips.ItemsSource = null;
        sceneGraph.ItemsSource = null;
      }

      if(newScene != null)
      {

        SetPage(newScene);
      }

    }
    #endregion
		#region mediaStart_DragStarted
		/// <summary>
		/// Snapshots the selected audio clip so the media-start handler rescales fades from
		/// pre-drag values for the whole drag.
		/// </summary>
		private void mediaStart_DragStarted(object sender, DragStartedEventArgs e)
		{
			AudioClip clip = Animate.Current.audioTimeline.GetSelectedClip();
			_startMediaStart = clip.MediaStart;
			_startLength = clip.Length;
			_startFadeIn = clip.FadeIn;
			_startFadeOut = clip.FadeOut;
			_isDragging = true;
		}
		#endregion

		#region mediaStart_DragCompleted
		/// <summary>
		/// Recomputes the box limits for the clip's new state. Fades are capped at the length,
		/// media start at 0.1 short of the duration, and length at the media left after the start.
		/// </summary>
		private void mediaStart_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			AudioClip clip = Animate.Current.audioTimeline.GetSelectedClip();
			fadeIn.Maximum = clip.Length;
			fadeOut.Maximum = clip.Length;
			mediaStart.Maximum = clip.Duration - 0.1;
			duration.Maximum = clip.Duration - clip.MediaStart;
			_isDragging = false;
		}
		#endregion
		#region mediaStart_ValueChanged
		/// <summary>
		/// Shortens the clip to fit the media left after the new start, then scales both fades down
		/// in proportion if they no longer fit. Example: length 10, duration 12 and a new start of
		/// 5 give length min(10, 7) = 7. Fades of 3 and 6 sum to 9, more than 7, so with ratio 1/3
		/// they become about 2.33 and 4.67.
		/// </summary>
		private void mediaStart_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Undo is off for the whole adjustment, so the derived length and fade changes are not
			// recorded as separate steps.
			UndoManager.Current.IsEnabled = false;
			AudioClip clip = Animate.Current.audioTimeline.GetSelectedClip();

			if (!_isDragging)
			{
				_startLength = clip.Length;
				_startFadeIn = clip.FadeIn;
				_startFadeOut = clip.FadeOut;
			}

			clip.Length = System.Math.Min(_startLength, clip.Duration - e.NewValue);
			if (_startFadeIn + _startFadeOut > clip.Length)
			{
				double ratio = _startFadeIn / (_startFadeIn + _startFadeOut);
				clip.FadeIn = (ratio * clip.Length);
				clip.FadeOut = ((1.0 - ratio) * clip.Length);
			}
			UndoManager.Current.IsEnabled = true;
		}
		#endregion
		#region fadeOut_ValueChanged
		/// <summary>
		/// If the new fade-out and the current fade-in together exceed the length, the fade-in
		/// shrinks to what is left. Example: length 10, fade-in 4 and a new fade-out of 7 give a
		/// fade-in of 3.
		/// </summary>
		private void fadeOut_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{

			AudioClip clip = Animate.Current.audioTimeline.GetSelectedClip();

			if (!_isDragging)
			{
				_startLength = clip.Length;
				_startFadeIn = clip.FadeIn;
			}

			if (e.NewValue + _startFadeIn > _startLength)
			{
				UndoManager.Current.IsEnabled = false;
				clip.FadeIn = _startLength - e.NewValue;
				UndoManager.Current.IsEnabled = true;
			}
			Animate.Current.audioTimeline.InvalidateVisual();
		}
		#endregion
		#region fadeIn_ValueChanged
		/// <summary>
		/// Mirror of fadeOut_ValueChanged: a fade-in that would overlap the fade-out shortens the
		/// fade-out to length minus fade-in.
		/// </summary>
		private void fadeIn_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AudioClip clip = Animate.Current.audioTimeline.GetSelectedClip();

			if (!_isDragging)
			{
				_startLength = clip.Length;
				_startFadeOut = clip.FadeOut;
			}

			if (e.NewValue + _startFadeOut > _startLength)
			{
				UndoManager.Current.IsEnabled = false;
				clip.FadeOut = _startLength - e.NewValue;
				UndoManager.Current.IsEnabled = true;
			}
			Animate.Current.audioTimeline.InvalidateVisual();
		}
		#endregion
		#region duration_ValueChanged
		/// <summary>
		/// Treats the new box value as the clip length and scales both fades proportionally when
		/// they would not fit. Example: fades 2 and 6 with a new value of 4 give ratio 0.25, so the
		/// fades become 1 and 3.
		/// </summary>
		private void duration_ValueChanged_1(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AudioClip clip = Animate.Current.audioTimeline.GetSelectedClip();

			if (!_isDragging)
			{
				_startFadeIn = clip.FadeIn;
				_startFadeOut = clip.FadeOut;
			}

			if (_startFadeIn + _startFadeOut > e.NewValue)
			{
				UndoManager.Current.IsEnabled = false;
				double ratio = _startFadeIn / (_startFadeIn + _startFadeOut);
				clip.FadeIn = ratio * e.NewValue;
				clip.FadeOut = (1.0 - ratio) * e.NewValue;
				UndoManager.Current.IsEnabled = true;
			}
			Animate.Current.audioTimeline.InvalidateVisual();
		}
		#endregion

		#region startOffset_ValueChanged
		private void startOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			Animate.Current.audioTimeline.InvalidateVisual();
		}
		#endregion
		#region soundtrack_Drop
		/// <summary>
		/// Accepts a dropped IList&lt;object&gt;, adds each explorer file that is not a directory
		/// to the document soundtrack, and shows the noAudioHardware message for each file whose
		/// duration is not positive.
		/// </summary>
		private void soundtrack_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(IList<object>)))
			{
				IList<object> list = (IList<object>)e.Data.GetData(typeof(IList<object>));
				List<AudioClip> audioClips = new List<AudioClip>();
				foreach (object obj in list)
				{
					if (obj is ExplorerFile && !(obj is ExplorerDirectory))
					{
						string path = ((ExplorerFile)obj).Path;
						AudioClip clip = new AudioClip(path);
            if(clip.Duration >0)
						  ComicDocument.Current.Soundtrack.Add(clip);
            else
              PelbeTro.Window1.Current.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "noAudioHardware"), MessageBoxButton.OK);
					}
				}
			}
		}
		#endregion

		#region MoveTrackUp
		private static RoutedUICommand s_MoveTrackUp = new RoutedUICommand("MoveTrackUp", "MoveTrackUp", typeof(AnimatePane));
		public RoutedUICommand MoveTrackUp
		{
			get { return s_MoveTrackUp; }
			set { s_MoveTrackUp = value; }
		}
		/// <summary>
		/// Enabled when the selected track exists and is not first; no selection gives -1 and
		/// fails.
		/// </summary>
		public static void MoveTrackUpCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			AudioClip audioClip = animatePanel.soundtrack.SelectedItem as AudioClip;
			int index = ComicDocument.Current.Soundtrack.IndexOf(audioClip);
			e.CanExecute = index != -1 && index > 0;
			e.Handled = true;
		}
		public static void MoveTrackUpExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			AudioClip audioClip = animatePanel.soundtrack.SelectedItem as AudioClip;
			int index = ComicDocument.Current.Soundtrack.IndexOf(audioClip);
      ComicDocument.Current.Soundtrack.Move(index, index - 1);
      e.Handled = true;

		}
		#endregion
		#region MoveTrackDown
		private static RoutedUICommand s_MoveTrackDown = new RoutedUICommand("MoveTrackDown", "MoveTrackDown", typeof(AnimatePane));
		public RoutedUICommand MoveTrackDown
		{
			get { return s_MoveTrackDown; }
			set { s_MoveTrackDown = value; }
		}
		/// <summary>
		/// Enabled when the selected track exists and is not the last one in the soundtrack.
		/// </summary>
		public static void MoveTrackDownCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			AudioClip audioClip = animatePanel.soundtrack.SelectedItem as AudioClip;
			int index = ComicDocument.Current.Soundtrack.IndexOf(audioClip);
			e.CanExecute = index != -1 && index < ComicDocument.Current.Soundtrack.Count - 1;
			e.Handled = true;
		}
		public static void MoveTrackDownExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			AudioClip audioClip = animatePanel.soundtrack.SelectedItem as AudioClip;
			int index = ComicDocument.Current.Soundtrack.IndexOf(audioClip);
      ComicDocument.Current.Soundtrack.Move(index, index + 1);
			e.Handled = true;
		}
		#endregion
		#region DeleteTrack
		private static RoutedUICommand s_DeleteTrack = new RoutedUICommand("DeleteTrack", "DeleteTrack", typeof(AnimatePane));
		public RoutedUICommand DeleteTrack
		{
			get { return s_DeleteTrack; }
			set { s_DeleteTrack = value; }
		}
		public static void DeleteTrackCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;
			// Needs a non-empty soundtrack and at least one selected track; every selected track
			// is removed.
			e.CanExecute = ComicDocument.Current.Soundtrack.Count>0 && animatePanel.soundtrack.SelectedItems.Count>0;
			e.Handled = true;
		}

		public static void DeleteTrackExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			AnimatePane animatePanel = (AnimatePane)sender;

			//This is done because -you cannot delete items in readonlycollection view while enumerating them-
			List<AudioClip> toDelete = new List<AudioClip>();
			foreach (object o in animatePanel.soundtrack.SelectedItems)
			{
				AudioClip audioClip = (AudioClip)o;
				toDelete.Add(audioClip);
			}
			foreach (AudioClip audioClip in toDelete)
			{
				ComicDocument.Current.Soundtrack.Remove(audioClip);
			}
			e.Handled = true;
		}
		#endregion
    
/// <summary>
/// Resolves the path held in the tooltip's Tag against the known file systems and plays it in a
/// MediaElement added as the grid's last child. The placement target's show duration is raised so
/// the preview stays open while it plays.
/// </summary>
private void ToolTip_Opened(object sender, RoutedEventArgs e)
    {
       ToolTip toolTip = (ToolTip)sender;
      string tag = toolTip.Tag as string;
       Grid grid = toolTip.Content as Grid;
        System.Windows.Controls.MediaElement media = new MediaElement();
        string relativePath;
        FileSystem fileSystem = PelbeTro.IO.FileManager.Current.FindFileSystem(tag, out relativePath);
        // The ".." above the file systems lies in none of them: its preview plays nothing.
        if (fileSystem != null)
        {
        string uri = Path.Combine(fileSystem.Uri.LocalPath, relativePath);
        media.Source = new Uri(uri);
        }
       System.Windows.Controls.ToolTipService.SetShowDuration(toolTip.PlacementTarget, 1000000);
        grid.Children.Add(media);
    }
/// <summary>
/// Removes the last child of the grid, which is the MediaElement that ToolTip_Opened added.
/// </summary>
private void ToolTip_Closed(object sender, RoutedEventArgs e)
    {
      ToolTip toolTip = (ToolTip)sender;
      Grid grid = toolTip.Content as Grid;
      grid.Children.RemoveAt(grid.Children.Count-1);
    }

  }
	#region FrameToSecondConverter
	/// <summary>
	/// Converts a frame count (int) to seconds (double) and back at Animation.FramesPerSecond; any
	/// other value type gives null. Example at 24 frames per second: 48 frames gives 2.0 seconds,
	/// and 1.02 seconds gives 24.48, rounded back to 24 frames.
	/// </summary>
	public class FrameToSecondConverter : System.Windows.Data.IValueConverter
	{
		#region Convert
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is int)
			{
				return (double)((int)value) / PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;
			}
			return null;
		}
		#endregion

		#region ConvertBack
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{

			if (value is double)
			{
				return (int)System.Math.Round(((double)value) * PelbeTro.Project.Design.Animation.Animation.FramesPerSecond);
			}
			return null;
		}
		#endregion
	}
	#endregion
}
