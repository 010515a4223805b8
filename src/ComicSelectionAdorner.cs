/*
 * Adapts the general selection adorner to comic pages: the selection keeps its aspect ratio, and a
 * double-click on an item opens the editor that fits its type. A drag in progress can be cancelled
 * back to where the button went down. Pasting cfXaml clipboard data first stores it as a picture
 * asset in the user's picture database through the asset explorer. It then adds a metafile entity
 * for the returned path to the current container, with one undoable add action; other clipboard
 * data goes to the base paste.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PelbeTro;
using PelbeTro.Controls;
using PelbeTro.Design;
using PelbeTro.Project.Design.Entities;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;
using PelbeTro.IO;
using PelbeTro.Project.Design.UndoActions;

namespace PelbeTro.Comic
{
    public class ComicSelectionAdorner : SelectionAdorner
    {
        /// <summary>
        /// The selection position recorded after each base mouse-down, which CancelMouseMove uses
        /// to undo a translation.
        /// </summary>
        Point _startPoint = new Point();

        public ComicSelectionAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            Selection.KeepAspect = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A double-click where GetContainerAt2 finds nothing selects the item at the point and
            // opens a balloon tool, a lettering edit tool or the edit pane, depending on the
            // item's type. The event is then marked handled and the base never sees it.
            if (e.ClickCount == 2)
            {
                var p = e.GetPosition(AdornedElement);
                var c = GetContainerAt2(Container, p);
                if (c == null)
                {
                    Select(p);
                    if (SelectedItems.Count > 0)
                    {
                        if (SelectedItems[0] is Project.Design.Entities.BalloonEntity)
                            ToolManager.Current.ActiveTool = new Comic.Modules.Edition.BalloonTool(SelectedItems[0]);
                        else
                            if (SelectedItems[0] is Project.Design.Entities.LetteringEntity)
                        {
                            ToolManager.Current.ActiveTool = new LetteringEditTool(SelectedItems[0]);
                        }
                        else EditPane.Current.Edit();
                    }

                    e.Handled = true;
                    return;
                }
            }

            base.OnMouseLeftButtonDown(e);
            _startPoint = Selection.Position;
        }

        /// <summary>
        /// Moves the selection back by the offset from the recorded start, e.g. start (10,10) and
        /// current (40,25) translate by (-30,-15), then ends the task and releases capture. It does
        /// nothing unless a translation is in progress.
        /// </summary>
        public void CancelMouseMove()
        {
            if (CurrentTask == Task.Translate)
            {
                Selection.Translate(_startPoint - Selection.Position);
                CurrentTask = Task.None;
                ReleaseMouseCapture();
            }
        }

        public override void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            IDataObject iDataObject = Clipboard.GetDataObject();
            // Paste is enabled for cfXaml data or a string array on the clipboard, but only cfXaml
            // is handled here.
            e.CanExecute = iDataObject.GetDataPresent("cfXaml") || iDataObject.GetDataPresent(typeof(string[]));
            e.Handled = true;
        }

        /// <summary>
        /// Picks the first AssetDatabaseFileSystem for the database whose local path is under the
        /// user's local application data folder; the connection stays null if none matches. The
        /// bytes are copied before CfXaml.Load reads the stream, the size comes from the root
        /// canvas rounded to whole units, and a 170 by 170 thumbnail is rendered at 96 dpi. The
        /// returned path is whatever AddAsset gives, and the caller treats an empty string as
        /// failure.
        /// </summary>
        private string InsertToDatabase(string path, string database, MemoryStream stream)
        {
            System.Data.OleDb.OleDbConnection connection = null;
            string remainingPath;
            var fs = FileManager.Current.GetFileSystems(database + "://", out remainingPath);
            for (int i = 0; i < fs.Length; i++)
            {
                var fileSystem = fs[i];
                if (fileSystem is AssetDatabaseFileSystem && fileSystem.Uri.LocalPath.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                {
                    connection = ((AssetDatabaseFileSystem)fileSystem).Connection;
                    break;
                }
            }
            var array = stream.ToArray();
            var viewbox = CfXaml.Load(stream, true);
            var c = viewbox.Child as Canvas;
            int width = (int)System.Math.Round(c.Width);
            int height = (int)System.Math.Round(c.Height);

            viewbox.Width = 170;
            viewbox.Height = 170;
            viewbox.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            viewbox.Arrange(new Rect(viewbox.DesiredSize));
            var bitmap = new RenderTargetBitmap(170, 170, 96.0, 96.0, System.Windows.Media.PixelFormats.Default);
            bitmap.Render(viewbox);

            Window1.Current.editionModule.editPane.assetExplorer.images.IsChecked = true;
            Window1.Current.editionModule.editPane.assetExplorer.SetPath(new ExplorerDirectory(database + "://", ContentFlags.Picture));
            return Window1.Current.editionModule.editPane.assetExplorer.AddAsset(connection, database, ".cfXaml", array, width, height, bitmap, "");
        }

        public override void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            IDataObject iDataObject = Clipboard.GetDataObject();
            if (iDataObject.GetDataPresent("cfXaml"))
            {                
                string path = "";
                using (var ms = (MemoryStream)Clipboard.GetData("cfXaml"))
                    path = InsertToDatabase(Infos.UserPicturesDB, "dbPictures", ms);

                if (path != "")
                {
                    var parent = base.Scene.ActiveContainer;

                    var scene = Design.Scene.Current;

                    // Ni commande d'import ni DragDrop
                    scene.UndoManager.IsEnabled = false;

                    var mfe = new PelbeTro.Project.Design.Entities.MetafileEntity();
                    mfe.UriSource = path;

                    double width = 170;
                    var docWidth = (mfe.Viewbox.Child as Canvas).Width;
                    var docHeight = (mfe.Viewbox.Child as Canvas).Height;

                    // An empty panel gets the picture scaled by the larger ratio so it covers the
                    // panel, e.g. a 100 by 50 panel and a 200 by 200 picture give 100 by 100.
                    // Otherwise the smaller ratio fits it into a 170 box, e.g. 340 by 170 gives
                    // 170 by 85. Either way it is centred on the parent.
                    if (parent is PanelEntity && parent.Children.Count == 0)
                    {
                        double ratioX = parent.Width / docWidth;
                        double ratioY = parent.Height / docHeight;
                        double ratio = System.Math.Max(ratioX, ratioY);
                        mfe.Width = docWidth * ratio;
                        mfe.Height = docHeight * ratio;
                        mfe.Position = new Point(parent.Width * 0.5, parent.Height * 0.5);
                    }
                    else
                    {
                        double ratioX = width / docWidth;
                        double ratioY = width / docHeight;
                        double ratio = System.Math.Min(ratioX, ratioY);
                        mfe.Width = docWidth * ratio;
                        mfe.Height = docHeight * ratio;
                        mfe.Position = new Point(parent.Width * 0.5, parent.Height * 0.5);
                    }

                    // Undo is turned back on before the entity is added and selected, so the
                    // single AddAction below records the paste.
                    scene.UndoManager.IsEnabled = true;

                    base.Container.Children.Add(mfe);
                    Select(mfe);
                    scene.UndoManager.Register(new AddAction(new[] { mfe }, true, PelbeTro.Utilities.Helpers.StringTableHelper.GetString(typeof(AddAction), "paste")));
                                        
                }
            }
            else
                base.PasteExecuted(sender, e);
        }
    }
}
