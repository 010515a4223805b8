/*
 * An adorner tool over a Scene that lets the user draw, select, move and resize animation clip
 * rectangles with the mouse, and that renders each clip with its number and the current clip's
 * handles. Mouse-down hit-tests clips from the topmost down, choosing a handle, a clip body or
 * empty space, records the clip's starting geometry plus an undo action, and sets CurrentTask,
 * which captures the mouse. Mouse-move rewrites the current clip's center and size with undo
 * recording switched off. Mouse-up either adds a newly drawn clip or registers the saved undo
 * action if the geometry changed. Rendering also keeps each clip's VisualBrush viewbox aligned
 * with its area of the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using PelbeTro.Utilities;
using PelbeTro.Utilities.Extensions;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Design;
using PelbeTro.IO;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Utilities.Commands;
using PelbeTro.Project.Design.UndoActions;
using PelbeTro.Comic.Modules.Animate;
using System.IO;
using System.Windows.Resources;
using System.Reflection;

namespace PelbeTro.Comic
{
    public class ZoomRectAdorner : Tool
    {
        /// <summary>
        /// Drag mode chosen on mouse-down from what lies under the pointer, and reset to None on
        /// mouse-up.
        /// </summary>
        private enum Task { 
            None = 0, 
            Select, 
            MoveHandle, 
            Move,
            CreateRectangle };

        /// <summary>
        /// Handle number as OnMouseMove treats it, in numeric-keypad layout: 7-8-9 is the top row,
        /// 4 and 6 are the sides, 1-2-3 is the bottom row and 5 is the center. It is set to -1
        /// after a drag, and its initial 0 highlights no handle.
        /// </summary>
        private int _selectedHandle;
        /// <summary>
        /// Pointer position at mouse-down; _endPoint advances only while a new rectangle is being
        /// drawn.
        /// </summary>
        private Point _startPoint = new Point();
        private Point _endPoint = new Point();
        /// <summary>
        /// Current clip's geometry at mouse-down. OnMouseMove derives new values from these rather
        /// than adding up steps, and mouse-up compares against them to decide whether anything
        /// changed.
        /// </summary>
        private double _startWidth;
        private double _startHeight;
        private double _startPositionX;
        private double _startPositionY;

        /// <summary>
        /// Holds the clip's pre-drag property values. It is created on mouse-down and registered on
        /// mouse-up only if the clip actually changed.
        /// </summary>
        private PelbeTro.Utilities.UndoAction _tempAction;
        private Task _task = Task.None;

        /// <summary>
        /// Any task other than None captures the mouse, so move and up events keep arriving when
        /// the pointer leaves the adorner; None releases the capture. Every change repaints.
        /// </summary>
        private Task CurrentTask {
            get { return _task; }
            set {
                _task = value;

                if (_task != Task.None)
                    CaptureMouse();
                else
                    ReleaseMouseCapture();

                InvalidateVisual();
            }
        }

        public ZoomRectAdorner(UIElement adornedElement)
            : base(adornedElement) 
        {
            try
            {
                // Builds a pack URI to the cursor resource in this assembly, with the assembly
                // name read at runtime.
                Uri uri = new Uri("pack://application:,,,/" + typeof(ZoomRectAdorner).Assembly.GetName().Name + ";Component/Images/camera.cur");
                StreamResourceInfo sri = System.Windows.Application.GetResourceStream(uri);
                using (Stream s = sri.Stream) {
                    DefaultCursor = new Cursor(s);
                } 
            }
            catch { 
                // Any exception while the cursor is being loaded leaves the tool with the SizeAll
                // cursor.
                DefaultCursor = Cursors.SizeAll;
            }
        }

        /// <summary>
        /// The undo entry is registered before the clip is removed, while Animation.Current still
        /// refers to it. The flag is false here and true where a clip is added, matching the
        /// deleted and added descriptions. Afterwards the first remaining clip becomes current, or
        /// null when none remain.
        /// </summary>
        public void DeleteClip()
        {
            // register the removal of the animation clip for undo
            UndoManager.Current.Register(new AnimationClipAddedAction(new object[] { Animation.Current }, Scene.Current as ComicScene, false, "AnimationClip deleted"));

            Scene.Current.Animations.Remove(Animation.Current);
            Animate.Current.CurrentAnimation = Scene.Current.Animations.Count != 0 ? Scene.Current.Animations[0] : null;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {

            Point p = e.GetPosition(this);

            // A double-click hands the topmost clip under the pointer to the animate pane and
            // starts no drag.
            if (e.ClickCount == 2) {
                int index = Scene.Current.Animations.Count - 1;
                // Clips are walked in reverse because OnRender draws later clips on top, so the
                // visually topmost clip wins the hit test. The index tracks each clip's position
                // in the forward list.
                foreach (Animation clip in Scene.Current.Animations.Reverse<Animation>()) {
                    // Mapping the point through the inverse transform puts it in the clip's local
                    // space, so the hit rectangle is simply 0,0 to Width,Height even when the clip
                    // is scaled or rotated.
                    Point p2 = clip.Transform.Inverse.Transform(p);
                    Rect rect = new Rect(
                        0,
                        0,
                        clip.Width,
                        clip.Height
                    );

                    if (rect.Contains(p2)) {
                        Animate.Current.animatePane.SetClip(clip);
                        break;
                    }
                    index--;
                }
            }
            else {

                // Handle tolerance is 7 times GetScale, the same factor OnRender uses for pen
                // widths and handle sizes.
                double scale = GetScale();
                int selectedHandle = -1;
                int selectedIndex = -1;

                int index = Scene.Current.Animations.Count - 1;

                foreach (Animation clip in Scene.Current.Animations.Reverse<Animation>()) { 

                    Point p2 = clip.Transform.Inverse.Transform(p);

                    Rect rect = new Rect(
                        0,
                        0,
                        clip.Width,
                        clip.Height
                    );

                    // Handles are tested before the body, so a press on a clip's edge resizes it
                    // instead of moving it. The first clip, from the top, that is hit on a handle
                    // or its body ends the loop.
                    selectedHandle = rect.GetHandle(p2, 7 * scale);
                    if (selectedHandle != -1) {
                        selectedIndex = index;

                        // Side handles change only one axis, so only that axis's position and size
                        // are saved for undo. Dragging handle 6, for example, changes only
                        // PositionX and Width. Corner handles save all four values.
                        if (selectedHandle == 4 || selectedHandle == 6) {
                            _tempAction = new Project.Design.UndoActions.DependencyPropertiesAction(clip, new DependencyProperty[] {
                                Animation.PositionXProperty,
                                Animation.WidthProperty
                            }, new object[] {
                                clip.PositionX,
                                clip.Width
                            });
                        }
                        else if (selectedHandle == 8 || selectedHandle == 2) { 
                            _tempAction = new Project.Design.UndoActions.DependencyPropertiesAction(clip, new DependencyProperty[] {
                                Animation.PositionYProperty,
                                Animation.HeightProperty
                            }, new object[] {
                                clip.PositionY,
                                clip.Height
                            });
                        }
                        else {
                            _tempAction = new Project.Design.UndoActions.DependencyPropertiesAction(clip, new DependencyProperty[] {
                                Animation.PositionXProperty,
                                Animation.PositionYProperty,
                                Animation.WidthProperty,
                                Animation.HeightProperty
                            }, new object[] {
                                clip.PositionX,
                                clip.PositionY,
                                clip.Width,
                                clip.Height
                            });
                        }

                        break;
                    }

                    // A body hit only moves the clip, so only its position is saved for undo.
                    if (rect.Contains(p2)) {
                        selectedIndex = index;
                        _tempAction = new Project.Design.UndoActions.DependencyPropertiesAction(clip, new DependencyProperty[] {
                               Animation.PositionXProperty, 
                               Animation.PositionYProperty
                            }, new object[] {
                                clip.PositionX, 
                                clip.PositionY
                            });

                        break;
                    }

                    index--;
                }

                // The clip that was hit becomes the current animation before the drag begins.
                if (selectedIndex != -1)
                    Animate.Current.CurrentAnimation = Scene.Current.Animations[selectedIndex];

                // Handle and body hits both record the clip's starting geometry. A press on empty
                // space starts drawing a new rectangle instead.
                if (selectedHandle != -1) {
                    _selectedHandle = selectedHandle;
                    // The start and end points are equal, so the rectangle being drawn has zero
                    // size until the first move.
                    _endPoint = _startPoint = p;
                    _startPositionX = Scene.Current.Animations[selectedIndex].PositionX;
                    _startPositionY = Scene.Current.Animations[selectedIndex].PositionY;
                    _startWidth = Scene.Current.Animations[selectedIndex].Width;
                    _startHeight = Scene.Current.Animations[selectedIndex].Height;
                    CurrentTask = Task.MoveHandle;
                }
                else if (selectedIndex != -1) {
                    _endPoint = _startPoint = p;
                    _startPositionX = Scene.Current.Animations[selectedIndex].PositionX;
                    _startPositionY = Scene.Current.Animations[selectedIndex].PositionY;
                    _startWidth = Scene.Current.Animations[selectedIndex].Width;
                    _startHeight = Scene.Current.Animations[selectedIndex].Height;
                    CurrentTask = Task.Move;
                }
                else {
                    _endPoint = _startPoint = p;
                    CurrentTask = Task.CreateRectangle;
                }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {

            // The Animation is built before the size check, but it is added to the scene only if
            // the drag reaches the system minimum drag distance in both directions. A plain click
            // adds nothing.
            if (CurrentTask == Task.CreateRectangle) {
                ContainerEntity ce = Animate.Current.artboard.Content as ContainerEntity;

                Animation animation = new Animation(ce);

                // Resetting the task here releases capture and makes the later block that
                // registers drag undo actions skip rectangle creation.
                CurrentTask = Task.None;

                // Rect normalizes the two corners, so dragging in any direction gives a positive
                // size.
                Rect rect = new Rect(_startPoint, _endPoint);

                if (rect.Width >= SystemParameters.MinimumHorizontalDragDistance &&
                   rect.Height >= SystemParameters.MinimumVerticalDragDistance) {

                    // Sides shorter than 50 are widened to 50 around the center. For example, a
                    // drag from x 100 to 120 has its center at 110 and becomes 85 to 135.
                    Point dp = rect.Center();

                    if (rect.Width < 50d) {
                        rect.X = dp.X - 25d;
                        rect.Width = 50d;
                    }
                    if (rect.Height < 50d) {
                        rect.Y = dp.Y - 25d;
                        rect.Height = 50d;
                    }

                    Scene.Current.Animations.Add(animation);

                    // undo
                    UndoManager.Current.Register(new AnimationClipAddedAction(new object[] { animation }, Scene.Current as ComicScene, true, "AnimationClip added"));

                    UndoManager.Current.IsEnabled = false;
                    // PositionX and PositionY hold the clip's center, not its top-left corner,
                    // which OnMouseMove's edge computation also assumes.
                    animation.PositionX = rect.Center().X;
                    animation.PositionY = rect.Center().Y;
                    animation.Width = System.Math.Max(rect.Width, 50d);
                    animation.Height = System.Math.Max(rect.Height, 50d);
                    UndoManager.Current.IsEnabled = true;

                    Animate.Current.CurrentAnimation = animation;
                }
            }

            // For a move or resize, the saved action is registered only if some value differs
            // beyond IsClose, so a click without a drag leaves no undo entry.
            if (CurrentTask != Task.None) {

                if (_tempAction != null) {

                    if (!Animation.Current.PositionX.IsClose(_startPositionX) ||
                        !Animation.Current.PositionY.IsClose(_startPositionY) ||
                        !Animation.Current.Width.IsClose(_startWidth) ||
                        !Animation.Current.Height.IsClose(_startHeight)) { 

                        UndoManager.Current.Register(_tempAction);

                    }

                    _tempAction = null;
                }

                // Clearing the handle removes its red highlight on the next render.
                _selectedHandle = -1;
                CurrentTask = Task.None;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {

            Point p = e.GetPosition(this);

            // Undo recording is off for the whole event, so intermediate writes are not recorded.
            // The single undo entry comes from _tempAction on mouse-up.
            UndoManager.Current.IsEnabled = false;
            if (CurrentTask == Task.CreateRectangle) {

                _endPoint = e.GetPosition(this);
                InvalidateVisual();
            }
            else if (CurrentTask == Task.Move) {

                // Offsets are applied to the start values rather than accumulated, so many move
                // events cannot drift. For example, a start position of 200, a press at x 50 and
                // the pointer now at 80 give a PositionX of 230.
                Animation.Current.PositionX = _startPositionX + p.X - _startPoint.X;
                Animation.Current.PositionY = _startPositionY + p.Y - _startPoint.Y;

                InvalidateVisual();
            }
            else if (CurrentTask == Task.MoveHandle) {

                Vector delta = p - _startPoint;
                // Rebuilds the starting edges from center and size, then moves only the edges the
                // handle owns. For example, center 100 with width 60 gives edges at 70 and 130;
                // dragging handle 6 by +40 gives 70 to 170, which is width 100 and center 120.
                Point tl = new Point(_startPositionX - _startWidth * .5, _startPositionY - _startHeight * .5);
                Point br = new Point(_startPositionX + _startWidth * .5, _startPositionY + _startHeight * .5);

                if (_selectedHandle == 9 || _selectedHandle == 6 || _selectedHandle == 3) {
                    br.X += delta.X;
                } else if (_selectedHandle == 7 || _selectedHandle == 4 || _selectedHandle == 1) {
                    tl.X += delta.X;
                }

                if (_selectedHandle == 1 || _selectedHandle == 2 || _selectedHandle == 3) {
                    br.Y += delta.Y;
                } else if (_selectedHandle == 7 || _selectedHandle == 8 || _selectedHandle == 9) {
                    tl.Y += delta.Y;
                }

                // Rect normalizes the corners, so dragging an edge past the opposite one flips the
                // clip instead of giving it a negative size.
                Rect rect = new Rect(tl, br);

                // The center is taken before the 50-unit minimum is applied, and the widened
                // rectangle keeps it. Shrinking a side below 50 therefore holds it at 50 around
                // the dragged center.
                Point dp = rect.Center();

                if (rect.Width < 50d) {
                    rect.X = dp.X - 25d;
                    rect.Width = 50d;
                }
                if (rect.Height < 50d) {
                    rect.Y = dp.Y - 25d;
                    rect.Height = 50d;
                }

                Animation.Current.PositionX = dp.X;
                Animation.Current.PositionY = dp.Y;
                Animation.Current.Width     = System.Math.Max(rect.Width, 50d);
                Animation.Current.Height    = System.Math.Max(rect.Height, 50d);

                InvalidateVisual();
            }
            UndoManager.Current.IsEnabled = true;
        }

        protected override void OnRender(DrawingContext dc) {
            
            // The index starts at 1, so clips are labeled 1-based in list order.
            double scale = GetScale();
            Scene scene = (Scene)AdornedElement;
            Rect bounds = scene.Bounds;
            Animation currentClip = null;
            int index = 1;

            foreach (Animation animation in Scene.Current.Animations) {

                Rect rect = new Rect(
                    0,
                    0,
                    animation.Width,
                    animation.Height
                );

                // Each clip's local rectangle is drawn through its own transform in translucent
                // gray, with a red outline whose width follows GetScale.
                RectangleGeometry rg = new RectangleGeometry(rect);
                rg.Transform = animation.Transform;
                dc.DrawGeometry(
                    new SolidColorBrush(
                        Color.FromArgb(128,128,128,128)),
                    new System.Windows.Media.Pen(
                        Brushes.Red, scale), rg
                );

                FormattedText ft = new FormattedText(
                    index.ToString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial Black"),
                    16, 
                    Brushes.Black);

                Geometry geometry = ft.BuildGeometry(new Point(0, 0));
                // The Fit matrix is multiplied by the clip's transform, so the number label is
                // placed in the clip's local box first and then moves and rotates with the clip.
                geometry.Transform = new MatrixTransform(
                    MatrixHelper.Fit(
                        rect,
                        geometry.Bounds,
                        50, 50) * animation.Transform.Value);

                dc.DrawGeometry(Brushes.White, new Pen(Brushes.Red, scale), geometry);

                index++;

                // A clip without a brush gets a VisualBrush of the whole current scene. The
                // viewbox set below picks out that clip's area.
                if (animation.Brush == null) { 
                    animation.Brush = new VisualBrush(Scene.Current);
                }

                // Converts the local rectangle into the scene-space bounding box of the
                // transformed clip.
                rect.Transform(animation.Transform.Value);

                // The viewbox is given as fractions of the scene bounds. For example, bounds of
                // 0,0,1000,500 and a clip box at 250,100 sized 500 by 250 give 0.25, 0.2, 0.5,
                // 0.5.
                Rect viewbox = new Rect(
                    (rect.X  - bounds.X) / bounds.Width,
                    (rect.Y - bounds.Y) / bounds.Height,
                    rect.Width / bounds.Width,
                    rect.Height / bounds.Height);

                animation.Brush.Viewbox = viewbox;

                if (Animation.Current == animation)
                    currentClip = Animation.Current;
            }

            // If no clip in the scene is the current animation, the first clip becomes current, or
            // null if there are none. The inequality check avoids setting the same value again on
            // every render.
            if (currentClip == null) {
                Animation clip = Scene.Current.Animations.Count > 0 ? Scene.Current.Animations[0] : null;
                if (Animate.Current.CurrentAnimation != clip)
                    Animate.Current.CurrentAnimation = clip;
            }

            if (Animation.Current != null) { 

                Pen pen = new Pen(Brushes.LightBlue, scale);

                // The selection outline and handles are drawn in clip-local coordinates. The
                // pushed transform must be matched by the Pop below.
                dc.PushTransform(Animation.Current.Transform);
                Rect rect = new Rect(
                    0,
                    0,
                    Animation.Current.Width,
                    Animation.Current.Height
                );

                dc.DrawRectangle(null, pen, rect);

                // Draws handles 1 to 9 except the center 5, each with a radius of 5 times
                // GetScale; the handle being dragged is filled red.
                for (int i = 1; i < 10; i++) {

                    if (i == 5)
                        continue;

                    dc.DrawRectangle(i == _selectedHandle ? Brushes.Red : Brushes.Black, pen, RectHelper.FromCenterRadius(
                        rect.GetHandle(i),
                        5 * scale));
                }

                dc.Pop();
            }

            if (CurrentTask == Task.CreateRectangle) {
                // The rectangle being drawn is shown in adorner coordinates, normalized by Rect,
                // until mouse-up.
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)), null, new Rect(_startPoint, _endPoint));
            }
        }

    }
}
