/*
 * Builds the editing tool pane by scanning the plugins directory for data-edit, edit-tool and
 * create-tool plug-in types and turning them into entries in a grouped combo list or pen items in
 * a split button. Four routed commands activate those entries; their handlers build the plug-in
 * type by reflection and make it the active tool of the shared tool manager. The manager's
 * activation and deactivation events keep the toolbar's checked states in step and fill an options
 * panel built from the active tool's attributed static fields. A scene-graph tree reselects
 * entities, edits names in place and re-parents entities by drag and drop, registering each move
 * with the scene's undo manager. Plug-in types are matched by member name: a public static
 * parameterless CanExecute returning bool, and a constructor taking either no arguments or one
 * UIElement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Reflection;
using System.Windows.Media.Imaging;
using PelbeTro.Design;
using PelbeTro.Plugin;
using PelbeTro.Controls;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Controls.Converters;
using PelbeTro.Project.Design.Entities;
using Image = System.Drawing.Image;
using PelbeTro.Plugin.Edition;


namespace PelbeTro.Comic
{
    partial class EditPane
    {
        /// <summary>
        /// The commands are static so the static handlers and the Plugin entries share one instance
        /// of each. Their Text values are compared in the combo handlers to tell create tools from
        /// the other kinds, so those strings must stay in step with the "CreateTool" checks there.
        /// </summary>
        static RoutedUICommand s_DataEdit = new RoutedUICommand("DataEdit", "DataEdit", typeof(EditPane));
        static RoutedUICommand s_CreateShape = new RoutedUICommand("CreateShape", "CreateShape", typeof(EditPane));
        static RoutedUICommand s_EditTool = new RoutedUICommand("EditTool", "EditTool", typeof(EditPane));
        static RoutedUICommand s_CreateTool = new RoutedUICommand("CreateTool", "CreateTool", typeof(EditPane));
        /// <summary>
        /// Holds the most recently constructed pane, so only the last instance is reachable through
        /// it.
        /// </summary>
        public static EditPane Current;
        /// <summary>
        /// Edit-tool types that expose a static CanExecute, grouped by the ZIndex of their
        /// attribute, each type mapped to that CanExecute method. SortedList enumerates keys in
        /// ascending order, so Edit() visits lower ZIndex groups first.
        /// </summary>
        private SortedList<int, Dictionary<Type, MethodInfo>> _editToolPlugins;
        /// <summary>
        /// Source of pluginCombo's items. Its count also decides whether pluginGroup stays visible
        /// after a scan or after a tool is deactivated.
        /// </summary>
        private ObservableCollection<Plugin> _plugins = new ObservableCollection<Plugin>();
        /// <summary>
        /// Tree item whose selection is suspended while its text block is being edited; it is
        /// reselected when editing ends.
        /// </summary>
        private TreeViewItem _editingItem = null;
        /// <summary>
        /// The three collections hold the types PluginStore found, each with its attribute array,
        /// enumerated as KeyValuePair&lt;Type, object[]&gt; in ScanPlugins.
        /// </summary>
        public PluginCollection dataEditPlugins;
        public PluginCollection editToolPlugins;
        public PluginCollection createToolPlugins;

        /// <summary>
        /// Sets the static Current first, so handlers that run during construction can already
        /// reach this pane.
        /// </summary>
        public EditPane()
        {
            Current = this;

            // InitializeComponent must run before ScanPlugins, which writes to the named controls
            // pluginGroup, shapes2 and shape.
            InitializeComponent();

            // In the designer no plug-in assemblies are scanned, so the pane opens there with an
            // empty list and _editToolPlugins left null.
            if (!(bool)GetValue(DesignerProperties.IsInDesignModeProperty))
            {
                ScanPlugins();
            }

            // These tool-manager events drive the checked state of the toolbar buttons and the
            // generated options panel.
            ToolManager.Current.ToolActivated += OnToolActivated;
            ToolManager.Current.ToolDeactivated += OnToolDeactivated;

            // The bindings live on the pane itself, so the static handlers always receive this
            // EditPane as sender.
            CommandBindings.Add(new CommandBinding(s_DataEdit, DataEditExecuted, DataEditCanExecute));
            CommandBindings.Add(new CommandBinding(s_EditTool, EditToolExecuted, EditToolCanExecute));
            CommandBindings.Add(new CommandBinding(s_CreateTool, CreateToolExecuted, CreateToolCanExecute));
            CommandBindings.Add(new CommandBinding(s_CreateShape, CreateShapeExecuted, CreateShapeCanExecute));

            // The three CanDrop handlers decide where a dragged entity may land, and
            // CollectionChanged performs the move.
            sceneGraph.CollectionChanged += sceneGraph_CollectionChanged;
            sceneGraph.CanDropCenter += sceneGraph_CanDropCenter;
            sceneGraph.CanDropTop += sceneGraph_CanDropTop;
            sceneGraph.CanDropBottom += sceneGraph_CanDropBottom;

            undo.Command = PelbeTro.Project.Design.Commands.MyApplicationCommands.Undo;
            redo.Command = PelbeTro.Project.Design.Commands.MyApplicationCommands.Redo;

            Loaded += new RoutedEventHandler(EditPane_Loaded);
        }

        /// <summary>
        /// Grouping is set on the default view of _plugins, and the combo binds to that same
        /// collection, so its entries appear grouped by Category.
        /// </summary>
        private void EditPane_Loaded(object sender, RoutedEventArgs e)
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(_plugins);
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
            pluginCombo.ItemsSource = _plugins;
            // When there are no entries the combo is disabled instead of being left with no
            // selection.
            if (_plugins.Count > 0) pluginCombo.SelectedIndex = 0;
            else pluginCombo.IsEnabled = false;
        }

        #region Editing selected items

        #region Data edit

        /// <summary>
        /// Exposes the static command on the instance. Setting it replaces the command for every
        /// pane, and only Plugin entries created afterwards use the new value.
        /// </summary>
        public RoutedUICommand DataEdit
        {
            get { return s_DataEdit; }
            set { s_DataEdit = value; }
        }

        /// <summary>
        /// The parameter is the plug-in Type. The command is enabled only when the type declares a
        /// public static CanExecute that returns true. That method is invoked with no arguments, so
        /// one that takes parameters or does not return bool throws here. A null parameter disables
        /// the command.
        /// </summary>
        public static void DataEditCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EditPane editPane = (EditPane)sender;
            e.Handled = true;
            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;

                MethodInfo method = type.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                e.CanExecute = method != null && (bool)method.Invoke(null, null);
            }
            else e.CanExecute = false;
        }

        /// <summary>
        /// Requires a parameterless constructor. A type without one is ignored.
        /// </summary>
        public static void DataEditExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditPane editPane = (EditPane)sender;
            e.Handled = true;
            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;
                ConstructorInfo constructor = type.GetConstructor(new Type[] { });

                if (constructor != null)
                {
                    Designer designer = Window1.Current.editionModule.artboard;
                    Scene scene = designer.Content as Scene;
                    IDataEditPlugin plugin = constructor.Invoke(new object[] { }) as IDataEditPlugin;

                    // The default tool is activated before the plug-in, so any running tool is
                    // deactivated first.
                    ToolManager.Current.ActiveTool = ToolManager.Current.DefaultTool;
                    // The plug-in works on the first selected item, so at least one item must be
                    // selected when the command runs.
                    plugin.Activate(scene.SelectedItems[0]);
                }
            }
        }
        #endregion

        #region Create shape
        /// <summary>
        /// Static counterpart of the other command properties, with the same shared setter.
        /// </summary>
        static public RoutedUICommand CreateShape
        {
            get { return s_CreateShape; }
            set { s_CreateShape = value; }
        }

        /// <summary>
        /// Always enabled, whatever the parameter.
        /// </summary>
        public static void CreateShapeCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EditPane editPane = (EditPane)sender;
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// The parameter is an entity Type. Every radio button in toolsWrapPanel is unchecked, and
        /// then the artboard's create adorner is set to build that type and made active. With a
        /// null parameter nothing changes, but the event is still marked handled.
        /// </summary>
        public static void CreateShapeExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditPane editPane = sender as EditPane;
            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;

                foreach (UIElement item in editPane.toolsWrapPanel.Children)
                {
                    if (item is RadioButton)
                    {
                        ((RadioButton)item).IsChecked = false;
                    }
                }

                Designer designer = EditionModule.Singleton.artboard;
                designer.CreateObjectAdorner.EntityType = type;
                ToolManager.Current.ActiveTool = designer.CreateObjectAdorner;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Detaches itself on its first call, so each subscription fires once, and then unchecks
        /// both split buttons.
        /// </summary>
        private void CreateObjectAdorner_Deactivated(object sender, RoutedEventArgs e)
        {
            Tool tool = (Tool)sender;
            tool.Deactivated -= CreateObjectAdorner_Deactivated;

            shape.IsChecked = false;
            shapes2.IsChecked = false;
        }
        #endregion

        #region Edit tool
        public RoutedUICommand EditTool
        {
            get { return s_EditTool; }
            set { s_EditTool = value; }
        }

        /// <summary>
        /// Same test as DataEditCanExecute, except that a null parameter enables the command.
        /// </summary>
        public static void EditToolCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EditPane editPane = (EditPane)sender;
            e.Handled = true;
            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;

                MethodInfo method = type.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                e.CanExecute = method != null && (bool)method.Invoke(null, null);
            }
            else e.CanExecute = true;
        }


        /// <summary>
        /// Needs a constructor that takes one UIElement. It acts only when exactly one item is
        /// selected; with none or several it does nothing.
        /// </summary>
        public static void EditToolExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditPane editPane = (EditPane)sender;
            e.Handled = true;
            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;

                ConstructorInfo constructor = type.GetConstructor(new Type[] { typeof(UIElement) });
                if (constructor != null)
                {
                    Designer designer = Window1.Current.editionModule.artboard;
                    Scene scene = designer.Content as Scene;
                    if (scene.SelectedItems.Count == 1)
                    {
                        EditTool editTool = constructor.Invoke(new object[] { scene.SelectedItems[0] }) as EditTool;
                        // The deactivation handler is attached before activation so that the
                        // selection adorner comes back when the tool ends.
                        editTool.Deactivated += editTool_Deactivated;
                        ToolManager.Current.ActiveTool = editTool;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by EditToolExecuted and Edit(). It detaches itself, brings back the selection
        /// adorner that OnToolActivated collapsed for edit tools, recalculates its layout for the
        /// current selection, and then returns control to the default tool.
        /// </summary>
        private static void editTool_Deactivated(object sender, RoutedEventArgs e)
        {
            EditTool editTool = (EditTool)sender;
            editTool.Deactivated -= editTool_Deactivated;

            Designer.Current.SelectionAdorner.Visibility = Visibility.Visible;
            Designer.Current.SelectionAdorner.Selection.RecalcLayout();

            ToolManager.Current.ActiveTool = ToolManager.Current.DefaultTool;
        }
        #endregion

        #endregion

        #region Create tools

        static public RoutedUICommand CreateTool
        {
            get { return s_CreateTool; }
            set { s_CreateTool = value; }
        }

        /// <summary>
        /// Any non-null parameter enables the command.
        /// </summary>
        public static void CreateToolCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EditPane editPane = (EditPane)sender;
            e.Handled = true;
            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;

                MethodInfo method = type.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                e.CanExecute = true;
            }
            else e.CanExecute = false;
        }

        /// <summary>
        /// The tool is built with the UIElement constructor, but receives the scene itself rather
        /// than a selected item, and is activated at once.
        /// </summary>
        public static void CreateToolExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditPane editPane = (EditPane)sender;
            e.Handled = true;
            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;

                ConstructorInfo constructor = type.GetConstructor(new Type[] { typeof(UIElement) });
                if (constructor != null)
                {
                    Designer designer = Window1.Current.editionModule.artboard;
                    Scene scene = designer.Content as Scene;
                    Tool tool = constructor.Invoke(new object[] { scene }) as Tool;
                    ToolManager.Current.ActiveTool = tool;
                }
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the selection adorner from the current selection.
        /// </summary>
        private void SelectItem_Click(object sender, RoutedEventArgs e)
        {
            Designer.Current.SelectionAdorner.UpdateSelectedItems();
        }

        /// <summary>
        /// Both edit-tool and create-tool plug-ins implement IEditToolPlugin and are told apart
        /// only by their attribute type. Any exception stops the rest of the listing but keeps the
        /// entries already added, and only the message is traced.
        /// </summary>
        private void ScanPlugins()
        {
            _editToolPlugins = new SortedList<int, Dictionary<Type, MethodInfo>>();

            // _editToolPlugins is recreated here, so every scan starts from an empty registry.
            dataEditPlugins = PluginStore.FindPlugins(typeof(IDataEditPlugin), typeof(EditPluginAttribute), Infos.PluginsDirectory, "*.dll");
            editToolPlugins = PluginStore.FindPlugins(typeof(IEditToolPlugin), typeof(EditPluginAttribute), Infos.PluginsDirectory, "*.dll");
            createToolPlugins = PluginStore.FindPlugins(typeof(IEditToolPlugin), typeof(CreatePluginAttribute), Infos.PluginsDirectory, "*.dll");

            // Listing data edit plugins
            try
            {
                // Each entry pairs a type with its attribute array. The break at the end of the
                // inner loop means only the first attribute is used.
                foreach (KeyValuePair<Type, object[]> type in dataEditPlugins)
                {
                    foreach (object o in type.Value)
                    {
                        EditPluginAttribute attribute = o as EditPluginAttribute;
                        // TextEffectTool is left out of the list by name.
                        if (type.Key.Name == "TextEffectTool")
                            continue;
                        Plugin plugin = new Plugin();
                        // Attributes without a category fall into the "Default" group.
                        plugin.Category = attribute.Category != null ? attribute.Category : "Default";
                        plugin.Command = s_DataEdit;
                        plugin.CommandParameter = type.Key;
                        // Names and tooltips are resolved through the string table, using the
                        // plug-in type as its context.
                        plugin.Name = StringTableHelper.GetString(type.Key, attribute.Name);
                        // ToolTip is read with Length, so it must not be null. An empty string
                        // means no tooltip.
                        if (attribute.ToolTip.Length > 0)
                            plugin.ToolTip = StringTableHelper.GetString(type.Key, attribute.ToolTip);

                        // The entry is added before its icon is set; the icon is assigned
                        // afterwards to the same object.
                        _plugins.Add(plugin);

                        if (attribute.Icon != null)
                        {
                            // The icon key must resolve to an Image control; only its Source is
                            // kept. Anything else leaves the entry without an icon.
                            System.Windows.Controls.Image image = StringTableHelper.GetObject(type.Key, attribute.Icon) as System.Windows.Controls.Image;
                            if (image != null)
                            {
                                plugin.Icon = image.Source;
                            }
                        }

                        break; // One attribute per type only
                    }
                }

                // Listing edit tool plugins
                foreach (KeyValuePair<Type, object[]> type in editToolPlugins)
                {
                    // Types without a static CanExecute are not registered for Edit(), but are
                    // still listed in the combo below.
                    MethodInfo method = type.Key.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                    if (method != null)
                    {
                        // This loop has no break, so every attribute registers the type under its
                        // ZIndex. Two attributes with the same ZIndex make Dictionary.Add throw,
                        // and the outer catch then ends the scan.
                        foreach (object o in type.Value)
                        {
                            EditPluginAttribute attribute = o as EditPluginAttribute;
                            if (!_editToolPlugins.ContainsKey(attribute.ZIndex))
                            {
                                Dictionary<Type, MethodInfo> dictionary = new Dictionary<Type, MethodInfo>();
                                _editToolPlugins.Add(attribute.ZIndex, dictionary);
                            }
                            _editToolPlugins[attribute.ZIndex].Add(type.Key, method);
                        }
                    }

                    foreach (object o in type.Value)
                    {
                        EditPluginAttribute attribute = o as EditPluginAttribute;
                        // These five types stay in the Edit() registry but get no combo entry.
                        if (type.Key.Name == "ClipTool" || type.Key.Name == "InnerSelectionTool" || type.Key.Name == "PathTool"
                            || type.Key.Name == "RichTextEditTool" || type.Key.Name == "TrimTool")
                            continue;
                        Plugin plugin = new Plugin();
                        plugin.Category = attribute.Category != null ? attribute.Category : "Default";
                        plugin.Command = s_EditTool;
                        plugin.CommandParameter = type.Key;
                        plugin.Name = StringTableHelper.GetString(type.Key, attribute.Name);
                        if (attribute.ToolTip.Length > 0)
                            plugin.ToolTip = StringTableHelper.GetString(type.Key, attribute.ToolTip);

                        _plugins.Add(plugin);

                        if (attribute.Icon != null)
                        {
                            System.Windows.Controls.Image image = StringTableHelper.GetObject(type.Key, attribute.Icon) as System.Windows.Controls.Image;
                            if (image != null)
                            {
                                plugin.Icon = image.Source;
                            }
                        }

                        break; // One attribute per type only
                    }
                }

                // Listing create tool plugins
                foreach (KeyValuePair<Type, object[]> type in createToolPlugins)
                {
                    // TwainTool is skipped entirely.
                    if (type.Key.Name == "TwainTool")
                        continue;
                    foreach (object o in type.Value)
                    {
                        CreatePluginAttribute attribute = o as CreatePluginAttribute;

                        // The radio button joins group "Tools", is named after the type and runs
                        // the create-tool command with the type as parameter.
                        ImageRadioButton radioButton = new ImageRadioButton();

                        radioButton.GroupName = "Tools";
                        radioButton.Name = type.Key.Name;
                        if (attribute.ToolTip.Length > 0)
                            radioButton.ToolTip = StringTableHelper.GetString(type.Key, attribute.ToolTip);

                        radioButton.Command = s_CreateTool;
                        radioButton.CommandParameter = type.Key;

                        Plugin plugin = new Plugin();

                        // The label and the icon are set only when the attribute names an icon.
                        if (attribute.Icon != null)
                        {
                            radioButton.Content = radioButton.ToolTip = StringTableHelper.GetString(type.Key, attribute.Name);

                            System.Windows.Controls.Image image = StringTableHelper.GetObject(type.Key, attribute.Icon) as System.Windows.Controls.Image;
                            if (image != null)
                            {
                                radioButton.Icon = image;
                                plugin.Icon = image.Source;
                            }
                        }

                        // The three pen-like tools become items of the shapes2 split button
                        // instead of combo entries. Content holds the "off" image and Tag holds
                        // the "on" image, and both are sized to the on image's pixel size.
                        if (type.Key.Name == "BSplineTool")
                        {
                            System.Windows.Controls.Image onImage = new System.Windows.Controls.Image();
                            BitmapImage onSource = new BitmapImage(new Uri("pack://application:,,,/Images/ToolIcons/B-spline_on.png"));
                            onImage.Source = onSource;

                            onImage.Stretch = System.Windows.Media.Stretch.Fill;
                            System.Windows.Controls.Image offImage = new System.Windows.Controls.Image();
                            offImage.Source = new BitmapImage(new Uri("pack://application:,,,/Images/ToolIcons/B-spline_off.png"));
                            SplitRadioButtonItem penItem = new SplitRadioButtonItem();
                            penItem.Style = Application.Current.Resources["ComicBorderlessSplitRadioButtonItemStyle"] as Style;
                            offImage.Width = onImage.Width = onSource.PixelWidth;
                            offImage.Height = onImage.Height = onSource.PixelHeight;
                            penItem.Content = offImage;
                            penItem.Tag = onImage;

                            penItem.Command = s_CreateTool;
                            penItem.CommandParameter = type.Key;

                            shapes2.Items.Add(penItem);
                            if (attribute.Icon != null)
                                penItem.ToolTip = StringTableHelper.GetString(type.Key, attribute.Name);
                        }
                        else if (type.Key.Name == "PencilTool")
                        {
                            System.Windows.Controls.Image onImage = new System.Windows.Controls.Image();
                            BitmapImage onSource = new BitmapImage(new Uri("pack://application:,,,/Images/ToolIcons/Pencil_on.png"));
                            onImage.Source = onSource;

                            onImage.Stretch = System.Windows.Media.Stretch.Fill;
                            System.Windows.Controls.Image offImage = new System.Windows.Controls.Image();
                            offImage.Source = new BitmapImage(new Uri("pack://application:,,,/Images/ToolIcons/Pencil_off.png"));
                            SplitRadioButtonItem penItem = new SplitRadioButtonItem();
                            penItem.Style = Application.Current.Resources["ComicBorderlessSplitRadioButtonItemStyle"] as Style;
                            offImage.Width = onImage.Width = onSource.PixelWidth;
                            offImage.Height = onImage.Height = onSource.PixelHeight;
                            penItem.Content = offImage;
                            penItem.Tag = onImage;

                            penItem.Command = s_CreateTool;
                            penItem.CommandParameter = type.Key;

                            shapes2.Items.Add(penItem);
                            if (attribute.Icon != null)
                                penItem.ToolTip = StringTableHelper.GetString(type.Key, attribute.Name);
                        }
                        else if (type.Key.Name == "PenTool")
                        {
                            System.Windows.Controls.Image onImage = new System.Windows.Controls.Image();
                            BitmapImage onSource = new BitmapImage(new Uri("pack://application:,,,/Images/ToolIcons/Pen_on.png"));
                            onImage.Source = onSource;

                            onImage.Stretch = System.Windows.Media.Stretch.Fill;
                            System.Windows.Controls.Image offImage = new System.Windows.Controls.Image();
                            offImage.Source = new BitmapImage(new Uri("pack://application:,,,/Images/ToolIcons/Pen_off.png"));
                            SplitRadioButtonItem penItem = new SplitRadioButtonItem();
                            penItem.Style = Application.Current.Resources["ComicBorderlessSplitRadioButtonItemStyle"] as Style;
                            offImage.Width = onImage.Width = onSource.PixelWidth;
                            offImage.Height = onImage.Height = onSource.PixelHeight;
                            penItem.Content = offImage;
                            penItem.Tag = onImage;

                            penItem.Command = s_CreateTool;
                            penItem.CommandParameter = type.Key;

                            shapes2.Items.Add(penItem);
                            if (attribute.Icon != null)
                                penItem.ToolTip = StringTableHelper.GetString(type.Key, attribute.Name);
                        }
                        else
                        {
                            // Every other create tool becomes a combo entry, using the same
                            // command and parameter as its radio button.
                            plugin.Category = attribute.Category != null ? attribute.Category : "Default";
                            plugin.Command = s_CreateTool;
                            plugin.CommandParameter = type.Key;
                            plugin.Name = StringTableHelper.GetString(type.Key, attribute.Name);
                            if (attribute.ToolTip.Length > 0)
                                plugin.ToolTip = StringTableHelper.GetString(type.Key, attribute.ToolTip);

                            _plugins.Add(plugin);
                        }

                        break; // One attribute per type only
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
            // Hides the whole group when nothing was listed.
            if (_plugins.Count == 0)
            {
                pluginGroup.Visibility = Visibility.Collapsed;
            }

            // The last indices are restored before the SelectionChanged handlers are attached, so
            // restoring them does not write the settings straight back.
            shapes2.SelectedIndex = PelbeTro.Comic.Properties.Settings.Default.LastPen;
            shape.SelectedIndex = PelbeTro.Comic.Properties.Settings.Default.LastShape;
            shapes2.SelectionChanged += shapes2_SelectionChanged;
            shape.SelectionChanged += shape_SelectionChanged;
        }

        /// <summary>
        /// Every registered type is tested, and its stored CanExecute and a fresh lookup of the
        /// same method must both return true. Each match is built around the first selected item,
        /// so a selection is required. The tools are ordered by EditToolHelper.Compare, only the
        /// first is activated, and the others are discarded. For example, if types in ZIndex groups
        /// 0 and 5 both match, both are built in that order, and Compare picks the winner.
        /// </summary>
        public void Edit()
        {
            List<Tool> tools = new List<Tool>();
            foreach (KeyValuePair<int, Dictionary<Type, MethodInfo>> entry in _editToolPlugins)
            {


                foreach (KeyValuePair<Type, MethodInfo> plugin in entry.Value)
                {
                    if ((bool)plugin.Value.Invoke(null, null))
                    {
                        Type type = plugin.Key;

                        MethodInfo method = type.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                        if (method != null && (bool)method.Invoke(null, null))
                        {
                            ConstructorInfo constructor = type.GetConstructor(new Type[] { typeof(UIElement) });
                            if (constructor != null)
                            {
                                Tool tool = constructor.Invoke(new object[] { Scene.Current.SelectedItems[0] }) as Tool;
                                tools.Add(tool);
                            }
                        }
                    }
                }
            }

            tools.Sort(EditToolHelper.Compare);
            if (tools.Count > 0)
            {
                Tool tool = tools[0];
                // The winning tool gets the same deactivation handler as one started through the
                // EditTool command.
                tool.Deactivated += editTool_Deactivated;
                ToolManager.Current.ActiveTool = tool;
            }
            tools.Clear();

            // Children are cast to FrameworkElement, so any other kind of child throws here.
            foreach (FrameworkElement child in toolsWrapPanel.Children)
            {
                if (child is RadioButton)
                {
                    ((RadioButton)child).IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Builds a two-column grid, with auto-width labels and a star-width value column at least
        /// 100 wide. Each public static field, inherited ones included, that carries an
        /// ArgumentAttribute yields one row. The row's control binds two-way to the instance
        /// property named after the field with "Property" removed, so OpacityProperty binds to
        /// "Opacity". Replace removes every occurrence of "Property", not only the suffix.
        /// </summary>
        private Panel AutoGenOptions(object sender)
        {
            Grid grid = new Grid();
            ColumnDefinition c = new ColumnDefinition();
            c.Width = new GridLength(1, GridUnitType.Auto);
            grid.ColumnDefinitions.Add(c);
            c = new ColumnDefinition();
            c.Width = new GridLength(1, GridUnitType.Star);
            c.MinWidth = 100;
            grid.ColumnDefinitions.Add(c);
            // All sides are zero, so the margin given to later children is zero as well.
            Thickness thickness = new Thickness(0, 0, 0, 0);


            foreach (FieldInfo info in sender.GetType().GetFields(BindingFlags.Public
                | BindingFlags.Static
                | BindingFlags.FlattenHierarchy))
            {
                foreach (ArgumentAttribute attribute in info.GetCustomAttributes(typeof(ArgumentAttribute), false))
                {
                    FrameworkElement element = null;

                    // The dependency property is fetched only to read its current value. When that
                    // value is a Brush, a converter maps between the brush and the button's Color.
                    if (attribute.ControlType == "ColorBox" || attribute.ControlType == "ColorButtonSlider")
                    {
                        DependencyProperty dependencyProperty = DependencyObjectHelper.GetDependencyProperty(sender as DependencyObject, info.Name.Replace("Property", ""), true);
                        ColorButton colorButton = new ColorButton();
                        Binding binding = new Binding(info.Name.Replace("Property", ""));
                        binding.Source = sender as DependencyObject;
                        if ((sender as DependencyObject).GetValue(dependencyProperty) is Brush)
                            binding.Converter = new BrushToColorConverter();
                        binding.Mode = BindingMode.TwoWay;
                        colorButton.SetBinding(ColorButton.ColorProperty, binding);

                        element = colorButton;
                    }
                    else if (attribute.ControlType =="Slider")
                    {
                        // Any field whose name contains "Opacity" gets a percent box; other
                        // sliders get a plain numeric box. Both take their range from the
                        // attribute.
                        if (info.Name.Contains("Opacity"))
                        {
                            PercentBox percentBox = new PercentBox();
                            percentBox.Minimum = attribute.Minimum;
                            percentBox.Maximum = attribute.Maximum;

                            Binding binding = new Binding(info.Name.Replace("Property", ""));
                            binding.Source = sender as DependencyObject;
                            binding.Mode = BindingMode.TwoWay;
                            percentBox.SetBinding(NumericBox.ValueProperty, binding);

                            element = percentBox;
                        }

                        else
                        {
                            NumericBox numericBox = new NumericBox();
                            numericBox.Minimum = attribute.Minimum;
                            numericBox.Maximum = attribute.Maximum;

                            Binding binding = new Binding(info.Name.Replace("Property", ""));
                            binding.Source = sender as DependencyObject;
                            binding.Mode = BindingMode.TwoWay;
                            numericBox.SetBinding(NumericBox.ValueProperty, binding);

                            element = numericBox;
                        }

                    }
                    else
                        element = ControlHelper.CreateControl(sender as DependencyObject, info.Name.Replace("Property", ""), attribute.ControlType, attribute.Minimum, attribute.Maximum);

                    if (element != null)
                    {
                        // The row index equals the current row count, and a row is added right
                        // after the children, so the element and its label share the new row.
                        element.SetValue(Grid.RowProperty, grid.RowDefinitions.Count);
                        element.VerticalAlignment = VerticalAlignment.Center;
                        if (attribute.DefaultWidth > 0)
                        {
                            element.Width = attribute.DefaultWidth;
                            element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        }
                        if (grid.Children.Count > 0)
                            element.Margin = thickness;

                        // A large element spans both columns and gets no label.
                        if (attribute.IsLarge)
                        {
                            grid.Children.Add(element);
                            grid.RowDefinitions.Add(new RowDefinition());
                            element.SetValue(Grid.ColumnSpanProperty, 2);
                        }
                        else
                        {
                            element.SetValue(Grid.ColumnProperty, 1);
                            System.Windows.Controls.Label label = new System.Windows.Controls.Label();
                            label.Foreground = Brushes.White;
                            // The label text is looked up in the string table under the tool's
                            // type.
                            label.Content = StringTableHelper.GetString(sender.GetType(), attribute.Name);
                            label.SetValue(Grid.RowProperty, grid.RowDefinitions.Count);
                            label.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                            label.VerticalAlignment = VerticalAlignment.Center;
                            if (grid.Children.Count > 0)
                                label.Margin = thickness;
                            grid.Children.Add(label);

                            grid.Children.Add(element);
                            grid.RowDefinitions.Add(new RowDefinition());
                        }
                    }
                }
            }

            return grid;
        }

        /// <summary>
        /// Any tool deactivation clears the generated options and hides the plugin group unless it
        /// lists plug-ins. Edit tools also bring the selection adorner back.
        /// </summary>
        private void OnToolDeactivated(object sender, EventArgs e)
        {
            if (sender is EditTool)
            {
                EditionModule.Singleton.artboard.SelectionAdorner.Visibility = Visibility.Visible;
                EditionModule.Singleton.artboard.SelectionAdorner.UpdateSelectedItems();
            }

            // Removes the panel that OnToolActivated added.
            options.Children.Clear();
            if (_plugins.Count == 0)
                pluginGroup.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checks the radio button whose name matches the tool's type name and clears both split
        /// buttons. When no radio button has that name, the four fixed buttons are cleared and only
        /// the split button that cannot own the tool is unchecked: pen tools leave shapes2 checked,
        /// rectangles and ellipses leave shape checked, and rich text clears both.
        /// </summary>
        private void OnToolActivated(object sender, EventArgs e)
        {
            string name = sender.GetType().Name;
            object control = FindName(name);
            RadioButton radioButton = control as RadioButton;
            if (radioButton != null)
            {
                radioButton.IsChecked = true;
                shape.IsChecked = false;
                shapes2.IsChecked = false;
            }
            else
            {
                ComicSelectionAdorner.IsChecked = false;
                ZoomAdorner.IsChecked = false;
                PanAdorner.IsChecked = false;
                CreateText.IsChecked = false;

                if (name == "BSplineTool" || name == "PencilTool" || name == "PenTool")
                {
                    shape.IsChecked = false;
                }
                else if (sender is PelbeTro.Project.Design.Adorners.CreateObjectAdorner)
                {
                    PelbeTro.Project.Design.Adorners.CreateObjectAdorner theSender = sender as PelbeTro.Project.Design.Adorners.CreateObjectAdorner;
                    if (theSender.EntityType == typeof(Rectangle) || theSender.EntityType == typeof(Ellipse))
                    {
                        shapes2.IsChecked = false;
                    }
                    else if (theSender.EntityType == typeof(RichText))
                    {
                        shape.IsChecked = false;
                        shapes2.IsChecked = false;
                    }
                }

            }

            // An edit tool hides the selection adorner; OnToolDeactivated and editTool_Deactivated
            // make it visible again.
            if (sender is EditTool)
                EditionModule.Singleton.artboard.SelectionAdorner.Visibility = Visibility.Collapsed;

            // A new options panel is generated on every activation and shown only when it has
            // controls.
            Panel options = AutoGenOptions(sender);
            if (options.Children.Count > 0)
            {
                this.options.Children.Add(options);
                pluginGroup.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Moves the dropped entity before, after or into the item it was dropped on, or into the
        /// scene for the empty area, as the CanDrop handlers below allowed. It keeps its place on
        /// the page.
        /// </summary>
        private void sceneGraph_CollectionChanged(object sender, DragListBoxCollectionChangedEventArgs e)
        {
            Entity source = e.DragItem.DataContext as Entity;
            Entity target = (e.DropItem == null) ? Scene.Current : e.DropItem.DataContext as Entity;
            // Dropping on a nested item without Into uses that item's parent and places the entity
            // beside it. Dropping with Into, or on a root item, places the entity inside the item.
            // Dropping on the empty area places it inside the scene.
            Entity parent = (e.Into || target.ParentEntity == null) ? target : target.ParentEntity;
            Entity oldParent = source.ParentEntity;
            // Entities without a parent, and a drop of an entity onto itself as the new parent,
            // change nothing.
            if (oldParent == null || source == parent)
                return;
            Scene.Current.UndoManager.Register(new PelbeTro.Comic.Modules.Edition.EntityParentChangedAction(source,
                StringTableHelper.GetString(typeof(PelbeTro.Project.Design.UndoActions.MoveAction), "move")));
            oldParent.Children.Remove(source);
            // The index is read after the removal, so a move within the same parent uses the
            // shifted position. For example, a target at index 2 with After set receives the
            // entity at index 3. When the parent is the target itself, the entity is appended.
            parent.Children.Insert((parent == target) ? parent.Children.Count : parent.Children.IndexOf(target) + (e.After ? 1 : 0), source);
            PelbeTro.Comic.Modules.Edition.EntityParentChangedAction.KeepPlace(source, oldParent);
        }

        /// <summary>
        /// A panel may go below another item only when both have the same Parent. For other
        /// entities CanDrop keeps the value the event arrived with.
        /// </summary>
        private void sceneGraph_CanDropBottom(object sender, CanDropRoutedEventArgs e)
        {
            Entity source = e.DragSource as Entity;
            Entity target = e.DropTarget as Entity;

            if (target == null)
                target = Scene.Current;

            if (source is PanelEntity)
            {
                e.CanDrop = source.Parent == target.Parent;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Same rule as the bottom drop: a panel may go above only an item with the same Parent.
        /// </summary>
        private void sceneGraph_CanDropTop(object sender, CanDropRoutedEventArgs e)
        {
            Entity source = e.DragSource as Entity;
            Entity target = e.DropTarget as Entity;

            if (target == null)
                target = Scene.Current;

            if (source is PanelEntity)
            {
                e.CanDrop = source.Parent == target.Parent;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Non-panel entities may be dropped into any item; panels only into the scene.
        /// </summary>
        private void sceneGraph_CanDropCenter(object sender, CanDropRoutedEventArgs e)
        {
            Entity source = e.DragSource as Entity;
            Entity target = e.DropTarget as Entity;

            if (target == null)
                target = Scene.Current;

            e.CanDrop = !(source is PanelEntity)
                || ((source is PanelEntity) && target is Scene);
            e.Handled = true;
        }

        /// <summary>
        /// Ctrl or Shift toggles the clicked entity. With A and B selected, Ctrl-clicking B leaves
        /// only A, and Ctrl-clicking C adds C. A plain click replaces the selection. Selecting the
        /// scene root clears the selection, and a null value is ignored.
        /// </summary>
        private void sceneGraph_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null)
            {
                if (!ReferenceEquals(e.NewValue, Scene.Current))
                {
                    Boolean add = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)
                        || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                    if (add && SelectionAdorner.Current.Selection.SelectedItems.Contains(e.NewValue as Entity))
                    {
                        List<Entity> selected = new List<Entity>(SelectionAdorner.Current.Selection.SelectedItems.ToArray());
                        selected.Remove(e.NewValue as Entity);
                        SelectionAdorner.Current.Select(selected.ToArray(), false);
                    }
                    else SelectionAdorner.Current.Select(new Entity[] { e.NewValue as Entity }, add);
                }
                else
                {
                    SelectionAdorner.Current.ClearSelection();
                }
            }
        }

        /// <summary>
        /// Searches depth-first through the generated containers, comparing by reference. Items
        /// whose containers have not been generated are not searched, so the result can be null
        /// even when the item exists.
        /// </summary>
        private TreeViewItem FindItem(ItemsControl itemsControl, Object objectToFind)
        {
            foreach (Object item in itemsControl.Items)
            {
                if (objectToFind == item)
                {
                    return itemsControl.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                }
                else
                {
                    TreeViewItem child = itemsControl.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                    TreeViewItem found = child != null ? FindItem(child, objectToFind) : null;
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        private EditTextBlock _editingTB;

        /// <summary>
        /// Only one text block edits at a time, because starting a new edit ends the previous one.
        /// The tree item is deselected for the duration of the edit and reselected when it ends.
        /// </summary>
        private void EditTextBlock_IsEditingChanged(object sender, RoutedPropertyChangedEventArgs<bool> e)
        {
            EditTextBlock tb = (EditTextBlock)sender;
            if (e.NewValue)
            {
                if (_editingItem != null)
                {
                    _editingTB.IsEditing = false;
                }
                if (sceneGraph.SelectedItem != null)
                {
                    _editingItem = this.FindItem(sceneGraph, sceneGraph.SelectedItem);
                    if (_editingItem != null)
                    {
                        _editingItem.IsSelected = false;
                        _editingTB = tb;
                    }
                }
            }
            else
            {
                if (_editingItem != null)
                {
                    _editingItem.IsSelected = true;
                    _editingItem = null;
                    _editingTB = null;
                }
            }
        }

        /// <summary>
        /// Maps the clicked button's name to the entity type to create. An unknown name keeps the
        /// previous EntityType but still activates the create adorner.
        /// </summary>
        private void CreateEntity_Click(object sender, RoutedEventArgs e)
        {
            Designer d = EditionModule.Singleton.artboard;

            string name = (sender as RadioButton).Name;
            if (name == "CreateRectangle")
                d.CreateObjectAdorner.EntityType = typeof(PelbeTro.Project.Design.Entities.Rectangle);
            else if (name == "CreateImage")
                d.CreateObjectAdorner.EntityType = typeof(PelbeTro.Design.Entity);
            else if (name == "CreateText")
                d.CreateObjectAdorner.EntityType = typeof(PelbeTro.Project.Design.Entities.RichText);
            else if (name == "CreateBalloon")
                d.CreateObjectAdorner.EntityType = typeof(PelbeTro.Project.Design.Entities.BalloonEntity);
            else if (name == "CreatePanel")
                d.CreateObjectAdorner.EntityType = typeof(PanelEntity);
            else if (name == "CreateLettering")
                d.CreateObjectAdorner.EntityType = typeof(PelbeTro.Project.Design.Entities.SoundEffectEntity);
            else if (name == "CreatePolygon")
                d.CreateObjectAdorner.EntityType = typeof(PelbeTro.Project.Design.Entities.Path);

            ToolManager.Current.ActiveTool = d.CreateObjectAdorner;
        }

        private void Selection_Click(object sender, RoutedEventArgs e)
        {
            Designer d = EditionModule.Singleton.artboard;
            ToolManager.Current.ActiveTool = d.SelectionAdorner;
        }

        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            Designer d = EditionModule.Singleton.artboard;
            ToolManager.Current.ActiveTool = d.ZoomAdorner;
        }

        private void DirectSelection_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Unchecking moves the tree selection to the scene root; in either case the selection
        /// adorner is then rebuilt.
        /// </summary>
        private void PART_Selected_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            if (!checkBox.IsChecked.Value)
            {
                TreeViewHelper.SelectItem(sceneGraph, Scene.Current);
            }
            Designer.Current.SelectionAdorner.UpdateSelectedItems();
        }

        private void PanAdorner_Click(object sender, RoutedEventArgs e)
        {
            Designer d = EditionModule.Singleton.artboard;
            ToolManager.Current.ActiveTool = d.PanAdorner;
        }

        /// <summary>
        /// Recomputes each entry's enabled state every time the list opens. Create tools are always
        /// enabled, and the others follow their static CanExecute, which must exist for them to be
        /// enabled.
        /// </summary>
        private void pluginCombo_DropDownOpened(object sender, EventArgs e)
        {
            foreach (Plugin plugin in _plugins)
            {
                if ((plugin.Command as RoutedUICommand).Text == "CreateTool")
                {
                    plugin.IsEnabled = true;
                }
                else
                {
                    Type type = (Type)plugin.CommandParameter;

                    MethodInfo method = type.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                    plugin.IsEnabled = method != null && (bool)method.Invoke(null, null);
                }
            }
        }

        /// <summary>
        /// Moves the command from the previous entry to the new one on the combo's button. The new
        /// entry is executed at once when it is enabled, and any exception the plug-in throws is
        /// ignored.
        /// </summary>
        private void pluginCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Plugin plugin;
            if (e.RemovedItems.Count > 0)
            {
                plugin = e.RemovedItems[0] as Plugin;
                ((ComboBoxButton)sender).Button.Command = null;
                ((ComboBoxButton)sender).Button.CommandParameter = null;
            }
            if (e.AddedItems.Count > 0)
            {
                plugin = e.AddedItems[0] as Plugin;
                // Same enabled rule as when the drop-down opens, applied to the new selection
                // only.
                if ((plugin.Command as RoutedUICommand).Text == "CreateTool")
                {
                    plugin.IsEnabled = true;
                }
                else
                {
                    Type type = (Type)plugin.CommandParameter;

                    MethodInfo method = type.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                    plugin.IsEnabled = method != null && (bool)method.Invoke(null, null);
                }
                if (((ComboBoxButton)sender).Button != null)
                {
                    ((ComboBoxButton)sender).Button.Command = plugin.Command;
                    ((ComboBoxButton)sender).Button.CommandParameter = plugin.CommandParameter;
                }
                if (plugin.IsEnabled)
                {
                    try
                    {
                        plugin.Command.Execute(plugin.CommandParameter);
                    }
                    catch (Exception) { };
                }


            }
        }

        /// <summary>
        /// Saves the index on every change, so it is restored by the next ScanPlugins.
        /// </summary>
        private void shapes2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PelbeTro.Comic.Properties.Settings.Default.LastPen = ((SplitRadioButton)sender).SelectedIndex;
            PelbeTro.Comic.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Saves the shape index the same way as the pen index above.
        /// </summary>
        private void shape_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PelbeTro.Comic.Properties.Settings.Default.LastShape = ((SplitRadioButton)sender).SelectedIndex;
            PelbeTro.Comic.Properties.Settings.Default.Save();
        }
    }
}
