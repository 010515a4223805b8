/*
 * Lets the user edit a speech balloon entity in place. It sits over the entity as an adorner,
 * hides the entity while active, and draws the balloons, selection handles and tail handles
 * itself. A mouse press picks a balloon, one of eight rect handles or a tail point and sets the
 * Task state, mouse moves apply the drag to the selection held in _balloonIndex, _selectedHandle
 * and _segmentPointIndex, and the release returns to Task.None. A double click opens a rich text
 * editor child over the balloon, and the next click copies its text back. Deactivation shifts all
 * content so its bounds start at the origin and registers the undo action.
 */
using PelbeTro.Design;
using PelbeTro.Project.Design.Entities;

using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Data;
using System.IO;

using PelbeTro.Controls;
using System.Windows.Media.Imaging;

using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;

using System.Linq;
using PelbeTro.Utilities.Extensions;
using PelbeTro.Project.Design;
using PelbeTro.Project.Design.UndoActions;
using PelbeTro.Math;

namespace PelbeTro.Comic.Modules.Edition
{
    public class BalloonTool : EditTool
    {
        #region Private Members

        /// <summary>
        /// Shared by every BalloonTool. The instance AddTailCommand property reads and writes this
        /// static field, so setting it on one tool changes the command used by tools constructed
        /// afterwards.
        /// </summary>
        private static RoutedUICommand s_AddTailCommand = new RoutedUICommand("AddTailCommand", "AddTailCommand", typeof(BalloonTool));
        private static RoutedUICommand s_AddBalloonCommand = new RoutedUICommand("AddBalloonCommand", "AddBalloonCommand", typeof(BalloonTool));

        /// <summary>
        /// Interaction state. None is idle. MoveBalloon and MoveHandle last from press to release,
        /// and EditText lasts until the next click commits the text.
        /// </summary>
        private Task _task = Task.None;

        /// <summary>
        /// Position of the last mouse event during a drag. OnMouseMove replaces it on every event,
        /// so a drag is applied as a series of small increments.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// Index into Balloon.Balloons of the balloon whose handles are shown and edited. It
        /// changes only when a press lands on a balloon, or when a balloon is deleted, which resets
        /// it to 0.
        /// </summary>
        private int _balloonIndex = 0;
        /// <summary>
        /// Which point of the grabbed tail is meant: 0 for a LineSegment's Point, 1 for a
        /// BezierSegment's Point2 and 2 for its Point3. For the poly segment kinds it is an index
        /// into Points.
        /// </summary>
        private int _segmentPointIndex = 0;

        /// <summary>1-9 are reserved for the selection markers. Tails start from number 10.</summary>
        private int _selectedHandle = -1;

        /// <summary>
        /// Toolbar buttons, visual children 0 and 1, placed by ArrangeOverride just below the
        /// selected balloon's bottom right corner.
        /// </summary>
        private Button _addTail;
        private Button _addBalloon;
        /// <summary>
        /// Checked in OnDeactivate to decide whether the undo action is registered.
        /// </summary>
        private bool _hasChanged = false;
        /// <summary>
        /// Rich text editor that exists only while Task is EditText. While it is non-null it adds a
        /// third visual child and takes over measuring and part of arranging.
        /// </summary>
        private RichTextControl _textToolBar;
        #endregion
        /// <summary>
        /// Built once in the constructor from the adorned entity and passed to the scene's undo
        /// manager in OnDeactivate.
        /// </summary>
        BalloonChangedAction _undoAction;
        private void AddBalloon()
        {
            Balloon.AddBalloon();
        }

        private void AddTail()
        {
            // Places a new tail on the selected balloon, pointing from the centre at a random
            // angle taken from an SFMT generator seeded with the current millisecond.
            Point center = Balloon.Balloons[_balloonIndex].Rect.Center();
            var v = new Vector(1, 0);
            SFMT generator = new SFMT(DateTime.Now.Millisecond);
            var matrix = new Matrix();
            matrix.Rotate(generator.NextDouble() * 360);
            v = matrix.Transform(v);
            // Diagonal of the balloon rect; the tail end lands at 0.75 of it. For example, a 100
            // by 75 rect has a diagonal of 125, so the end sits 93.75 from the centre and Point2
            // sits at 1.5 times that, 140.625.
            var size = System.Math.Sqrt(Balloon.Balloons[_balloonIndex].Rect.Width * Balloon.Balloons[_balloonIndex].Rect.Width + Balloon.Balloons[_balloonIndex].Rect.Height * Balloon.Balloons[_balloonIndex].Rect.Height);
            v *= size * 0.75;
            // Point1 and Point3 both sit at the tail end, with Point2 further out along the same
            // line. Only Point2 and Point3 get handles in OnRender and OnMouseLeftButtonDown.
            Balloon.Balloons[_balloonIndex].Tails.Add(new BezierSegment(center + v, center + v * 1.5, center + v, true));
            InvalidateVisual();
        }

        private void RemoveBalloon()
        {
        }

        /// <summary>
        /// The adorned element, cast to BalloonEntity. Every edit works on its Balloons list.
        /// </summary>
        private BalloonEntity Balloon
        {
            get { return (BalloonEntity)AdornedElement; }
        }

        #region commands

        /// <summary>
        /// Gets or sets the add tail command.
        /// </summary>
        public RoutedUICommand AddTailCommand
        {
            get
            {
                return s_AddTailCommand;
            }

            set
            {
                s_AddTailCommand = value;
            }
        }

        /// <summary>
        /// Changes whether a command is available.
        /// </summary>
        public static void AddTailCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            BalloonTool bt = (BalloonTool)sender;
            // Adding a tail or a balloon is allowed in every state.
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Executes the specific command.
        /// </summary>
        public static void AddTailCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The command bindings are on the tool itself, so the sender is the BalloonTool whose
            // button raised the command.
            BalloonTool bt = (BalloonTool)sender;
            bt.AddTail();
            e.Handled = true;
        }

        /// <summary>
        /// Gets or sets the add balloon command.
        /// </summary>
        public RoutedUICommand AddBalloonCommand
        {
            get
            {
                return s_AddBalloonCommand;
            }

            set
            {
                s_AddBalloonCommand = value;
            }
        }

        /// <summary>
        /// Changes whether a command is available.
        /// </summary>
        public static void AddBalloonCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            BalloonTool bt = (BalloonTool)sender;
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Executes the specific command.
        /// </summary>
        public static void AddBalloonCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            BalloonTool bt = (BalloonTool)sender;
            bt.AddBalloon();
            // The tool redraws here so the new balloon appears, while AddTail does its own
            // invalidation.
            bt.InvalidateVisual();
            e.Handled = true;
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the BalloonTool class.
        /// </summary>
        /// <param name="adornedElement"></param>
        public BalloonTool(UIElement adornedElement)
            : base(adornedElement)
        {
            // Create some buttons for this toolbar to house.
            var addTailImage = new Image();
            addTailImage.Source = new BitmapImage(new Uri("pack://application:,,,/Images/ButtonIcons/icon_addTail.png"));
            var addBalloonImage = new Image();
            addBalloonImage.Source = new BitmapImage(new Uri("pack://application:,,,/Images/ButtonIcons/icon_addBalloon.png"));
            _addTail = new Button();
            _addTail.Content = addTailImage;
            _addTail.Width = 17;
            _addTail.Height = 17;
            _addTail.ToolTip = StringTableHelper.GetString(typeof(PelbeTro.Comic.CreatePresetDialog), "AddBalloonTailToolTip");
            _addBalloon = new Button();
            _addBalloon.Content = addBalloonImage;
            _addBalloon.Width = 17;
            _addBalloon.Height = 17;
            _addBalloon.ToolTip = StringTableHelper.GetString(typeof(PelbeTro.Comic.CreatePresetDialog), "AddBalloonToolTip");
            _addTail.Style = Application.Current.Resources["ComicButtonStyle"] as Style;
            _addBalloon.Style = Application.Current.Resources["ComicButtonStyle"] as Style;
            //Add custom tools as our visual children.
            AddVisualChild(_addTail);
            // The buttons are added as both visual and logical children so they render and take
            // part in input and command routing. VisualChildrenCount and GetVisualChild expose
            // them.
            AddLogicalChild(_addTail);
            AddVisualChild(_addBalloon);
            AddLogicalChild(_addBalloon);

            // Hook up the command bindings.           
            this.CommandBindings.Add(
                new CommandBinding(s_AddTailCommand, AddTailCommandExecuted, AddTailCommandCanExecute));
            this.CommandBindings.Add(
                new CommandBinding(s_AddBalloonCommand, AddBalloonCommandExecuted, AddBalloonCommandCanExecute));

            // The buttons in this toolbar will use the commands that we just created.      
            _addTail.Command = AddTailCommand;
            // A button click raises its routed command from inside this tool, so the command
            // reaches the bindings added above.
            _addBalloon.Command = AddBalloonCommand;
            _hasChanged = true;
            // Created last, after the base constructor has set AdornedElement, because Balloon
            // reads it.
            _undoAction = new BalloonChangedAction(Balloon);
        }
        #endregion

        /// <summary>
        /// Two buttons, plus the text editor while it exists. GetVisualChild must agree with this
        /// count.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return _textToolBar != null ? 3 : 2; }
        }

        /// <summary>
        /// Indices follow VisualChildrenCount: 0 and 1 are the buttons, and 2 is the text editor,
        /// which exists only during text editing.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            switch (index)
            {
                case 0:
                    return _addTail;
                case 1:
                    return _addBalloon;
                case 2:
                    return _textToolBar;
                default:
                    return _addTail;
            }
        }

        /// <summary>
        /// Searches from the end of the list, which OnRender draws last and therefore on top, so
        /// overlapping balloons resolve to the top one. With three balloons it tests 2, 1 and 0,
        /// and returns -1 when none contains the point.
        /// </summary>
        private int GetBalloonAt(Point hitPoint)
        {
            int i = Balloon.Balloons.Count;
            while (i-- > 0)
            {
                if (Balloon.Balloons[i].Rect.Contains(hitPoint)) return i;
            }
            return -1;
        }

        public Task Task
        {
            get { return _task; }
            set
            {
                // Leaving EditText tears down the editor. It is removed as a child and nulled so
                // VisualChildrenCount drops back to 2, and focus returns to the tool so key
                // presses reach OnKeyDown again.
                if (_task == Task.EditText && value != Task.EditText)
                {
                    RemoveVisualChild(_textToolBar);
                    RemoveLogicalChild(_textToolBar);
                    _textToolBar = null;
                    this.Focus();
                    InvalidateVisual();
                }

                _task = value;
            }
        }

        /// <summary>
        /// Opens the rich text editor over the selected balloon, sized to its rect and with the
        /// alignment and list buttons hidden, then loads a copy of the balloon's text into it.
        /// </summary>
        public void EditText()
        {
            // Set before the editor is created, because the setter only tears an editor down when
            // leaving EditText.
            this.Task = Task.EditText;

            _textToolBar = new RichTextControl();
            var rect = Balloon.Balloons[_balloonIndex].Rect;
            _textToolBar.RichTextBox.Width = rect.Width;
            _textToolBar.RichTextBox.Height = rect.Height;
            AddLogicalChild(_textToolBar);
            AddVisualChild(_textToolBar);
            _textToolBar.RichTextBox.SpellCheck.IsEnabled = true;
            _textToolBar.alignLeft.Visibility = Visibility.Collapsed;
            _textToolBar.alignCenter.Visibility = Visibility.Collapsed;
            _textToolBar.alignRight.Visibility = Visibility.Collapsed;
            _textToolBar.alignJustify.Visibility = Visibility.Collapsed;
            _textToolBar.toggleBullets.Visibility = Visibility.Collapsed;
            _textToolBar.toggleNumbering.Visibility = Visibility.Collapsed;
            _textToolBar.RichTextBox.Focus();
            _textToolBar.RichTextBox.BorderThickness = new Thickness(1);
            _textToolBar.RichTextBox.BorderBrush = Brushes.Black;
            _textToolBar.RichTextBox.Background = Brushes.White;
            // Copy the balloon text into the editor area
            TextRange textRange = new TextRange(Balloon.Balloons[_balloonIndex].RichText.Document.ContentStart, Balloon.Balloons[_balloonIndex].RichText.Document.ContentEnd);
            // The text is copied by saving the balloon's document range as XAML into a stream and
            // loading it into the editor's range. The balloon itself is untouched until the commit
            // in OnMouseLeftButtonDown.
            MemoryStream textStream = new MemoryStream();
            textRange.Save(textStream, DataFormats.Xaml);
            // Rewinds the stream; without this, Load would start reading at the end of the saved
            // data.
            textStream.Position = 0;
            TextRange drawingRange = new TextRange(_textToolBar.RichTextBox.Document.ContentStart, _textToolBar.RichTextBox.Document.ContentEnd);
            drawingRange.Load(textStream, DataFormats.Xaml);
            // With everything selected, the first keystroke replaces the old text.
            _textToolBar.RichTextBox.SelectAll();

            // A new measure pass lets MeasureOverride report the editor's size now that
            // _textToolBar is set.
            InvalidateMeasure();

        }
        #region Mouse events

        /// <summary>
        /// A left press while idle selects a balloon or starts a drag, and a press while editing
        /// commits the text. Any other task goes to the base handler.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            this.Focus();
            // Not performing a task which means edition of rect
            if (this.Task == Task.None)
            {
                _selectedHandle = -1;
                Point hitPoint = e.GetPosition(this);

                // A miss keeps the previous selection, so handles of the selected balloon that
                // stick out of its rect can still be grabbed by a press outside every balloon.
                int balloonIndex = GetBalloonAt(hitPoint);
                if (balloonIndex != -1)
                    _balloonIndex = balloonIndex;
                if (e.ClickCount == 2)
                {
                    if (balloonIndex != -1)
                    {
                        EditText();

                    }
                    else
                    {
                        Finish();
                    }
                }
                else
                {
                    // Handles are hit within 6 times scale, a little more than the 4 times scale
                    // they are drawn with in DrawSelection. At scale 2, for example, a press
                    // within 12 units of a corner grabs it.
                    var scale = GetScale();
                    var radius = 6 * scale;
                    var rect = Balloon.Balloons[_balloonIndex].Rect;
                    // Handle numbers follow a numeric keypad: 7 8 9 along the top, 4 and 6 at the
                    // middle of the sides, and 1 2 3 along the bottom. Corners are tested first,
                    // so on a tiny rect where handles overlap, a corner wins.
                    if (hitPoint.Distance(rect.BottomRight) < radius)
                        _selectedHandle = 3;
                    else if (hitPoint.Distance(rect.TopRight) < radius)
                        _selectedHandle = 9;
                    else if (hitPoint.Distance(rect.BottomLeft) < radius)
                        _selectedHandle = 1;
                    else if (hitPoint.Distance(rect.TopLeft) < radius)
                        _selectedHandle = 7;
                    else if (hitPoint.Distance(rect.TopCenter()) < radius)
                        _selectedHandle = 8;
                    else if (hitPoint.Distance(rect.MiddleLeft()) < radius)
                        _selectedHandle = 4;
                    else if (hitPoint.Distance(rect.MiddleRight()) < radius)
                        _selectedHandle = 6;
                    else if (hitPoint.Distance(rect.BottomCenter()) < radius)
                        _selectedHandle = 2;

                    // Tails are tested only when no rect handle matched. Tail i gets handle number
                    // 10 + i, and the first tail within reach wins.
                    if (_selectedHandle == -1)
                    {
                        for (int i = 0; i < Balloon.Balloons[_balloonIndex].Tails.Count; i++)
                        {
                            var s = Balloon.Balloons[_balloonIndex].Tails[i];
                            if (s is LineSegment)
                            {
                                var ap = s as LineSegment;
                                if (hitPoint.Distance(ap.Point) < radius)
                                {
                                    _selectedHandle = 10 + i;
                                    _segmentPointIndex = 0;
                                    break;
                                }

                            }
                            else if (s is BezierSegment)
                            {
                                var cs = (BezierSegment)s;
                                // Point3 is tested before Point2, so where both are within reach
                                // the tail end is grabbed.
                                if (hitPoint.Distance(cs.Point3) < radius)
                                {
                                    _selectedHandle = 10 + i;
                                    _segmentPointIndex = 2;
                                    break;
                                }
                                else if (hitPoint.Distance(cs.Point2) < radius)
                                {
                                    _selectedHandle = 10 + i;
                                    _segmentPointIndex = 1;
                                    break;
                                }
                            }
                        }
                    }

                    // With no handle hit, a press inside a balloon captures the mouse and starts
                    // moving it, while a press elsewhere leaves the tool idle. Capture keeps move
                    // and release events coming even when the cursor leaves the tool.
                    if (_selectedHandle == -1)
                    {
                        if (balloonIndex != -1)
                        {
                            // Clicked inside the Rect
                            CaptureMouse();
                            _startPoint = hitPoint;
                            this.Task = Task.MoveBalloon;
                            InvalidateVisual();
                        }
                    }
                    else
                    {
                        // Clicked on one of the handles
                        CaptureMouse();
                        this.Task = Task.MoveHandle;
                        _startPoint = hitPoint;
                        InvalidateVisual();
                    }

                }

                InvalidateVisual();
            }
            else if (this.Task == Task.EditText)
            {
                // Task is text editing

                //Copy Rich Text control to balloon.
                TextRange textRange = new TextRange(_textToolBar.RichTextBox.Document.ContentStart, _textToolBar.RichTextBox.Document.ContentEnd);
                // Commit step: the editor text is copied back into the balloon by the same XAML
                // round trip used in EditText, in the other direction.
                MemoryStream textStream = new MemoryStream();
                textRange.Save(textStream, DataFormats.Xaml);
                textStream.Position = 0;
                TextRange drawingRange = new TextRange(Balloon.Balloons[_balloonIndex].RichText.Document.ContentStart, Balloon.Balloons[_balloonIndex].RichText.Document.ContentEnd);
                drawingRange.Load(textStream, DataFormats.Xaml);

                // The balloon's Drawing is rebuilt from the new text, and then leaving EditText
                // removes the editor.
                Balloon.Balloons[_balloonIndex].UpdateDrawing();
                Task = Task.None;
                // The committing press is marked handled so it is not processed further along its
                // route.
                e.Handled = true;
            }
            else
            {
                base.OnMouseLeftButtonDown(e);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // A release ends a balloon or handle move. An open text editor stays open across the
            // release.
            if (this.Task != Task.None && this.Task != Task.EditText)
            {
                ReleaseMouseCapture();
                this.Task = Task.None;
                InvalidateVisual();
            }
            else
            {
                base.OnMouseLeftButtonUp(e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Every task, EditText included, keeps this branch. While editing text, a move only
            // updates _startPoint and is not passed to the base.
            if (this.Task != Task.None)
            {
                Point currentPoint = e.GetPosition(this);
                // The delta is measured from the previous event. For example, a press at (10,10)
                // followed by moves to (13,12) and (15,12) applies (3,2) and then (2,0).
                Vector dragDelta = currentPoint - _startPoint;
                _startPoint = currentPoint;
                // Moving a balloon
                if (this.Task == Task.MoveBalloon)
                {
                    // Rect is a value type, so the copy is offset and then assigned back for the
                    // change to take effect.
                    Rect rect = Balloon.Balloons[_balloonIndex].Rect;
                    rect.Offset(dragDelta);
                    Balloon.Balloons[_balloonIndex].Rect = rect;
                    InvalidateVisual();
                }
                // Moving a handle
                else if (this.Task == Task.MoveHandle)
                {
                    // Numbers below 10 are rect handles and move only the edges that handle owns.
                    // Numbers from 10 up index into the tails.
                    if (_selectedHandle < 10)
                    {
                        Rect newRect = Balloon.Balloons[_balloonIndex].Rect;

                        double top = newRect.Top;
                        double left = newRect.Left;
                        double right = newRect.Right;
                        double bottom = newRect.Bottom;

                        switch (_selectedHandle)
                        {
                            case 1: left += dragDelta.X; bottom += dragDelta.Y; break;
                            case 2: bottom += dragDelta.Y; break;
                            case 3: right += dragDelta.X; bottom += dragDelta.Y; break;
                            case 4: left += dragDelta.X; break;
                            case 6: right += dragDelta.X; break;
                            case 7: top += dragDelta.Y; left += dragDelta.X; break;
                            case 8: top += dragDelta.Y; break;
                            case 9: top += dragDelta.Y; right += dragDelta.X; break;
                        }

                        // Nearly equal edges are pushed 0.05 apart on each side, so the rect keeps
                        // a size of about 0.1 instead of collapsing.
                        if (left.IsClose(right))
                        {
                            left -= 0.05;
                            right += 0.05;
                        }
                        if (top.IsClose(bottom))
                        {
                            top -= 0.05;
                            bottom += 0.05;
                        }

                        // Min and Abs rebuild a valid rect when an edge is dragged past its
                        // opposite. For example, handle 3 on a rect spanning left 10 to right 50,
                        // dragged by -45, gives right 5 and a rect from 5 to 10; the flip below
                        // then turns handle 3 into 1.
                        Balloon.Balloons[_balloonIndex].Rect = new Rect(System.Math.Min(left, right), System.Math.Min(top, bottom), System.Math.Abs(right - left), System.Math.Abs(bottom - top));
                        // The dragged handle flips with the rect, so the next steps still move the
                        // edge under the cursor: left and right columns swap, top and bottom rows.
                        if (right < left) _selectedHandle += _selectedHandle % 3 == 1 ? 2 : -2;
                        // Only handles 1, 2, 3, 7, 8 and 9 move the top or bottom edge, so a
                        // vertical flip maps 1 to 3 onto 7 to 9 and back. Likewise 2 and 8 never
                        // flip horizontally.
                        if (bottom < top) _selectedHandle += _selectedHandle < 4 ? 6 : -6;
                    }
                    else
                    {
                        // The grabbed tail point moves by the same delta. A Bezier tail's Point1
                        // stays where it is.
                        int index = _selectedHandle - 10;
                        PathSegment tail = Balloon.Balloons[_balloonIndex].Tails[index];
                        if (tail is LineSegment)
                        {
                            LineSegment ap = (LineSegment)tail;
                            ap.Point += dragDelta;
                        }
                        else if (tail is BezierSegment)
                        {
                            BezierSegment cs = (BezierSegment)tail;
                            if (_segmentPointIndex == 2) cs.Point3 += dragDelta;
                            else if (_segmentPointIndex == 1) cs.Point2 += dragDelta;
                        }
                    }

                    InvalidateVisual();
                }
            }
            else
            {
                base.OnMouseMove(e);
            }
        }

        #endregion

        #region Keyboard event

        /// <summary>
        /// Called when this adorner is activated (selected).
        /// </summary>
        /// <returns></returns>
        public override bool OnActivate()
        {
            // The entity is hidden because OnRender draws the balloons itself while the tool is
            // active.
            base.OnActivate();
            // Change how the adorned element is visualized to show that we are modifying it.
            AdornedElement.Visibility = Visibility.Hidden;

            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Delete acts on the selected tail point if there is one, and otherwise on the
            // selected balloon. Other keys go to the base.
            if (e.Key == Key.Delete)
            {
                // A selected rect handle (1 to 9) or no selection falls through to deleting the
                // balloon.
                if (_selectedHandle != -1 && _selectedHandle >= 10)
                {
                    var s = Balloon.Balloons[_balloonIndex].Tails[_selectedHandle - 10];
                    if (s is LineSegment)
                    {
                        Balloon.Balloons[_balloonIndex].Tails.RemoveAt(_selectedHandle - 10);
                    }
                    else if (s is BezierSegment)
                    {
                        // Deleting the end Point3 removes the whole tail, while deleting the
                        // control point Point2 turns the curve into a straight line to the same
                        // end.
                        if (_segmentPointIndex == 2)
                        {
                            Balloon.Balloons[_balloonIndex].Tails.RemoveAt(_selectedHandle - 10);
                        }
                        else
                        {
                            var line = new LineSegment((s as BezierSegment).Point3, true);
                            Balloon.Balloons[_balloonIndex].Tails[_selectedHandle - 10] = line;
                        }
                    }
                    else if (s is PolyLineSegment)
                    {
                        // A poly line tail loses the selected point, or the whole tail when that
                        // is its last point. A poly Bezier tail loses the three points of one
                        // curve starting at _segmentPointIndex, or the whole tail when only one
                        // curve is left.
                        PolyLineSegment pl = (PolyLineSegment)s;
                        if (pl.Points.Count == 1) Balloon.Balloons[_balloonIndex].Tails.RemoveAt(_selectedHandle - 10);
                        else pl.Points.RemoveAt(_segmentPointIndex);
                    }
                    else if (s is PolyBezierSegment)
                    {
                        PolyBezierSegment pb = (PolyBezierSegment)s;
                        if (pb.Points.Count == 3) Balloon.Balloons[_balloonIndex].Tails.RemoveAt(_selectedHandle - 10);
                        else
                        {
                            pb.Points.RemoveAt(_segmentPointIndex);
                            pb.Points.RemoveAt(_segmentPointIndex);
                            pb.Points.RemoveAt(_segmentPointIndex);
                        }
                    }

                    // The deleted point no longer stands where the handle pointed.
                    _selectedHandle = -1;
                    InvalidateVisual();
                }
                else if (Balloon.Balloons.Count > 1)
                {
                    // At least one balloon is always kept. The selection moves to index 0 before
                    // removal, and because there were at least two balloons, index 0 still exists
                    // afterwards.
                    int removedIndex = _balloonIndex;
                    _balloonIndex = 0;
                    Balloon.Balloons.RemoveAt(removedIndex);
                    InvalidateVisual();
                }
            }
            else
            {
                base.OnKeyDown(e);
            }
        }


        /// <summary>
        /// Called when this adorner is deactivated (no longer selected).
        /// </summary>
        public override void OnDeactivate()
        {
            base.OnDeactivate();
            // Restore how the adorned element is visualized.
            AdornedElement.Visibility = Visibility.Visible;

            // Move everything to origin
            var geom = Balloon.GenerateGeometry();
            Rect bounds = geom.Bounds;
            Vector move = new Vector(-bounds.X, -bounds.Y);
            // Position is the bounds centre mapped into the parent's coordinates, taken from the
            // bounds before any content is shifted.
            Balloon.Position = Balloon.TransformToVisual(Balloon.Parent as Visual).Transform(bounds.Center());
            Balloon.Width = bounds.Width;
            Balloon.Height = bounds.Height;
            foreach (BalloonShape bs in Balloon.Balloons)
            {
                // For example, bounds at (-20,-5) give a move of (20,5), so a balloon rect at
                // (-20,10) ends up at (0,15).
                bs.Rect = new Rect(move.X + bs.Rect.X, move.Y + bs.Rect.Y, bs.Rect.Width, bs.Rect.Height);
                // Only LineSegment and BezierSegment tails are shifted. These are the kinds
                // AddTail creates and Delete makes from a Bezier.
                foreach (var s in bs.Tails)
                {
                    if (s is LineSegment) ((LineSegment)s).Point += move;
                    else if (s is BezierSegment)
                    {
                        var cs = (BezierSegment)s;
                        cs.Point1 += move;
                        cs.Point2 += move;
                        cs.Point3 += move;
                    }
                }
            }
            if (_hasChanged)
            {
                Balloon.InvalidateVisual();
                Scene.Current.UndoManager.Register(_undoAction);
            }

        }

        /// <summary>
        /// Draws the rect outline and the eight handle squares at 4 times scale, and fills red the
        /// square whose keypad number equals pressedIndex.
        /// </summary>
        private void DrawSelection(DrawingContext dc, Rect rect, int pressedIndex)
        {
            var scale = GetScale();
            var pen = new Pen(Brushes.LightBlue, scale);
            dc.DrawRectangle(null, pen, rect);
            var radius = 4 * scale;
            dc.DrawRectangle(pressedIndex == 7 ? Brushes.Red : Brushes.Black, pen, rect.TopLeft.FromCenterRadius(radius));
            dc.DrawRectangle(pressedIndex == 9 ? Brushes.Red : Brushes.Black, pen, rect.TopRight.FromCenterRadius(radius));
            dc.DrawRectangle(pressedIndex == 1 ? Brushes.Red : Brushes.Black, pen, rect.BottomLeft.FromCenterRadius(radius));
            dc.DrawRectangle(pressedIndex == 3 ? Brushes.Red : Brushes.Black, pen, rect.BottomRight.FromCenterRadius(radius));
            dc.DrawRectangle(pressedIndex == 8 ? Brushes.Red : Brushes.Black, pen, rect.TopCenter().FromCenterRadius(radius));
            dc.DrawRectangle(pressedIndex == 4 ? Brushes.Red : Brushes.Black, pen, rect.MiddleLeft().FromCenterRadius(radius));
            dc.DrawRectangle(pressedIndex == 6 ? Brushes.Red : Brushes.Black, pen, rect.MiddleRight().FromCenterRadius(radius));
            dc.DrawRectangle(pressedIndex == 2 ? Brushes.Red : Brushes.Black, pen, rect.BottomCenter().FromCenterRadius(radius));
        }
        #endregion

        #region layout override
        protected override Size MeasureOverride(Size constraint)
        {
            //Measure custom tools.  Determining how big the buttons need to arrange themselves
            //based on the size of the adorned element.
            Size size = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // The buttons are measured without limits, so their DesiredSize, read in
            // ArrangeOverride, is their natural size.
            _addTail.Measure(size);
            _addBalloon.Measure(size);

            // While editing, the tool asks for the editor's size; otherwise the base decides.
            if (_textToolBar != null)
            {
                var rect = Balloon.Balloons[_balloonIndex].Rect;
                _textToolBar.Measure(size);
                return _textToolBar.DesiredSize;
            }

            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var rect = Balloon.Balloons[_balloonIndex].Rect;
            var scale = GetScale();
            // Each button is arranged at its own size at the origin and then positioned only
            // through its RenderTransform.
            _addTail.Arrange(new Rect(_addTail.DesiredSize));
            _addBalloon.Arrange(new Rect(_addBalloon.DesiredSize));
            Matrix m = new Matrix();
            // The matrix applies in order: a shift in unscaled button units, then the scale, then
            // a move to the balloon's bottom right corner. With 17 wide buttons, the add tail
            // button spans -38 to -21 and the add balloon button -19 to -2, both 2 below the edge,
            // with every offset multiplied by scale.
            m.Translate(-_addTail.DesiredSize.Width - _addBalloon.DesiredSize.Width - 4, 2);
            // Scale it so that it is always the same size no matter the zoom level.
            m.Scale(scale, scale);
            m.Translate(rect.Right, rect.Bottom);
            _addTail.RenderTransform = new MatrixTransform(m);
            var m2 = new Matrix();
            m2.Translate(-_addBalloon.DesiredSize.Width - 2, 2);
            // Scale it so that it is always the same size no matter the zoom level.
            m2.Scale(scale, scale);
            m2.Translate(rect.Right, rect.Bottom);
            _addBalloon.RenderTransform = new MatrixTransform(m2);
            if (_textToolBar != null)
            {
                // The editor is arranged at the balloon's top left corner.
                _textToolBar.Arrange(new Rect(rect.TopLeft, finalSize));
                // The toolbar is drawn scaled, so its width limit is the editor width divided by
                // scale, but not below MinWidth. For example, width 200 at scale 0.5 allows 400
                // units, which render 200 wide.
                _textToolBar.ToolBar.MaxWidth = System.Math.Max(_textToolBar.ToolBar.MinWidth, _textToolBar.RichTextBox.Width / scale);
                Matrix m3 = new Matrix();
                m3.Scale(scale, scale);
                // This shift comes after the scaling, so it lifts the toolbar by 5 times scale.
                m3.Translate(0, -5 * scale);
                _textToolBar.ToolBar.RenderTransform = new MatrixTransform(m3);
                return finalSize;
            }

            return base.ArrangeOverride(finalSize);
        }
        #endregion

        /// <summary>
        /// Builds a polyline along the spline through p0 to p3, between p1 and p2. Two Envelope
        /// tracks hold the x and y values as keyframes timed by cumulative chord length.
        /// </summary>
        private PathSegment TCB(Point p0, Point p1, Point p2, Point p3, double t, double c, double b)
        {
            // parameterize in time: TCB / hermite spline
            var t0 = p0.Distance(p1);
            var t1 = p1.Distance(p2);
            var t2 = p2.Distance(p3);
            var hx = new Envelope();
            hx.AddKeyFrame(0, p0.X);
            hx.AddKeyFrame(t0, p1.X);
            hx.AddKeyFrame(t0 + t1, p2.X);
            hx.AddKeyFrame(t0 + t1 + t2, p3.X);
            var hy = new Envelope();
            hy.AddKeyFrame(0, p0.Y);
            hy.AddKeyFrame(t0, p1.Y);
            hy.AddKeyFrame(t0 + t1, p2.Y);
            hy.AddKeyFrame(t0 + t1 + t2, p3.Y);

            for (int i = 0; i < 4; i++)
            {
                if (i == 0 || i == 3)
                {
                    hx.Keyframes[i].Tension = t;
                    hx.Keyframes[i].Tension = c;
                    hx.Keyframes[i].Tension = b;
                    hy.Keyframes[i].Tension = t;
                    hy.Keyframes[i].Tension = c;
                    hy.Keyframes[i].Tension = b;
                }
            }

            var ps = new PolyLineSegment();
            ps.IsStroked = true;
            // Ten samples run from just past p1 up to p2. With t0 = 3 and t1 = 10, for example,
            // the sample times are 4, 5 and so on up to 13.
            for (int i = 1; i <= 10; i++)
            {
                // The first value of each Eval result is used as the coordinate.
                var x = hx.Eval(t0 + i / 10.0 * t1)[0];
                var y = hy.Eval(t0 + i / 10.0 * t1)[0];
                ps.Points.Add(new Point(x, y));
            }
            return ps;
        }

        /// <summary>
        /// Builds a cubic from p1 to p2 whose end tangents follow the neighbouring chords, p2 - p0
        /// and p3 - p1, with both control arms a third of the p1 to p2 distance. The start p1 is
        /// implied by the preceding path point.
        /// </summary>
        private PathSegment Bezier(Point p0, Point p1, Point p2, Point p3)
        {
            // parameterize
            var len = p1.Distance(p2) / 3.0;
            var m1 = 0.5 * (p2 - p0);
            m1.Normalize();
            m1 *= len;
            var m2 = 0.5 * (p3 - p1);
            m2.Normalize();
            m2 *= len;
            // For example, p0 (-30,0), p1 (0,0), p2 (30,0) and p3 (60,0) give arms of 10 and
            // controls at (10,0) and (20,0), a straight line.
            return new BezierSegment(p1 + m1, p2 - m2, p2, true);
        }

        /// <summary>
        /// Draws the handles and lines required to represent this element is in editing mode.
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Draws the whole entity geometry once, then each balloon's own Drawing, then handles
            // for the selected balloon only.
            double scale = GetScale();

            // if we are rendering the handles, we don't want to render the original element.
            var geom = Balloon.GenerateGeometry();
            double thickness = Balloon.StrokeThickness;
            Rect rct = geom.Bounds;
            // The yellow frame is inflated by 1.5 times scale so it sits just outside the content.
            rct.Inflate(1.5 * scale, 1.5 * scale);
            drawingContext.DrawRectangle(null, new Pen(Brushes.Yellow, 3), rct);
            // Fill and stroke are drawn only when there is a background or a positive stroke
            // thickness.
            if (Balloon.Background != null || Balloon.StrokeThickness > 0)
            {
                var pen = new Pen(Balloon.StrokeBrush, Balloon.StrokeThickness);
                pen.StartLineCap = pen.EndLineCap = PenLineCap.Round;
                pen.LineJoin = PenLineJoin.Round;
                drawingContext.DrawGeometry(Balloon.Background, pen, geom);
            }
            for (int i = 0; i < Balloon.Balloons.Count; i++)
            {
                var b = Balloon.Balloons[i];
                var rect = b.Rect;
                // Each Drawing is in balloon-local coordinates, so it is translated to the rect's
                // corner and the transform is popped afterwards.
                drawingContext.PushTransform(new TranslateTransform(rect.X, rect.Y));
                drawingContext.DrawDrawing(b.Drawing);
                drawingContext.Pop();

                if (_balloonIndex == i)
                {
                    DrawSelection(drawingContext, rect, _selectedHandle);
                    var pen = new Pen(Brushes.LightBlue, scale);
                    var tailPen = new Pen(Brushes.Green, scale);
                    tailPen.DashStyle = new DashStyle(new double[] { 0, 2 }, 0);
                    for (int j = 0; j < b.Tails.Count; j++)
                    {
                        var s = b.Tails[j];
                        if (s is LineSegment)
                        {
                            LineSegment ap = (LineSegment)s;
                            // _selectedHandle - 10 is negative for rect handles and for -1, so no
                            // tail is highlighted in those cases.
                            drawingContext.DrawEllipse(_selectedHandle - 10 == j ? Brushes.Red : null, pen, ap.Point, 5 * scale, 5 * scale);
                        }
                        else if (s is BezierSegment)
                        {
                            BezierSegment cs = (BezierSegment)s;
                            // Bezier tails show handles at Point2 and Point3 only, with a line
                            // between them in the green tail pen. The red fill follows
                            // _segmentPointIndex.
                            drawingContext.DrawEllipse(_selectedHandle - 10 == j && _segmentPointIndex == 1 ? Brushes.Red : null, pen, cs.Point2, 5 * scale, 5 * scale);
                            drawingContext.DrawEllipse(_selectedHandle - 10 == j && _segmentPointIndex == 2 ? Brushes.Red : null, pen, cs.Point3, 5 * scale, 5 * scale);
                            drawingContext.DrawLine(tailPen, cs.Point2, cs.Point3);
                        }
                    }
                }
            }
        }
    }
}
