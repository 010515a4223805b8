/*
 * An artboard that switches between two edit modes: framing shots with a zoom-rectangle adorner,
 * and editing motions with an animation adorner. Setting EditMode shows one adorner and hides the
 * other, and makes the visible one both the default and the active tool. It also swaps the panes
 * and timelines owned by Animate.Current. A one-second clock animates the Time property from 0 to
 * 1. FitPageToWindow stores start and end camera values, and the clock's tick handler interpolates
 * between them. OnChildChanged rebuilds both mode adorners for each new scene and then reapplies
 * the current edit mode to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows;
using System.Windows.Documents;
using PelbeTro.Controls;
using PelbeTro.Project.Design;
using PelbeTro.Project.Design.Animation.Controls;
using PelbeTro.Project.Design.Adorners;
using PelbeTro.Design;
using PelbeTro.Project.Design.Animation.Keys;
using PelbeTro.Project.Design.Entities;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Math;
using PelbeTro.Project.Design.Animation.Adorners;

namespace PelbeTro.Comic
{
  public class AnimationDesigner : Artboard2
  {
    #region AnimateEditMode
    /// <summary>
    /// Each mode shows its own adorner, installs it as the tool, and selects which panes and
    /// timelines are visible.
    /// </summary>
    public enum AnimateEditMode
    {
      EditShots,
      EditMotions
    }
    #endregion

    /// <summary>
    /// The setter runs every step even when the value is unchanged, so assigning the current mode
    /// again re-syncs adorners, tools and panes. Only the page-fit animation depends on an actual
    /// change.
    /// </summary>
    public AnimateEditMode EditMode
    {
      get { return _editMode; }
      set
      {
        // need to update?
        bool refresh = _editMode != value;

        _editMode = value;

        // Both adorners stay null until a scene becomes the child, so their visibility is only set
        // once they exist.
        if (_zoomRectAdorner != null)
          _zoomRectAdorner.Visibility = _editMode == AnimateEditMode.EditShots ? Visibility.Visible : Visibility.Collapsed;

        if (_animationAdorner != null)
          _animationAdorner.Visibility = _editMode == AnimateEditMode.EditMotions ? Visibility.Visible : Visibility.Collapsed;

        if (_editMode == AnimateEditMode.EditMotions)
        {
          ToolManager.Current.DefaultTool = _animationAdorner;
          ToolManager.Current.ActiveTool = _animationAdorner;
        }
        else
        {
          ToolManager.Current.DefaultTool = _zoomRectAdorner;
          ToolManager.Current.ActiveTool = _zoomRectAdorner;
        }

        /// UI

        if (_editMode == AnimateEditMode.EditShots)
        {
          // reset time to 0
          Animate.Current.timeline.timeline.Stop();
          // refresh audio timeline
          Animate.Current.RefreshAudioTimeline();

          // change current undo manager
          Animate.Current.MakeUndoManagerCurrent((Scene.Current as ComicScene).AnimateUndoManager);
        }
        else
        {
          // stop audio playback
          Animate.Current.audioTimeline.Stop();
        }

        // update properties

        Animate.Current.animatePane.edit.IsChecked = (_editMode == AnimateEditMode.EditMotions);

        // The audio panel and the animation-editing panel are always set opposite to each other,
        // so exactly one of them shows.
        Animate.Current.animatePane.audioStackPanel.Visibility = _editMode == AnimateEditMode.EditMotions ? Visibility.Collapsed : Visibility.Visible;
        Animate.Current.animatePane.editAnimationStackPanel.Visibility = _editMode == AnimateEditMode.EditMotions ? Visibility.Visible : Visibility.Collapsed;

        // animation / audio

        Animate.Current.timeline.Visibility = _editMode == AnimateEditMode.EditMotions ? Visibility.Visible : Visibility.Collapsed;
        // The animation timeline and the audio timeline grid swap in the same way as the panels
        // above.
        Animate.Current.audioTimelineGrid.Visibility = _editMode == AnimateEditMode.EditMotions ? Visibility.Collapsed : Visibility.Visible;

        // The animation properties panel is shown only in EditShots mode.
        Animate.Current.animatePane.animationProperties.Visibility = _editMode == AnimateEditMode.EditMotions ? Visibility.Collapsed : Visibility.Visible;

        // refresh
        Animate.Current.RefreshAudioTimeline();

        // The page is fitted only on an actual switch into EditShots, not when OnChildChanged
        // reassigns the same mode.
        if (refresh && _editMode == AnimateEditMode.EditShots)
        {
          FitPageToWindow();
        }
      }
    }

    // EditShots, auto fit page to window
    // for cameraing
    private AnimateEditMode _editMode = AnimateEditMode.EditShots;
    /// <summary>
    /// Created and stopped in OnApplyTemplate, and exposed as CameraClock; it stays null until
    /// then.
    /// </summary>
    private System.Windows.Media.Animation.AnimationClock myControllableClock;

    /// <summary>
    /// Animates the view so the whole scene fits the viewport and the rotation returns to 0. It
    /// does nothing if the clock has not been created yet.
    /// </summary>
    private void FitPageToWindow()
    {
      if (CameraClock != null)
      {
        // Stopping first means the Begin call below restarts the move from time 0, even if a
        // previous move is still running.
        CameraClock.Controller.Stop();

        // from
        ZoomContentPresenter zcp = this.ZoomContentPresenter;

        // => to
        Rect bounds = new Rect(
          0,
          0,
          Scene.Current.Width,
          Scene.Current.Height);

        // Taking the smaller ratio keeps both sides of the scene inside the viewport. For example,
        // an 800x600 viewport and a 1600x900 scene give rx 0.5 and ry about 0.667, so zoom is 0.5.
        double rx = zcp.Viewport.Width / bounds.Width;
        double ry = zcp.Viewport.Height / bounds.Height;
        double zoom = System.Math.Min(rx, ry);

        Point center = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
        // The target center is expressed at the target zoom. In the example above, the center
        // (800,450) becomes (400,225).
        center.X = center.X * zoom;
        center.Y = center.Y * zoom;

        centerFrom = zcp.Offset;
        centerTo = center;

        rotateFrom = zcp.Rotation;
        rotateTo = 0;

        scaleFrom = zcp.Scale;
        scaleTo = zoom;

        // The handlers are attached for each move and removed in CameraClock_Completed, so
        // repeated calls don't stack handlers.
        CameraClock.Completed += new EventHandler(CameraClock_Completed);
        CameraClock.CurrentTimeInvalidated += new EventHandler(CameraClock_CurrentTimeInvalidated);

        CameraClock.Controller.Begin();
      }
    }

    /// <summary>
    /// End points of the current camera move, written by FitPageToWindow and read on every clock
    /// tick.
    /// </summary>
    Point centerFrom, centerTo;
    double rotateFrom, rotateTo, scaleFrom, scaleTo;

    /// <summary>
    /// Runs on each tick of the camera clock. Time is shaped by Smoothstep, then used to
    /// interpolate linearly from each from value to its to value; a shaped t of 0 gives the start
    /// view and 1 gives the target view.
    /// </summary>
    private void CameraClock_CurrentTimeInvalidated(object sender, EventArgs e)
    {
      double t = this.Time;
      t = MathHelper.Smoothstep(t);

      Point offset = new Point(centerFrom.X + (centerTo.X - centerFrom.X) * t, centerFrom.Y + (centerTo.Y - centerFrom.Y) * t);

      double zoom = scaleFrom + (scaleTo - scaleFrom) * t;

      double rotate = (rotateFrom + (rotateTo - rotateFrom) * t) ;

      this.ZoomContentPresenter.SetView(offset, zoom, rotate);
    }

    /// <summary>
    /// Detaching the handlers ends the camera move; the next FitPageToWindow attaches them again.
    /// </summary>
    private void CameraClock_Completed(object sender, EventArgs e)
    {
      CameraClock.Completed -= new EventHandler(CameraClock_Completed);
      CameraClock.CurrentTimeInvalidated -= new EventHandler(CameraClock_CurrentTimeInvalidated);
    }

    /// <summary>
    /// Listens to the shared ToolManager so the cursor and the pane's tool buttons follow whichever
    /// tool is activated.
    /// </summary>
    public AnimationDesigner()
    {
      ToolManager.Current.ToolActivated += new EventHandler(Current_ToolActivated);
      ToolManager.Current.ToolDeactivated += new EventHandler(Current_ToolDeactivated);
      ScaleChanged += new RoutedPropertyChangedEventHandler<double>(AnimationDesigner_ScaleChanged);
    }

    private void AnimationDesigner_ScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
    }

    #region Dependency Properties
    /// <summary>
    /// Driven from 0 to 1 by CameraClock; each change of Time feeds the camera interpolation.
    /// </summary>
    public static readonly DependencyProperty TimeProperty =
        DependencyProperty.Register("Time", typeof(double), typeof(AnimationDesigner), new UIPropertyMetadata(0.0));
    #endregion

    #region Local Properties

    /// <summary>
    /// Null until OnApplyTemplate has created the clock.
    /// </summary>
    public AnimationClock CameraClock
    {
      get { return myControllableClock; }
    }

    public PelbeTro.Project.Design.Adorners.ZoomAdorner ZoomAdorner
    {
      get { return _zoomAdorner; }
    }
    public PelbeTro.Project.Design.Adorners.PanAdorner PanAdorner
    {
      get { return _panAdorner; }
    }

    protected override void OnIsGridVisibleChanged(bool oldValue, bool newValue)
    {
      base.OnIsGridVisibleChanged(oldValue, newValue);
    }
    protected override void OnIsRulerVisibleChanged(bool oldValue, bool newValue)
    {
      base.OnIsRulerVisibleChanged(oldValue, newValue);
    }

    public AnimationAdorner AnimationAdorner
    {
      get { return _animationAdorner; }
    }
    private ZoomRectAdorner _zoomRectAdorner;
    private AnimationAdorner _animationAdorner;
    private PanAdorner _panAdorner;
    private ZoomAdorner _zoomAdorner;
    
    /// <summary>
    /// Exposes the zoom-rectangle adorner used in EditShots mode.
    /// </summary>
    public ZoomRectAdorner ClipAdorner
    {
      get { return _zoomRectAdorner; }
    }

    #endregion

    #region events to Adorner

    /// <summary>
    /// Input on the artboard adorner is re-raised on the active tool. When no tool is active, the
    /// input goes nowhere.
    /// </summary>
    private void ArtboardAdorner_KeyDown(object sender, KeyEventArgs e)
    {
      if (ToolManager.Current.ActiveTool != null)
      {
        ToolManager.Current.ActiveTool.RaiseEvent(e);
      }
    }
    private void Adorner_UserInput(object sender, RoutedEventArgs e)
    {
      if (ToolManager.Current.ActiveTool != null)
      {
        ToolManager.Current.ActiveTool.RaiseEvent(e);
      }
    }
    #endregion

    #region Properties

    public double Time
    {
      get
      {
        return (double)GetValue(TimeProperty);
      }
      set
      {
        SetValue(TimeProperty, value);
      }
    }

    #endregion

    #region Events

    /// <summary>
    /// Hides the ruler and grid, forwards input from the artboard adorner, adds zoom and pan
    /// adorners over the template's zoom presenter, and builds the camera clock.
    /// </summary>
    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      this.IsRulerVisible = false;
      this.IsGridVisible = false;

      ArtboardAdorner.MouseLeftButtonDown += new MouseButtonEventHandler(Adorner_UserInput);
      ArtboardAdorner.MouseLeftButtonUp += new MouseButtonEventHandler(Adorner_UserInput);
      ArtboardAdorner.MouseRightButtonDown += new MouseButtonEventHandler(Adorner_UserInput);
      ArtboardAdorner.MouseRightButtonUp += new MouseButtonEventHandler(Adorner_UserInput);
      ArtboardAdorner.MouseMove += new MouseEventHandler(Adorner_UserInput);
      ArtboardAdorner.MouseWheel += new MouseWheelEventHandler(Adorner_UserInput);
      ArtboardAdorner.KeyDown += new KeyEventHandler(ArtboardAdorner_KeyDown);
      ArtboardAdorner.KeyUp += new KeyEventHandler(Adorner_UserInput);

      if (GridAdorner != null)
      {
        GridAdorner.HideGrid = !IsGridVisible;
      }

      ZoomContentPresenter zcp = this.GetTemplateChild("PART_ZoomContentPresenter") as ZoomContentPresenter;
      AdornerLayer.Add(_zoomAdorner = new ZoomAdorner(zcp));
      AdornerLayer.Add(_panAdorner = new PanAdorner(zcp));

      // A one-second animation from 0 to 1 is applied to Time and stopped at once, so the camera
      // only moves when FitPageToWindow begins the clock.
      const double duration = 1;
      DoubleAnimation da = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(duration)));
      myControllableClock = da.CreateClock();
      this.ApplyAnimationClock(TimeProperty, myControllableClock);
      myControllableClock.Controller.Stop();
    }

    private void Current_ToolDeactivated(object sender, EventArgs e)
    {
      this.Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// The sender's type name is looked up as a named element in the animate pane. If no
    /// RadioButton has that name, the camera button is checked instead.
    /// </summary>
    private void Current_ToolActivated(object sender, EventArgs e)
    {
      if (ToolManager.Current.ActiveTool.DefaultCursor != null)
      {
        this.Cursor = ToolManager.Current.ActiveTool.DefaultCursor;
      }

      // check the pane's button named after the activated tool
      RadioButton rb = Animate.Current.animatePane.FindName(sender.GetType().Name) as RadioButton;
      if (rb != null)
        rb.IsChecked = true;
      else
        Animate.Current.animatePane.camera.IsChecked = true;
    }

    /// <summary>
    /// When the displayed scene is replaced, the old scene's adorners are detached and its
    /// resources released. Then the new scene's resources are loaded and fresh adorners are created
    /// for it.
    /// </summary>
    protected override void OnChildChanged(object oldContent, object newContent)
    {
      base.OnChildChanged(oldContent, newContent);

      if (oldContent != null)
      {
        // Unhooking the events and clearing the links between the adorner and the timeline keeps
        // the discarded adorner from calling back into the designer.
        AdornerLayer.Remove(_zoomRectAdorner);
        _zoomRectAdorner = null;

        AdornerLayer.Remove(_animationAdorner);
        _animationAdorner.Timeline = null;
        Animate.Current.timeline.timeline.AnimationAdorner = null;
        _animationAdorner.FinishEdit -= new RoutedEventHandler(_animationAdorner_FinishEdit);
        _animationAdorner.SelectionChanged -= new RoutedEventHandler(_animationAdorner_SelectionChanged);
        _animationAdorner.CreateKey -= new RoutedEventHandler(_animationAdorner_CreateKey);
        _animationAdorner.DeleteKey -= new RoutedEventHandler(_animationAdorner_DeleteKey);
        _animationAdorner = null;

        // unload resources

        Scene scene = (oldContent as Scene);
        // Photos of the scene leaving view are cleaned up and metafiles are switched to
        // thumbnails; the loop below reverses both for the incoming scene.
        foreach (Entity entity in scene.GetChildren())
          if (entity.Photo != null)
          {
            entity.Photo.CleanUp(false);
          }
          else if (entity is MetafileEntity)
            (entity as MetafileEntity).IsThumbnail = true;
      }

      // we must ensure memory to be freed
      GC.Collect();

      // Setting the child to null skips this block, so the adorners stay null and EditMode is not
      // reapplied.
      if (newContent != null)
      {
        Scene scene = (newContent as Scene);
        // load resources
        foreach (Entity entity in scene.GetChildren())
          if (entity.Photo != null)
          {
            entity.Photo.Reload();
          }
          else if (entity is MetafileEntity)
            (entity as MetafileEntity).IsThumbnail = false;

        // create adorners

        _zoomRectAdorner = new ZoomRectAdorner(newContent as UIElement);
        // always keep artboard adorner at top
        AdornerLayer.Remove(ArtboardAdorner);
        AdornerLayer.Add(_zoomRectAdorner);
        AdornerLayer.Add(ArtboardAdorner);

        _animationAdorner = new AnimationAdorner(newContent as UIElement);

        _animationAdorner.FinishEdit += new RoutedEventHandler(_animationAdorner_FinishEdit);

        // The adorner brush uses the page color at alpha 192 of 255, roughly three-quarters
        // opaque. This cast requires PageColor to be a SolidColorBrush.
        System.Windows.Media.Color color = ((ComicDocument.Current.PageColor as SolidColorBrush).Color);
        _animationAdorner.Brush = new SolidColorBrush(Color.FromArgb(192, color.R, color.G, color.B));

        // The adorner and the shared timeline reference each other; both links are cleared again
        // when the scene is replaced.
        _animationAdorner.Timeline = Animate.Current.timeline.timeline;
        Animate.Current.timeline.timeline.AnimationAdorner = _animationAdorner;
        AdornerLayer.Add(_animationAdorner);
        _animationAdorner.SelectionChanged += new RoutedEventHandler(_animationAdorner_SelectionChanged);
        _animationAdorner.CreateKey += new RoutedEventHandler(_animationAdorner_CreateKey);
        _animationAdorner.DeleteKey += new RoutedEventHandler(_animationAdorner_DeleteKey);

        // apply the current edit mode to the new adorners
        EditMode = EditMode;
      }
    }
    /// <summary>
    /// Finishing a motion edit returns to EditShots, which fits the page to the window and restores
    /// the scene's animate undo manager.
    /// </summary>
    void _animationAdorner_FinishEdit(object sender, RoutedEventArgs e)
    {
      EditMode = AnimateEditMode.EditShots;
    }
    /// <summary>
    /// Key requests from the adorner go through the timeline's commands and run only when
    /// CanExecute allows them.
    /// </summary>
    internal void _animationAdorner_DeleteKey(object sender, RoutedEventArgs e)
    {
      if (Animate.Current.timeline.DeleteKey.CanExecute(null, Animate.Current.timeline)) Animate.Current.timeline.DeleteKey.Execute(null, Animate.Current.timeline);
    }

    internal void _animationAdorner_CreateKey(object sender, RoutedEventArgs e)
    {
      if (Animate.Current.timeline.CreateKey.CanExecute(null, Animate.Current.timeline)) Animate.Current.timeline.CreateKey.Execute(null, Animate.Current.timeline);
    }

    private void _animationAdorner_SelectionChanged(object sender, RoutedEventArgs e)
    {
      Animate.Current.animatePane.UpdateSelection();
    }
    #endregion
  }
}
