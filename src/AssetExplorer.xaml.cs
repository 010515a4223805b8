/*
 * Provides an asset browser panel: toggle buttons pick an asset kind (ContentFlags), and the last
 * folder visited for each kind is kept in _lastDirs and mirrored into nine Settings entries
 * whenever it changes. Each listing is an ExplorerDirectory whose Files collection is bound to the
 * explorer list, and a combo box shows the root entries plus the ancestor chain of the current
 * folder. Dragging selected panel or lettering entities from the Designer onto this control shows
 * a small preview adorner, and on release InsertToDB stores them as new rows in the user's asset
 * database through OleDb, with a thumbnail for each. Assets can be deleted through a button or the
 * DeleteAssets command, which remove the file through FileManager and drop the matching item from
 * the bound collection. The constructor must run after Designer.Current exists, because it
 * subscribes to the designer's mouse moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;        

using PelbeTro.Comic.Properties;


namespace PelbeTro.Comic
{
   /// <summary>
   /// Interaction logic for AssetExplorer.xaml
   /// </summary>
   public partial class AssetExplorer : UserControl
   {
      /// <summary>
      /// Set to the most recently constructed instance and exposed through Current.
      /// </summary>
      static AssetExplorer s_current;
      /// <summary>
      /// One folder path per asset kind, all nine keys added in the constructor. An empty string
      /// means the root listing, which is shown with the stack panel template instead of the wrap
      /// panel.
      /// </summary>
      internal Dictionary<ContentFlags, string> _lastDirs = new Dictionary<ContentFlags, string>();
      /// <summary>
      /// Created once in the Loaded handler. A non-null Child marks a drag preview in progress, and
      /// both mouse handlers test for it.
      /// </summary>
      PelbeTro.Controls.Adorners.DragAdorner _dragAdorner = null;
      /// <summary>
      /// Whatever held mouse capture before a drag began, so capture can be handed back when the
      /// pointer leaves the control.
      /// </summary>
      IInputElement _previousCapture = null;

      public static AssetExplorer Current
      {
         get { return s_current; }
      }  

      /// <summary>
      /// Anchored regex, so the whole file name must end in a listed extension: "a.png" matches,
      /// "a.png.bak" does not. images_Checked replaces it for each asset kind.
      /// </summary>
      public string Filter = "^.+\\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg))$";

      public AssetExplorer()
      {
         InitializeComponent();

         // Vertical gap between the stacked toggle buttons. It grows to 9 when the props button is
         // collapsed, so the remaining buttons spread over the freed space.
         int margin = 4;

         // The props toggle is hidden when the props folder is absent from disk.
         if (!Directory.Exists(Infos.PropsDirectory))
         {
            props.Visibility = Visibility.Collapsed;

            margin = 4 + 5;
         }

         // The first child keeps its margin. When props is visible (margin 4), the fourth child
         // gets a top margin of 2 and every other child gets 4; when props is hidden, every child
         // after the first gets 9.
         foreach (FrameworkElement element in _stackPanel.Children)
         {
            if (element != (FrameworkElement)_stackPanel.Children[0])
            {
               if (margin == 4 && element == (FrameworkElement)_stackPanel.Children[3])
                  element.Margin = new Thickness(0,margin-2, 0, 0);
               else
                  element.Margin = new Thickness(0, margin, 0, 0);
            }
         }

         // Assigned before the listing is loaded, so Current already points at this instance
         // during the rest of construction.
         s_current = this;

         // All nine keys must be present before any _lastDirs[AssetType] lookup below, or the
         // indexer throws KeyNotFoundException.
         _lastDirs.Add(ContentFlags.Picture, Settings.Default.LastImageDir);
         _lastDirs.Add(ContentFlags.Character, Settings.Default.LastCharacterDir);
         _lastDirs.Add(ContentFlags.Backdrop, Settings.Default.LastLandscapeDir);
         _lastDirs.Add(ContentFlags.Shape, Settings.Default.LastShapeDir);
         _lastDirs.Add(ContentFlags.PageTemplate, Settings.Default.LastPageTemplateDir);
         _lastDirs.Add(ContentFlags.Balloon, Settings.Default.LastBalloonDir);
         _lastDirs.Add(ContentFlags.Panel, Settings.Default.LastPanelDir);
         _lastDirs.Add(ContentFlags.Lettering, Settings.Default.LastLetteringDir);
         _lastDirs.Add(ContentFlags.Props, Settings.Default.LastPropsDir);

         // All nine toggles share one handler, which reads AssetType from the toggle states rather
         // than from sender.
         this.images.Checked += new RoutedEventHandler(images_Checked);
         this.shapes.Checked += new RoutedEventHandler(images_Checked);
         this.balloons.Checked += new RoutedEventHandler(images_Checked);
         this.pageTemplates.Checked += new RoutedEventHandler(images_Checked);
         this.panels.Checked += new RoutedEventHandler(images_Checked);
         this.landscapes.Checked += new RoutedEventHandler(images_Checked);
         this.characters.Checked += new RoutedEventHandler(images_Checked);
         this.letterings.Checked += new RoutedEventHandler(images_Checked);
         this.props.Checked += new RoutedEventHandler(images_Checked);

         ExplorerDirectory dir;
         
         // A saved path that can no longer be opened is reset to the root (""), every setting is
         // rewritten and saved, and the root is opened instead. A failure on the root itself is
         // not caught.
         try
         {
            dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
         }
         catch (Exception)
         {
            _lastDirs[this.AssetType] = "";

            Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
            Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
            Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
            Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
            Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
            Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
            Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
            Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
            Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
            Settings.Default.Save();
            dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
         }

         // Called each time a new listing is bound, here and in SetPath, images_Checked and the
         // combo handler.
         ExplorerFile.ClearQueue();

         // Enumerating Files can fail separately from construction, so binding gets the same
         // reset-to-root fallback.
         try
         {
            explorer.ItemsSource = dir.Files;
         }
         catch (Exception )
         {
            _lastDirs[this.AssetType] = "";

            Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
            Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
            Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
            Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
            Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
            Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
            Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
            Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
            Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
            Settings.Default.Save();
            dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
            explorer.ItemsSource = dir.Files;
         }

         // The root listing is laid out as a vertical list; any folder is laid out as a wrapping
         // grid.
         if (dir.Path == "")
         {
            explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["StackPanelTemplate"];
         }
         else
         {
            explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["WrapPanelTemplate"];
         }

         // Fills the combo for the initial asset kind before the mouse and command hooks are
         // attached.
         UpdateCombo();

         explorer.MouseDoubleClick += new MouseButtonEventHandler(explorer_MouseDoubleClick);
         this.Loaded += new RoutedEventHandler(AssetExplorer_Loaded);

         // Drags start inside the Designer, so its mouse moves are watched to notice when the
         // pointer carries a selection onto this control.
         Designer.Current.MouseMove += new MouseEventHandler(Current_MouseMove);
         // Binds the shared static command to this instance's handlers; both handlers cast sender
         // back to AssetExplorer.
         CommandBindings.Add(new CommandBinding(s_DeleteAssets, DeleteAssetsExecuted, DeleteAssetsCanExecute));
         deleteAssets.Command = s_DeleteAssets;
      }

      void AssetExplorer_Loaded(object sender, RoutedEventArgs e)
      {
         // Loaded can fire again when the control re-enters the visual tree, so the adorner is
         // created and added to the layer only once.
         if (_dragAdorner == null)
         {
            _dragAdorner = new PelbeTro.Controls.Adorners.DragAdorner(this);
            System.Windows.Documents.AdornerLayer layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(this);
            layer.Add(_dragAdorner);
            _dragAdorner.Visibility = System.Windows.Visibility.Collapsed;
         }
      }

      /// <summary>
      /// Starts a drag only when this control is visible, the move comes from the selection adorner
      /// with the left button down, the selection holds at least one panel or lettering entity, and
      /// the pointer lies within this control's bounds.
      /// </summary>
      void Current_MouseMove(object sender, MouseEventArgs e)
      {
         if (this.Visibility == System.Windows.Visibility.Visible)
         {
            if (e.OriginalSource == Designer.Current.SelectionAdorner && e.LeftButton == MouseButtonState.Pressed &&
                Designer.Current.SelectionAdorner.SelectedItems.Count > 0)
            {
               bool draggable = false;
               foreach (PelbeTro.Design.Entity entity in Designer.Current.SelectionAdorner.SelectedItems)
               {
                  if (entity is PanelEntity ||
                       entity is PelbeTro.Project.Design.Entities.LetteringEntity)
                  {
                     draggable = true;
                     break;
                  }
               }

               if (draggable)
               {                  
                  // A rect at the origin with this control's size, tested against the pointer
                  // position taken relative to this control.
                  Rect thisRect = new Rect(new Size(this.ActualWidth, this.ActualHeight));
                  if (thisRect.Contains(e.GetPosition(this)))
                  {
                     // Capturing routes the following moves and the button release to this
                     // control's OnMouseMove and OnMouseLeftButtonUp.
                     _previousCapture = Mouse.Captured;

                     Mouse.Capture(this);
                     CreateDragAdorner();
                  }
               }
            }
         }
      }

      /// <summary>
      /// Builds the drag preview from clones of the selected panel and lettering entities. The
      /// container takes the bounding box of the rotated selection: a 100×50 selection at 90° gives
      /// width 100·0+50·1=50 and height 50·0+100·1=100; at 45° both come to about 106.07.
      /// </summary>
      void CreateDragAdorner()
      {
         Point p = Designer.Current.SelectionAdorner.Selection.Position;

         PelbeTro.Design.ContainerEntity adornedcontainer = new PelbeTro.Design.ContainerEntity();

         double angleInRad = PelbeTro.Math.MathHelper.Radians(Designer.Current.SelectionAdorner.Selection.Rotation);

         adornedcontainer.Width =
            (Designer.Current.SelectionAdorner.Selection.Width * System.Math.Abs(System.Math.Cos(angleInRad))) +
            (Designer.Current.SelectionAdorner.Selection.Height * System.Math.Abs(System.Math.Sin(angleInRad)));

         adornedcontainer.Height =
            (Designer.Current.SelectionAdorner.Selection.Height * System.Math.Abs(System.Math.Cos(angleInRad))) +
            (Designer.Current.SelectionAdorner.Selection.Width * System.Math.Abs(System.Math.Sin(angleInRad)));            

         // Undo recording is switched off while clones are made and edited, so building the
         // preview leaves no undo steps; it is switched back on after the loop.
         PelbeTro.Design.Scene.Current.UndoManager.IsEnabled = false;

         foreach (PelbeTro.Design.Entity entity in Designer.Current.SelectionAdorner.SelectedItems)
         {
            if (!(entity is PanelEntity) &&
                 !(entity is PelbeTro.Project.Design.Entities.LetteringEntity))
            {
               // Other entity kinds are not part of the preview.
               continue;
            }

            PelbeTro.Design.Entity clone = entity.Clone() as PelbeTro.Design.Entity;

            // Panel clones lose their children, so only the panel outline appears in the preview.
            if (clone is PanelEntity)
            {
               clone.Children.Clear();
            }

            // Moves each clone so the selection position p lands at the container centre. With
            // p=(200,100), a 60×40 container and a clone at (210,90), the clone goes to
            // (210+30-200, 90+20-100) = (40,10).
            clone.Position =
               new System.Windows.Point(
                  clone.Position.X + adornedcontainer.Width / 2 - p.X,
                  clone.Position.Y + adornedcontainer.Height / 2 - p.Y);

            adornedcontainer.Children.Add(clone);
         }

         PelbeTro.Design.Scene.Current.UndoManager.IsEnabled = true;

         // The Viewbox scales the container uniformly into 50×50, whatever the selection's size.
         Viewbox viewbox = new Viewbox();
         viewbox.Width = viewbox.Height = 50d;
         viewbox.Child = adornedcontainer;
         viewbox.Stretch = Stretch.Uniform;

         _dragAdorner.Child = viewbox;
         _dragAdorner.Visibility = Visibility.Visible;
      }

      /// <summary>
      /// While a drag preview is shown, the preview follows the pointer (25 to the left of it and
      /// 25 below). Leaving this control's bounds, widened by 10 on each side, cancels the preview
      /// and hands capture back.
      /// </summary>
      protected override void OnMouseMove(MouseEventArgs e)
      {
         base.OnMouseMove(e);

         if (Mouse.Captured == this && _dragAdorner.Child != null)
         {
            Rect thisRect = new Rect(new Size(this.ActualWidth, this.ActualHeight));
            thisRect.Inflate(10d, 10d);
            
            // For a 200×400 control the drag survives from (-10,-10) to (210,410).
            if (!thisRect.Contains(e.GetPosition(this)))
            {
               (_dragAdorner.Child as Viewbox).Child = null;
               _dragAdorner.Child = null;
               _dragAdorner.Visibility = Visibility.Collapsed;

               // Hands capture back to the element saved when the drag began. If that was null,
               // this releases capture.
               Mouse.Capture(this._previousCapture);
            }

            // Tested again because the block above may just have cancelled the preview.
            if (_dragAdorner.Child != null)
            {
               Point ptMouse = e.GetPosition(this);

               // Offsets are relative to this control; the 25-unit shift puts the 50-wide preview
               // centred horizontally just below the pointer.
               _dragAdorner.LeftOffset = ptMouse.X - 25d;
               _dragAdorner.TopOffset = ptMouse.Y + 25d;
            }
         }
      }

      private void deleteAsset_Click(object sender, RoutedEventArgs e)
      {
         // The deletion runs only on a Yes answer to the confirmation.
         if (Window1.Current.ShowMessageBox(
            PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "deleteUserAssetConfirmation"),
            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
         {
            string path;

            // The clicked button's Tag carries the asset name.
            string name = ((Button)sender).Tag as string;
            string newPath = PelbeTro.IO.FileManager.Current.GetFileSystems(_lastDirs[this.AssetType], out path)[0].Name + "://" + name;
            PelbeTro.IO.FileManager.Current.Delete(newPath);

            // Only the first item with a matching Name is removed from the bound collection.
            System.Collections.ObjectModel.ObservableCollection<ExplorerFile> files = explorer.ItemsSource as System.Collections.ObjectModel.ObservableCollection<ExplorerFile>;

            for (int i = 0; i < files.Count; i++)
            {
               if (files[i].Name == name)
               {
                  files.RemoveAt(i);
                  break;
               }
            }
         }
      }

      public string AddAsset(System.Data.OleDb.OleDbConnection connection, string path, string ext, byte[] data, int width, int height, System.Windows.Media.Imaging.BitmapSource thumb, string prefix)
      {
         // Scales the thumbnail to fit a 172×172 box while keeping its aspect ratio. A 344×172
         // image gives min(0.5, 1) = 0.5, so 172×86. Smaller images are enlarged: 86×43 gives a
         // scale of 2.
         double scaleX = 172d / thumb.PixelWidth;
         double scaleY = 172d / thumb.PixelHeight;
         double scale = System.Math.Min(scaleX, scaleY);

         System.Windows.Media.Imaging.TransformedBitmap scaledThumb = new System.Windows.Media.Imaging.TransformedBitmap(thumb, new ScaleTransform(scale, scale));

         // Placeholder until the row's id is known.
         string name = "unnamed";

         System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
         encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaledThumb));

         string retName = "";

         using (System.IO.MemoryStream tstream = new System.IO.MemoryStream())
         {
            // The thumbnail is encoded as PNG bytes for the ass_thumbnail column.
            encoder.Save(tstream);

            byte[] thumbnail = tstream.ToArray();

            // The byte arrays travel as positional parameters, matched to the "?" markers in
            // order: data first, then thumbnail. The sizes are formatted into the text, with
            // data.Length written as both the compressed and the uncompressed size.
            System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand("", connection);
            cmd.CommandText = string.Format(
               "INSERT INTO Assets (ass_name, ass_data, ass_compsize, ass_uncompsize, ass_thumbnail, ass_width, ass_height) " +
               "VALUES (\"{0}\", ?, '{1}', '{2}', ?, '{3}', '{4}')", name, data.Length, data.Length, width, height);
            cmd.Parameters.Add(new System.Data.OleDb.OleDbParameter("ass_data", data));
            cmd.Parameters.Add(new System.Data.OleDb.OleDbParameter("ass_thumbnail", thumbnail));
            cmd.ExecuteNonQuery();
            
            cmd.Parameters.Clear();

            // @@IDENTITY on this same connection returns the id produced by the insert just above.
            cmd = new System.Data.OleDb.OleDbCommand("SELECT @@IDENTITY", connection);
            int identityValue = Convert.ToInt32(cmd.ExecuteScalar());

            // Encodes the id as a letter plus four digits. With id 12345, prefix "Hi" and ext
            // ".sfx", firstvalue is 1 (letter 'B') and secondvalue is 2345, giving "Hi_B2345.sfx".
            // The id must stay below 260000 so that firstvalue indexes within the 26 letters.
            int firstvalue = identityValue / 10000;
            int secondvalue = identityValue % 10000;

            string col = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
         
            name = prefix + "_" + col[firstvalue] + secondvalue.ToString("0000") + "" + ext;

            cmd = new System.Data.OleDb.OleDbCommand("", connection);
            // The new name is passed as a parameter; the id is appended as a number.
            cmd.CommandText = "UPDATE Assets SET ass_name=? WHERE ass_id=" + identityValue;
            cmd.Parameters.Add(new System.Data.OleDb.OleDbParameter("ass_name", name));
            cmd.ExecuteNonQuery();
            
            // Category id 0 is the parent value that FindDirectoryID starts from, so the asset is
            // linked at the top level.
            int id = 0;

            cmd = new System.Data.OleDb.OleDbCommand("", connection);
            cmd.CommandText = string.Format("INSERT INTO Links (ass_id, cat_id) VALUES (\"{0}\", \"{1}\")", identityValue, id);
            cmd.ExecuteNonQuery();

            retName = path + "://" + name;

            // CanDelete lets DeleteAssetsCanExecute enable the command for this item. The append
            // assumes ItemsSource is an ObservableCollection<ExplorerFile>.
            ExplorerFile file = new ExplorerFile(retName, retName);
            file.CanDelete = true;
            (explorer.ItemsSource as System.Collections.ObjectModel.ObservableCollection<ExplorerFile>).Add(file);
         }

         return retName;
      }

      /// <summary>
      /// Saves the dragged selection into the user's asset database for the current kind. Only
      /// Lettering, Panel and PageTemplate accept entities, so any other kind with a database entry
      /// finds nothing to save. Any exception stops the work and returns false; success, or nothing
      /// to save, returns true.
      /// </summary>
      bool InsertToDB()
      {
         string path = "";
         int count = 0;
         string pathName = "";

         try
         {
            string widePath;

            switch (this.AssetType)
            {
               case ContentFlags.Picture:
                  path = Infos.UserPicturesDB;
                  pathName = "dbPictures";
                  break;
               case ContentFlags.Shape:
                  path = Infos.UserShapesDB;
                  pathName = "dbShapes";
                  break;
                case ContentFlags.PageTemplate:
                  path = Infos.UserPageTemplatesDB;
                  pathName = "dbPageTemplates";
                  break;
               case ContentFlags.Panel:
                  path = Infos.UserPanelsDB;
                  pathName = "dbPanels";
                  break;
               case ContentFlags.Balloon:
                  path = Infos.UserBalloonsDB;
                  pathName = "dbBalloons";
                  break;
               case ContentFlags.Character:
                  path = Infos.UserCharactersDB;
                  pathName = "dbCharacters";
                  break;
               case ContentFlags.Backdrop:
                  path = Infos.UserBackdropsDB;
                  pathName = "dbBackdrops";
                  break;
               case ContentFlags.Lettering:
                  path = Infos.UserLetteringsDB;
                  pathName = "dbLetterings";
                  break;
               case ContentFlags.Props:
                  path = Infos.UserPropsDB;
                  pathName = "dbProps";
                  break;
               // Kinds without a database return early with nothing saved.
               default:
                  return true;
            }
                        
            System.Data.OleDb.OleDbConnection connection = null;            

            foreach (PelbeTro.IO.FileSystem fs in PelbeTro.IO.FileManager.Current.GetFileSystems(pathName + "://", out widePath))
            {
               // Takes the first asset database whose file lies under the user's local application
               // data folder, rather than any other file system answering to the same name.
               if (fs is Comic.AssetDatabaseFileSystem && fs.Uri.LocalPath.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
               {
                  connection = ((Comic.AssetDatabaseFileSystem)fs).Connection;

                  break;
               }
            }                        
            
            // Counts the entities the current kind accepts. Page templates count panels here.
            foreach (PelbeTro.Design.Entity entity in PelbeTro.Design.SelectionAdorner.Current.SelectedItems)
            {
               bool incompatible = true;

               switch (this.AssetType)
               {
                  case ContentFlags.Lettering:
                     if (entity is PelbeTro.Project.Design.Entities.LetteringEntity)
                        incompatible = false;
                     break;
                  case ContentFlags.Panel:
                     if (entity is PanelEntity)
                        incompatible = false;
                     break;
                  case ContentFlags.PageTemplate:
                     if (entity is PanelEntity)
                        incompatible = false;
                     break;
               }

               if (incompatible)
                  continue;

               count += 1;
            }

            if (count > 0)
            {
               // Switches the listing to the database root first, so that AddAsset appends each
               // new item to the collection of that database.
               if (_lastDirs[this.AssetType] != pathName + "://")
               {
                  this.SetPath(new ExplorerDirectory(pathName + "://", this.AssetType));
               }

               // A page template combines every selected panel into one asset. The canvas is the
               // page size less the document margins.
               if (this.AssetType == ContentFlags.PageTemplate)
               {
                  PelbeTro.Design.Scene scene = PelbeTro.Design.Scene.Current;

                  System.Windows.Controls.Canvas canvas = new System.Windows.Controls.Canvas();
                  canvas.Width = scene.Width - ComicDocument.Current.Margin.Left - ComicDocument.Current.Margin.Right;
                  canvas.Height = scene.Height - ComicDocument.Current.Margin.Top - ComicDocument.Current.Margin.Bottom;

                  // Estimates the thumbnail scale AddAsset will apply, so the stroke of 5/scale
                  // comes out about 5 pixels wide in the thumbnail. For a 688×860 canvas, scale =
                  // min(0.25, 0.2) = 0.2, so the stroke is 25.
                  double scaleX = 172d / canvas.Width;
                  double scaleY = 172d / canvas.Height;
                  double scale = System.Math.Min(scaleX, scaleY);

                  foreach (PelbeTro.Design.Entity entity in PelbeTro.Design.SelectionAdorner.Current.SelectedItems)
                  {
                     if (entity is PanelEntity)
                     {
                        PanelEntity panelEntity = (PanelEntity)entity;
                        System.Windows.Shapes.Path outline = new System.Windows.Shapes.Path();
                        outline.Data = panelEntity.Shape.RenderedGeometry.Clone();
                        outline.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240));
                        outline.Stroke = Brushes.Black;
                        outline.StrokeThickness = 5 / scale;
                        // The outline is sized to its geometry bounds, and the render transform
                        // scales and rotates it about its centre to match the entity.
                        outline.Width = outline.Data.Bounds.Width;
                        outline.Height = outline.Data.Bounds.Height;

                        TransformGroup tg = new TransformGroup();
                        tg.Children.Add(new ScaleTransform(entity.ScaleX, entity.ScaleY));
                        tg.Children.Add(new RotateTransform(entity.Rotation));

                        // Entity positions are centres in page coordinates. Subtracting half the
                        // size gives the top-left; subtracting the margin moves the point into the
                        // canvas. With position (300,200), size 100×80 and margins 20, the outline
                        // sits at (230,140).
                        outline.SetValue(Canvas.LeftProperty, entity.Position.X - outline.Width * 0.5 - ComicDocument.Current.Margin.Left);
                        outline.SetValue(Canvas.TopProperty, entity.Position.Y - outline.Height * 0.5 - ComicDocument.Current.Margin.Top);
                        outline.RenderTransformOrigin = new Point(0.5, 0.5);
                        outline.RenderTransform = tg;
                        
                        canvas.Children.Add(outline);
                     }
                  }
                  // An off-screen tree needs Measure and Arrange before it can render. The grid
                  // adds a 10-unit border around the canvas, so a 688×860 canvas renders at
                  // 708×880.
                  canvas.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                  canvas.Arrange(new Rect(canvas.DesiredSize));
                  Grid grid = new Grid();
                  canvas.Margin = new Thickness(10);
                  grid.Children.Add(canvas);
                  grid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                  grid.Arrange(new Rect(grid.DesiredSize));

                  int width = (int)System.Math.Ceiling(grid.DesiredSize.Width);
                  int height = (int)System.Math.Ceiling(grid.DesiredSize.Height);

                  System.Windows.Media.Imaging.RenderTargetBitmap image =
                          new System.Windows.Media.Imaging.RenderTargetBitmap(width,
                          height, 96, 96, PixelFormats.Default);

                  image.Render(grid);

                  // The canvas XAML is the stored asset data; the rendered grid only supplies the
                  // thumbnail.
                  MemoryStream stream = new MemoryStream();
                  System.Windows.Markup.XamlWriter.Save(canvas, stream);

                  byte[] data = stream.ToArray();

                  // An empty prefix gives names such as "_A0001.tpl".
                  AddAsset(connection, pathName, ".tpl", data, width, height, image, "");
               }
               else
               {
                  // Lettering and panel kinds store one asset per accepted entity.
                  foreach (PelbeTro.Design.Entity entity in PelbeTro.Design.SelectionAdorner.Current.SelectedItems)
                  {
                     bool incompatible = true;

                     switch (this.AssetType)
                     {
                        case ContentFlags.PageTemplate:
                        case ContentFlags.Lettering:
                           if (entity is PelbeTro.Project.Design.Entities.LetteringEntity)
                              incompatible = false;
                           break;
                        case ContentFlags.Panel:
                           if (entity is PanelEntity)
                              incompatible = false;
                           break;
                     }

                     if (incompatible)
                        continue;


                     using (MemoryStream stream = new MemoryStream())
                     {

                        // Lettering is stored as its XAML, and its thumbnail comes from rendering
                        // the drawing returned by GetDrawing.
                        if (entity is PelbeTro.Project.Design.Entities.LetteringEntity)
                        {
                           System.Windows.Markup.XamlWriter.Save(entity, stream);

                           byte[] data = stream.ToArray();

                           System.Windows.Media.Drawing drawing =
                                 ((PelbeTro.Project.Design.Entities.LetteringEntity)entity).GetDrawing();

                           System.Windows.Media.DrawingVisual visual = new System.Windows.Media.DrawingVisual();
                           DrawingContext dc = visual.RenderOpen();

                           try
                           {
                              dc.DrawDrawing(drawing);
                           }

                           finally
                           {
                              dc.Close();
                           }

                           // The bitmap size is rounded up so the whole drawing fits.
                           int width = (int)System.Math.Ceiling(drawing.Bounds.Width);
                           int height = (int)System.Math.Ceiling(drawing.Bounds.Height);
                           
                           System.Windows.Media.Imaging.RenderTargetBitmap image =
                                 new System.Windows.Media.Imaging.RenderTargetBitmap(width,
                                 height, 96, 96, PixelFormats.Pbgra32);
                           // Shifts the drawing so its top-left corner lands at the bitmap origin.
                           // Bounds of (30,40,100,20) give a 100×20 bitmap with a (-30,-40) shift;
                           // without the shift the content would fall outside the bitmap.
                           visual.Transform = new TranslateTransform(-drawing.Bounds.X, -drawing.Bounds.Y);
                           image.Render(visual);

                           // The lettering text becomes the name prefix, so the stored name reads
                           // like "Hi_B2345.sfx".
                           AddAsset(connection, pathName, ".sfx", data, width, height, image, entity is PelbeTro.Project.Design.Entities.LetteringEntity ? ((PelbeTro.Project.Design.Entities.LetteringEntity)entity).Text : "");
                        }
                        else if (entity is PanelEntity)
                        {
                           System.Windows.Media.Imaging.BitmapSource image = null;
                           int width;
                           int height;
                           ((PanelEntity)entity).Save(stream, out image, out width, out height);
                           // Save writes the panel into the stream and hands back its thumbnail
                           // and size, which are used for the row.
                           byte[] data = stream.ToArray();

                           AddAsset(connection, pathName, ".pnl", data, width, height, image, "");
                        }
                     }
                  }
               }
            }
         }
         catch (Exception)            
         {
            // Assets added before the failure stay in the database and in the listing.
            return false;
         }

         return true;
      }

      protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
      {
         // A release under capture completes a drag. The selection adorner's own move is
         // cancelled, so the dragged entities do not keep following the pointer in the designer.
         if (Mouse.Captured == this)
         {
            this.ReleaseMouseCapture();
            ((ComicSelectionAdorner)PelbeTro.Design.SelectionAdorner.Current).CancelMouseMove();

            // Saves the dragged entities, then clears the preview in the same way a drag that
            // leaves the control is cleared.
            InsertToDB();

            (_dragAdorner.Child as Viewbox).Child = null;
            _dragAdorner.Child = null;
            _dragAdorner.Visibility = Visibility.Collapsed;
         }
      }

      /// <summary>
      /// Opens a folder. It records the path and saves all settings, empties the old collection and
      /// binds the new listing. A listing whose only entry is a database is skipped by recursing
      /// into it. A wait cursor is shown meanwhile.
      /// </summary>
      public void SetPath(ExplorerDirectory dir)
      {
         Cursor old = this.Cursor;
         this.Cursor = Cursors.Wait;


         // The panel template is chosen before the listing loads and again after binding,
         // following the same empty-path rule.
         if (dir.Path == "")
         {
            explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["StackPanelTemplate"];
         }
         else
         {
            explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["WrapPanelTemplate"];
         }

         System.Collections.ObjectModel.ObservableCollection<ExplorerFile> files
                                 = explorer.ItemsSource as System.Collections.ObjectModel.ObservableCollection<ExplorerFile>;

         _lastDirs[this.AssetType] = dir.Path;

         Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
         Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
         Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
         Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
         Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
         Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
         Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
         Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
         Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
         Settings.Default.Save();

         // Empties the previous listing's collection object, which may still be held elsewhere.
         if (files != null)
            files.Clear();

         ExplorerFile.ClearQueue();

         // Each level of the recursion records its own path, so _lastDirs ends on the database
         // folder the user actually sees.
         if (dir.Files.Count == 1 && dir.Files[0] is ExplorerDatabaseFileSystem)
         {
            SetPath(dir.Files[0] as ExplorerDirectory);
         }
         else
         {
            explorer.ItemsSource = dir.Files;

            if (dir.Path == "")
            {
               explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["StackPanelTemplate"];
            }
            else
            {
               explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["WrapPanelTemplate"];
            }

            // The combo is rebuilt only on the non-recursive path, so it reflects the final
            // folder.
            UpdateCombo();
         }
         this.Cursor = old;
      }

      void explorer_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         // Walks up the visual tree from the clicked element to its ListViewItem. Clicks outside
         // any item end with null and are ignored.
         DependencyObject dep = (DependencyObject)e.OriginalSource;

         while (dep != null && !(dep is ListViewItem))
            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);

         if (dep == null)
            return;

         // Only directory items navigate; a double-click on a file does nothing here.
         ExplorerDirectory dir = explorer.ItemContainerGenerator.ItemFromContainer(dep) as ExplorerDirectory;
         if (dir != null)
         {
            SetPath(dir);
         }
      }

      void images_Checked(object sender, RoutedEventArgs e)
      {
         // Reads the new state from AssetType, which by now reflects the newly checked toggle, and
         // sets the extension filter for that kind.
         if (this.AssetType == ContentFlags.Picture)
            Filter = "^.+\\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg)|(emf)|(wmf)|(cfXaml))$";
         else if (this.AssetType == ContentFlags.Shape)
            Filter = "^.+\\.((mfo))$";
         else if (this.AssetType == ContentFlags.Balloon)
            Filter = "^.+\\.((bal))$";
         else if (this.AssetType == ContentFlags.PageTemplate)
            Filter = "^.+\\.((tpl))$";
         else if (this.AssetType == ContentFlags.Panel)
            Filter = "^.+\\.((pnl))$";
         else if (this.AssetType == ContentFlags.Character)
            Filter = "^.+\\.((chr))$";
         else if (this.AssetType == ContentFlags.Backdrop)
            Filter = "^.+\\.((bkd))$";
         else if (this.AssetType == ContentFlags.Lettering)
            Filter = "^.+\\.((sfx))$";
         else if (this.AssetType == ContentFlags.Props)
            Filter = "^.+\\.((prop))$";

         // Reloads the kind's last folder with the same reset-to-root fallback as the constructor.
         ExplorerDirectory dir;

         try
         {
            dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
         }
         catch (Exception)
         {
            _lastDirs[this.AssetType] = "";

            Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
            Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
            Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
            Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
            Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
            Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
            Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
            Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
            Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
            Settings.Default.Save();
            dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
         }

         ExplorerFile.ClearQueue();
         try
         {
            explorer.ItemsSource = dir.Files;
         }
         catch (Exception )
         {
            _lastDirs[this.AssetType] = "";

            Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
            Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
            Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
            Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
            Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
            Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
            Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
            Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
            Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
            Settings.Default.Save();
            dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
            explorer.ItemsSource = dir.Files;
         }

         if (dir.Path == "")
         {
            explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["StackPanelTemplate"];
         }
         else
         {
            explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["WrapPanelTemplate"];
         }

         UpdateCombo();
      }

      /// <summary>
      /// Rebuilds the combo. Root entries come first, then the chain of ancestors of the current
      /// folder. The handler is detached during the rebuild so that refilling and reselecting do
      /// not trigger navigation.
      /// </summary>
      private void UpdateCombo()
      {
         assetsCombo.SelectionChanged -= new SelectionChangedEventHandler(assetsCombo_SelectionChanged);
         assetsCombo.Items.Clear();

         ExplorerDirectory dir = new ExplorerDirectory("", this.AssetType);

         int selectindex = -1;
         int i = 0;

         foreach (ExplorerDirectory d in dir.Files)
         {
            assetsCombo.Items.Add(d);
            // Remembers the index of a root entry matching the current folder, if there is one.
            if (_lastDirs[this.AssetType] == d.Path) selectindex = i;

            ++i;
         }

         int initialItemsCount = assetsCombo.Items.Count;

         if (_lastDirs[this.AssetType] != "")
         {
            dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);

            while (dir != null)
            {
               string[] splits = PelbeTro.Utilities.Helpers.StringHelper.Split(dir.Path, "://");

               // Paths ending in "://" are roots, already listed among the root entries.
               if (!dir.Path.EndsWith("://"))
               {
                  assetsCombo.Items.Insert(initialItemsCount, dir);
               }

               if (splits.Length > 1)
               {
                  string path = Path.GetDirectoryName(splits[1]);
                  if (path != "")
                  {
                     dir = new ExplorerDirectory(splits[0] + "://" + path, this.AssetType);
                  }
                  else
                     break;
               }
               else
                  break;
            }
         }
         // Selects the matching root entry when there is one, otherwise the last item, which is
         // the current folder. An empty combo gets -1 and no selection.
         assetsCombo.SelectedIndex = selectindex != -1 ? selectindex : assetsCombo.Items.Count - 1;
         assetsCombo.SelectionChanged += new SelectionChangedEventHandler(assetsCombo_SelectionChanged);
      }

      private void MenuItem_Click(object sender, RoutedEventArgs e)
      {
         // Adds the selected folder's path to the favourites once; files and duplicate paths are
         // ignored.
         ExplorerDirectory dir = explorer.SelectedValue as ExplorerDirectory;
         if (dir != null)
         {
            if (!ExplorerFavorite.Favorites.Contains(dir.Path))
            {
               ExplorerFavorite.Favorites.Add(dir.Path);
            }
         }
      }

      //--------------------------------
      // DeleteAssets - RoutedUI Command

      /// <summary>
      /// A UI command to delete files.
      /// </summary>
      public RoutedUICommand DeleteAssets
      {
         // The backing field is static, so setting this property replaces the command for every
         // instance. Bindings made earlier keep the old command.
         get { return s_DeleteAssets; }
         set { s_DeleteAssets = value; }
      }

      /// <summary>
      /// Tells us whether the DeleteAssets command can be executed.
      /// </summary>
      public static void DeleteAssetsCanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         // The binding lives in this control's CommandBindings, so sender is the AssetExplorer.
         // The command is enabled when any selected item can be deleted.
         AssetExplorer assetExplorer = (AssetExplorer)sender;

         e.CanExecute = false;

         foreach (ExplorerFile f in assetExplorer.explorer.SelectedItems)
         {
            if (f.CanDelete)
            {
               e.CanExecute = true;
               break;
            }
         }
         // Marked handled so the query stops routing further.
         e.Handled = true;
      }

      /// <summary>
      /// Executes the DeleteAssets command.
      /// </summary>
      public static void DeleteAssetsExecuted(object sender, ExecutedRoutedEventArgs e)
      {
         // The deletable items are copied to a list first, because removing them from the bound
         // collection changes SelectedItems while it is being enumerated.
         AssetExplorer assetExplorer = (AssetExplorer)sender;

         if (Window1.Current.ShowMessageBox(
            PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "deleteUserAssetConfirmation"),
            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
         {
            System.Collections.ObjectModel.ObservableCollection<ExplorerFile> files
                                    = assetExplorer.explorer.ItemsSource as System.Collections.ObjectModel.ObservableCollection<ExplorerFile>;
                        
            List<ExplorerFile> deletefiles = new List<ExplorerFile>();

            foreach (ExplorerFile f in assetExplorer.explorer.SelectedItems)
            {
               if (f.CanDelete)
               {
                  deletefiles.Add(f);
               }
            }

            foreach (ExplorerFile f in deletefiles)
            {
               string path;

               string name = f.Name;
               string newPath = PelbeTro.IO.FileManager.Current.GetFileSystems(assetExplorer._lastDirs[assetExplorer.AssetType], out path)[0].Name + "://" + name;
               PelbeTro.IO.FileManager.Current.Delete(newPath);

               for (int i = 0; i < files.Count; i++)
               {
                  if (files[i].Name == name)
                  {
                     files.RemoveAt(i);
                     break;
                  }
               }
            }
         }
         // Marked handled whether or not the user confirmed.
         e.Handled = true;

      }

      private void assetsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // Reacts only when exactly one item is added. The rebuild inside UpdateCombo runs with
         // this handler detached, so it does not re-enter.
         if (e.AddedItems.Count == 1)
         {
            // Assumes combo items are ExplorerDirectory instances, which holds for every item
            // UpdateCombo adds.
            _lastDirs[this.AssetType] = (e.AddedItems[0] as ExplorerDirectory).Path;

            Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
            Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
            Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
            Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
            Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
            Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
            Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
            Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
            Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
            Settings.Default.Save();

            ExplorerDirectory dir;

            // Same reset-to-root fallback as the constructor, then the listing and combo are
            // rebuilt for the chosen folder.
            try
            {
               dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
            }
            catch (Exception)
            {
               _lastDirs[this.AssetType] = "";
               Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
               Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
               Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
               Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
               Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
               Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
               Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
               Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
               Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
               Settings.Default.Save();
               dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
            }

            ExplorerFile.ClearQueue();
            
            try
            {
               explorer.ItemsSource = dir.Files;
            }
            catch (Exception )
            {
               _lastDirs[this.AssetType] = "";
               Settings.Default.LastImageDir = _lastDirs[ContentFlags.Picture];
               Settings.Default.LastPanelDir = _lastDirs[ContentFlags.Panel];
               Settings.Default.LastShapeDir = _lastDirs[ContentFlags.Shape];
               Settings.Default.LastPageTemplateDir = _lastDirs[ContentFlags.PageTemplate];
               Settings.Default.LastBalloonDir = _lastDirs[ContentFlags.Balloon];
               Settings.Default.LastCharacterDir = _lastDirs[ContentFlags.Character];
               Settings.Default.LastLandscapeDir = _lastDirs[ContentFlags.Backdrop];
               Settings.Default.LastLetteringDir = _lastDirs[ContentFlags.Lettering];
               Settings.Default.LastPropsDir = _lastDirs[ContentFlags.Props];
               Settings.Default.Save();
               dir = new ExplorerDirectory(_lastDirs[this.AssetType], this.AssetType);
               explorer.ItemsSource = dir.Files;
            }
            if (dir.Path == "")
            {
               explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["StackPanelTemplate"];
            }
            else
            {
               explorer.ItemsPanel = (ItemsPanelTemplate)this.Resources["WrapPanelTemplate"];
            }
            UpdateCombo();
         }
      }

      public ContentFlags AssetType
      {
         // The first checked toggle in this fixed order decides the kind; Picture is returned when
         // none is checked.
         get
         {
         	if (images.IsChecked.Value)
         		return ContentFlags.Picture;
         	else if (shapes.IsChecked.Value)
         		return ContentFlags.Shape;
         	else if (balloons.IsChecked.Value)
         		return ContentFlags.Balloon;
         	else if (pageTemplates.IsChecked.Value)
         		return ContentFlags.PageTemplate;
         	else if (panels.IsChecked.Value)
         		return ContentFlags.Panel;
         	else if (characters.IsChecked.Value)
         		return ContentFlags.Character;
         	else if (landscapes.IsChecked.Value)
         		return ContentFlags.Backdrop;
         	else if (letterings.IsChecked.Value)
         		return ContentFlags.Lettering;
         	else if (props.IsChecked.Value)
         		return ContentFlags.Props;
         	else
				return ContentFlags.Picture;
         }
      }

      /// <summary>
      /// Resolves a category id by walking the path's folder names from the root (parent id 0),
      /// creating any missing category. The last segment is treated as a file name and skipped:
      /// "a/b/file.png" walks "a", then "b". Both '/' and '\\' separate segments. On an exception
      /// the id reached so far is returned.
      /// </summary>
      private int FindDirectoryID(System.Data.OleDb.OleDbConnection connection, string path)
      {
         string[] parts = path.Split('/', '\\');
         int dirID = 0;

         try
         {
            // We assume that last part of the path is a filename.
            for (int i = 0; i < parts.Length - 1; i++)
            {
               string directory = parts[i];
               System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand("", connection);
               // The name is matched with LIKE against the categories under the current parent
               // only.
               cmd.CommandText = "SELECT cat_id FROM categories WHERE cat_name like ? AND cat_parent_id=" + dirID;
               cmd.Parameters.Add(new System.Data.OleDb.OleDbParameter("cat_name", directory));
               
               using (System.Data.OleDb.OleDbDataReader reader = cmd.ExecuteReader())
               {
                  if (!reader.Read())
                  {
                     // Create that directory
                     cmd = new System.Data.OleDb.OleDbCommand("", connection);
                     cmd.CommandText = string.Format("INSERT INTO Categories (cat_name, cat_parent_id) VALUES (?, '{0}')", dirID);
                     cmd.Parameters.Add(new System.Data.OleDb.OleDbParameter("cat_name", directory));
                     cmd.ExecuteNonQuery();

                     // Reads the id of the category just inserted; only the first row is used.
                     cmd = new System.Data.OleDb.OleDbCommand("SELECT @@IDENTITY FROM categories", connection);
                     
                     using (System.Data.OleDb.OleDbDataReader reader2 = cmd.ExecuteReader())
                     {
                        if (reader2.Read())
                        {
                           // The cast requires the value to come back as a boxed Int32.
                           dirID = (int)reader2[0];
                        }
                     }
                  }
                  else
                  {
                     dirID = (int)reader[0];
                  }
               }
            }
         }
         catch (Exception )
         {
         }
         return dirID;
      }

      /// <summary>
      /// One command shared by all instances, created when the type is first initialised and bound
      /// per instance in the constructor.
      /// </summary>
      static RoutedUICommand s_DeleteAssets = new RoutedUICommand("DeleteAssets", "DeleteAssets", typeof(AssetExplorer));

   }
}
