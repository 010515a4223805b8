/*
 * Shows a floating panel of editors for the selected scene items when the designer gets a
 * right-button release over one of them, and writes each edit back to every selected item.
 * UpdateProperties reads the public static fields of the first selected entity and keeps only
 * those whose names every other selected item also declares. For each ArgumentAttribute on a kept
 * field it creates one editor and places it in an icon tab per category, with tabs sorted by
 * category and advanced editors under an inner expander. Each editor's Tag holds the property
 * name, and its Loaded handler hooks a change event that sets that property on every selected
 * entity. Changing the scene, the selection, or the selection's position, scale or rotation calls
 * Hide, which also tears down the built content. The panel can be dragged by capturing the mouse
 * and moving its TranslateTransform.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

using PelbeTro.Controls;
using PelbeTro.Design;

using PelbeTro.Plugin;
using PelbeTro.Project.Design.Commands;
using PelbeTro.Project.Design.Entities;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Project;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Interaction logic for ContextPanel.xaml
    /// </summary>
    public partial class ContextPanel : UserControl
    {
        /// <summary>
        /// Last screen-space mouse point of a drag. OnMouseMove adds the difference from it to the
        /// TranslateTransform and then replaces it, so each move adds only the distance since the
        /// previous event.
        /// </summary>
        private Point _start;

        /// <summary>
        /// Set by every instance constructor, so Current returns the most recently constructed
        /// panel. It is null until one has been created.
        /// </summary>
        private static ContextPanel _current;
        public static ContextPanel Current
        {
            get
            {
                return _current;
            }
        }

        /// <summary>
        /// Category tab icons are shared by all instances and loaded once. s_Effect is also the
        /// fallback icon for categories that match no keyword and the icon of the photo Effects
        /// tab.
        /// </summary>
        private static BitmapImage s_Fill, s_Stroke, s_Shadow, s_Text, s_Effect;

        /// <summary>
        /// Creates the two routed commands and loads the icons. The pack URIs embed this assembly's
        /// full name so the images resolve from this assembly rather than the entry one.
        /// </summary>
        static ContextPanel()
        {
            s_DataEdit = new RoutedUICommand("DataEdit", "DataEdit", typeof(ContextPanel));
            s_EditTool = new RoutedUICommand("EditTool", "EditTool", typeof(ContextPanel));

            s_Fill = new BitmapImage(new Uri(@"pack://application:,,,/" + typeof(ContextPanel).Assembly.FullName + @";Component/Images/CatIcons/Fill.png"));
            s_Stroke = new BitmapImage(new Uri(@"pack://application:,,,/" + typeof(ContextPanel).Assembly.FullName + @";Component/Images/CatIcons/Stroke.png"));
            s_Shadow = new BitmapImage(new Uri(@"pack://application:,,,/" + typeof(ContextPanel).Assembly.FullName + @";Component/Images/CatIcons/Shadow.png"));
            s_Text = new BitmapImage(new Uri(@"pack://application:,,,/" + typeof(ContextPanel).Assembly.FullName + @";Component/Images/CatIcons/Text.png"));
            s_Effect = new BitmapImage(new Uri(@"pack://application:,,,/" + typeof(ContextPanel).Assembly.FullName + @";Component/Images/CatIcons/Effect.png"));
        }

        /// <summary>
        /// Designer.Current must already be set, because it is dereferenced here to subscribe.
        /// Right-button release triggers a rebuild and show, and content changes move the selection
        /// subscription to the new scene.
        /// </summary>
        public ContextPanel()
        {
            _current = this;
            InitializeComponent();

            Designer.Current.MouseRightButtonUp += new MouseButtonEventHandler(CurrentDesigner_MouseRightButtonUp);
            Designer.Current.ContentChanged += new RoutedPropertyChangedEventHandler<object>(CurrentDesigner_ContentChanged);

            // The bindings sit on the panel, so these commands, raised from buttons inside it,
            // reach the static handlers with the panel as sender.
            CommandBindings.Add(new CommandBinding(s_DataEdit, DataEditExecuted));
            CommandBindings.Add(new CommandBinding(s_EditTool, EditToolExecuted));
        }

        /// <summary>
        /// First selected entity of the last build. A non-null value tells Hide that built content
        /// exists and must be torn down.
        /// </summary>
        private Entity _lastEntity = null;
        /// <summary>
        /// Editors whose Loaded handler has run and hooked its change event. ClearBindings empties
        /// this list before each rebuild.
        /// </summary>
        private List<FrameworkElement> _bindedElements = new List<FrameworkElement>();

        private void Show()
        {
            this.Visibility = Visibility.Visible;
            // The OnShow storyboard is looked up in the control's resources and must exist there
            // for BeginStoryboard to have something to run.
            this.BeginStoryboard(this.Resources["OnShow"] as Storyboard);
            grid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Replays the hide animation on every call. The teardown runs only once per build, because
        /// _lastEntity is reset to null here.
        /// </summary>
        public void Hide()
        {
            this.BeginStoryboard(this.Resources["OnHide"] as Storyboard);
            
            if (_lastEntity != null)
            {
                // The entity is told to update its default values before it is forgotten, once per
                // shown build.
                _lastEntity.UpdateDefaultValues();
                _lastEntity = null;

                // Same reset as the start of UpdateProperties: tabs removed, shared-size scope set
                // again on the menu, tools area hidden and emptied, recorded editors released.
                menu.Items.Clear();
                menu.SetValue(Grid.IsSharedSizeScopeProperty, true);
                tools.Visibility = Visibility.Hidden;
                stack.Children.Clear();
                ClearBindings();
            }

        }

        /// <summary>
        /// Hides the panel and moves its subscription to selection changes from the old scene to
        /// the new one.
        /// </summary>
        void CurrentDesigner_ContentChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Hide();
            // Both values are treated as Scene, so the panel follows selection changes of
            // whichever scene the designer displays.
            if (e.NewValue != null)
            {
                (e.NewValue as Scene).SelectionChanged += new SelectionChangedEventHandler(Current_SelectionChanged);
            }
            // Removing with a new delegate instance works because delegate removal matches on
            // target and method, not on instance.
            if (e.OldValue != null)
            {
                (e.OldValue as Scene).SelectionChanged -= new SelectionChangedEventHandler(Current_SelectionChanged);
            }
        }

        /// <summary>
        /// Any selection change hides the panel. It then watches the adorner's selection so that a
        /// later move, scale or rotation also hides it. Each call adds these subscriptions again.
        /// </summary>
        void Current_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Hide();
            if (Designer.Current.SelectionAdorner != null)
            {
                Designer.Current.SelectionAdorner.Selection.PositionChanged += new RoutedPropertyChangedEventHandler<Point>(Selection_PositionChanged);
                Designer.Current.SelectionAdorner.Selection.ScaleChanged += new RoutedPropertyChangedEventHandler<double>(Selection_ScaleChanged);
                Designer.Current.SelectionAdorner.Selection.RotationChanged += new RoutedPropertyChangedEventHandler<double>(Selection_RotationChanged);
            }
            
        }

        /// <summary>
        /// A rotation of the selection hides the panel. The next right-click rebuilds it for the
        /// new state.
        /// </summary>
        void Selection_RotationChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Hide();
        }

        /// <summary>
        /// A scale change of the selection hides the panel, like rotation and position changes.
        /// </summary>
        void Selection_ScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Hide();
        }

        /// <summary>
        /// Moving the selection hides the panel, so it never sits detached from the moved items.
        /// </summary>
        void Selection_PositionChanged(object sender, RoutedPropertyChangedEventArgs<Point> e)
        {
            Hide();
        }

        /// <summary>
        /// Rebuilds the content for the click point in the active container's coordinates. The
        /// panel is shown only if something was built and the default tool is active, so a
        /// right-click during another tool only rebuilds.
        /// </summary>
        private void CurrentDesigner_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateProperties(e.GetPosition(Scene.Current.ActiveContainer));

            if ((menu.Items.Count > 0 || stack.Children.Count > 0) && ToolManager.Current.ActiveTool == ToolManager.Current.DefaultTool)
            {
                // Measuring with unbounded size gives the menu's natural size even though the
                // panel may still be hidden and not laid out.
                menu.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                Point p = e.GetPosition(Designer.Current);
                // np is the far corner of the menu plus a 30-unit margin. Any overflow beyond the
                // designer's size pulls the panel left or up. Example: designer 800 wide, click at
                // X 700, menu width 200, so np.X is 930, overflow is 130, and the panel is placed
                // at X 570.
                Point np = Point.Add(p, new Vector(menu.DesiredSize.Width+30, menu.DesiredSize.Height+30));
                this.RenderTransform = new TranslateTransform(p.X - System.Math.Max(0, np.X - Designer.Current.ActualWidth), p.Y - System.Math.Max(0, np.Y - Designer.Current.ActualHeight));
                
                Show();
            }
        }

        /// <summary>
        /// Builds a category tab whose content is a two-row grid. Children[0] is the grid for basic
        /// editors, and Children[1] is an expander holding the grid for advanced ones.
        /// UpdateProperties and its final cleanup loop both rely on this child order.
        /// </summary>
        private TabItem CreateTabItemCategory(string category)
        {
            Grid g = new Grid();
            g.Background = Brushes.Transparent;

          
            // The label column is auto-sized and joins the "FirstColumn" shared size group, so
            // labels line up across all tabs within the menu's shared-size scope. The value column
            // takes the rest, with at least 100 units.
            ColumnDefinition c = new ColumnDefinition();
            c.Width = GridLength.Auto;
            c.SharedSizeGroup = "FirstColumn";
            g.ColumnDefinitions.Add(c);
            c = new ColumnDefinition();
            c.Width = new GridLength(1, GridUnitType.Star);
            c.MinWidth = 100;
            g.ColumnDefinitions.Add(c);

            // The advanced grid repeats the same two columns and the same shared group, so
            // advanced rows align with basic ones.
            Grid gInner = new Grid();
            gInner.Background = Brushes.Transparent;
            c = new ColumnDefinition();
            c.Width = GridLength.Auto;
            c.SharedSizeGroup = "FirstColumn";
            gInner.ColumnDefinitions.Add(c);
            c = new ColumnDefinition();
            c.Width = new GridLength(1, GridUnitType.Star);
            c.MinWidth = 100;
            gInner.ColumnDefinitions.Add(c);


            Grid gMain = new Grid();
            gMain.Background = Brushes.Transparent;
            gMain.RowDefinitions.Add(new RowDefinition());
            gMain.RowDefinitions.Add(new RowDefinition());
            Expander e = new Expander();

            // Order of adding decides the indexes used later: the basic grid is Children[0] and
            // the expander is Children[1].
            gMain.Children.Add(g);
            gMain.Children.Add(e);

            e.SetValue(Grid.RowProperty, 1);
            e.Content = gInner;
            // The expander style comes from application resources; if the key is absent, the cast
            // yields null and the default style is used.
            e.Style = Application.Current.Resources["ComicInnerExpanderStyle"] as Style;


            TabItem t = new TabItem();

            // The effect icon is the default, and its pixel size is used even when another icon
            // replaces it.
            Image image = new Image();
            image.Source = s_Effect;
            image.Width = s_Effect.PixelWidth;
            image.Height = s_Effect.PixelHeight;

            // The first keyword found in the category wins. For example, a category containing
            // both "Stroke" and "Text" gets the stroke icon.
            if (category.Contains("Appear")) image.Source = s_Fill;
            else if (category.Contains("Stroke")) image.Source = s_Stroke;
            else if (category.Contains("Shadow")) image.Source = s_Shadow;
            else if (category.Contains("Text")) image.Source = s_Text;
                     
            // A newly created TabItem has a null Header, so the icon becomes the header here.
            if (t.Header == null)
            {
                t.Header = image;
            }

            t.Content = gMain;
            // A left press on the tab starts dragging the whole panel. UpdateProperties unhooks
            // this handler before discarding the tabs.
            t.MouseLeftButtonDown += new MouseButtonEventHandler(expander_MouseLeftButtonDown);
            return t;
        }

        /// <summary>
        /// Editors are built only when the click hits a selected entity; data-edit plugin buttons
        /// are considered either way. Undo recording is off from the start of the rebuild until its
        /// last line.
        /// </summary>
        private void UpdateProperties(Point hitPoint)
        {
            // Clearing previous operations

            ClearBindings();
            Scene.Current.UndoManager.IsEnabled = false;
            foreach (TabItem t in menu.Items)
            {
                // The fresh delegate matches the handler added in CreateTabItemCategory, so each
                // old tab is unhooked.
                t.MouseLeftButtonDown -= new MouseButtonEventHandler(expander_MouseLeftButtonDown);
            }
            menu.Items.Clear();
            menu.SetValue(Grid.IsSharedSizeScopeProperty, true);
            tools.Visibility = Visibility.Hidden;
            stack.Children.Clear();

            bool isHit = false;

            // Becomes true at the first selected entity whose HitTest accepts the point. An empty
            // selection leaves it false, so no property editors are built.
            foreach (Entity entity in Scene.Current.SelectedItems)
            {
                if (entity.HitTest(hitPoint))
                {
                    isHit = true;
                    break;
                }
            }
            



            // Initializing UI

            if (isHit)
            {
                Entity e;
                // Keyed by category and sorted by the default string comparer, which fixes the
                // order of the tabs.
                SortedDictionary<string, TabItem> items = new SortedDictionary<string, TabItem>();
                Dictionary<Expander, Expander> exps = new Dictionary<Expander, Expander>();

                Thickness rowMargin = new Thickness(0, 2, 0, 0);

                TextBlock label = null;
                // The first selected entity is the template. Its fields decide which editors are
                // offered, and its values seed them.
                e = Scene.Current.SelectedItems[0];
                _lastEntity = e;


                // Public static fields, including inherited ones. Each field name with "Property"
                // removed gives the dependency property name, for example "ForegroundProperty"
                // becomes "Foreground".
                foreach (FieldInfo property in e.GetType().GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy))
                {
                    

                    // ok stays true only if every other selected item has a public static field of
                    // the same name. Only names are compared. With a single selection the loop
                    // does not run.
                    bool ok = true;
                    
                    for (int i = 1; i < Scene.Current.SelectedItems.Count; i++)
                    {
                        bool hasField = false;
                        foreach (FieldInfo field in Scene.Current.SelectedItems[i].GetType().GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy))
                        {
                            if (property.Name == field.Name)
                            {
                                hasField = true;
                                break;
                            }
                        }
                        ok &= hasField;
                        if (!ok)
                            break;
                    }
                    
                    if (!ok)
                        continue;
                    
                    // One editor is created per ArgumentAttribute on the field, inherited
                    // attributes included. Attributes without a category, or in "category_Shadow",
                    // produce nothing.
                    foreach (ArgumentAttribute argument in property.GetCustomAttributes(typeof(ArgumentAttribute), true))
                    {
                        if (argument.Category == null || argument.Category == "category_Shadow")
                            continue;

                        // The background editor is left out when a selected item has a photo or
                        // is a metafile or group entity; one match is enough.
                        if (argument.Name == "name_background")
                        {
                            bool excluded = false;
                            foreach (Entity e2 in Scene.Current.SelectedItems)
                            {
                                if (e2.Photo != null || e2 is MetafileEntity || e2 is GroupEntity)
                                {
                                    excluded = true;
                                    break;
                                }
                            }
                            if (excluded)
                                continue;
                        }

                        // The stroke editor is left out when a selected item is a balloon.
                        if (argument.Name == "name_Stroke")
                        {
                            bool excluded = false;
                            foreach (Entity e2 in Scene.Current.SelectedItems)
                            {
                                if (e2 is BalloonEntity)
                                {
                                    excluded = true;
                                    break;
                                }
                            }
                            if (excluded)
                                continue;
                        }
                        

                        


                        // Stays null when ControlType matches none of the branches, and then
                        // nothing is placed for this attribute.
                        FrameworkElement element = null;
                        
                        // Brush editors are always large, so they span both columns without a
                        // label. Only the first entity's brush is shown, and there is no mixed
                        // state.
                        if (argument.ControlType == "BrushBox" || property.Name == "ForegroundProperty")
                        {
                            argument.IsLarge = true;
                            ComicBrushControl b = new ComicBrushControl();
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            Brush brush = e.GetValue(dp) as Brush;

                            // Cloning lets the editor change its brush without touching the
                            // entity's brush instance, and a frozen brush yields an editable copy.
                            if (brush != null)
                                brush = brush.Clone();

                            b.Brush = brush;
                            b.Loaded += new RoutedEventHandler(brushTabControl_Loaded);
                            
                            element = b;
                        }
                        else if (argument.ControlType == "NumericUpDown")
                        {
                            NumericUpDown b = new NumericUpDown();
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            // Starts from the first item's value and becomes null at the first
                            // other item that differs.
                            double? sharedValue = (double)e.GetValue(dp);

                            for (int ii = 1; ii < Scene.Current.SelectedItems.Count; ii++)
                            {
                                dp = DependencyObjectHelper.GetDependencyProperty(Scene.Current.SelectedItems[ii], property.Name.Replace("Property", ""), true);
                                double itemValue = (double)Scene.Current.SelectedItems[ii].GetValue(dp);

                                if (itemValue != sharedValue)
                                {
                                    sharedValue = null;
                                    break;
                                }
                            }

                            // The value is truncated to an integer. For example, both items at 3.7
                            // show 3 and are not mixed, while 2 and 5 mark the editor mixed.
                            b.Value = sharedValue != null ? (int)sharedValue : (int)(double)e.GetValue(dp);
                            if (sharedValue == null)
                            {
                                b.IsMixed = true;
                            }
                            b.Loaded += new RoutedEventHandler(numericUpDown_Loaded);
                            element = b;
                        }
                        else if (argument.ControlType == "StrokeComboBox")
                        {
                            ComboBox b = ControlHelper.CreateControl(e, property.Name.Replace("Property", ""), argument.ControlType, argument.Minimum, argument.Maximum) as ComboBox;
                            BindingOperations.ClearBinding(b, Selector.SelectedValueProperty);
                            // Clearing the binding also cleared the shown value, so the item's
                            // value is set once, before the selection handler is hooked.
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            // Every editor gets its initial value before its Loaded handler hooks
                            // the change event, so setting the initial value does not write back
                            // to the entities.
                            b.SelectedValue = e.GetValue(dp);
                            
                            b.Loaded += new RoutedEventHandler(strokeComboBox_Loaded);
                            element = b;
                        }
                        else if (argument.ControlType == "SeedButton")
                        {
                            // The seed button gets no initial value from the entity, and it only
                            // writes when its value changes.
                            SeedButton b = new SeedButton();
                            
                            b.Loaded += new RoutedEventHandler(seedButton_Loaded);
                            element = b;
                        }
                        else if (argument.ControlType == "FontComboBox")
                        {
                            FontComboBox fontCombo = new FontComboBox();
                            
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            // The font combo reuses the stroke combo's Loaded handler, so its
                            // SelectedValue is written to every selected item on selection change.
                            fontCombo.SelectedValue = e.GetValue(dp) as FontFamily;
                            fontCombo.Loaded += new RoutedEventHandler(strokeComboBox_Loaded);
                            element = fontCombo;
                        }
                        else if (argument.ControlType == "PenListBox")
                        {
                            var penListBox = new PenListBox();
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            // The first item's pen collection is passed as is, without cloning or
                            // a check across the selection.
                            PenCollection pens = e.GetValue(dp) as PenCollection;
                            penListBox.Value = pens;
                            penListBox.Loaded += new RoutedEventHandler(penListBox_Loaded);
                            
                            element = penListBox;
                        }
                        else if (argument.ControlType == "TextAlignmentControl")
                        {
                            var tac = new TextAlignmentControl();
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            // Becomes null at the first differing item. In that case the control's
                            // TextAlignment is left untouched, so no alignment appears selected
                            // through this code.
                            TextAlignment? ta = (TextAlignment)e.GetValue(dp);

                            for (int ii = 1; ii < Scene.Current.SelectedItems.Count; ii++)
                            {
                                dp = DependencyObjectHelper.GetDependencyProperty(Scene.Current.SelectedItems[ii], property.Name.Replace("Property", ""), true);
                                TextAlignment itemValue = (TextAlignment)Scene.Current.SelectedItems[ii].GetValue(dp);

                                if (itemValue != ta)
                                {
                                    ta = null;
                                    break;
                                }
                            }

                            if (ta != null) tac.TextAlignment = (TextAlignment)ta;
                            tac.Loaded += new RoutedEventHandler(textAlignmentControl_Loaded);

                            element = tac;
                        }
                        else if (argument.ControlType == "FontStyleControl")
                        {
                            var fontc = new FontStyleControl();
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            FontStyleEnh val = (FontStyleEnh)e.GetValue(dp);
                            // Each style flag is kept only if every selected item has it. For
                            // example, Bold|Italic and Bold give Bold. Unlike the numeric editors,
                            // there is no mixed marker.
                            bool isBold = (val & FontStyleEnh.Bold) != 0;
                            bool isItalic = (val & FontStyleEnh.Italic) != 0;
                            bool isUnderline = (val & FontStyleEnh.Underline) != 0;

                            for (int ii = 1; ii < Scene.Current.SelectedItems.Count; ii++)
                            {
                                dp = DependencyObjectHelper.GetDependencyProperty(Scene.Current.SelectedItems[ii], property.Name.Replace("Property", ""), true);
                                FontStyleEnh itemValue = (FontStyleEnh)Scene.Current.SelectedItems[ii].GetValue(dp);

                                isBold &= (itemValue & FontStyleEnh.Bold) != 0;
                                isItalic  &= (itemValue & FontStyleEnh.Italic) != 0;
                                isUnderline &= (itemValue & FontStyleEnh.Underline) != 0;
                            }

                            // The combined value is rebuilt from the three flags alone, so any
                            // other bits in the first item's value are dropped.
                            val = 0;
                            if (isBold) val |= FontStyleEnh.Bold;
                            if (isItalic) val |= FontStyleEnh.Italic;
                            if (isUnderline) val |= FontStyleEnh.Underline;

                            fontc.FontStyleEnh = val;
                            fontc.Loaded += new RoutedEventHandler(fontStyleControl_Loaded);

                            element = fontc;
                        }
                        else if (argument.ControlType == "CheckBox")
                        {
                            CheckBox cb = new CheckBox();
                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            // A checkbox becomes three-state only when the items disagree, with
                            // IsChecked null to show the mixed state. Indeterminate is not
                            // subscribed, so cycling back to that state writes nothing.
                            bool? b = (bool?)e.GetValue(dp);

                            for (int ii = 1; ii < Scene.Current.SelectedItems.Count; ii++)
                            {
                                dp = DependencyObjectHelper.GetDependencyProperty(Scene.Current.SelectedItems[ii], property.Name.Replace("Property", ""), true);
                                bool itemValue = (bool)Scene.Current.SelectedItems[ii].GetValue(dp);

                                if (itemValue != b)
                                {
                                    cb.IsThreeState = true;
                                    b = null;
                                    break;
                                }
                            }

                            cb.IsChecked = b;
                            cb.Loaded += new RoutedEventHandler(checkBox_Loaded);
                            element = cb;
                        }
                        else if (argument.ControlType == "NumericBox" || argument.ControlType == "DistanceBox"
                            || argument.ControlType == "AngleBox" || argument.ControlType == "PercentBox" || 
                            argument.ControlType == "TimeBox" || argument.ControlType == "Slider")
                        {
                            // Slider fields whose name contains "Opacity" become percent boxes.
                            // Other sliders, and "NumericBox", get a plain NumericBox.
                            string name = property.Name.Replace("Property", "");
                            NumericBox nb;
                            if (argument.ControlType == "DistanceBox")
                                nb = new DistanceBox();
                            else if (argument.ControlType == "AngleBox")
                                nb = new AngleBox();
                            else if (argument.ControlType == "PercentBox")
                                nb = new PercentBox();
                            else if (argument.ControlType == "TimeBox")
                                nb = new TimeBox();
                            else if (argument.ControlType == "Slider" && property.Name.Contains("Opacity"))
                                nb = new PercentBox();
                            else
                                nb = new NumericBox();
                            nb.Minimum = argument.Minimum;
                            nb.Maximum = argument.Maximum;
                            // NaN in the attribute means no step is given, so the box keeps its
                            // own ValueChange.
                            if(!double.IsNaN(argument.ValueChange))
                                nb.ValueChange = argument.ValueChange;

                            DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(e, property.Name.Replace("Property", ""), true);
                            // Null after the loop means the items disagree. The box then shows a
                            // value read from the entity and is marked mixed.
                            double? d = (double?)e.GetValue(dp);

                            for (int ii = 1; ii < Scene.Current.SelectedItems.Count; ii++)
                            {
                                dp = DependencyObjectHelper.GetDependencyProperty(Scene.Current.SelectedItems[ii], property.Name.Replace("Property", ""), true);
                                double itemValue = (double)Scene.Current.SelectedItems[ii].GetValue(dp);

                                if (itemValue != d)
                                {
                                    d = null;
                                    break;
                                }
                            }

                            nb.Value = d!=null ? (double)d : (double)e.GetValue(dp);
                            if (d == null)
                            {
                                nb.IsMixed = true;
                            }

                            nb.Loaded += new RoutedEventHandler(numericBox_Loaded);
                            element = nb;
                        }

                       
                        if (element != null)
                        {
                            // The change handlers use this property name to look up the matching
                            // dependency property on each selected entity.
                            element.Tag = property.Name.Replace("Property", "");
                            Grid g = null;
                            // A category's tab is created the first time one of its editors
                            // appears. After that, the following check always finds the key.
                            if (!items.ContainsKey(argument.Category))
                            {
                                items.Add(argument.Category, CreateTabItemCategory(argument.Category));
                                
                            }

                            if (items.ContainsKey(argument.Category))
                            {
                                g = items[argument.Category].Content as Grid;
                                // Advanced editors go into the expander's grid (Children[1]), and
                                // the others into the basic grid (Children[0]).
                                if (argument.IsAdvanced)
                                {
                                    g = (g.Children[1] as Expander).Content as Grid;
                                }
                                else
                                {
                                    g = g.Children[0] as Grid;
                                }

                                element.MinHeight = 22;
                                // The row index is the current row count, and a row is appended
                                // after the controls are added. Example: a grid with 2 rows puts
                                // the editor in row 2 and then has 3 rows.
                                element.SetValue(Grid.RowProperty, g.RowDefinitions.Count);
                                element.VerticalAlignment = VerticalAlignment.Center;

                                if(argument.DefaultWidth > 0)
                                {
                                    element.Width = argument.DefaultWidth;
                                    element.HorizontalAlignment = HorizontalAlignment.Left;
                                }

                                // The first control of a grid gets no top margin; later rows get a
                                // gap of 2.
                                if (g.Children.Count > 0)
                                    element.Margin = rowMargin;
                               
                                // Large editors span both columns without a label. The others sit
                                // in column 1, with a right-aligned label in column 0 whose text
                                // comes from the string table keyed by entity type and argument
                                // name.
                                if (argument.IsLarge)
                                {
                                    g.Children.Add(element);
                                    g.RowDefinitions.Add(new RowDefinition());
                                    element.SetValue(Grid.ColumnSpanProperty, 2);
                                }
                                else
                                {
                                    element.SetValue(Grid.ColumnProperty, 1);

                                    label = new TextBlock();
                                    label.Foreground = Brushes.White;
                                    label.Text = StringTableHelper.GetString(e.GetType(), argument.Name);
                                    label.SetValue(Grid.RowProperty, g.RowDefinitions.Count);
                                    label.HorizontalAlignment = HorizontalAlignment.Right;
                                    label.VerticalAlignment = VerticalAlignment.Center;

                                    if (g.Children.Count > 0)
                                        label.Margin = new Thickness(0, rowMargin.Top, 5, 0);
                                    else
                                        label.Margin = new Thickness(0,0, 5, 0);

                                    g.Children.Add(label);
                                    g.Children.Add(element);
                                    g.RowDefinitions.Add(new RowDefinition());

                                }
                            }
                        }
                    }
                }


                    // True only when every selected item has a photo. The selection cannot be
                    // empty here, because isHit needs a hit.
                    bool itisAPhoto = true;
                    foreach (Entity entity in Scene.Current.SelectedItems)
                    {
                        if (entity.Photo == null)
                        {
                            itisAPhoto = false;
                            break;
                        }
                    }

                    // Photo effect

                    if (itisAPhoto)
                    {
                        // A single photo gets an Effects tab holding an EffectControl for that
                        // photo. Several photos get the same tab with only a text saying several
                        // objects are selected.
                        if (Scene.Current.SelectedItems.Count == 1)
                        {
                            Grid miscG = new Grid();
                            miscG.Background = Brushes.Transparent;
                            ColumnDefinition colAppear = new ColumnDefinition();
                            colAppear.Width = GridLength.Auto;
                            miscG.ColumnDefinitions.Add(colAppear);
                            colAppear = new ColumnDefinition();
                            colAppear.MinWidth = 100;
                            miscG.ColumnDefinitions.Add(colAppear);
                            TabItem miscItem = new TabItem();

                            Image imageMisc = new Image();
                            imageMisc.Source = s_Effect;
                            imageMisc.Width = s_Effect.PixelWidth;
                            imageMisc.Height = s_Effect.PixelHeight;

                            miscItem.Header = imageMisc;

                            miscItem.Content = miscG;

                            // The indexer replaces any category tab already stored under
                            // "Effects". These tabs have no expander, which the final loop checks
                            // for.
                            items["Effects"] = miscItem;

                            EffectControl ec = new EffectControl();
                            ec.Margin = rowMargin;
                            ec.SetValue(Grid.ColumnSpanProperty, 2);
                            miscG.Children.Add(ec);
                            ec.Photo = Scene.Current.SelectedItems[0].Photo;
                        }
                        else
                        {
                            Grid miscG = new Grid();
                            miscG.Background = Brushes.Transparent;
                            TabItem miscItem = new TabItem();

                            Image imageMisc = new Image();
                            imageMisc.Source = s_Effect;
                            imageMisc.Width = s_Effect.PixelWidth;
                            imageMisc.Height = s_Effect.PixelHeight;

                            miscItem.Header = imageMisc;

                            miscItem.Content = miscG;

                            items["Effects"] = miscItem;

                            label = new TextBlock();
                            label.Foreground = Brushes.White;

                            label.Text = StringTableHelper.GetString("/StringTable.xaml", "MultipleObjectsSelected");
                            label.HorizontalAlignment = HorizontalAlignment.Center;
                            label.VerticalAlignment = VerticalAlignment.Center;

                            miscG.Children.Add(label);
                        }
                    }


                    // The arrange grid goes into the tools stack. Order buttons are set to row 1;
                    // with one selected item only one row exists, so WPF places them in row 0.
                    Grid grid = new Grid();
                    
                    grid.RowDefinitions.Add(new RowDefinition());
                    ColumnDefinition col = new ColumnDefinition();
                    col.Width = GridLength.Auto;
                    col.SharedSizeGroup = "FirstColumn";
                    grid.ColumnDefinitions.Add(col);
                    col = new ColumnDefinition();
                    col.Width = new GridLength(1, GridUnitType.Star);
                    col.MinWidth = 100;
                    grid.ColumnDefinitions.Add(col);

                    label = new TextBlock();
                        label.Foreground = Brushes.White;
                        label.Text = StringTableHelper.GetString("/StringTable.xaml", "Order");
                        label.SetValue(Grid.RowProperty, 1);
                        label.HorizontalAlignment = HorizontalAlignment.Right;
                        label.VerticalAlignment = VerticalAlignment.Center;
                        label.Margin = new Thickness(0, rowMargin.Top, 5, 0);
                        grid.Children.Add(label);


                    StackPanel stack1 = new StackPanel();
                        stack1.SetValue(Grid.ColumnProperty, 1);
                        stack1.SetValue(Grid.RowProperty, 1);
                        stack1.Orientation = Orientation.Horizontal;

                        // The four z-order buttons are built by InitButton from an image base path
                        // and a command.
                        stack1.Children.Add(InitButton(MyApplicationCommands.BringToFront, "ToolIcons/Premier_Plan"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.BringForward, "ToolIcons/Devant"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.SendBackward, "ToolIcons/Derriere"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.SendToBack, "ToolIcons/Arriere_Plan"));

                        stack1.Margin = new Thickness(0, rowMargin.Top, 0, 0);

                    grid.Children.Add(stack1);

                    // Alignment needs at least two items. A second row is added, with the align
                    // buttons in row 0 above the order buttons.
                    if (Scene.Current.SelectedItems.Count > 1)
                    {
                        grid.RowDefinitions.Add(new RowDefinition());
                        label = new TextBlock();
                        label.Foreground = Brushes.White;
                        label.Text = StringTableHelper.GetString("/StringTable.xaml", "Align");
                        label.SetValue(Grid.RowProperty, 0);
                        label.HorizontalAlignment = HorizontalAlignment.Right;
                        label.VerticalAlignment = VerticalAlignment.Center;
                        label.Margin = new Thickness(0, 0, 5, 0);
                        grid.Children.Add(label);


                        stack1 = new StackPanel();
                        stack1.SetValue(Grid.ColumnProperty, 1);
                        stack1.Orientation = Orientation.Horizontal;

                        
                        stack1.Children.Add(InitButton(MyApplicationCommands.TopEdges, "ToolIcons/AligneHautH"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.BottomEdges, "ToolIcons/AligneBasH"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.LeftEdges, "ToolIcons/AligneGaucheV"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.RightEdges, "ToolIcons/AligneDroiteV"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.HorizontalCenters, "ToolIcons/AligneCentreH"));
                        stack1.Children.Add(InitButton(MyApplicationCommands.VerticalCenters, "ToolIcons/AligneCentreV"));

                    grid.Children.Add(stack1);
                    }
                    stack.Children.Add(grid);

                    // Group and Ungroup buttons are added only if the command can run against the
                    // artboard's selection adorner at build time.
                    if (MyApplicationCommands.Group.CanExecute(null, EditionModule.Singleton.artboard.SelectionAdorner))
                    {
                        ImageButton ib = new ImageButton();
                        ib.Margin = new Thickness(0, 2, 0, 0);
                        ib.Command = MyApplicationCommands.Group;
                        stack.Children.Add(ib);
                    }
                    if (MyApplicationCommands.Ungroup.CanExecute(null, EditionModule.Singleton.artboard.SelectionAdorner))
                    {
                        ImageButton ib = new ImageButton();
                        ib.Margin = new Thickness(0, 2, 0, 0);
                        ib.Command = MyApplicationCommands.Ungroup;
                        stack.Children.Add(ib);
                    }
                    



                    // Tabs are added in sorted key order. The expander is removed from any tab
                    // whose advanced grid stayed empty, so tabs without advanced editors show no
                    // expander.
                    foreach (KeyValuePair<string, TabItem> item in items)
                    {
                        TabItem value = item.Value;

                        menu.Items.Add(value);


                        // Photo tabs are skipped because their first child is an EffectControl or
                        // TextBlock and they have no Children[1].
                        if (!((value.Content as Grid).Children[0] is EffectControl) && !((value.Content as Grid).Children[0] is TextBlock))
                        {
                            Grid g = ((value.Content as Grid).Children[1] as Expander).Content as Grid;
                                if (g.Children.Count == 0)
                                    (value.Content as Grid).Children.RemoveAt(1);
                        }
                    }

            }


            // Runs even when nothing was hit, so a right-click off the selection can still show
            // plugin buttons. Only the first attribute of each plugin type is used, because of the
            // break.
            foreach (KeyValuePair<Type,object[]> pair in EditPane.Current.dataEditPlugins)
            {
                object[] value = pair.Value;

                foreach (EditPluginAttribute attr in value)
                {
                    MethodInfo canExecute = pair.Key.GetMethod("CanExecute", BindingFlags.Public | BindingFlags.Static);
                    // Each plugin type's public static CanExecute is invoked without arguments and
                    // decides whether the plugin is offered.
                    if (canExecute != null && (bool)canExecute.Invoke(null, null))
                    {
                        ImageButton ib = new ImageButton();
                        ib.Margin = new Thickness(0, 2, 0, 0);
                        // The button runs DataEdit with the plugin type as its parameter.
                        // DataEditExecuted builds that type and activates it on the first selected
                        // item.
                        ib.Command = DataEdit;
                        ib.CommandParameter = pair.Key;
                        ib.Content = StringTableHelper.GetString(pair.Key, attr.Name);
                        // A tooltip is set only when the attribute's tooltip key is not empty.
                        if (attr.ToolTip.Length != 0)
                            ib.ToolTip = StringTableHelper.GetString(pair.Key, attr.ToolTip);

                        stack.Children.Add(ib);

                    }
                    break;
                }
            }
            // The tools area becomes visible only if arrange, group or plugin controls were added.
            if (stack.Children.Count > 0)
            {
                tools.Visibility = Visibility.Visible;
            }

            Scene.Current.UndoManager.IsEnabled = true;
        }

        /// <summary>
        /// Removes all WPF bindings on each recorded editor and forgets them. The change handlers
        /// hooked in the Loaded handlers are not touched here.
        /// </summary>
        void ClearBindings()
        {
            foreach (FrameworkElement el in _bindedElements)
            {
                BindingOperations.ClearAllBindings(el);
            }
            _bindedElements.Clear();
        }

        void seedButton_Loaded(object sender, RoutedEventArgs e)
        {
            SeedButton b = (SeedButton)sender;

            // Each Loaded handler removes itself first, so a later Loaded, for instance when a
            // tab's content loads again, does not hook the change event a second time.
            b.Loaded -= new RoutedEventHandler(seedButton_Loaded);
            _bindedElements.Add(b);
            b.ValueChanged += new RoutedPropertyChangedEventHandler<int>(seedButton_ValueChanged);
        }

        void seedButton_ValueChanged(object sender, RoutedPropertyChangedEventArgs<int> e)
        {
            SeedButton seedButton = (SeedButton)sender;
            foreach (Entity entity in Scene.Current.SelectedItems)
            {
                // The property is looked up on each entity separately, since the selected items
                // may be of different types that only share the field name.
                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                entity.SetValue(dp, seedButton.Value);
            }
        }

        



        /// <summary>
        /// Records the box and hooks its value change. A change before Loaded is not written back.
        /// </summary>
        void numericBox_Loaded(object sender, RoutedEventArgs e)
        {
            NumericBox b = (NumericBox)sender;

            b.Loaded -= new RoutedEventHandler(numericBox_Loaded);
            _bindedElements.Add(b);
            b.ValueChanged += new RoutedPropertyChangedEventHandler<double>(numericBox_ValueChanged);
        }

        /// <summary>
        /// Writes the box's current value to every selected item, including ones whose values
        /// differed while the box was marked mixed.
        /// </summary>
        void numericBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            NumericBox nb = (NumericBox)sender;
                    foreach (Entity entity in Scene.Current.SelectedItems)
                    {
                                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                                entity.SetValue(dp, nb.Value);
                    }
        }

        void penListBox_Loaded(object sender, RoutedEventArgs e)
        {
            PenListBox b = (PenListBox)sender;

            b.Loaded -= new RoutedEventHandler(penListBox_Loaded);
            _bindedElements.Add(b);
            b.ValueChanged += new RoutedPropertyChangedEventHandler<PenCollection>(penListBox_ValueChanged);
        }

        /// <summary>
        /// The same collection object from the list box is set on every selected item.
        /// </summary>
        void penListBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<PenCollection> e)
        {
            PenListBox penListBox = (PenListBox)sender;
                    foreach (Entity entity in Scene.Current.SelectedItems)
                    {
                                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                                entity.SetValue(dp, penListBox.Value);
                    }
        }

        


        void fontStyleControl_Loaded(object sender, RoutedEventArgs e)
        {
            FontStyleControl b = (FontStyleControl)sender;

            b.Loaded -= new RoutedEventHandler(fontStyleControl_Loaded);
            _bindedElements.Add(b);
            b.FontStyleEnhChanged += new RoutedPropertyChangedEventHandler<FontStyleEnh>(fontStyleControl_FontStyleEnhChanged);
        }

        /// <summary>
        /// Writes the whole flag set, so items that differed in one flag all receive the shown
        /// combination.
        /// </summary>
        void fontStyleControl_FontStyleEnhChanged(object sender, RoutedPropertyChangedEventArgs<FontStyleEnh> e)
        {
            FontStyleControl fontC = (FontStyleControl)sender;
                    foreach (Entity entity in Scene.Current.SelectedItems)
                    {
                        DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                                entity.SetValue(dp, fontC.FontStyleEnh);
                    }
        } 

        void textAlignmentControl_Loaded(object sender, RoutedEventArgs e)
        {
            TextAlignmentControl b = (TextAlignmentControl)sender;

            b.Loaded -= new RoutedEventHandler(textAlignmentControl_Loaded);
            _bindedElements.Add(b);
            b.TextAlignmentChanged += new RoutedPropertyChangedEventHandler<TextAlignment>(textAlignmentControl_TextAlignmentChanged);
        }

        /// <summary>
        /// Writes the chosen alignment to every selected item by the Tag name.
        /// </summary>
        void textAlignmentControl_TextAlignmentChanged(object sender, RoutedPropertyChangedEventArgs<TextAlignment> e)
        {
            TextAlignmentControl alignmentControl = (TextAlignmentControl)sender;
                    foreach (Entity entity in Scene.Current.SelectedItems)
                    {

                                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                                entity.SetValue(dp, alignmentControl.TextAlignment);
                    }
        } 

        

        /// <summary>
        /// Shared by the stroke combo and the font combo, which must therefore be treated as a
        /// ComboBox.
        /// </summary>
        void strokeComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            cb.Loaded -= new RoutedEventHandler(strokeComboBox_Loaded);
            _bindedElements.Add(cb);

            cb.SelectionChanged += new SelectionChangedEventHandler(strokeComboBox_SelectionChanged);
        }

        /// <summary>
        /// Writes SelectedValue, not the changed items of the event, to every selected entity.
        /// </summary>
        void strokeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            foreach (Entity entity in Scene.Current.SelectedItems)
            {
                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                entity.SetValue(dp, cb.SelectedValue);
            }
        }

        void numericUpDown_Loaded(object sender, RoutedEventArgs e)
        {
            NumericUpDown b = (NumericUpDown)sender;

            b.Loaded -= new RoutedEventHandler(numericUpDown_Loaded);
            _bindedElements.Add(b);
            b.ValueChanged += new RoutedPropertyChangedEventHandler<int>(numericUpDown_ValueChanged);
        }

        /// <summary>
        /// A dependency property setter rejects a boxed value of the wrong type, so integers are
        /// converted for double properties. Example: 5 is stored as 5.0 on a double property and as
        /// 5 otherwise.
        /// </summary>
        void numericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<int> e)
        {
            NumericUpDown nb = (NumericUpDown)sender;
            foreach (Entity entity in Scene.Current.SelectedItems)
            {
                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                if(dp.PropertyType == typeof(double))
                    entity.SetValue(dp, (double)nb.Value);
                else
                   entity.SetValue(dp, nb.Value);
            }
        }

        void checkBox_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox b = (CheckBox)sender;

            b.Loaded -= new RoutedEventHandler(checkBox_Loaded);
            _bindedElements.Add(b);
            b.Checked += new RoutedEventHandler(checkBox_Checked);
            b.Unchecked += new RoutedEventHandler(checkBox_Unchecked);
        }

        /// <summary>
        /// Reached only when the box goes to false, so casting IsChecked to bool is defined here.
        /// </summary>
        void checkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            
                    foreach (Entity entity in Scene.Current.SelectedItems)
                    {
                                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                                    entity.SetValue(dp, (bool)checkBox.IsChecked);
                    }
        }

        /// <summary>
        /// Writes true to every selected item when the box becomes checked.
        /// </summary>
        void checkBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
         
            
                    foreach (Entity entity in Scene.Current.SelectedItems)
                    {
                        DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                        entity.SetValue(dp, (bool)checkBox.IsChecked);
                    }
        }

        void brushTabControl_Loaded(object sender, RoutedEventArgs e)
        {
            ComicBrushControl b = (ComicBrushControl)sender;

            b.Loaded -= new RoutedEventHandler(brushTabControl_Loaded);
            b.BrushChanged += new RoutedPropertyChangedEventHandler<Brush>(brushTabControl_BrushChanged);
            _bindedElements.Add(b);
        }

        /// <summary>
        /// A separate clone is made per entity, so selected items never share one brush instance. A
        /// null brush is written as null.
        /// </summary>
        void brushTabControl_BrushChanged(object sender, RoutedPropertyChangedEventArgs<Brush> e)
        {
            ComicBrushControl cBox = (ComicBrushControl)sender;

                   foreach (Entity entity in Scene.Current.SelectedItems)
                   {
                           Brush brush = e.NewValue != null ? e.NewValue.Clone() : null;
                           DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                           entity.SetValue(dp, brush);
                    }
        }

        

        /// <summary>
        /// Writes the event's new value rather than reading the box, to every selected item.
        /// </summary>
        void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            NumericBox slider = (NumericBox)sender;
                      foreach (Entity entity in Scene.Current.SelectedItems)
                    {

                                DependencyProperty dp = DependencyObjectHelper.GetDependencyProperty(entity, (string)((FrameworkElement)sender).Tag, true);
                                entity.SetValue(dp, e.NewValue);
                    }
        }


        /// <summary>
        /// The getter and setter go through the static field, so setting the command on any panel
        /// changes it for all. Bindings made earlier keep the old command.
        /// </summary>
        public RoutedUICommand DataEdit
        {
            get
            {
                return s_DataEdit;
            }
            set
            {
                s_DataEdit = value;
            }
        }

        /// <summary>
        /// The parameter must be a plugin type with a public parameterless constructor; otherwise
        /// nothing happens. The tool is reset to the default before the plugin is activated on the
        /// first selected item of the artboard's scene.
        /// </summary>
        public static void DataEditExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ContextPanel control = (ContextPanel)sender;

            e.Handled = true;

            if (e.Parameter != null)
            {
                    Type type = (Type)e.Parameter;
                    ConstructorInfo ci = type.GetConstructor(new Type[0]);
                    if (ci != null)
                    {
                        Designer artboard = Window1.Current.editionModule.artboard;
                        Scene scene = artboard.Content as Scene;

                        IDataEditPlugin dataEditPlugin = ci.Invoke(new object[0]) as IDataEditPlugin;
                        ToolManager.Current.ActiveTool = ToolManager.Current.DefaultTool;
                        dataEditPlugin.Activate(scene.SelectedItems[0]);
                        
                    }
            }
        }


        private static RoutedUICommand s_DataEdit;
        public RoutedUICommand EditTool
        {
            get
            {
                return s_EditTool;
            }
            set
            {
                s_EditTool = value;
            }
        }

        /// <summary>
        /// The parameter type needs a public constructor taking a UIElement. The edit tool is
        /// created only when exactly one item is selected, receives that item, and becomes the
        /// active tool after its deactivation is hooked.
        /// </summary>
        public static void EditToolExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ContextPanel control = (ContextPanel)sender;

            e.Handled = true;

            if (e.Parameter != null)
            {
                Type type = (Type)e.Parameter;
                ConstructorInfo ci = type.GetConstructor(new Type[] { typeof(UIElement) });
                if (ci != null)
                {
                    Designer artboard = Window1.Current.editionModule.artboard;
                    Scene scene = artboard.Content as Scene;
                    if (scene.SelectedItems.Count == 1)
                    {
                        EditTool editTool = ci.Invoke(new object[] { scene.SelectedItems[0] }) as EditTool;
                        editTool.Deactivated += new RoutedEventHandler(editTool_Deactivated);
                        ToolManager.Current.ActiveTool = editTool;
                    }
                }
            }
        }

        private static RoutedUICommand s_EditTool;
        /// <summary>
        /// The button shows the "_off" image. The "_on" image is kept in Tag for the style to use.
        /// The command must be a RoutedUICommand, since it is cast to read the tooltip text.
        /// </summary>
        private Button InitButton(ICommand command, string imageString)
        {
            Button b = new Button();
            b.Command = command;
            Image image = new Image() {
                Height = 24.0,
                Width = 24.0,
                Source = new BitmapImage(new Uri(@"pack://application:,,,/" + typeof(ContextPanel).Assembly.FullName + @";Component/Images/" + imageString + "_off.png"))
            };
            b.Content = image;
            Image image2 = new Image()
            {
                Height = 24.0,
                Width = 24.0,
                Source = new BitmapImage(new Uri(@"pack://application:,,,/" + typeof(ContextPanel).Assembly.FullName + @";Component/Images/" + imageString + "_on.png")) 
            };
            b.Tag = image2;

            b.Style = Application.Current.Resources["ComicBorderlessButtonStyle"] as Style;
            b.ToolTip = ((RoutedUICommand)command).Text;
            return b;
        }

        /// <summary>
        /// Unhooks itself, makes the selection adorner visible again with its layout recalculated,
        /// and returns to the default tool.
        /// </summary>
        private static void editTool_Deactivated(object sender, RoutedEventArgs e)
        {
            ((EditTool)sender).Deactivated -= new RoutedEventHandler(editTool_Deactivated);
            Designer.Current.SelectionAdorner.Visibility = Visibility.Visible;
            Designer.Current.SelectionAdorner.Selection.RecalcLayout();
            ToolManager.Current.ActiveTool = ToolManager.Current.DefaultTool;
        }

        /// <summary>
        /// Does nothing while a color picker holds the mouse, so working the picker inside a tab
        /// does not start a drag. Otherwise it starts a drag like OnMouseLeftButtonDown, and
        /// marking the event handled stops it from bubbling to the panel.
        /// </summary>
        void expander_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.Captured != null && Mouse.Captured is ComicColorPicker)
            {
            }
            else
            {
                _start = PointToScreen(e.GetPosition(this));
                this.CaptureMouse();
                e.Handled = true;

                this.Opacity = 0.5;
            }
        }

        /// <summary>
        /// A press on the panel that no child handled starts a drag: it records the screen point,
        /// captures the mouse and dims the panel to half opacity.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            _start = PointToScreen(e.GetPosition(this));
            this.CaptureMouse();
            e.Handled = true;

            this.Opacity = 0.5;
        }

        /// <summary>
        /// Moves the panel only while it holds the capture and its transform is the
        /// TranslateTransform set at placement. Screen points are used because the panel moves
        /// under the mouse. Example: _start (100,100) and mouse at (105,98) give X+5 and Y-2.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (Mouse.Captured == this)
            {
                if (this.RenderTransform != null && this.RenderTransform is TranslateTransform)
                {
                    Point p = PointToScreen(e.GetPosition(this));

                    if (p.X != _start.X)
                        ((TranslateTransform)this.RenderTransform).X += p.X - _start.X;

                    if (p.Y != _start.Y)
                        ((TranslateTransform)this.RenderTransform).Y += p.Y - _start.Y;


                    _start = p;
                }


            }

        }

        /// <summary>
        /// Ends a drag by releasing the capture and restoring full opacity. This also runs when no
        /// drag was in progress.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            this.ReleaseMouseCapture();

            this.Opacity = 1;
        }
    }
}
