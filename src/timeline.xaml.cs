/*
 * Drives an animation timeline panel: eight routed commands move the current frame, step between
 * keys, and create or delete keyframes on the selected figures' six animated channels. The
 * constructor binds each static command to its static CanExecute/Executed pair and to a button,
 * and hooks the inner timeline control's events. Frame-range changes reach UpdateScrollBars,
 * key-selection changes reach UpdateShapeCombo, and current-frame changes reach
 * UpdateShowHideButton. Key creation, key deletion and opacity changes each register an
 * ActorEnvelopeChangedAction with the undo manager before changing any envelope, then refresh the
 * animation and the views.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using PelbeTro;
using PelbeTro.Design;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Project.Design.Animation.Adorners;
using PelbeTro.Project.Design.Animation.Controls;
using PelbeTro.Project.Design.Animation.UndoActions;
using PelbeTro.Math;
using PelbeTro.Controls;
using System.Collections.Specialized;
using System.Windows.Data;
using System;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Interaction logic for Timeline.xaml
    /// </summary>
    public partial class Timeline : UserControl
    {
        #region Commands

        #region GotoFirstFrame

        /// <summary>
        /// Each command object lives in a static field shared by every Timeline, and the
        /// constructor reads these fields to build its command bindings and button assignments.
        /// </summary>
        private static RoutedUICommand s_GotoFirstFrame = new RoutedUICommand("GotoFirstFrame", "GotoFirstFrame", typeof(Timeline));

        /// <summary>
        /// The setter replaces the shared static field, so it changes what every Timeline
        /// constructed afterwards binds; a Timeline already constructed keeps the command object
        /// its constructor read.
        /// </summary>
        public RoutedUICommand GotoFirstFrame
        {
            get
            {
                return s_GotoFirstFrame;
            }
            set
            {
                s_GotoFirstFrame = value;
            }
        }

        /// <summary>
        /// In these static handlers the sender is the Timeline whose CommandBindings matched, and
        /// its timeline field is the inner control that holds the frame state.
        /// </summary>
        public static void GotoFirstFrameCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Enabled only with a current animation, at least one selected figure, and the inner
            // timeline not already at frame 0.
            e.CanExecute = (Animation.Current != null && Animation.Current.GetSelectedActors().Length > 0 && timeline.timeline.CurrentFrame != 0);
            e.Handled = true;
        }

        public static void GotoFirstFrameExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            timeline.timeline.CurrentFrame = 0;
            e.Handled = true;
        }

        #endregion

        #region GotoLastFrame

        private static RoutedUICommand s_GotoLastFrame = new RoutedUICommand("GotoLastFrame", "GotoLastFrame", typeof(Timeline));

        public RoutedUICommand GotoLastFrame
        {
            get
            {
                return s_GotoLastFrame;
            }
            set
            {
                s_GotoLastFrame = value;
            }
        }

        public static void GotoLastFrameCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // TotalFrames itself is treated as the last reachable frame, so the command turns off
            // once CurrentFrame equals it, e.g. frame 120 with TotalFrames 120.
            e.CanExecute = (Animation.Current != null && Animation.Current.GetSelectedActors().Length > 0 && (timeline.timeline.CurrentFrame != timeline.timeline.TotalFrames));
            e.Handled = true;
        }

        public static void GotoLastFrameExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Jumps to TotalFrames, the same value the CanExecute check compares against.
            timeline.timeline.CurrentFrame = timeline.timeline.TotalFrames;
            e.Handled = true;
        }

        #endregion

        #region GotoPreviousKeyFrame

        private static RoutedUICommand s_GotoPreviousKeyFrame = new RoutedUICommand("GotoPreviousKeyFrame", "GotoPreviousKeyFrame", typeof(Timeline));

        public RoutedUICommand GotoPreviousKeyFrame
        {
            get
            {
                return s_GotoPreviousKeyFrame;
            }
            set
            {
                s_GotoPreviousKeyFrame = value;
            }
        }

        public static void GotoPreviousKeyFrameCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Key navigation needs more than one entry in the inner control's GetKeys list; with
            // zero or one key there is nothing to step between.
            e.CanExecute = (Animation.Current != null && Animation.Current.GetSelectedActors().Length > 0 && timeline.timeline.GetKeys().Count > 1);
            e.Handled = true;
        }

        public static void GotoPreviousKeyFrameExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // This command steps with OnPreviousKey, and the constructor assigns it to the
            // gotoPrevKeyFrame button.
            timeline.timeline.OnPreviousKey();
            e.Handled = true;
        }

        #endregion

        #region GotoNextKeyFrame

        private static RoutedUICommand s_GotoNextKeyFrame = new RoutedUICommand("GotoNextKeyFrame", "GotoNextKeyFrame", typeof(Timeline));

        public RoutedUICommand GotoNextKeyFrame
        {
            get
            {
                return s_GotoNextKeyFrame;
            }
            set
            {
                s_GotoNextKeyFrame = value;
            }
        }

        public static void GotoNextKeyFrameCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Same rule as the previous-key check: at least two keys are required.
            e.CanExecute = (Animation.Current != null && Animation.Current.GetSelectedActors().Length > 0 && timeline.timeline.GetKeys().Count > 1);
            e.Handled = true;
        }

        public static void GotoNextKeyFrameExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            timeline.timeline.OnNextKey();
            e.Handled = true;
        }

        #endregion

        #region GotoPreviousKey

        private static RoutedUICommand s_GotoPreviousKey = new RoutedUICommand("GotoPreviousKey", "GotoPreviousKey", typeof(Timeline));

        public RoutedUICommand GotoPreviousKey
        {
            get
            {
                return s_GotoPreviousKey;
            }
            set
            {
                s_GotoPreviousKey = value;
            }
        }

        public static void GotoPreviousKeyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Stepping needs only a current animation and a selected figure; no key count or frame
            // bound is checked here.
            e.CanExecute = (Animation.Current != null && Animation.Current.GetSelectedActors().Length > 0);
            e.Handled = true;
        }

        public static void GotoPreviousKeyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // This command steps with OnPreviousFrame, and the constructor assigns it to the
            // gotoPrevFrame button.
            timeline.timeline.OnPreviousFrame();
            e.Handled = true;
        }

        #endregion

        #region GotoNextKey

        private static RoutedUICommand s_GotoNextKey = new RoutedUICommand("GotoNextKey", "GotoNextKey", typeof(Timeline));

        public RoutedUICommand GotoNextKey
        {
            get
            {
                return s_GotoNextKey;
            }
            set
            {
                s_GotoNextKey = value;
            }
        }

        public static void GotoNextKeyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            e.CanExecute = (Animation.Current != null && Animation.Current.GetSelectedActors().Length > 0);
            e.Handled = true;
        }

        public static void GotoNextKeyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Steps with OnNextFrame; the constructor assigns this command to the gotoNextFrame
            // button.
            timeline.timeline.OnNextFrame();
            e.Handled = true;
        }

        #endregion

        #region CreateKey

        private static RoutedUICommand s_CreateKey = new RoutedUICommand("CreateKey", "CreateKey", typeof(Timeline));

        public RoutedUICommand CreateKey
        {
            get
            {
                return s_CreateKey;
            }
            set
            {
                s_CreateKey = value;
            }
        }

        public static void CreateKeyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Creating a key only needs a selection, because the target frame is chosen in the
            // dialog.
            e.CanExecute = (Animation.Current != null && Animation.Current.GetSelectedActors().Length > 0);
            e.Handled = true;
        }

        public static void CreateKeyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            timeline.OnCreateKey();
            e.Handled = true;
        }

        /// <summary>
        /// Shows a modal dialog preset to the current frame and, on OK, copies each selected
        /// figure's current channel values into new keys at the chosen frame.
        /// </summary>
        internal void OnCreateKey()
        {
            var dlg = new CreateKeyDialog();
            // The dialog borrows the application's resources so the AppBackgroundBrush lookup can
            // find the brush; they are detached again right after ShowDialog returns.
            dlg.Resources = Application.Current.Resources;
            dlg.Background = dlg.Resources["AppBackgroundBrush"] as Brush;
            dlg.Foreground = Brushes.White;
            // The preset is read from the timeline reached through Animate.Current, not from this
            // instance's own timeline field.
            dlg.keyAt.Value = Animate.Current.timeline.timeline.CurrentFrame;

            dlg.Owner = Application.Current.MainWindow;
            bool? result = dlg.ShowDialog();
            dlg.Resources = null;
            // ShowDialog returns a bool?, and only an explicit true applies changes; false or null
            // leaves every envelope untouched.
            if (result == true)
            {
               // Frame numbers become seconds by dividing by FramesPerSecond: if that is 24, keyAt
               // frame 48 gives 2.0 and a current frame of 12 gives 0.5.
               double keyAt = (double)dlg.keyAt.Value / (double)Animation.FramesPerSecond;

               double timeAt = (double)Animate.Current.timeline.timeline.CurrentFrame / (double)Animation.FramesPerSecond;

               Actor[] selected = Animation.Current.GetSelectedActors();
               // Registered once for all selected figures before any envelope is changed; 63 sets
               // all six channel bits (1|2|4|8|16|32) in the same layout OnDeleteKey builds.
               Animation.Current.UndoManager.Register(
                   new ActorEnvelopeChangedAction(
                   selected,
                   63));
               foreach (Actor actor in selected)
               {
                   Envelope[] envelopes = actor.GetEnvelopes();
                   // Envelopes are matched by title, but each key is written to the actor's named
                   // field for that channel with the value evaluated at the current time, so the
                   // pose shown now becomes a key at keyAt, e.g. Position.X of 150 at 0.5 s stored
                   // as a key at 2.0 s.
                   foreach (Envelope envelope in envelopes)
                   {
                       if (envelope.Title == "Position.X")
                       {
                           actor.envPosX.AddKeyFrame(keyAt, actor.envPosX.Evaluate(timeAt));
                           // A key at exactly time 0 sets that channel's HasKeyZero flag; indexes
                           // 0 to 5 are Position.X, Position.Y, Rotation, Scale.X, Scale.Y and
                           // Opacity, and SetOpacity uses index 5 the same way.
                           if (keyAt == 0.0)
                               actor.HasKeyZero[0] = true;
                       }
                       if (envelope.Title == "Position.Y")
                       {
                           actor.envPosY.AddKeyFrame(keyAt, actor.envPosY.Evaluate(timeAt));
                           if (keyAt == 0.0)
                               actor.HasKeyZero[1] = true;
                       }
                       if (envelope.Title == "Rotation")
                       {
                           actor.envRotB.AddKeyFrame(keyAt, actor.envRotB.Evaluate(timeAt));
                           if (keyAt == 0.0)
                               actor.HasKeyZero[2] = true;
                       }
                       if (envelope.Title == "Scale.X")
                       {
                           actor.envScaX.AddKeyFrame(keyAt, actor.envScaX.Evaluate(timeAt));
                           if (keyAt == 0.0)
                               actor.HasKeyZero[3] = true;
                       }
                       if (envelope.Title == "Scale.Y")
                       {
                           actor.envScaY.AddKeyFrame(keyAt, actor.envScaY.Evaluate(timeAt));
                           if (keyAt == 0.0)
                               actor.HasKeyZero[4] = true;
                       }
                       if (envelope.Title == "Opacity")
                       {
                           actor.envOpacity.AddKeyFrame(keyAt, actor.envOpacity.Evaluate(timeAt));
                           if (keyAt == 0.0)
                               actor.HasKeyZero[5] = true;
                       }
                   }
               }

               // The refresh runs once, after every selected figure has been edited, rather than
               // once per key.
               Scene.Current.RestoreKeyZero();

               Animation.Current.Update();

               AnimationAdorner.Current.InvalidateVisual();
               Animate.Current.timeline.timeline.InvalidateVisual();
               InvalidateVisual();
            }
        }

        #endregion

        #region DeleteKey

        private static RoutedUICommand s_DeleteKey = new RoutedUICommand("DeleteKey", "DeleteKey", typeof(Timeline));

        public RoutedUICommand DeleteKey
        {
            get
            {
                return s_DeleteKey;
            }
            set
            {
                s_DeleteKey = value;
            }
        }

        public static void DeleteKeyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            // Enabled by any selected key, with no check for a current animation or a selected
            // figure.
            e.CanExecute = (timeline.timeline.SelectedKeys.Count > 0);
            // Each CanExecute query also enables or disables the shape combo box, so the combo
            // follows whether any keys are selected.
            timeline.shape.IsEnabled = e.CanExecute;
            e.Handled = true;
        }

        public static void DeleteKeyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Timeline timeline = (Timeline)sender;
            timeline.OnDeleteKey();
            e.Handled = true;
        }

        /// <summary>
        /// Removes the selected keys of the channels ticked in a modal dialog, after registering
        /// one undo action for the figures that own those keys.
        /// </summary>
        internal void OnDeleteKey()
        {
            var dlg = new DeleteKeyDialog();
            dlg.Resources = Application.Current.Resources;
            dlg.Background = dlg.Resources["AppBackgroundBrush"] as Brush;
            dlg.Foreground = Brushes.White;

            dlg.Owner = Application.Current.MainWindow;
            bool? result = dlg.ShowDialog();
            dlg.Resources = null;
            if (result == true)
            {

                var actorList = new System.Collections.Generic.List<Actor>();
                // This first pass only collects the distinct actors that own keys passing the
                // channel filter, so the undo action can be registered before anything is removed.
                for (int i = Animate.Current.timeline.timeline.SelectedKeys.Count; i-- > 0; )
                {
                    TimelineControl.SelectedKey sourceKey = Animate.Current.timeline.timeline.SelectedKeys[i];
                    // A key is skipped when its channel's checkbox is unticked; a key whose
                    // envelope title matches none of the six channels is never skipped.
                    if (sourceKey.Envelope.Title == "Position.X" && !dlg.positionX.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Position.Y" && !dlg.positionY.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Rotation" && !dlg.rotationB.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Scale.X" && !dlg.scaleX.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Scale.Y" && !dlg.scaleY.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Opacity" && !dlg.opacity.IsChecked.Value)
                        continue;
                    if (actorList.Contains(sourceKey.Actor) == false)
                        actorList.Add(sourceKey.Actor);
                }
                // Bit mask of the ticked channels, e.g. Position.X and Opacity ticked gives 1|32 =
                // 33, and all six give 63, the value OnCreateKey and SetOpacity pass.
                int editFilter = 0;
                if (dlg.positionX.IsChecked.Value) editFilter |= 1;
                if (dlg.positionY.IsChecked.Value) editFilter |= 2;
                if (dlg.rotationB.IsChecked.Value) editFilter |= 4;
                if (dlg.scaleX.IsChecked.Value) editFilter |= 8;
                if (dlg.scaleY.IsChecked.Value) editFilter |= 16;
                if (dlg.opacity.IsChecked.Value) editFilter |= 32;
                Animation.Current.UndoManager.Register(new ActorEnvelopeChangedAction(actorList.ToArray(), editFilter));

                // Walking from Count-1 down to 0 lets RemoveAt(i) shrink the list without shifting
                // any index still to be visited; keys that are filtered out stay selected.
                for (int i = Animate.Current.timeline.timeline.SelectedKeys.Count; i-- > 0; )
                {
                    TimelineControl.SelectedKey sourceKey = Animate.Current.timeline.timeline.SelectedKeys[i];
                    if (sourceKey.Envelope.Title == "Position.X" && !dlg.positionX.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Position.Y" && !dlg.positionY.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Rotation" && !dlg.rotationB.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Scale.X" && !dlg.scaleX.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Scale.Y" && !dlg.scaleY.IsChecked.Value)
                        continue;
                    else if (sourceKey.Envelope.Title == "Opacity" && !dlg.opacity.IsChecked.Value)
                        continue;
                    // The key leaves both its envelope's Keyframes and the selection, so the
                    // selection never lists a key that is gone.
                    sourceKey.Envelope.Keyframes.Remove(sourceKey.Key);
                    Animate.Current.timeline.timeline.SelectedKeys.RemoveAt(i);
                }

                // The same refresh runs as after key creation, once all removals are done.
                Scene.Current.RestoreKeyZero();

               Animation.Current.Update();

               AnimationAdorner.Current.InvalidateVisual();
               Animate.Current.timeline.timeline.InvalidateVisual();
               InvalidateVisual();
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// True while the horizontal scroll bar is being dragged; UpdateScrollBars leaves the bar
        /// alone meanwhile, because moving FirstFrame and LastFrame during the drag raises the
        /// events that call it.
        /// </summary>
        private bool _isScrolling = false;

        /// <summary>
        /// Wires the control once InitializeComponent has created the named children used below:
        /// the inner timeline, the buttons, the scroll bar and the totalFrames box.
        /// </summary>
        public Timeline()
        {
            InitializeComponent();

            // Add command bindings
            CommandBindings.Add(new CommandBinding(
                s_GotoFirstFrame,
                GotoFirstFrameExecuted,
                GotoFirstFrameCanExecute));
            CommandBindings.Add(new CommandBinding(
                s_GotoLastFrame,
                GotoLastFrameExecuted,
                GotoLastFrameCanExecute));
            CommandBindings.Add(new CommandBinding(
                s_GotoPreviousKeyFrame,
                GotoPreviousKeyFrameExecuted,
                GotoPreviousKeyFrameCanExecute));
            CommandBindings.Add(new CommandBinding(
                s_GotoNextKeyFrame,
                GotoNextKeyFrameExecuted,
                GotoNextKeyFrameCanExecute));
            CommandBindings.Add(new CommandBinding(
                s_GotoPreviousKey,
                GotoPreviousKeyExecuted,
                GotoPreviousKeyCanExecute));
            CommandBindings.Add(new CommandBinding(
                s_GotoNextKey,
                GotoNextKeyExecuted,
                GotoNextKeyCanExecute));
            CommandBindings.Add(new CommandBinding(
                s_CreateKey,
                CreateKeyExecuted,
                CreateKeyCanExecute));
            CommandBindings.Add(new CommandBinding(
                s_DeleteKey,
                DeleteKeyExecuted,
                DeleteKeyCanExecute));

            // Assign commands to their buttons.
            gotoFirstFrame.Command = s_GotoFirstFrame;
            gotoLastFrame.Command = s_GotoLastFrame;
            // The KeyFrame commands go to the KeyFrame buttons, while GotoPreviousKey and
            // GotoNextKey go to the gotoPrevFrame and gotoNextFrame buttons.
            gotoPrevKeyFrame.Command = s_GotoPreviousKeyFrame;
            gotoNextKeyFrame.Command = s_GotoNextKeyFrame;
            gotoPrevFrame.Command = s_GotoPreviousKey;
            gotoNextFrame.Command = s_GotoNextKey;
            createKey.Command = s_CreateKey;
            deleteKey.Command = s_DeleteKey;

            // Connect timeline events
            timeline.FirstFrameChanged += new RoutedPropertyChangedEventHandler<int>(timeline_TotalFramesChanged);
            // FirstFrameChanged, LastFrameChanged and TotalFramesChanged share one handler, since
            // any of them changes the scroll bar's range or thumb.
            timeline.LastFrameChanged += new RoutedPropertyChangedEventHandler<int>(timeline_TotalFramesChanged);
            timeline.TotalFramesChanged += new RoutedPropertyChangedEventHandler<int>(timeline_TotalFramesChanged);
            horizontalScrollBar.Scroll += new ScrollEventHandler(horizontalScrollBar_Scroll);
            // Current-frame changes refresh the show and hide buttons, whose choice depends on
            // opacity at the current time.
            timeline.CurrentFrameChanged += new RoutedPropertyChangedEventHandler<int>(timeline_CurrentFrameChanged);

            Color startColor = (Color)ColorConverter.ConvertFromString("#BF5E1F7A");
            Color endColor = (Color)ColorConverter.ConvertFromString("#BF9C33CC");
            // An angle of 90 makes the gradient vertical; endColor is passed first, so it sits at
            // the gradient's start.
            LinearGradientBrush cursor = new LinearGradientBrush(endColor, startColor, 90);
            timeline.CursorBrush = cursor;

            // Any change to the selected keys refreshes the shape combo box to match their
            // incoming curves.
            timeline.SelectedKeys.CollectionChanged += new NotifyCollectionChangedEventHandler(SelectedKeys_CollectionChanged);

            // Two-way binding of the inner control's TotalFrames to the totalFrames box through
            // FrameToSecondConverter, so edits in the box flow back to the timeline.
            Binding bindTotalFrames = new Binding("TotalFrames");
            bindTotalFrames.Source = timeline;
            bindTotalFrames.Mode = BindingMode.TwoWay;
            bindTotalFrames.Converter = new FrameToSecondConverter();
            totalFrames.SetBinding(NumericBox.ValueProperty, bindTotalFrames);
        }

        void SelectedKeys_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateShapeCombo();
        }

        private void timeline_CurrentFrameChanged(object sender, RoutedPropertyChangedEventArgs<int> e)
        {
            UpdateShowHideButton();
        }

        private void timeline_TotalFramesChanged(object sender, RoutedPropertyChangedEventArgs<int> e)
        {
            UpdateScrollBars();
        }

        /// <summary>
        /// Moves the visible window and keeps its width: with FirstFrame 10 and LastFrame 60 (width
        /// 50), a thumb value of 30.4 rounds to FirstFrame 30 and LastFrame 80.
        /// </summary>
        private void horizontalScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            _isScrolling = true;
            // The width must be read before FirstFrame is changed.
            int totalVisible = timeline.LastFrame - timeline.FirstFrame;
            timeline.FirstFrame = (int)System.Math.Round(horizontalScrollBar.Value);
            timeline.LastFrame = timeline.FirstFrame + totalVisible;
            // Only EndScroll clears the flag and lets UpdateScrollBars recompute the range for the
            // final position.
            if (e.ScrollEventType == ScrollEventType.EndScroll)
            {
                _isScrolling = false;
                UpdateScrollBars();
            }
        }

        /// <summary>
        /// Maps the visible frame window onto the scroll bar: Value is FirstFrame, ViewportSize is
        /// the visible width, and the range is widened so the current window always lies within it,
        /// even when the window runs past either end of 0..TotalFrames.
        /// </summary>
        public virtual void UpdateScrollBars()
        {
            Rect viewport = new Rect(timeline.FirstFrame, 0, timeline.LastFrame - timeline.FirstFrame, 1.0);
            Rect source = new Rect(0, 0, timeline.TotalFrames, 1.0);

            if (!_isScrolling)
            {
                horizontalScrollBar.ViewportSize = viewport.Width;
                horizontalScrollBar.Value = timeline.FirstFrame;
                // With TotalFrames 200, FirstFrame 10 and LastFrame 60: Minimum = 10 - max(0, 10)
                // = 0 and Maximum = 10 + max(0, 140) = 150, so Value can reach 150 with the
                // 50-frame window ending at 200.
                horizontalScrollBar.Minimum = timeline.FirstFrame - System.Math.Max(System.Math.Max(0, viewport.Right - source.Right), System.Math.Max(0, viewport.Left - source.Left));
                // If the window overruns, e.g. FirstFrame 180 and LastFrame 230 with TotalFrames
                // 200, Minimum is 180 - 180 = 0 and Maximum stays 180, so the thumb keeps its
                // place instead of being clamped back.
                horizontalScrollBar.Maximum = timeline.FirstFrame + System.Math.Max(System.Math.Max(0, source.Left - viewport.Left), System.Math.Max(0, source.Right - viewport.Right));
                // Steps are fractions of the range: a range of 150 gives a SmallChange of 15 and a
                // LargeChange of 37.5.
                horizontalScrollBar.SmallChange = (horizontalScrollBar.Maximum - horizontalScrollBar.Minimum) * 0.1;
                horizontalScrollBar.LargeChange = (horizontalScrollBar.Maximum - horizontalScrollBar.Minimum) * 0.25;
            }
        }

        /// <summary>
        /// Maps the chosen item to a curve shape; items 0 to 2 are Hold, Linear and Smooth, and a
        /// fourth "---" item at index 0 marks a mixed selection.
        /// </summary>
        private void shape_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                int index = ((ComboBox)sender).Items.IndexOf(e.AddedItems[0]);
                // With the placeholder present, indexes shift down by one and the placeholder is
                // removed; picking the placeholder itself gives -1, which matches no case, so no
                // shape is set.
                if (((ComboBox)sender).Items.Count == 4)
                {
                    index--;
                    shape.Items.RemoveAt(0);
                }
                switch (index)
                {
                    case 0:
                        timeline.SetShape(IncomingCurves.Hold);
                        break;
                    case 1:
                        timeline.SetShape(IncomingCurves.Linear);
                        break;
                    case 2:
                        timeline.SetShape(IncomingCurves.Smooth);
                        break;
                }
            }
        }

        /// <summary>
        /// Registers the undo action with the full channel mask 63 and, after the keys are added,
        /// updates the animation at the same time the keys were written.
        /// </summary>
        private void SetOpacity(double value)
        {
            Actor[] selected = Animation.Current.GetSelectedActors();
            Animation.Current.UndoManager.Register(
                new ActorEnvelopeChangedAction(
                selected,
                63));
            // A Smooth key of its own at the current frame is added to the opacity envelope of
            // each selected figure, after one undo action for all of them is registered.
            double timeAt = (double)timeline.CurrentFrame / (double)Animation.FramesPerSecond;
            foreach (Actor actor in selected)
            {
                KeyFrame key = new KeyFrame(timeAt, value);
                key.IncomingCurve = IncomingCurves.Smooth;
                actor.envOpacity.AddKeyFrame(key);
                // Time 0 sets HasKeyZero index 5, the Opacity slot that OnCreateKey also uses.
                if (timeAt == 0.0)
                    actor.HasKeyZero[5] = true;
            }
            Animation.Current.Update(timeAt);
            timeline.InvalidateVisual();
            AnimationAdorner.Current.InvalidateVisual();
        }

        /// <summary>
        /// Shows the incoming curve shared by all selected keys, or "---" when they differ; with no
        /// keys selected the combo is left as it is.
        /// </summary>
        public void UpdateShapeCombo()
        {
            // Unhooked while the selection is set in code, so this sync does not call SetShape on
            // the keys; it is hooked again at the end.
            shape.SelectionChanged -= new SelectionChangedEventHandler(shape_SelectionChanged);
            if (timeline.SelectedKeys.Count > 0)
            {
                bool incomingCurve_Hold = false;
                bool incomingCurve_Linear = false;
                bool incomingCurve_Smooth = false;
                foreach (TimelineControl.SelectedKey pair in timeline.SelectedKeys)
                {
                    switch (pair.Key.IncomingCurve)
                    {
                        case IncomingCurves.Hold:
                            incomingCurve_Hold = true;
                            break;
                        case IncomingCurves.Linear:
                            incomingCurve_Linear = true;
                            break;
                        case IncomingCurves.Smooth:
                            incomingCurve_Smooth = true;
                            break;
                    }
                }
                // Counts the distinct curve types, e.g. two Linear keys and one Hold key give 2,
                // which selects the placeholder.
                int numCurveTypesUsed = (incomingCurve_Hold ? 1 : 0) + (incomingCurve_Linear ? 1 : 0) + (incomingCurve_Smooth ? 1 : 0);
                if (numCurveTypesUsed > 1)
                {
                    // The placeholder is inserted only when absent (three items), so repeated
                    // mixed selections add it just once.
                    if (shape.Items.Count == 3)
                    {
                        System.Windows.Controls.ComboBoxItem combo = new System.Windows.Controls.ComboBoxItem();
                        combo.Content = "---";
                        shape.Items.Insert(0, combo);
                    }
                    shape.SelectedIndex = 0;
                }
                else
                {
                    // A uniform selection drops the placeholder first, so indexes 0 to 2 again
                    // mean Hold, Linear and Smooth.
                    if (shape.Items.Count == 4)
                    {
                        shape.Items.RemoveAt(0);
                    }
                    if (incomingCurve_Hold)
                    {
                        shape.SelectedIndex = 0;
                    }
                    else if (incomingCurve_Linear)
                    {
                        shape.SelectedIndex = 1;
                    }
                    else if (incomingCurve_Smooth)
                    {
                        shape.SelectedIndex = 2;
                    }
                }
            }
            shape.SelectionChanged += new SelectionChangedEventHandler(shape_SelectionChanged);
        }

        /// <summary>
        /// Chooses which of the show, hide and show/hide buttons is visible from the selected
        /// figures' opacity at the current frame; without a current animation or selection all
        /// three stay disabled and their visibility is left as it was.
        /// </summary>
        public void UpdateShowHideButton()
        {
            show.IsEnabled = false;
            hide.IsEnabled = false;
            showHide.IsEnabled = false;
            if (Animation.Current != null)
            {
                Actor[] actors = Animation.Current.GetSelectedActors();
                if (actors.Length > 0)
                {
                    double timeAt = (double)timeline.CurrentFrame / (double)Animation.FramesPerSecond;
                    // The infinities seed the min and max, so the first actor's value replaces
                    // both.
                    double minValue = Double.PositiveInfinity;
                    double maxValue = Double.NegativeInfinity;
                    foreach (Actor actor in actors)
                    {
                        double value = actor.envOpacity.Evaluate(timeAt);
                        minValue = System.Math.Min(minValue, value);
                        maxValue = System.Math.Max(maxValue, value);
                    }

                    show.IsEnabled = true;
                    hide.IsEnabled = true;
                    showHide.IsEnabled = true;

                    // All exactly 1.0 offers hide; differing values such as 0.0 and 1.0 offer
                    // show/hide; any other shared value, such as all 0.0 or all 0.5, offers show.
                    if (minValue == 1.0 && maxValue == 1.0)
                    {
                        show.Visibility = Visibility.Hidden;
                        hide.Visibility = Visibility.Visible;
                        showHide.Visibility = Visibility.Hidden;
                    }
                    else if (minValue != maxValue)
                    {
                        show.Visibility = Visibility.Hidden;
                        hide.Visibility = Visibility.Hidden;
                        showHide.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        showHide.Visibility = Visibility.Hidden;
                        show.Visibility = Visibility.Visible;
                        hide.Visibility = Visibility.Hidden;
                    }
                }
            }
        }
        #region Event Handlers
        /// <summary>
        /// Sets opacity 1.0 and applies the button state UpdateShowHideButton picks when every
        /// selected figure is at 1.0, without evaluating the envelopes again.
        /// </summary>
        private void show_Click(object sender, RoutedEventArgs e)
        {
            SetOpacity(1.0);
            show.Visibility = Visibility.Hidden;
            hide.Visibility = Visibility.Visible;
            showHide.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sets opacity 0.0 and shows the show button, the same state UpdateShowHideButton picks
        /// for a shared value other than 1.0.
        /// </summary>
        private void hide_Click(object sender, RoutedEventArgs e)
        {
            SetOpacity(0.0);
            show.Visibility = Visibility.Visible;
            hide.Visibility = Visibility.Hidden;
            showHide.Visibility = Visibility.Hidden;
        }
        #endregion Event Handlers
    }
}
