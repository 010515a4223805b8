/*
 * Provides an interactive lettering editor and a drag-and-drop adorner for a comic design surface.
 * LetteringEditTool adorns a LetteringEntity. It keeps a coarse grid of control points the user
 * can drag, expands that grid by Catmull-Rom evaluation into a dense grid, and hands the dense
 * grid to the entity as its WrapGrid. It also edits the entity's text through a blinking caret
 * driven by keyboard input, and on deactivation fits the entity's position and size to the warped
 * grid. ComicDropAdorner, redrawn as a drag moves, finds the container and the same-typed entity
 * under the drag point, outlines them, shows an insert or replace hint, and records them in
 * DropContainer and DropEntity.
 */
using PelbeTro.Controls.Adorners;
using PelbeTro.Design;
using PelbeTro.Design.Core;
using PelbeTro.Plugin;
using PelbeTro.Project.Design.Entities;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Extensions;
using PelbeTro.Utilities.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Editing state is split between _grid, the coarse control points the user drags, and
    /// _denseGrid, its subdivided form that is drawn and given to the entity; subdiv links the two
    /// sizes.
    /// </summary>
    public class LetteringEditTool : EditTool
    {
        /// <summary>
        /// Rebuilds the control grid from any grid the entity already carries, or else starts from
        /// one patch covering the entity. It then puts the caret at the end of the text, starts the
        /// caret blink and publishes the dense grid.
        /// </summary>
        public LetteringEditTool(UIElement adornedElement)
            : base(adornedElement)
        {
            // A stored grid is a dense one written by UpdateGrid, so it is thinned back to control
            // points by keeping every subdiv-th row and column. subdiv still holds its initializer
            // value 4 here, because field initializers run before the constructor body.
            if (Lettering.WrapGrid != null)
            {
                _grid = Lettering.WrapGrid;
                
                // Integer division: a stored 8×4 dense grid gives a 2×1 control grid, and any rows
                // or columns beyond a multiple of subdiv are dropped.
                int M = _grid.M / subdiv;
                int N = _grid.N / subdiv;
                
                Point[] points = new Point[(M + 1) * (N + 1)];
                int i = 0;
                for (int y = 0; y <= N; y++)
                {
                    for (int x = 0; x <= M; x++)
                    {
                        // Points are stored row by row, with _grid.M + 1 points per row. In the
                        // 8×4 example, x = 1 and y = 1 give j = 4 + 4·9 = 40.
                        int j = x * subdiv + y * subdiv * (_grid.M + 1);
                        points[i++] = _grid.Points[j];
                    }
                }
                _grid = new WrapGrid(M, N, points);
                // Setting M and N to values that differ from their current ones fires OnMChanged
                // and OnNChanged, which re-evaluate the grid at these sizes and call UpdateGrid.
                this.M = M;
                this.N = N;
            }
            else
            {
                // With no stored grid, the tool uses a single patch over the entity's bounds.
                // Setting _hadChanged to false lets OnDeactivate discard this patch if no point is
                // ever dragged.
                _grid = new WrapGrid(1, 1, new Rect(0, 0, Lettering.Width, Lettering.Height));
                _hadChanged = false;
            }

            // _caret starts at -1 and the text length is at least 0, so this assignment always
            // differs and the setter repaints.
            Caret = Lettering.Text.Length;
            
            // Every 700 ms the caret flips between shown and hidden and the tool repaints;
            // RestartTimer resets this phase after each caret key.
            _dt.Interval = TimeSpan.FromMilliseconds(700d);
            _dt.Tick += (sender, e) => { _isCaretVisible = !_isCaretVisible; InvalidateVisual(); };
            _dt.Start();

            UpdateGrid();

            // Requests focus once loaded so that key and text input reach OnKeyDown and
            // OnTextInput.
            Loaded += (sender, e) => { Focus(); };
        }

        /// <summary>
        /// A value of -1 means there is no caret, and OnDeactivate sets it. Otherwise it is an
        /// insertion index from 0 to Lettering.Text.Length, which is the range that string Insert
        /// and Remove accept.
        /// </summary>
        public int _caret = -1;
        private DispatcherTimer _dt = new DispatcherTimer();
        bool _hadChanged = true;
        bool _isCaretVisible = true;

        /// <summary>
        /// Repaints only on a real change, so setting the same index does nothing.
        /// </summary>
        public int Caret
        {
            get { return _caret; }
            set
            {
                if (_caret != value)
                {
                    _caret = value;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Number of control patches across, declared for 1 to 8 through the Argument attribute.
        /// The default is 1, and each change resamples the control grid through OnMChanged.
        /// </summary>
        [Argument(Name = "U Subdivisions", ControlType = "NumericUpDown", DefaultWidth = 32, Minimum = 1, Maximum = 8)]
        public static readonly DependencyProperty MProperty =
            DependencyProperty.Register("M", typeof(int), typeof(LetteringEditTool), new UIPropertyMetadata(1, OnMChanged));
        public int M
        {
            get { return (int)GetValue(MProperty); }
            set { SetValue(MProperty, value); }
        }

        [Argument(Name = "V Subdivisions", ControlType = "NumericUpDown", DefaultWidth = 32, Minimum = 1, Maximum = 8)]
        public static readonly DependencyProperty NProperty =
    DependencyProperty.Register("N", typeof(int), typeof(LetteringEditTool), new UIPropertyMetadata(1, OnNChanged));
        public int N
        {
            get { return (int)GetValue(NProperty); }
            set { SetValue(NProperty, value); }
        }
        
        /// <summary>
        /// Resamples the current control grid at the new column count, keeping its row count, by
        /// evaluating its Catmull-Rom surface, so the new points follow the current warp instead of
        /// a flat grid. Example: a 2×1 grid set to M = 3 yields 4·2 = 8 points.
        /// </summary>
        public static void OnMChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LetteringEditTool thisInstance = (LetteringEditTool)d;

            Point[] newPoints = new Point[(thisInstance.M + 1) * (thisInstance._grid.N + 1)];
            thisInstance._grid.EvalCatmullRom(thisInstance.M, thisInstance._grid.N, newPoints);

            thisInstance._grid = new WrapGrid(thisInstance.M, thisInstance._grid.N, newPoints);
            thisInstance.UpdateGrid();
        }

        /// <summary>
        /// Works like OnMChanged but for rows: it produces N + 1 rows of _grid.M + 1 points each.
        /// </summary>
        public static void OnNChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LetteringEditTool thisInstance = (LetteringEditTool)d;

            Point[] newPoints = new Point[(thisInstance._grid.M + 1) * (thisInstance.N + 1)];
            thisInstance._grid.EvalCatmullRom(thisInstance._grid.M, thisInstance.N, newPoints);

            thisInstance._grid = new WrapGrid(thisInstance._grid.M, thisInstance.N, newPoints);
            thisInstance.UpdateGrid();
        }

        /// <summary>
        /// Number of dense lines per control patch in each direction. It is kept in step with
        /// PatchDivisions and read by UpdateGrid and OnRender.
        /// </summary>
        private int subdiv = 4;

        public int PatchDivisions
        {
            get { return (int)GetValue(PatchDivisionsProperty); }
            set { SetValue(PatchDivisionsProperty, value); }
        }

        public static readonly DependencyProperty PatchDivisionsProperty =
                DependencyProperty.Register("PatchDivisions", typeof(int), typeof(LetteringEditTool),
                new FrameworkPropertyMetadata(4, OnPatchDivisionsChanged));

        /// <summary>
        /// Copies the new value into subdiv and rebuilds the dense grid, so both the entity and the
        /// drawing use the new density.
        /// </summary>
        private static void OnPatchDivisionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LetteringEditTool that = (LetteringEditTool)d;
            that.subdiv = (int)e.NewValue;
            that.UpdateGrid();
            that.InvalidateVisual();
        }

        private WrapGrid _grid;
        private WrapGrid _denseGrid;
        private bool _isDragging;

        /// <summary>
        /// The adorned element must be a LetteringEntity; any other element makes this cast throw.
        /// </summary>
        LetteringEntity Lettering
        {
            get { return (LetteringEntity)AdornedElement; }
        }

        /// <summary>
        /// Returns the index of the control point nearest hitPoint, or -1 when even the nearest
        /// lies more than 7·scale away. Squared distances are compared with the squared radius, so
        /// no square root is needed. With scale 1, a point 6 units away is caught (36 &lt; 49) and
        /// one 8 units away is not (64).
        /// </summary>
        private int GetControlPoint(Point hitPoint)
        {
            double scale = GetScale();
            double minDistance = hitPoint.DistanceSquared(_grid[0]);
            int index = 0;
            for (int i = 1; i < _grid.Points.Length; i++)
            {
                double distance = hitPoint.DistanceSquared(_grid[i]);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    index = i;
                }
            }
            double radius = scale * 7d;
            radius *= radius;
            return minDistance < radius ? index : -1;
        }

        private int _handleIndex = -1;
        /// <summary>
        /// The setter always repaints, because the grabbed point is drawn red.
        /// </summary>
        public int HandleIndex
        {
            get { return _handleIndex; }
            set { _handleIndex = value; InvalidateVisual(); }
        }

        public bool IsDragging
        {
            get { return _isDragging; }
            set { _isDragging = value; InvalidateVisual(); } 
        }

        /// <summary>
        /// A double click calls Finish. A single click on a control point starts a drag; a click
        /// anywhere else leaves the event unhandled.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                Finish();
            }
            else
            {
                HandleIndex = GetControlPoint(e.GetPosition(this));
                if (HandleIndex != -1)
                {
                    // The fade to full opacity lasts half a second scaled by the remaining
                    // distance: from 0.2 it takes 0.4 s.
                    long ticks = (long)((1d - InnerGridOpacity) * .5d * TimeSpan.TicksPerSecond);
                    DoubleAnimation animation = new DoubleAnimation(1d, new Duration(new TimeSpan(ticks)));
                    // SnapshotAndReplace starts from the current animated value, so a release fade
                    // that is still running is taken over without a jump.
                    BeginAnimation(InnerGridOpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
                    IsDragging = true;
                    // Capturing the mouse keeps move and button-up events arriving while the
                    // pointer is outside the tool.
                    CaptureMouse();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Inserts the typed text at the caret and moves the caret past it. For example, typing "X"
        /// with the caret at 2 in "ABCD" gives "ABXCD" with the caret at 3.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            FrameworkTextComposition comp = e.TextComposition as FrameworkTextComposition;
            if (comp != null || (e.Text != null && e.Text.Length != 0))
            {
                e.Handled = true;
                Lettering.Text = Lettering.Text.Insert(Caret, e.Text);
                Caret += e.Text.Length;
            }
        }

        /// <summary>
        /// Restarting the timer gives the caret a full 700 ms of visibility after each caret key,
        /// instead of possibly hiding it at once.
        /// </summary>
        void RestartTimer()
        {
            _dt.Stop();
            _dt.Start();
            _isCaretVisible = true;
        }

        /// <summary>
        /// Escape calls Finish, and keys not listed here go to the base class. Caret keys are
        /// marked handled even when the caret cannot move, so they never reach the base class.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Finish();
            }
            else if (e.Key == Key.Delete)
            {
                // Delete removes the character after the caret and leaves the caret index where it
                // is.
                if (Caret < Lettering.Text.Length)
                {
                    Lettering.Text = Lettering.Text.Remove(Caret, 1);
                    RestartTimer();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                if (Caret > 0)
                {
                    // The caret steps back first and the removal happens at the new index, so the
                    // character before the caret is deleted. With "ABCD" and the caret at 3, the
                    // caret becomes 2 and "C" is removed, giving "ABD".
                    Caret--;
                    Lettering.Text = Lettering.Text.Remove(Caret, 1);
                    RestartTimer();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Left)
            {
                if (Caret > 0)
                {
                    Caret -= 1;
                    RestartTimer();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                if (Caret < Lettering.Text.Length)
                {
                    Caret += 1;
                    RestartTimer();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Home)
            {
                if (Caret != 0)
                {
                    Caret = 0;
                    RestartTimer();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.End)
            {
                if (Caret != Lettering.Text.Length)
                {
                    Caret = Lettering.Text.Length;
                    RestartTimer();
                }
                e.Handled = true;
            }
            else
            {
                base.OnKeyDown(e);
            }
        }

        /// <summary>
        /// Multiplies the control grid's size by subdiv in each direction and fills the result by
        /// Catmull-Rom evaluation. A 2×1 control grid with subdiv 4 gives an 8×4 dense grid of 9·5
        /// = 45 points, which becomes the entity's WrapGrid.
        /// </summary>
        private void UpdateGrid()
        {
            int M = _grid.M * subdiv;
            int N = _grid.N * subdiv;
            Point[] points = new Point[(M + 1) * (N + 1)];
            _grid.EvalCatmullRom(M, N, points);
            _denseGrid = new WrapGrid(M, N, points);
            Lettering.WrapGrid = _denseGrid;
            InvalidateVisual();
        }

        /// <summary>
        /// While dragging, the grabbed control point follows the pointer in this tool's coordinates
        /// and the dense grid is rebuilt on every move. HandleIndex is valid here because
        /// IsDragging is set only after a successful hit. Setting _hadChanged makes OnDeactivate
        /// refit the entity.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point position = e.GetPosition(this);

            if (IsDragging)
            {
                _grid[HandleIndex] = position;
                _hadChanged = true;
                UpdateGrid();
            }
        }

        /// <summary>
        /// Hides the caret, stops the blink and gives empty text the placeholder "SFX". It then
        /// either drops an untouched grid or refits the entity to the bounds of the warped grid.
        /// </summary>
        public override void OnDeactivate()
        {
            base.OnDeactivate();

            Caret = -1;
            _dt.Stop();

            if (Lettering.Text.Length == 0)
                Lettering.Text = "SFX";

            // If no drag has happened since the default single patch was created, the grid is
            // removed from the entity rather than stored.
            if (!_hadChanged)
            {
                Lettering.WrapGrid = null; 
                return;
            }

            // Computes the bounding box of all dense points, seeded from the first point. The
            // else-if is enough because the running minimum and maximum start equal, so no value
            // can be both below one and above the other.
            double minX = _denseGrid.Points[0].X;
            double maxX = minX;
            double minY = _denseGrid.Points[0].Y;
            double maxY = minY;

            foreach (Point p in _denseGrid.Points)
            {
                if (p.X < minX) minX = p.X;
                else if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                else if (p.Y > maxY) maxY = p.Y;
            }

            Rect rect = new Rect(minX, minY, maxX - minX, maxY - minY);
            // The centre of the box becomes Position after it is mapped into the parent's
            // coordinates with the entity's current transform, before Width and Height change.
            Lettering.Position = Lettering.TransformToVisual(Lettering.Parent as Visual).Transform(rect.Center());
            Lettering.Width = rect.Width;
            Lettering.Height = rect.Height;
            Matrix mat = new Matrix();
            mat.Translate(-rect.X, -rect.Y);
            // Shifts every dense point by the box's top-left corner so the grid starts at (0, 0)
            // of the resized entity. For example, with the box at (30, 20), a point at (35, 50)
            // moves to (5, 30).
            int i = _denseGrid.Points.Length;
            while (i-- > 0)
            {
                _denseGrid.Points[i].X -= rect.X;
                _denseGrid.Points[i].Y -= rect.Y;
            }
            Lettering._lastWidth = rect.Width;
            Lettering._lastHeight = rect.Height;
            Lettering.GetDrawing();
        }

        /// <summary>
        /// Ends a drag by fading the inner lines back to 0.2 over a time proportional to the
        /// current opacity (0.5 s when starting from 1), then releases the mouse capture.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (IsDragging)
            {
                long ticks = (long)(InnerGridOpacity * .5d * TimeSpan.TicksPerSecond);
                DoubleAnimation animation = new DoubleAnimation(.2d, new Duration(new TimeSpan(ticks)));
                BeginAnimation(InnerGridOpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
                IsDragging = false;
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opacity of the thin dense-grid lines: 0.2 at rest and animated toward 1 during a drag.
        /// AffectsRender makes each animated value trigger a repaint.
        /// </summary>
        public static readonly DependencyProperty InnerGridOpacityProperty =
                DependencyProperty.Register("InnerGridOpacity", typeof(double), typeof(LetteringEditTool),
                    new FrameworkPropertyMetadata(.2, FrameworkPropertyMetadataOptions.AffectsRender));

        public double InnerGridOpacity
        {
            get { return (double)GetValue(InnerGridOpacityProperty); }
            set { SetValue(InnerGridOpacityProperty, value); }
        }

        /// <summary>
        /// Draws the dense grid twice, then the control points. When this tool has keyboard focus
        /// and the blink is on, it also draws a caret bar across the warped text.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double scale = GetScale();

            // In this thin pass the alpha byte is opacity × 255, so the resting value 0.2 gives
            // 51; the pen width equals the scale.
            _denseGrid.Render(_denseGrid.Points, _denseGrid.M, new Pen(new SolidColorBrush(Color.FromArgb((byte)(InnerGridOpacity * byte.MaxValue), 0, 128, 0)), scale), dc, 1);
            // The second pass uses a solid pen 2·scale wide and passes subdiv as the last
            // argument, where the first pass passed 1.
            _denseGrid.Render(_denseGrid.Points, _denseGrid.M, new Pen(Brushes.Green, 2d * scale), dc, subdiv);
            Pen controlPen = new Pen(Brushes.LightBlue, scale);
            int i = 0;
            foreach (Point point in this._grid.Points)
            {
                // Each control point is drawn as a square of radius 5·scale; the grabbed point
                // turns red only while a drag is in progress.
                dc.DrawRectangle(IsDragging && this._handleIndex == i ? Brushes.Red : Brushes.Black, controlPen, RectHelper.FromCenterRadius(point, 5d * scale));
                i++;
            }
            if (_isCaretVisible && Keyboard.FocusedElement == this)
            {
                // Finds the caret's fraction along the text by summing per-character widths at a
                // fixed size of 24 and noting the running width where the index equals Caret. Only
                // the ratio is used. For example, widths 10 and 14 with Caret at 1 give 10 / 24 ≈
                // 0.42.
                int charIndex = 0;
                double position = 0d;
                double totalLength = 0d;
                foreach (char character in Lettering.Text.ToCharArray())
                {
                    FormattedText ft = new FormattedText(character.ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(Lettering.Font.Source), 24d, Brushes.White);
                    if (charIndex == Caret)
                    {
                        position = totalLength;
                    }
                    charIndex++;
                    totalLength += ft.WidthIncludingTrailingWhitespace;
                }
                // A caret at the end maps to 1. This case also covers empty text, where
                // totalLength is 0 and would otherwise be the divisor.
                if (Caret == Lettering.Text.Length)
                    position = 1d;
                else
                    position /= totalLength;

                StreamGeometry geometry = new StreamGeometry();
                StreamGeometryContext context = geometry.Open();
                // The bar runs across the grid's V range from -0.05 to 1.05 at U = position,
                // sampled at N + 1 points; j = N gives 1·1.1 - 0.05 = 1.05.
                context.BeginFigure(_denseGrid.GetPointCatmullRom(position, -0.05d), false, false);
                for (int j = 1; j <= _denseGrid.N; j++)
                {
                    double v = (double)j / (double)_denseGrid.N * 1.1 - 0.05d;
                    context.LineTo(_denseGrid.GetPointCatmullRom(position, v), true, true);
                }
                context.Close();
                Pen geomPen = new Pen(Brushes.Black, 5d * scale);
                // Widening with a 5·scale pen turns the line into a band, whose outline is filled
                // black and edged in light blue.
                PathGeometry outline = geometry.GetWidenedPathGeometry(geomPen);
                dc.DrawGeometry(Brushes.Black, new Pen(Brushes.LightBlue, scale), outline.GetOutlinedPathGeometry());
            }
        }
    }

    /// <summary>
    /// Drag feedback adorner over the designer. Each render finds the targets under the drag point,
    /// outlines them and updates a hint TextBlock that is drawn as an extra visual child.
    /// </summary>
    public class ComicDropAdorner : DragAdorner
    {
        private TextBlock _textBlock;
        private bool _canDropInContainer = true;

        /// <summary>
        /// GetEntityAt compares DragType by exact type. DropContainer and DropEntity are rewritten
        /// only in OnRender, so they reflect the last rendered drag position.
        /// </summary>
        public Type DragType = null;
        public ContainerEntity DropContainer = null;
        public Entity DropEntity = null;
        
        /// <summary>
        /// Passing false for canDropInContainer turns off the orange container target. The adorner
        /// is not hit-testable, so it does not take hit tests away from the elements below it. The
        /// hint starts collapsed.
        /// </summary>
        public ComicDropAdorner(UIElement adorningElement, UIElement adornedElement, bool canDropInContainer)
            : base(adorningElement, adornedElement)
        {
            _canDropInContainer = canDropInContainer;
            IsHitTestVisible = false;
            string source = StringTableHelper.GetString(typeof(SelectionAdorner), "pressAltToInsert");
            _textBlock = new TextBlock();
            _textBlock.Text = source;
            _textBlock.Visibility = Visibility.Collapsed;
            _textBlock.Background = Brushes.White;
            // Adding the TextBlock as both a visual and a logical child, together with the
            // VisualChildrenCount and GetVisualChild overrides, is what makes it lay out and
            // render.
            this.AddVisualChild(_textBlock);
            this.AddLogicalChild(_textBlock);
        }

        public TextBlock TextBlock
        {
            get { return _textBlock; }
        }

        /// <summary>
        /// Finds the panel to drop into. If the point lies outside this container's own box and the
        /// container has a container parent, the point is moved into the parent's coordinates and
        /// searched there, and the parent itself is returned when that search finds nothing.
        /// Otherwise the first PanelEntity in Children.Reverse that passes HitTest is returned, or
        /// null if none does.
        /// </summary>
        public virtual ContainerEntity GetContainerAt(ContainerEntity container, Point hitPoint)
        {
            ContainerEntity parent = container.Parent as ContainerEntity;
            if (parent != null)
            {
                Rect rect = new Rect(0d, 0d, container.Width, container.Height);
                if (!rect.Contains(hitPoint))
                {
                    ContainerEntity result = GetContainerAt(parent, container.TransformToAncestor(parent).Transform(hitPoint));
                    if (result != null)
                        return result;
                    return parent;
                }
            }
            foreach (Entity child in container.Children.Reverse)
            {
                if (child is PanelEntity && child.HitTest(hitPoint))
                {
                    return child as ContainerEntity;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the entity of exactly DragType under the point, climbing to the parent the same
        /// way GetContainerAt does when tryParent is true. It also searches inside panel children
        /// unless panels themselves are being dragged, and it passes false there so the descent
        /// never climbs back out.
        /// </summary>
        public virtual Entity GetEntityAt(ContainerEntity container, Point hitPoint, bool tryParent)
        {
            ContainerEntity parent = container.Parent as ContainerEntity;
            if (parent != null && tryParent)
            {
                Rect rect = new Rect(0d, 0d, container.Width, container.Height);
                if (!rect.Contains(hitPoint))
                {
                    Entity result = GetEntityAt(parent, container.TransformToAncestor(parent).Transform(hitPoint), tryParent);
                    if (result != null)
                        return result;
                    return parent;
                }
            }
            foreach (Entity child in container.Children.Reverse)
            {
                if (child.GetType() == DragType && child.HitTest(hitPoint))
                {
                    return child;
                }
                if (child is PanelEntity && DragType != typeof(PanelEntity))
                {
                    // The point is moved into the child's coordinates before the search inside
                    // that child.
                    Entity result = GetEntityAt(child as ContainerEntity, container.TransformToDescendant(child).Transform(hitPoint), false);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Recomputes both targets from the drag offset on each render; shapes and metafile
        /// entities are never accepted as replace targets.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            ContainerEntity root = (AdornedElement as ComicDesigner).Content as ContainerEntity;

            // LeftOffset and TopOffset are given in this adorner's coordinates and are mapped into
            // the root content's space, where both searches run.
            Point position = TransformToVisual(root).Transform(new Point(LeftOffset, TopOffset));
            ContainerEntity containerAt = GetContainerAt(root, position);
            Entity entityAt = GetEntityAt(root, position, true);
            
            if (entityAt != null)
            {
                if (entityAt is Shape || entityAt is MetafileEntity)
                    entityAt = null;
            }

            Visibility visibility = Visibility.Collapsed;
            string text = "";
            // Neither the root nor the scene's active container counts as an insert target, and in
            // those cases DropContainer is cleared.
            if (containerAt != null && containerAt != root)
            {
                Scene scene = PelbeTro.Design.Scene.GetScene(containerAt);
                if (_canDropInContainer && containerAt != scene.ActiveContainer)
                {
                    if (containerAt is PanelEntity)
                    {
                        // Panels are outlined by their shape geometry fitted to their box. Other
                        // containers are outlined by their four transformed corners, so a rotated
                        // or skewed container shows its true outline.
                        Geometry geometry = (containerAt as PanelEntity).Shape.RenderedGeometry.Adjust(
                                new Rect(0d, 0d, containerAt.Width, containerAt.Height), Stretch.Fill, containerAt.TransformToVisual(this), AdjustFlags.Location);
                        drawingContext.DrawGeometry(null, new Pen(Brushes.Orange, 3d), geometry);
                    }
                    else
                    {
                        GeneralTransform transform = containerAt.TransformToVisual(this);
                        Point p1 = transform.Transform(new Point(0d, 0d));
                        Point p2 = transform.Transform(new Point(containerAt.Width, 0d));
                        Point p3 = transform.Transform(new Point(containerAt.Width, containerAt.Height));
                        Point p4 = transform.Transform(new Point(0d, containerAt.Height));
                        PathGeometry pathGeometry = new PathGeometry();
                        PathFigure figure = new PathFigure();
                        pathGeometry.Figures.Add(figure);
                        figure.StartPoint = p1;
                        figure.Segments.Add(new LineSegment(p2, true));
                        figure.Segments.Add(new LineSegment(p3, true));
                        figure.Segments.Add(new LineSegment(p4, true));
                        figure.Segments.Add(new LineSegment(p1, true));
                        drawingContext.DrawGeometry(null, new Pen(Brushes.Orange, 3d), pathGeometry);
                    }
                    visibility = Visibility.Visible;
                    text = StringTableHelper.GetString(typeof(SelectionAdorner), "pressAltToInsert");
                    DropContainer = containerAt;
                }
                else
                    DropContainer = null;
            } else
            {
                DropContainer = null;
            }
            // A replace target gets a yellow outline, and its hint is added on a new line below
            // any insert hint; lettering entities pass Rect.Empty instead of their box.
            DropEntity = entityAt;
            if (entityAt != null)
            {
                Geometry geometry = entityAt.VisualGeometry.Adjust(
                    entityAt is LetteringEntity ? Rect.Empty : new Rect(0d, 0d, entityAt.Width, entityAt.Height), Stretch.Fill, entityAt.TransformToVisual(this), AdjustFlags.Location);
                drawingContext.DrawGeometry(null, new Pen(Brushes.Yellow, 3d), geometry);
                if (text != "")
                    text += Environment.NewLine;
                text += StringTableHelper.GetString("/StringTable.xaml", "pressAltToReplace");
                visibility = Visibility.Visible;
            }
            _textBlock.Text = text;
            _textBlock.Visibility = visibility;
        }
        /// <summary>
        /// The TextBlock is measured without limits so the hint never wraps, and the desired size
        /// grows to hold it.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size size = base.MeasureOverride(constraint);
            _textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            size.Width = System.Math.Max(size.Width, _textBlock.DesiredSize.Width);
            size.Height = System.Math.Max(size.Height, _textBlock.DesiredSize.Height);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size result = base.ArrangeOverride(finalSize);
            for (int i = 0; i < this.VisualChildrenCount; i++)
            {
                // Places the hint with its bottom edge at TopOffset, so it sits just above the
                // drag offset.
                _textBlock.Arrange(new Rect(new Point(LeftOffset, TopOffset - _textBlock.DesiredSize.Height), _textBlock.DesiredSize));
            }
            return result;
        }

        /// <summary>
        /// The TextBlock counts as one extra visual child at the last index. GetVisualChild must
        /// use that same index, or the hint would not render.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                return base.VisualChildrenCount + 1;
            }
        }
        protected override Visual GetVisualChild(int index)
        {
            return (index == this.VisualChildrenCount - 1) ? _textBlock : base.GetVisualChild(index);
        }
    }
}
