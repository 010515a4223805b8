/*
 * Hosts the comic page editor on top of Artboard2. It puts zoom, pan, selection,
 * region-of-interest and object-creation adorners over the shown scene. It forwards mouse and
 * keyboard input from the artboard adorner to whichever tool ToolManager has active, and turns
 * files dragged in from the explorer into page entities. When the shown scene changes,
 * OnChildChanged saves the ruler ticks, releases photo and metafile resources of the old scene,
 * reloads those of the new one and builds fresh adorners on it; Scene_ActiveContainerChanged does
 * the same rebuild when editing moves into another container. Drag-enter builds a preview adorner
 * that drag-over moves and drag-leave or drop removes. The drop handler lays the files out in a
 * grid centred on the pointer and registers one undo step for all of them, and ruler ticks carry
 * attached entities that a ruler drag moves with the tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTro.Utilities.Extensions;
using PelbeTro;
using PelbeTro.Controls;
using PelbeTro.Design;
using PelbeTro.Project;
using PelbeTro.Project.Design;
using PelbeTro.Project.Design.Adorners;
using PelbeTro.Project.Design.Entities;
using PelbeTro.Project.Design.Entities.Shapes;
using PelbeTro.Project.Design.UndoActions;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Comic.Properties;
using PelbeTro.IO;
using PelbeTro.Photos;
using PelbeTro.Comic.Adorners;
using PelbeTro.Comic.Modules.Edition;
using PelbeTro.Utilities;
using System.Windows.Markup;
using PelbeTro.Plugin;

namespace PelbeTro.Comic
{
    /// <summary>
    /// The scene-bound adorners behind the properties below are replaced each time the content or
    /// the active container changes, so callers should read the properties again rather than keep
    /// an adorner from earlier.
    /// </summary>
    public class Designer : Artboard2
    {
        #region Static members

        /// <summary>
        /// Set by the constructor, so it holds the most recently created Designer; nothing in this
        /// class clears it.
        /// </summary>
        private static Designer _current;
        public static Designer Current
        {
            get { return _current; }
        }
        #endregion

        #region Member data
        private ComicDropAdorner _dragAdorner;
        private ComicSelectionAdorner _selectionAdorner;
        private RegionOfInterestAdorner _roiAdorner;
        private CreateObjectAdorner _createObjectAdorner;
        private PanAdorner _panAdorner;
        private ZoomAdorner _zoomAdorner;

        /// <summary>
        /// Cleared when the selection adorner reports a mouse-up.
        /// </summary>
        private Nullable<Point> _start;

        #endregion

        #region Properties

        /// <summary>
        /// Replaced by a new instance in OnChildChanged and Scene_ActiveContainerChanged, and set
        /// to null while an old scene is being taken down.
        /// </summary>
        public RegionOfInterestAdorner RoiAdorner
        {
            get { return _roiAdorner; }
            set { _roiAdorner = value; }
        }

        public ComicDropAdorner DropAdorner
        {
            get { return _dragAdorner; }
            set { _dragAdorner = value; }
        }

        public ComicSelectionAdorner SelectionAdorner
        {
            get { return _selectionAdorner; }
            set { _selectionAdorner = value; }
        }

        public CreateObjectAdorner CreateObjectAdorner
        {
            get { return _createObjectAdorner; }
            set { _createObjectAdorner = value; }
        }

        /// <summary>
        /// Zoom and pan adorners are created in OnApplyTemplate on the zoom content presenter
        /// rather than on the scene, and OnChildChanged does not remove them, so they persist
        /// across scene changes.
        /// </summary>
        public ZoomAdorner ZoomAdorner { get { return _zoomAdorner; } }

        public PanAdorner PanAdorner { get { return _panAdorner; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Publishes itself as Current and follows ToolManager activation events so the cursor and
        /// the context panel keep in step with the active tool.
        /// </summary>
        public Designer()
        {
            _current = this;
            // Keyboard focus is kept off the designer itself; Adorner_UserInputAndFocus gives it
            // to the active tool instead.
            this.Focusable = false;

            LayoutChanged += Designer_LayoutChanged;
            
            Design.ToolManager.Current.ToolActivated += Current_ToolActivated;
            Design.ToolManager.Current.ToolDeactivated += Current_ToolDeactivated;
        }

        /// <summary>
        /// Any failure while resetting the cursor is traced and swallowed, so this handler never
        /// lets an exception out.
        /// </summary>
        private void Current_ToolDeactivated(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                ex.TraceException();
            }
        }

        /// <summary>
        /// The new tool's cursor is applied only if it defines one, otherwise the previous cursor
        /// stays. The edition context panel is hidden on every activation, with or without a
        /// cursor.
        /// </summary>
        private void Current_ToolActivated(object sender, EventArgs e)
        {
            if (Design.ToolManager.Current.ActiveTool.DefaultCursor != null)
            {
                this.Cursor = Design.ToolManager.Current.ActiveTool.DefaultCursor;
                // When the newly active tool is a selection adorner, the designer's own selection
                // adorner refreshes its selected items; this refresh runs only inside the cursor
                // branch.
                if (Design.ToolManager.Current.ActiveTool is PelbeTro.Design.SelectionAdorner)
                    SelectionAdorner.UpdateSelectedItems();
            }
            EditionModule.Singleton.contextPanel.Hide();
        }

        private void Designer_LayoutChanged(object sender, RoutedEventArgs e)
        {
            //It seems that CustomPopupPlacementMode customlayout is not called when parent layout changed (Resize)
            //Then force rendering in order to recalcule the port layout.
            if (SelectionAdorner != null)
            {
                // Both the adorner and its Selection are redrawn; the null check covers the time
                // before any scene is shown and while an old scene is being taken down.
                SelectionAdorner.InvalidateVisual();
                SelectionAdorner.Selection.InvalidateVisual();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The visibility flags are restored from saved settings before the rulers below read
            // IsRulerVisible for their Visibility.
            base.OnApplyTemplate();
            IsRulerVisible = Settings.Default.ShowRulers;
            IsGridVisible = Settings.Default.ShowGrid;
            IsMarginVisible = Settings.Default.ShowMargins;
            
            //##Adorners
            //Zoom Adorner
            ZoomContentPresenter zoomContentPresenter = GetTemplateChild("PART_ZoomContentPresenter") as ZoomContentPresenter;
            // Both adorners work on the template part named here; the as cast yields null if the
            // template has no such part, and that null is what they receive.
            _zoomAdorner = new ZoomAdorner(zoomContentPresenter);
            AddAdorner(_zoomAdorner);
            //Pan Adorner
            _panAdorner = new PanAdorner(zoomContentPresenter);
            AddAdorner(_panAdorner);

            //##Subscribers
            this.ArtboardAdorner.AllowDrop = true;
            // Drag handling uses the Preview (tunnelling) events, so the designer sees each drag
            // before elements inside the artboard do.
            this.ArtboardAdorner.PreviewDragEnter += new DragEventHandler(Adorner_PreviewDragEnter);
            this.ArtboardAdorner.PreviewDragLeave += new DragEventHandler(Adorner_PreviewDragLeave);
            this.ArtboardAdorner.PreviewDragOver += new DragEventHandler(Adorner_PreviewDragOver);
            this.ArtboardAdorner.PreviewDrop += new DragEventHandler(Adorner_PreviewDrop);

            // Only a left-button press also moves focus to the active tool; every other mouse and
            // key event is just forwarded to it.
            this.ArtboardAdorner.MouseLeftButtonDown += new MouseButtonEventHandler(Adorner_UserInputAndFocus);
            this.ArtboardAdorner.MouseLeftButtonUp += new MouseButtonEventHandler(Adorner_UserInput);
            this.ArtboardAdorner.MouseRightButtonDown += new MouseButtonEventHandler(Adorner_UserInput);
            this.ArtboardAdorner.MouseRightButtonUp += new MouseButtonEventHandler(Adorner_UserInput);
            this.ArtboardAdorner.MouseMove += new MouseEventHandler(Adorner_UserInput);
            this.ArtboardAdorner.MouseWheel += new MouseWheelEventHandler(Adorner_UserInput);
            this.ArtboardAdorner.KeyDown += new KeyEventHandler(Adorner_KeyDownUserInput);
            this.ArtboardAdorner.KeyUp += new KeyEventHandler(Adorner_UserInput);

            if (HorizontalRuler != null)
            {
                // Ruler units follow the system region: metric regions show centimetres, others
                // inches. Both rulers share Ruler_DragStart, but each has its own delta handler
                // for its axis.
                HorizontalRuler.Unit = RegionInfo.CurrentRegion.IsMetric ? "cm" : "in";
                HorizontalRuler.DragStart += new RoutedPropertyChangedEventHandler<double>(Ruler_DragStart);
                HorizontalRuler.DragDelta += new RoutedPropertyChangedEventHandler<double>(HorizontalRuler_DragDelta);
                HorizontalRuler.Visibility = IsRulerVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            if (VerticalRuler != null)
            {
                VerticalRuler.Unit = RegionInfo.CurrentRegion.IsMetric ? "cm" : "in";
                VerticalRuler.DragStart += new RoutedPropertyChangedEventHandler<double>(Ruler_DragStart);
                VerticalRuler.DragDelta += new RoutedPropertyChangedEventHandler<double>(VerticalRuler_DragDelta);
                VerticalRuler.Visibility = IsRulerVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            if (GridAdorner != null)
            {
                //Initialize Grid
                GridAdorner.SquareSize = RegionInfo.CurrentRegion.IsMetric ? Paper.GetUnitCoeff("cm") * 5 : Paper.GetUnitCoeff("inch") * 2;
                GridAdorner.HideGrid = !IsGridVisible;
                // The grid adorner takes its margins from the current comic document.
                GridAdorner.Margins = ComicDocument.Current.Margin;
            }
        }

        private void SelectionAdorner_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void SelectionAdorner_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _start = null;
        }

        /// <summary>
        /// Adds each selected element to the tick's attached list, skipping ones already there, or,
        /// when addSelectionToTick is false, removes those present; attached elements that are not
        /// selected are left alone.
        /// </summary>
        private void AttachSelectionToTick(Tick tick, bool addSelectionToTick)
        {
            foreach (UIElement element in SelectionAdorner.Selection.SelectedItems)
            {
                if (addSelectionToTick)
                {
                    if (!tick.AttachedElements.Contains(element))
                        tick.AttachedElements.Add(element);
                }
                else if (tick.AttachedElements.Contains(element))
                {
                    if (tick.AttachedElements.Contains(element))
                        tick.AttachedElements.Remove(element);
                }
            }
        }

        private void Ruler_DragStart(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The first thing we need to do is reconnect ticks.
            // This must be done when drag action started because some entities
            // have to be delete from the tick attached elements list.
            Ruler owner = sender as Ruler;
            // OldValue is the tick position before the drag. An entity stays attached only if it
            // is still in the scene and its near or far edge on the ruler's axis lies within 0.1
            // of that position. On a horizontal ruler with the tick at 200, bounds 199.95 to 260
            // stay, while bounds 150 to 180 are dropped.
            double value = e.OldValue;
            List<Entity> movedItems = new List<Entity>();
            for (int i = 0; i < owner.CurrentTick.AttachedElements.Count; i++)
            {
                Entity entity = owner.CurrentTick.AttachedElements[i] as Entity;
                Rect bounds = entity.VisualGeometry.Bounds;
                if (!Scene.Current.Children.Contains(entity) ||
                    (owner.Orientation == System.Windows.Controls.Orientation.Horizontal && (System.Math.Abs(bounds.Left - value) > 0.1) && (System.Math.Abs(bounds.Right - value) > 0.1)) ||
                    (owner.Orientation == System.Windows.Controls.Orientation.Vertical && (System.Math.Abs(bounds.Top - value) > 0.1) && (System.Math.Abs(bounds.Bottom - value) > 0.1)))
                {
                    owner.CurrentTick.AttachedElements.Remove(entity);
                    // Steps back so the element that slid into index i after the removal is not
                    // skipped.
                    i--;
                }
                else
                {
                    movedItems.Add(entity);
                }

            }
            if (movedItems.Count > 0)
            {
                // Registered once, at the start of the drag, for just the entities that passed the
                // edge test and will move with the tick.
                Scene.Current.UndoManager.Register(new MoveAction(movedItems.ToArray()));
            }
        }

        /// <summary>
        /// Shifts every entity attached to the dragged tick by the change in tick position along X;
        /// with OldValue 200 and NewValue 215 each moves 15 to the right. The selection layout is
        /// recalculated after each entity so its handles follow.
        /// </summary>
        private void HorizontalRuler_DragDelta(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            foreach (Entity entity in (sender as Ruler).CurrentTick.AttachedElements)
            {
                Rect bounds = entity.VisualGeometry.Bounds;
                entity.Position = new Point(entity.Position.X + (e.NewValue - e.OldValue), entity.Position.Y);
                SelectionAdorner.Selection.RecalcLayout();
            }
        }

        /// <summary>
        /// Same as the horizontal handler on the Y axis: a tick moved from 300 to 290 lifts each
        /// attached entity by 10.
        /// </summary>
        private void VerticalRuler_DragDelta(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            foreach (Entity entity in (sender as Ruler).CurrentTick.AttachedElements)
            {
                Rect bounds = entity.VisualGeometry.Bounds;
                entity.Position = new Point(entity.Position.X, entity.Position.Y + (e.NewValue - e.OldValue));
                SelectionAdorner.Selection.RecalcLayout();
            }
        }

        private void Adorner_PreviewDrop(object sender, DragEventArgs e)
        {
            // Runs only while a drop adorner exists, that is after Adorner_PreviewDragEnter
            // accepted a list payload; the adorner is taken off its layer before the drop is
            // processed.
            if (_dragAdorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(_dragAdorner.AdornedElement);
                layer.Remove(_dragAdorner);

                // The container and entity the drop adorner reports are read before the adorner is
                // released; they steer the Ctrl and Alt cases below.
                ContainerEntity selectedContainer = _dragAdorner.DropContainer;
                PelbeTro.Design.Entity selectedEntity = _dragAdorner.DropEntity;
                _dragAdorner = null;

                List<PelbeTro.Design.Entity> createdEntities = new List<PelbeTro.Design.Entity>();
                bool isTemplate = false;
                // Only payloads carrying an IList<object> are handled; with any other format the
                // drop ends with only the cursor reset.
                if (e.Data.GetDataPresent(typeof(IList<object>)))
                {
                    IList<object> selectedItems = (IList<object>)e.Data.GetData(typeof(IList<object>));
                    bool containPanelFile = false;
                    int items = 0;
                    // A first pass counts the files, leaving out directories, to size the layout
                    // grid, and notes whether any of them is a template or panel file.
                    foreach (object item in selectedItems)
                    {
                        if (item is ExplorerFile && !(item is ExplorerDirectory))
                        {
                            items++;
                            if (new Regex(@"^.+\.((tpl)|(pnl))$", RegexOptions.IgnoreCase).IsMatch(((ExplorerFile)item).Name))
                            {
                                containPanelFile = true;
                            }
                        }
                    }
                    // Files are laid out in a near-square grid of 170-unit cells. cols is the
                    // ceiling of the square root of the file count, and rows drops to cols - 1
                    // when that many rows hold every file. For example, 5 files give cols 3, and
                    // since 5 <= 3 * 2, rows is 2.
                    int cols = (int)System.Math.Ceiling(System.Math.Sqrt((double)items));
                    double squareSize = 170;
                    int i = 0, j = 0;
                    ContainerEntity dropContainer = null;
                    // Template and panel files always go to the scene itself. Otherwise Ctrl drops
                    // into the container the adorner reported, if there is one, and the default is
                    // the scene's active container.
                    if (containPanelFile)
                    {
                        dropContainer = Content as Scene;
                    }
                    else
                    {
                        if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && selectedContainer != null)
                        {
                            dropContainer = selectedContainer;
                        }
                        else
                        {
                            dropContainer = (Content as Scene).ActiveContainer;
                        }
                    }
                    // The start point moves left and up by half the grid's span, so the grid is
                    // centred on the pointer. With 5 files X shifts by (3 - 1) * 170 * 0.5 = 170
                    // and Y by (2 - 1) * 170 * 0.5 = 85; a single file gets no shift.
                    Point pos = e.GetPosition(dropContainer);
                    pos.X = pos.X - (cols - 1) * squareSize * 0.5;
                    int rows = items <= cols * (cols - 1) ? (cols - 1) : cols;
                    pos.Y = pos.Y - (rows - 1) * squareSize * 0.5;
                    // The previous selection is cleared before anything is created, even if the
                    // drop ends up creating nothing.
                    SelectionAdorner.ClearSelection();
                    foreach (object item in selectedItems)
                    {
                        // i is the column and j the row. The wrap check runs for every item, but
                        // only files advance i, at the end of the file branch, so a file matching
                        // no extension below still uses up a cell.
                        if (i == cols)
                        {
                            i = 0;
                            j++;
                        }
                        if (item is ExplorerFile && !(item is ExplorerDirectory))
                        {
                            ExplorerFile file = (ExplorerFile)item;
                            // Extension tests run in this order and the first match wins.
                            if (new Regex(@"^.+\.((pnl))$", RegexOptions.IgnoreCase).IsMatch(file.Name))
                            {
                                using (Stream stream = FileManager.Current.Read(file.Path))
                                {
                                    PathGeometry pathGeometry = XamlReader.Load(stream) as PathGeometry;
                                    // Alt with a selected panel replaces that panel's outline with
                                    // the loaded geometry, registering the old value for undo,
                                    // instead of adding a new panel.
                                    if (containPanelFile && (selectedEntity is PanelEntity && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))))
                                    {
                                        Scene.Current.UndoManager.Register(new DependencyPropertyAction(selectedEntity as PanelEntity, (selectedEntity as PanelEntity).PathGeometry, PanelEntity.PathGeometryProperty));
                                        (selectedEntity as PanelEntity).PathGeometry = pathGeometry;
                                    }
                                    else
                                    {
                                        PanelEntity p = new PanelEntity();
                                        p.PathGeometry = pathGeometry;
                                        // This is a uniform fit into one cell: the smaller ratio
                                        // keeps the aspect. A 340 by 170 outline gives ratios 0.5
                                        // and 1, so the panel becomes 170 by 85.
                                        double w = squareSize / pathGeometry.Bounds.Width;
                                        double h = squareSize / pathGeometry.Bounds.Height;
                                        double c = System.Math.Min(w, h);
                                        p.Width = pathGeometry.Bounds.Width * c;
                                        p.Height = pathGeometry.Bounds.Height * c;
                                        // Cell (i, j) lies i cells to the right of and j cells
                                        // below the centred start point.
                                        p.Position = pos + new Vector(i * squareSize, j * squareSize);
                                        dropContainer.Children.Add(p);
                                        createdEntities.Add(p);
                                    }
                                }
                            }
                            else if (new Regex(@"^.+\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg))$", RegexOptions.IgnoreCase).IsMatch(file.Name))
                            {
                                int w = 0;
                                int h = 0;
                                FileSystemInfos fileInfos = null;
                                // The size comes first from FileManager. Only when it reports a
                                // zero width or height is the file decoded to read the pixel size,
                                // and a decode failure leaves both at zero, so the file is skipped
                                // without an entity.
                                FileManager.Current.GetImageSize(file.Path, ref w, ref h);
                                if (w == 0 || h == 0)
                                {
                                    try
                                    {
                                        using (Stream stream = FileManager.Current.Read(file.Path, false, out fileInfos))
                                        {
                                            BitmapImage image = new BitmapImage();
                                            image.BeginInit();
                                            // DelayCreation defers decoding until PixelWidth is
                                            // read, and that read happens while the stream is
                                            // still open inside this using block.
                                            image.CreateOptions = BitmapCreateOptions.DelayCreation;
                                            image.CacheOption = BitmapCacheOption.Default;
                                            image.StreamSource = stream;
                                            image.EndInit();
                                            w = image.PixelWidth;
                                            h = image.PixelHeight;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        w = 0;
                                        h = 0;
                                    }
                                }
                                if (w != 0 && h != 0)
                                {
                                    // Each image becomes a rectangle filled with a Photo of the
                                    // file, and a stroke thickness of 0 removes its outline.
                                    Photo p = new Photo(file.Path);
                                    PelbeTro.Project.Design.Entities.Rectangle rectangle = new PelbeTro.Project.Design.Entities.Rectangle();
                                    rectangle.Photo = p;
                                    rectangle.StrokeThickness = 0;
                                    // A single image dropped into an empty panel fills the panel:
                                    // the larger ratio makes it cover both sides, and it is
                                    // centred. A 300 by 200 panel and a 600 by 600 image give
                                    // ratios 0.5 and 0.333, so the image becomes 300 by 300 and
                                    // overflows vertically.
                                    if (dropContainer is PanelEntity && (dropContainer).Children.Count == 0 && selectedItems.Count == 1)
                                    {

                                        double pw = dropContainer.Width / w;
                                        double ph = dropContainer.Height / h;
                                        double factor = System.Math.Max(pw, ph);
                                        rectangle.Width = w * factor;
                                        rectangle.Height = h * factor;
                                        rectangle.Position = new Point(dropContainer.Width * 0.5, dropContainer.Height * 0.5);
                                    }
                                    else
                                    {
                                        // Otherwise the image fits inside its cell: 800 by 400
                                        // pixels gives min(0.2125, 0.425), so 170 by 85.
                                        double pw = squareSize / w;
                                        double ph = squareSize / h;
                                        double factor = System.Math.Min(pw, ph);
                                        rectangle.Width = w * factor;
                                        rectangle.Height = h * factor;
                                        rectangle.Position = pos + new Vector(i * squareSize, j * squareSize);
                                    }
                                    dropContainer.Children.Add(rectangle);
                                    createdEntities.Add(rectangle);
                                }
                            }
                            else if (new Regex(@"^.+\.((xaml)|(bkd)|(chr)|(prop)|(wmf)|(emf)|(cfXaml))$", RegexOptions.IgnoreCase).IsMatch(file.Name))
                            {
                                // A metafile references the file by its path. An unknown width or
                                // height falls back to 170, which gives a factor of 1 on that side
                                // in a grid cell.
                                MetafileEntity metafile = new MetafileEntity();
                                metafile.UriSource = file.Path;
                                int w = 0;
                                int h = 0;
                                FileManager.Current.GetImageSize(file.Path, ref w, ref h);
                                if (w == 0) w = 170;
                                if (h == 0) h = 170;
                                // The same fill-the-empty-panel rule as for images applies when
                                // exactly one item is dropped.
                                if (dropContainer is PanelEntity && (dropContainer).Children.Count == 0 && selectedItems.Count == 1)
                                {

                                    double pw = dropContainer.Width / w;
                                    double ph = dropContainer.Height / h;
                                    double factor = System.Math.Max(pw, ph);
                                    metafile.Width = w * factor;
                                    metafile.Height = h * factor;
                                    metafile.Position = new Point(dropContainer.Width * 0.5, dropContainer.Height * 0.5);
                                }
                                else
                                {
                                    double pw = squareSize / w;
                                    double ph = squareSize / h;
                                    double factor = System.Math.Min(pw, ph);
                                    metafile.Width = w * factor;
                                    metafile.Height = h * factor;
                                    metafile.Position = pos + new Vector(i * squareSize, j * squareSize);
                                }
                                dropContainer.Children.Add(metafile);
                                createdEntities.Add(metafile);
                            }
                            else if (new Regex(@"^.+\.((sfx))$", RegexOptions.IgnoreCase).IsMatch(file.Name))
                            {
                                using (Stream stream = FileManager.Current.Read(file.Path))
                                {
                                    LetteringEntity lettering = XamlReader.Load(stream) as LetteringEntity;
                                    lettering.UserName = StringTableHelper.GetString(typeof(LetteringEntity), "lettering");
                                    // Alt without Ctrl on a selected lettering copies the loaded
                                    // style onto it rather than adding a new lettering. Undo
                                    // recording is switched off around the copy, and the
                                    // LetteringChangedAction registered first is the step that
                                    // stands for it.
                                    if (selectedEntity is LetteringEntity && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) && !(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                                    {
                                        LetteringEntity selectedLettering = selectedEntity as LetteringEntity;
                                        Scene.Current.UndoManager.Register(new LetteringChangedAction(selectedEntity as LetteringEntity));
                                        Scene.Current.UndoManager.IsEnabled = false;
                                        // Background, Pens and WrapGrid are cloned by writing them
                                        // to XAML and parsing them back, so the selected lettering
                                        // gets its own objects instead of sharing the loaded
                                        // one's.
                                        selectedLettering.Background = XamlReader.Parse(XamlWriter.Save(lettering.Background)) as Brush;
                                        selectedLettering.CharacterRotation = lettering.CharacterRotation;
                                        selectedLettering.Font = lettering.Font;
                                        selectedLettering.HorizontalScale = lettering.HorizontalScale;
                                        selectedLettering.MergeCharacters = lettering.MergeCharacters;
                                        selectedLettering.Pens = XamlReader.Parse(XamlWriter.Save(lettering.Pens)) as PenCollection;
                                        selectedLettering.PositionJitter = lettering.PositionJitter;
                                        selectedLettering.RotationJitter = lettering.RotationJitter;
                                        selectedLettering.Seed = lettering.Seed;
                                        selectedLettering.VerticalScale = lettering.VerticalScale;
                                        selectedLettering.WrapGrid = XamlReader.Parse(XamlWriter.Save(lettering.WrapGrid)) as WrapGrid;
                                        selectedLettering.Waving = lettering.Waving;
                                        selectedLettering._lastWidth = lettering._lastWidth;
                                        selectedLettering._lastHeight = lettering._lastHeight;
                                        Scene.Current.UndoManager.IsEnabled = true;
                                        selectedLettering.InvalidateVisual();
                                    }
                                    else
                                    {
                                        // A new lettering keeps its stored aspect but is fitted
                                        // into a cell. Any stored scale or rotation is reset, so
                                        // only Width and Height set its size.
                                        double pw = squareSize / lettering.Width;
                                        double ph = squareSize / lettering.Height;
                                        double factor = System.Math.Min(pw, ph);
                                        lettering.Width = lettering.Width * factor;
                                        lettering.Height = lettering.Height * factor;
                                        lettering.Position = pos + new Vector(i * squareSize, j * squareSize);
                                        lettering.ScaleX = 1;
                                        lettering.ScaleY = 1;
                                        lettering.Rotation = 0;
                                        dropContainer.Children.Add(lettering);
                                        createdEntities.Add(lettering);
                                    }
                                }
                            }
                            else if (new Regex(@"^.+\.((mfo))$", RegexOptions.IgnoreCase).IsMatch(file.Name))
                            {
                                // The file holds a bare PathGeometry, which becomes a path entity
                                // fitted into its cell the same way as a panel outline.
                                PelbeTro.Project.Design.Entities.Path mfo = new PelbeTro.Project.Design.Entities.Path();
                                using (Stream stream = FileManager.Current.Read(file.Path))
                                {
                                    PathGeometry pathGeometry = XamlReader.Load(stream) as PathGeometry;
                                    mfo.PathGeometry = pathGeometry;
                                    double w = squareSize / pathGeometry.Bounds.Width;
                                    double h = squareSize / pathGeometry.Bounds.Height;
                                    double c = System.Math.Min(w, h);
                                    mfo.Width = pathGeometry.Bounds.Width * c;
                                    mfo.Height = pathGeometry.Bounds.Height * c;
                                    mfo.Position = pos + new Vector(i * squareSize, j * squareSize);
                                    dropContainer.Children.Add(mfo);
                                    createdEntities.Add(mfo);
                                }
                            }
                            else if (new Regex(@"^.+\.((bal))$", RegexOptions.IgnoreCase).IsMatch(file.Name))
                            {
                                using (Stream stream = FileManager.Current.Read(file.Path))
                                {
                                    // The file is a Canvas whose first two children are Paths: the
                                    // first gives the balloon's outer outline and the second its
                                    // inner one. Each is copied into its own PathGeometry.
                                    Canvas canvas = XamlReader.Load(stream) as Canvas;
                                    Geometry outerGeometry = (canvas.Children[0] as System.Windows.Shapes.Path).Data;
                                    Geometry innerGeometry = (canvas.Children[1] as System.Windows.Shapes.Path).Data;
                                    PathGeometry outerPath = new PathGeometry();
                                    outerPath.AddGeometry(outerGeometry);
                                    PathGeometry innerPath = new PathGeometry();
                                    innerPath.AddGeometry(innerGeometry);
                                    // Alt without Ctrl on a selected balloon gives every shape in
                                    // it the loaded outlines, with a BalloonChangedAction
                                    // registered beforehand for undo.
                                    if (selectedEntity is BalloonEntity && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) && !(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                                    {
                                        Scene.Current.UndoManager.Register(new BalloonChangedAction(selectedEntity as BalloonEntity));
                                        foreach (BalloonShape shape in (selectedEntity as BalloonEntity).Balloons)
                                        {
                                            shape.OuterGeometry = outerPath;
                                            shape.InnerGeometry = innerPath;
                                        }
                                        (selectedEntity as BalloonEntity).InvalidateVisual();
                                    }
                                    else
                                    {
                                        // A new balloon is sized by fitting the outer outline into
                                        // a cell, and gets one BalloonShape covering its whole
                                        // rectangle.
                                        BalloonEntity balloon = new BalloonEntity();
                                        double w = squareSize / outerGeometry.Bounds.Width;
                                        double h = squareSize / outerGeometry.Bounds.Height;
                                        double c = System.Math.Min(w, h);
                                        balloon.Width = outerGeometry.Bounds.Width * c;
                                        balloon.Height = outerGeometry.Bounds.Height * c;
                                        BalloonShape leftBalloonShape = new BalloonShape();
                                        leftBalloonShape.Rect = new Rect(0, 0, balloon.Width, balloon.Height);
                                        leftBalloonShape.OuterGeometry = outerPath;
                                        leftBalloonShape.InnerGeometry = innerPath;
                                        balloon.Balloons.Add(leftBalloonShape);
                                        balloon.Position = pos + new Vector(i * squareSize, j * squareSize);
                                        dropContainer.Children.Add(balloon);
                                        createdEntities.Add(balloon);
                                    }
                                }
                            }
                            else if (new Regex(@"^.+\.((tpl))$", RegexOptions.IgnoreCase).IsMatch(file.Name))
                            {
                                // Templates lay out panels on a whole page; setting isTemplate
                                // keeps the created panels from being selected afterwards.
                                isTemplate = true;
                                // A page that already has entities is left alone: a new document
                                // element is added, and its scene, numbered as the last page,
                                // receives the panels.
                                bool newPage = Scene.Current.Children.Count > 0;
                                Scene scene = Scene.Current;
                                DocElement el = null;
                                if (newPage)
                                {
                                    el = ComicDocument.Current.AddElement();
                                    scene = el.Entities[0] as Scene;
                                    (scene as ComicScene).PageNumber = ComicDocument.Current.DocElements.Count;
                                }
                                // The template is mapped into the page area inside the document
                                // margins. A 1000 by 1400 page with margins of 40 on every side
                                // gives a 920 by 1320 area starting at (40, 40).
                                Rect viewBox = new Rect(0, 0, scene.Width, scene.Height);
                                viewBox.X = viewBox.X + ComicDocument.Current.Margin.Left;
                                viewBox.Y = viewBox.Y + ComicDocument.Current.Margin.Top;
                                viewBox.Width = viewBox.Width - (ComicDocument.Current.Margin.Left + ComicDocument.Current.Margin.Right);
                                viewBox.Height = viewBox.Height - (ComicDocument.Current.Margin.Top + ComicDocument.Current.Margin.Bottom);

                                using (Stream stream = FileManager.Current.Read(file.Path))
                                {
                                    Canvas canvas = XamlReader.Load(stream) as Canvas;
                                    // Measure and Arrange lay out the loaded canvas before each
                                    // shape's RenderedGeometry is read.
                                    canvas.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                    canvas.Arrange(new Rect(canvas.DesiredSize));
                                    foreach (System.Windows.Shapes.Shape shape in canvas.Children)
                                    {
                                        Transform oldTransform = shape.RenderTransform;
                                        // The render transform is taken off before the geometry is
                                        // read, so the outline is untransformed; its scale and
                                        // rotation are moved to the panel's own properties below.
                                        shape.RenderTransform = null;
                                        PathGeometry pathGeometry = new PathGeometry();
                                        pathGeometry.AddGeometry(shape.RenderedGeometry);
                                        double left = (double)shape.GetValue(Canvas.LeftProperty);
                                        double top = (double)shape.GetValue(Canvas.TopProperty);
                                        // Canvas.Left and Canvas.Top are NaN when they are not
                                        // set, and NaN is treated as 0.
                                        if (double.IsNaN(left)) left = 0;
                                        if (double.IsNaN(top)) top = 0;
                                        // The offsets are the shape's centre and the scales are
                                        // its size, both as fractions of the template canvas, then
                                        // applied to the page area. On a 100-wide canvas, a shape
                                        // at left 0 with bounds X 0 and width 50 gives a centre
                                        // fraction of 0.25 and a width fraction of 0.5; in a
                                        // 920-wide area starting at 40 it becomes 460 wide,
                                        // centred at X 270.
                                        double offsetX = (left + pathGeometry.Bounds.X + pathGeometry.Bounds.Width * 0.5) / canvas.Width;
                                        double offsetY = (top + pathGeometry.Bounds.Y + pathGeometry.Bounds.Height * 0.5) / canvas.Height;
                                        double scaleX = pathGeometry.Bounds.Width / canvas.Width;
                                        double scaleY = pathGeometry.Bounds.Height / canvas.Height;
                                        PanelEntity p = new PanelEntity();
                                        p.Width = viewBox.Width * scaleX;
                                        p.Height = viewBox.Height * scaleY;
                                        p.Position = new Point(viewBox.Left + viewBox.Width * offsetX, viewBox.Top + viewBox.Height * offsetY);
                                        // Only ScaleTransform and RotateTransform children are
                                        // read, so other kinds such as a translation are not
                                        // carried over, and a later scale or rotation in the group
                                        // overrides an earlier one.
                                        if (oldTransform != null && oldTransform != System.Windows.Media.Transform.Identity)
                                        {
                                            // A single scale or rotation is read as a group of one.
                                            if (!(oldTransform is TransformGroup))
                                                oldTransform = new TransformGroup() { Children = { oldTransform } };
                                            if (oldTransform is TransformGroup)
                                            {
                                                foreach (Transform t in (oldTransform as TransformGroup).Children)
                                                {
                                                    if (t is ScaleTransform)
                                                    {
                                                        p.ScaleX = (t as ScaleTransform).ScaleX;
                                                        p.ScaleY = (t as ScaleTransform).ScaleY;
                                                    }
                                                    else if (t is RotateTransform)
                                                    {
                                                        p.Rotation = (t as RotateTransform).Angle;
                                                    }
                                                }
                                            }
                                        }

                                        p.PathGeometry = pathGeometry;
                                        scene.Children.Add(p);
                                        createdEntities.Add(p);
                                    }
                                }

                                // For a new page, the edition module switches to it and the page
                                // list scrolls it into view.
                                if (newPage)
                                {
                                    EditionModule.Singleton.SelectedPage = el;
                                    Window1.Current.pages.ScrollIntoView(el);
                                }

                            }
                            i++;
                        }
                    }
                    // All created entities go into one AddAction, so a single undo removes the
                    // whole drop, and the selection tool then becomes active.
                    if (createdEntities.Count != 0)
                    {
                        ((Content as Scene)).UndoManager.Register(new AddAction(createdEntities.ToArray(), true, StringTableHelper.GetString(typeof(AddAction), "add")));

                        Design.ToolManager.Current.ActiveTool = SelectionAdorner;
                        // When the drop went into the Ctrl-chosen container, that container
                        // becomes the active one after the selection is cleared. Changing
                        // ActiveContainer can raise ActiveContainerChanged, which rebuilds the
                        // selection adorner before the Select call below.
                        if (dropContainer == selectedContainer)
                        {
                            SelectionAdorner.ClearSelection();
                            Scene.Current.ActiveContainer = dropContainer;
                        }

                        if (!isTemplate)
                        {
                            SelectionAdorner.Select(createdEntities.ToArray());
                        }

                        // A single new balloon opens straight into text editing through a
                        // BalloonTool, which replaces the selection tool as the active one.
                        if (createdEntities.Count == 1)
                        {
                            if (createdEntities[0] is BalloonEntity)
                            {
                                BalloonTool tool = new BalloonTool(createdEntities[0]);
                                Design.ToolManager.Current.ActiveTool = tool;
                                tool.EditText();
                            }
                        }
                    }
                }
                // The cursor is reset whether or not anything was created.
                this.ArtboardAdorner.Cursor = Cursors.Arrow;
            }
        }

        protected override void OnIsGridVisibleChanged(bool oldValue, bool newValue)
        {
            base.OnIsGridVisibleChanged(oldValue, newValue);
            // Each visibility toggle writes its setting and saves at once, so the next
            // OnApplyTemplate restores it.
            Settings.Default.ShowGrid = newValue;
            Settings.Default.Save();
        }

        protected override void OnIsRulerVisibleChanged(bool oldValue, bool newValue)
        {
            base.OnIsRulerVisibleChanged(oldValue, newValue);
            Settings.Default.ShowRulers = newValue;
            Settings.Default.Save();
        }

        protected override void OnIsMarginVisibleChanged(bool oldValue, bool newValue)
        {
            base.OnIsMarginVisibleChanged(oldValue, newValue);
            Settings.Default.ShowMargins = newValue;
            Settings.Default.Save();
        }

        private void Adorner_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (_dragAdorner != null)
            {
                // The preview follows the pointer in the designer's coordinates.
                _dragAdorner.LeftOffset = e.GetPosition(this).X;
                _dragAdorner.TopOffset = e.GetPosition(this).Y;
            }
        }

        private void Adorner_PreviewDragLeave(object sender, DragEventArgs e)
        {
            if (_dragAdorner != null)
            {
                // Removing and nulling the adorner lets the next drag-enter build a fresh preview,
                // since drag-enter builds one only when none exists.
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(_dragAdorner.AdornedElement);
                layer.Remove(_dragAdorner);
                _dragAdorner = null;
            }
        }

        private void Adorner_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Builds the drag preview: a 100-unit square holding up to four thumbnails and, for
            // more than one file, a count.
            if (_dragAdorner == null)
            {
                if (e.Data.GetDataPresent(typeof(IList<object>)))
                {
                    IList<object> selectedItems = (IList<object>)e.Data.GetData(typeof(IList<object>));
                    int items = 0;
                    Canvas nativeCanvas = new Canvas();
                    double squareSize = 100;
                    nativeCanvas.Width = squareSize;
                    nativeCanvas.Height = squareSize;
                    bool containPanelFile = false;
                    Type dragType = null;
                    foreach (object item in selectedItems)
                    {
                        if (item is ExplorerFile && !(item is ExplorerDirectory))
                        {
                            string fileName = (item as ExplorerFile).Name;
                            if (new Regex(@"^.+\.((tpl)|(pnl))$", RegexOptions.IgnoreCase).IsMatch(fileName)) containPanelFile = true;
                            // dragType follows the last file whose extension is recognised here,
                            // so a mixed drag reports that file's type; bitmap images map to the
                            // base Entity type, and template files change nothing.
                            if (new Regex(@"^.+\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg))$", RegexOptions.IgnoreCase).IsMatch(fileName))
                            {
                                dragType = typeof(Entity);
                            }
                            else if (new Regex(@"^.+\.((xaml)|(bkd)|(chr)|(prop)|(wmf)|(emf)|(cfXaml))$", RegexOptions.IgnoreCase).IsMatch(fileName))
                            {
                                dragType = typeof(MetafileEntity);
                            }
                            else if (new Regex(@"^.+\.((sfx))$", RegexOptions.IgnoreCase).IsMatch(fileName))
                            {
                                dragType = typeof(LetteringEntity);
                            }
                            else if (new Regex(@"^.+\.((mfo))$", RegexOptions.IgnoreCase).IsMatch(fileName))
                            {
                                dragType = typeof(PelbeTro.Project.Design.Entities.Path);
                            }
                            else if (new Regex(@"^.+\.((pnl))$", RegexOptions.IgnoreCase).IsMatch(fileName))
                            {
                                dragType = typeof(PanelEntity);
                            }
                            else if (new Regex(@"^.+\.((bal))$", RegexOptions.IgnoreCase).IsMatch(fileName))
                            {
                                dragType = typeof(BalloonEntity);
                            }
                            // The first four files get thumbnails. Each is fitted into the square,
                            // turned 10 more degrees about its centre and made 0.25 more
                            // transparent than the one before, giving opacities 1, 0.75, 0.5 and
                            // 0.25. Inserting at index 0 puts later thumbnails beneath earlier
                            // ones.
                            if (items < 4)
                            {
                                BitmapSource thumbnail = (item as ExplorerFile).Thumbnail as BitmapSource;
                                Image image = new Image();
                                image.Source = thumbnail;
                                double factor = System.Math.Min(squareSize / thumbnail.PixelWidth, squareSize / thumbnail.PixelHeight);
                                image.Width = thumbnail.PixelWidth * factor;
                                image.Height = thumbnail.PixelHeight * factor;
                                nativeCanvas.Children.Insert(0, image);
                                Matrix matrix = new Matrix();
                                matrix.Translate(squareSize * 0.5 - image.Width * 0.5, squareSize * 0.5 - image.Height * 0.5);
                                matrix.RotateAt(items * 10, squareSize * 0.5, squareSize * 0.5);
                                image.RenderTransform = new System.Windows.Media.MatrixTransform(matrix);
                                image.Opacity = 1 - items * 0.25;
                            }
                            // items counts every file, including those past the fourth, so the
                            // count shown is the full number.
                            items++;
                        }
                    }

                    if (items > 1)
                    {
                        // The count is drawn as outlined text geometry, moved so its bounds start
                        // at the origin and then centred in the square.
                        FormattedText text = new FormattedText(items.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 48, Brushes.White);
                        Geometry geometry = text.BuildGeometry(new Point(0, 0));
                        System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
                        geometry.Transform = new TranslateTransform(-geometry.Bounds.X, -geometry.Bounds.Y);
                        path.Data = geometry;
                        path.Fill = Brushes.White;
                        path.Stroke = Brushes.Black;
                        path.StrokeThickness = 1;
                        nativeCanvas.Children.Add(path);
                        Matrix matrix = new Matrix();
                        matrix.Translate(squareSize * 0.5 - geometry.Bounds.Width * 0.5, squareSize * 0.5 - geometry.Bounds.Height * 0.5);
                        path.RenderTransform = new MatrixTransform(matrix);
                    }

                    // The third argument is false when the drag holds any template or panel file.
                    // The adorner is centred on the pointer and placed in the designer's
                    // coordinates, on the layer of the element it adorns.
                    _dragAdorner = new ComicDropAdorner(nativeCanvas, this, !containPanelFile);
                    _dragAdorner.DragType = dragType;
                    _dragAdorner.IsCenter = true;
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(_dragAdorner.AdornedElement);
                    _dragAdorner.LeftOffset = e.GetPosition(this).X;
                    _dragAdorner.TopOffset = e.GetPosition(this).Y;
                    layer.Add(_dragAdorner);
                }
            }
        }

        /// <summary>
        /// Unions the Data bounds of every Path in the canvas, descending into nested canvases; it
        /// returns Rect.Empty when there are none. Child offsets such as Canvas.Left, and child
        /// transforms, are not applied to the bounds.
        /// </summary>
        public Rect GetAvatarPartBounds(Canvas canvas)
        {
            Rect rect = Rect.Empty;
            foreach (UIElement child in canvas.Children)
            {
                if (child is Canvas)
                {
                    rect.Union(GetAvatarPartBounds(child as Canvas));
                }
                else if (child is System.Windows.Shapes.Path)
                {
                    rect.Union((child as System.Windows.Shapes.Path).Data.Bounds);
                }
            }
            return rect;
        }

        protected override void OnChildChanged(object oldContent, object newContent)
        {
            base.OnChildChanged(oldContent, newContent);
            // Skipped entirely at design time.
            if (!(bool)GetValue(System.ComponentModel.DesignerProperties.IsInDesignModeProperty))
            {
                if (oldContent != null)
                {
                    Scene oldScene = (Scene)oldContent;
                    // Ticks are written back to Scene.Current, and the old scene's active
                    // container is set back to the scene itself before its ActiveContainerChanged
                    // handler is detached.
                    SaveRulers();
                    oldScene.ActiveContainer = oldScene;
                    oldScene.ActiveContainerChanged -= new RoutedPropertyChangedEventHandler<ContainerEntity>(Scene_ActiveContainerChanged);
                    Design.ToolManager.Current.ActiveTool = null;
                    AdornerLayer.Remove(_roiAdorner);
                    AdornerLayer.Remove(_selectionAdorner);
                    AdornerLayer.Remove(_createObjectAdorner);
                    _roiAdorner = null;
                    _selectionAdorner = null;
                    _createObjectAdorner = null;
                    //              It's seem that this act as a detach from the
                    //              file stream.
                    if (HorizontalRuler != null) HorizontalRuler.Size = 0;
                    if (VerticalRuler != null) VerticalRuler.Size = 0;
                    Entity[] entities = oldScene.GetChildren();
                    // Photos in the old scene are released and its metafiles switched to thumbnail
                    // mode; the new scene below gets the reverse, with photos reloaded and full
                    // metafiles.
                    foreach (Entity entity in entities)
                    {
                        if (entity.Photo != null)
                        {
                            entity.Photo.CleanUp();
                        }
                        else if (entity is MetafileEntity)
                        {
                            (entity as MetafileEntity).IsThumbnail = true;
                        }
                    }

                }
                // A full collection runs between releasing the old scene and loading the new one,
                // even when either of them is null.
                GC.Collect();
                if (newContent != null)
                {
                    Scene newScene = (Scene)newContent;

                    //              It's seem that this act as an attach to the
                    //              file stream.
                    Entity[] entities = newScene.GetChildren();
                    foreach (Entity entity in entities)
                    {
                        if (entity.Photo != null)
                        {
                            entity.Photo.Reload();
                        }
                        else if (entity is MetafileEntity)
                        {
                            (entity as MetafileEntity).IsThumbnail = false;
                        }
                    }

                    LoadRulers();
                    newScene.ActiveContainerChanged += new RoutedPropertyChangedEventHandler<ContainerEntity>(Scene_ActiveContainerChanged);
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(newContent as UIElement);
                    // Fresh selection and region-of-interest adorners are bound to the new scene.
                    // The region brush is the page colour at alpha 0xC0 of 0xFF, and the cast
                    // expects PageColor to be a SolidColorBrush.
                    _selectionAdorner = new ComicSelectionAdorner(newContent as UIElement);
                    _roiAdorner = new RegionOfInterestAdorner(newContent as UIElement);
                    Color currentColor = ((System.Windows.Media.SolidColorBrush)ComicDocument.Current.PageColor).Color;
                    _roiAdorner.Brush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0xC0, currentColor.R, currentColor.G, currentColor.B));

                    // The saved choices are read first: each set below writes its setting.
                    bool snapToGrid = Settings.Default.SnapToGrid, snapToGuides = Settings.Default.SnapToGuides, snapToMargins = Settings.Default.SnapToMargins, snapToDocumentBounds = Settings.Default.SnapToDocumentBounds;
                    Window1.Current.SnapToGrid = true;
                    Window1.Current.SnapToGuides = true;
                    Window1.Current.SnapToMargins = true;
                    Window1.Current.SnapToDocumentBounds = true;

                    // The restore uses the locals read above, because the true assignments have
                    // already overwritten the stored settings.
                    Window1.Current.SnapToGrid = snapToGrid;
                    Window1.Current.SnapToGuides = snapToGuides;
                    Window1.Current.SnapToMargins = snapToMargins;
                    Window1.Current.SnapToDocumentBounds = snapToDocumentBounds;

                    // The new selection adorner becomes the default tool here and, at the end of
                    // this block, the active one.
                    Design.ToolManager.Current.DefaultTool = this._selectionAdorner;
                    _selectionAdorner.Selection.UnitCoeff = RegionInfo.CurrentRegion.IsMetric ? Paper.GetUnitCoeff("cm") : Paper.GetUnitCoeff("inch");
                    if (GridAdorner != null)
                    {
                        // GridSnap is assigned again after this block, and that later value is the
                        // one kept.
                        _selectionAdorner.Selection.GridSnap = GridAdorner.SquareSize;
                        _selectionAdorner.Selection.GridSnapThreshold = 10;
                        GridAdorner.Margins = ComicDocument.Current.Margin;
                    }
                    // The snap step is half of one centimetre or inch in drawing units: the unit
                    // coefficient times 5 times 0.1.
                    _selectionAdorner.Selection.GridSnap = (RegionInfo.CurrentRegion.IsMetric ? Paper.GetUnitCoeff("cm") : Paper.GetUnitCoeff("inch")) * 5 * 0.1;
                    _selectionAdorner.Selection.GridSnapThreshold = 10;
                    _selectionAdorner.Selection.HorizontalRuler = HorizontalRuler;
                    _selectionAdorner.Selection.VerticalRuler = VerticalRuler;
                    _selectionAdorner.Selection.Margins = ComicDocument.Current.Margin;
                    // The selection and region adorners are added only when the new content has an
                    // adorner layer; the create-object adorner is added either way.
                    if (layer != null)
                    {
                        AddAdorner(_selectionAdorner);
                        AddAdorner(_roiAdorner);
                    }
                    _createObjectAdorner = new CreateObjectAdorner(newContent as UIElement);
                    _createObjectAdorner.ObjectCreated += new ObjectCreatedEventHandler(_createObjectAdorner_ObjectCreated);
                    AddAdorner(_createObjectAdorner);

                    _selectionAdorner.MouseMove += new MouseEventHandler(SelectionAdorner_MouseMove);
                    _selectionAdorner.MouseUp += new MouseButtonEventHandler(SelectionAdorner_MouseUp);
                    if (HorizontalRuler != null)
                    {
                        // Each ruler's Size is bound to the new scene's Width or Height, and mouse
                        // moves over the selection adorner are passed to that ruler.
                        System.Windows.Data.Binding binding = new System.Windows.Data.Binding(WidthProperty.ToString());
                        binding.Source = newContent;
                        HorizontalRuler.SetBinding(RulerBase.SizeProperty, binding);
                        _selectionAdorner.MouseMove += new MouseEventHandler(HorizontalRuler.RulerAdorner_MouseMove);
                    }
                    if (VerticalRuler != null)
                    {
                        System.Windows.Data.Binding binding = new System.Windows.Data.Binding(HeightProperty.ToString());
                        binding.Source = newContent;
                        VerticalRuler.SetBinding(RulerBase.SizeProperty, binding);
                        _selectionAdorner.MouseMove += new MouseEventHandler(VerticalRuler.RulerAdorner_MouseMove);
                    }
                    Design.ToolManager.Current.ActiveTool = this._selectionAdorner;
                }
            }
        }

        /// <summary>
        /// Rebuilds the three scene adorners on the newly active container, much as OnChildChanged
        /// does for a new scene. Here GridSnap is a tenth of the grid square and is set only when a
        /// GridAdorner exists, and the snap threshold, margins and ruler size bindings are not
        /// touched.
        /// </summary>
        private void Scene_ActiveContainerChanged(object sender, RoutedPropertyChangedEventArgs<ContainerEntity> e)
        {
            // The active tool is cleared first, while the old adorners are still in place.
            Design.ToolManager.Current.ActiveTool = null;
            AdornerLayer.Remove(_selectionAdorner);
            AdornerLayer.Remove(_roiAdorner);
            AdornerLayer.Remove(_createObjectAdorner);

            _selectionAdorner = new ComicSelectionAdorner(e.NewValue);
            _roiAdorner = new RegionOfInterestAdorner(e.NewValue);
            Color currentColor = ((System.Windows.Media.SolidColorBrush)ComicDocument.Current.PageColor).Color;
            _roiAdorner.Brush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0xC0, currentColor.R, currentColor.G, currentColor.B));
            // The saved choices are read first: each set below writes its setting.
            bool snapToGrid = Settings.Default.SnapToGrid, snapToGuides = Settings.Default.SnapToGuides, snapToMargins = Settings.Default.SnapToMargins, snapToDocumentBounds = Settings.Default.SnapToDocumentBounds;
            Window1.Current.SnapToGrid = true;
            Window1.Current.SnapToGuides = true;
            Window1.Current.SnapToMargins = true;
            Window1.Current.SnapToDocumentBounds = true;
            // As in OnChildChanged, the saved snap choices read just above are written back after
            // the pass through true.
            Window1.Current.SnapToGrid = snapToGrid;
            Window1.Current.SnapToGuides = snapToGuides;
            Window1.Current.SnapToMargins = snapToMargins;
            Window1.Current.SnapToDocumentBounds = snapToDocumentBounds;
            Design.ToolManager.Current.DefaultTool = this._selectionAdorner;
            _selectionAdorner.Selection.UnitCoeff = RegionInfo.CurrentRegion.IsMetric ? Paper.GetUnitCoeff("cm") : Paper.GetUnitCoeff("inch");
            if (GridAdorner != null) _selectionAdorner.Selection.GridSnap = GridAdorner.SquareSize * 0.1;
            _selectionAdorner.Selection.HorizontalRuler = HorizontalRuler;
            _selectionAdorner.Selection.VerticalRuler = VerticalRuler;
            _createObjectAdorner = new CreateObjectAdorner(e.NewValue);
            _createObjectAdorner.ObjectCreated += new ObjectCreatedEventHandler(_createObjectAdorner_ObjectCreated);
            AddAdorner(_selectionAdorner);
            AddAdorner(_roiAdorner);
            AddAdorner(_createObjectAdorner);

            if (HorizontalRuler != null)
            {
                _selectionAdorner.MouseMove += new MouseEventHandler(HorizontalRuler.RulerAdorner_MouseMove);
            }
            if (VerticalRuler != null)
            {
                _selectionAdorner.MouseMove += new MouseEventHandler(VerticalRuler.RulerAdorner_MouseMove);
            }
            Design.ToolManager.Current.ActiveTool = this._selectionAdorner;
        }

        /// <summary>
        /// A newly drawn entity is selected with the selection tool, and rich text goes straight
        /// into the edit pane.
        /// </summary>
        private void _createObjectAdorner_ObjectCreated(object sender, ObjectCreatedEventArgs e)
        {
            Design.ToolManager.Current.ActiveTool = SelectionAdorner;
            SelectionAdorner.Select(e.Entity);

            if (e.Entity is RichText)
            {
                EditPane.Current.Edit();
            }
        }

        /// <summary>
        /// Forwards the same routed event object to the active tool by raising it there; with no
        /// active tool the input is dropped.
        /// </summary>
        private void Adorner_UserInput(object sender, RoutedEventArgs e)
        {
            if (Design.ToolManager.Current.ActiveTool != null)
            {
                Design.ToolManager.Current.ActiveTool.RaiseEvent(e);
            }
        }

        private void Adorner_KeyDownUserInput(object sender, RoutedEventArgs e)
        {
            if (Design.ToolManager.Current.ActiveTool != null)
            {
                Design.ToolManager.Current.ActiveTool.RaiseEvent(e);
            }
        }

        private void Adorner_UserInputAndFocus(object sender, RoutedEventArgs e)
        {

            if (Design.ToolManager.Current.ActiveTool != null)
            {
                bool focusable = Design.ToolManager.Current.ActiveTool.Focusable;
                bool isFocused = Design.ToolManager.Current.ActiveTool.IsFocused;
                // A left-button press first gives keyboard focus to the active tool, then forwards
                // the press to it.
                Design.ToolManager.Current.ActiveTool.Focus();
                isFocused = Design.ToolManager.Current.ActiveTool.IsFocused;
                Design.ToolManager.Current.ActiveTool.RaiseEvent(e);
            }
        }

        /// <summary>
        /// Replaces the ticks on both rulers with those stored on the current scene, which must be
        /// a ComicScene; a ruler that is absent is skipped.
        /// </summary>
        private void LoadRulers()
        {
            if (Scene.Current != null)
            {
                if (HorizontalRuler != null)
                {
                    HorizontalRuler.ClearTicks();
                    if ((Scene.Current as ComicScene).HorizontalTicks.Count > 0)
                        HorizontalRuler.AddTicks((Scene.Current as ComicScene).HorizontalTicks);
                }
                if (VerticalRuler != null)
                {
                    VerticalRuler.ClearTicks();
                    if ((Scene.Current as ComicScene).VerticalTicks.Count > 0)
                        VerticalRuler.AddTicks((Scene.Current as ComicScene).VerticalTicks);
                }
            }
        }

        /// <summary>
        /// The reverse of LoadRulers: the scene's tick lists are cleared and refilled from the
        /// rulers' children, so an absent or empty ruler leaves its list empty.
        /// </summary>
        private void SaveRulers()
        {
            if (Scene.Current != null)
            {
                (Scene.Current as ComicScene).HorizontalTicks.Clear();
                if (HorizontalRuler != null && HorizontalRuler.Children.Count > 0)
                    (Scene.Current as ComicScene).HorizontalTicks.AddRange(HorizontalRuler.Children);
                (Scene.Current as ComicScene).VerticalTicks.Clear();
                if (VerticalRuler != null && VerticalRuler.Children.Count > 0)
                    (Scene.Current as ComicScene).VerticalTicks.AddRange(VerticalRuler.Children);
            }
        }
        #endregion
    }
}
