/*
 * Edits the ordered list of bitmap effects on a photo. It shows the list, offers commands to add,
 * delete and reorder entries, and builds an editor panel for the selected effect's parameters.
 * Setting Photo swaps the watched EffectCollection, and that collection's change events re-render
 * the photo and record undo steps. At construction the add menu is filled by loading DLLs from the
 * plugins folder and grouping plugin types by category. Selecting an effect moves the
 * ParameterChanged subscription to the new plugin and rebuilds the options grid from that plugin's
 * static fields, and each of the four commands registers an undo entry on the current scene before
 * changing the collection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Reflection;
using System.Collections;
using System.Windows.Input;
using PelbeTro.Design;
using PelbeTro.Controls;
using PelbeTro.Photos;
using PelbeTro.Plugin;
using PelbeTro.Utilities.Win32;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Controls.Converters;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.IO;
using System.Diagnostics;
using PelbeTro.Utilities;
using PelbeTro.Math;
using System.Collections.Specialized;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Interaction logic for EffectControl.xaml
    /// </summary>
    public partial class EffectControl : UserControl
    {
        /// <summary>
        /// Photo being edited; when null, an empty collection not tied to any photo is shown
        /// instead.
        /// </summary>
        private Photo _photo;
        /// <summary>
        /// Collection currently bound to the list; its events are hooked and unhooked only through
        /// the Effects setter.
        /// </summary>
        private EffectCollection _effects;

        /// <summary>
        /// Shared by all instances; the static constructor creates these before any instance
        /// constructor binds them.
        /// </summary>
        private static RoutedUICommand s_deleteCommand;
        private static RoutedUICommand s_upCommand;
        private static RoutedUICommand s_downCommand;
        private static RoutedUICommand s_addCommand;

        public Photo Photo
        {
            get
            {
                return _photo;
            }
            set
            {
                _photo = value;
                if (_photo != null)
                {
                    // Binds the photo's own collection, so edits made here change the photo
                    // directly.
                    this.Effects = _photo.Effects;
                    addEffect.IsEnabled = true;
                }
                else
                {
                    // Without a photo the list is cleared rather than left showing the previous
                    // photo's effects, and adding is disabled.
                    this.Effects = new EffectCollection();
                    addEffect.IsEnabled = false;
                }
            }
        }

        public EffectCollection Effects
        {
            get
            {
                return _effects;
            }
            internal set
            {
                // Unhooks the old collection first, so it no longer triggers re-renders or undo
                // entries for a photo that is no longer shown.
                if (_effects != null)
                {
                    _effects.CollectionChanged -= Effects_CollectionChanged;
                    _effects.ItemChanged -= Effects_ItemChanged;
                }
                _effects = value;
                if (_effects != null)
                {
                    _effects.CollectionChanged += Effects_CollectionChanged;
                    _effects.ItemChanged += Effects_ItemChanged;
                }
                effects.ItemsSource = _effects;
            }
        }

        public EffectControl()
        {
            InitializeComponent();

            // Command bindings
            this.CommandBindings.Add(new CommandBinding(s_deleteCommand, ExecuteDeleteCommand, CanExecuteDeleteCommand));
            // Bindings sit on this control, so commands raised by child buttons or menu items
            // route up to it; the static handlers therefore cast sender to EffectControl.
            this.CommandBindings.Add(new CommandBinding(s_upCommand, ExecuteUpCommand, CanExecuteUpCommand));
            this.CommandBindings.Add(new CommandBinding(s_downCommand, ExecuteDownCommand, CanExecuteDownCommand));
            this.CommandBindings.Add(new CommandBinding(s_addCommand, ExecuteAddCommand, CanExecuteAddCommand));

            // Create a new collection of effects
            Effects = new EffectCollection();

            // The add button gets no command here; its context menu items carry AddCommand along
            // with a plugin type.
            moveEffectUp.Command = EffectControl.UpCommand;
            moveEffectDown.Command = EffectControl.DownCommand;
            deleteEffect.Command = EffectControl.DeleteCommand;

            // Must follow InitializeComponent, because the scan attaches the menu it builds to
            // addEffect.
            this.ScanForPlugins(Infos.PluginsDirectory);
        }

        private void InvalidateEffects()
        {
            // With no photo there is nothing to re-render.
            if (Photo != null)
            {
                Photo.InvalidateEffects();
            }
        }

        private void Effects_ItemChanged(object sender, EventArgs e)
        {
            // Treats an item change as an enabled toggle: the undo action is given the inverse of
            // the effect's current enabled flag.
            Effect ef = sender as Effect;
            if (ef != null)
            {
                ((Scene)Designer.Current.Content).UndoManager.Register(new EffectVisibilityChangedAction(Photo, ef, !ef._isEnabled));
            }
            
            // Re-renders even when the sender is not an Effect.
            InvalidateEffects();
        }

        private void Effects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or move changes the render order or contents, so the photo is
            // invalidated.
            InvalidateEffects();
        }

        #region Commands
        static EffectControl()
        {
            s_deleteCommand = new RoutedUICommand("Delete", "delete", typeof(EffectControl));
            s_upCommand = new RoutedUICommand("Up", "up", typeof(EffectControl));
            s_downCommand = new RoutedUICommand("Down", "down", typeof(EffectControl));
            s_addCommand = new RoutedUICommand("Add", "add", typeof(EffectControl));
        }

        /// <summary>
        /// Assumes the plugin that raised the event belongs to the selected effect, which holds
        /// because the subscription follows the selection in effects_SelectionChanged.
        /// </summary>
        private void plugin_ParameterChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Effect curEffect = Effects[effects.SelectedIndex];
            // Undo name is the effect name, " : ", then the property name localized through the
            // plugin type's string table.
            string undoName = string.Format("{0} : {1}", curEffect.Name, StringTableHelper.GetString(curEffect.Plugin.GetType(), e.Property.Name));
            ((Scene)Designer.Current.Content).UndoManager.Register(new EffectPropertyChangedAction(Photo, curEffect, e, undoName));
            this.InvalidateEffects();
        }

        public static RoutedUICommand DeleteCommand
        {
            get
            {
                return s_deleteCommand;
            }
        }

        public static RoutedUICommand UpCommand
        {
            get
            {
                return s_upCommand;
            }
        }

        public static RoutedUICommand DownCommand
        {
            get
            {
                return s_downCommand;
            }
        }

        public static RoutedUICommand AddCommand
        {
            get
            {
                return s_addCommand;
            }
        }

        public static void CanExecuteAddCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            EffectControl c = (EffectControl)sender;
            // Adding only needs a photo to attach the effect to.
            e.CanExecute = (c.Photo != null);
            e.Handled = true;
        }

        public static void CanExecuteDeleteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            EffectControl c = (EffectControl)sender;
            // A selection is required because ExecuteDeleteCommand removes at SelectedIndex.
            e.CanExecute = (c.Photo != null && c.Effects.Count > 0) && (c.effects.SelectedIndex >= 0);
            e.Handled = true;
        }

        public static void CanExecuteUpCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            EffectControl c = (EffectControl)sender;
            // Enabled only when the selection is not already first; with 3 effects and index 0 it
            // is off.
            e.CanExecute = (c.Effects.Count > 1) && (c.effects.SelectedIndex > 0);
            e.Handled = true;
        }

        public static void CanExecuteDownCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            EffectControl c = (EffectControl)sender;
            // Enabled only when the selection is not last; with 3 effects and index 2, 2 < 2 fails
            // and the command is off.
            e.CanExecute = (c.Effects.Count > 1) && (c.effects.SelectedIndex >= 0) && (c.effects.SelectedIndex < c.Effects.Count - 1);
            e.Handled = true;
        }

        public static void ExecuteAddCommand(object sender, ExecutedRoutedEventArgs e)
        {            
            EffectControl c = (EffectControl)sender;
            
            ((Scene)Designer.Current.Content).UndoManager.Register(new EffectAction(new object[] { c.Photo }, "Add Effect"));
            // e.Parameter is the plugin Type stored on the menu item by ScanForPlugins; the Effect
            // is built from that type.
            c.Effects.Add(new Effect(e.Parameter as Type));
            // Selecting the new last item raises SelectionChanged, which hooks its plugin and
            // builds its option controls.
            c.effects.SelectedIndex = c.Effects.Count - 1;            
            e.Handled = true;
        }

        public static void ExecuteDeleteCommand(object sender, ExecutedRoutedEventArgs e)
        {            
            EffectControl c = (EffectControl)sender;
            
            ((Scene)Designer.Current.Content).UndoManager.Register(new EffectAction(new object[] { c.Photo }, "Delete Effect"));
            // The undo entry is registered before the removal changes the collection, in the same
            // order as the other commands.
            c.Effects.RemoveAt(c.effects.SelectedIndex);
            e.Handled = true;
        }

        public static void ExecuteUpCommand(object sender, ExecutedRoutedEventArgs e)
        {           
            EffectControl c = (EffectControl)sender;
            
            ((Scene)Designer.Current.Content).UndoManager.Register(new EffectAction(new object[] { c.Photo }, "Move Effect Up"));
            // Passes the neighbour above first and the selection second; with SelectedIndex 2 the
            // call is Move(1, 2).
            c.Effects.Move(c.effects.SelectedIndex - 1, c.effects.SelectedIndex);
            e.Handled = true;
        }


        public static void ExecuteDownCommand(object sender, ExecutedRoutedEventArgs e)
        {          
            EffectControl c = (EffectControl)sender;
            
            ((Scene)Designer.Current.Content).UndoManager.Register(new EffectAction(new object[] { c.Photo }, "Move Effect Down"));
            // Passes the neighbour below first and the selection second; with SelectedIndex 0 the
            // call is Move(1, 0).
            c.Effects.Move(c.effects.SelectedIndex + 1, c.effects.SelectedIndex);
            e.Handled = true;
        }

        private void ScanForPlugins(string path)
        {
            // Popup context menu for plugins
            ContextMenu menu = new ContextMenu();
            // The plugin list appears as the add button's context menu.
            addEffect.ContextMenu = menu;

            // Keyed by the raw category key, so top-level menus are ordered by key, not by their
            // localized headers.
            SortedList<string, MenuItem> categories = new SortedList<string, MenuItem>();

            // The outer try catches a failing folder listing; a file that cannot be loaded, or
            // whose types cannot all be loaded, is skipped and the scan goes on with the next.
            try
            {
                // Load each plugin assembly and find plugins in them            
                string[] plugins = Directory.GetFiles(path, "*.dll");            
                if (plugins != null)
                {
                    foreach (string plugin in plugins)
                    {
                        Type[] types;
                        try
                        {
                            // The assembly load and type listing are both inside this try, so
                            // either failure skips only this file.
                            types = Assembly.LoadFrom(plugin).GetTypes();
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex);
                            continue;
                        }
                        foreach (Type type in types)
                        {
                            // Matches by interface full name rather than type identity, so a type
                            // implementing a same-named interface from another assembly also
                            // qualifies.
                            if (type.GetInterface(typeof(IBitmapEffectPlugin).FullName, false) != null)
                            {
                                // A type may carry several attributes, and each one yields its own
                                // menu item.
                                foreach (BitmapEffectAttribute eff in type.GetCustomAttributes(typeof(BitmapEffectAttribute), false))
                                {
                                    if (eff.Name == "name_crop") // Crop is special, ignore it
                                        continue;

                                    MenuItem category = null;

                                    // Do we already have a menu for this category?
                                    if (!categories.TryGetValue(eff.Category, out category))
                                    {
                                        category = new MenuItem();
                                        // The header is localized through the first plugin type
                                        // seen in that category.
                                        category.Header = StringTableHelper.GetString(type, eff.Category);
                                        categories.Add(eff.Category, category);
                                    }

                                    MenuItem item = new MenuItem();
                                    item.Header = StringTableHelper.GetString(type, eff.Name);
                                    item.Command = AddCommand;
                                    // The type becomes the command parameter that
                                    // ExecuteAddCommand turns into a new Effect.
                                    item.CommandParameter = type;
                                    category.Items.Add(item);                                
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed folder listing is only logged; any categories already collected are
                // still added below.
                Debug.WriteLine(ex);
            }

            // Add all categories to the menu
            foreach (KeyValuePair<string, MenuItem> cat in categories)
            {
                menu.Items.Add(cat.Value);
            }
        }
        #endregion

        private void effects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first removed and first added items are used, matching a single-selection
            // list.
            if (e.RemovedItems.Count > 0)
            {
                IBitmapEffectPlugin plugin = (e.RemovedItems[0] as Effect).Plugin;
                // Unhooks the deselected plugin, so its later changes are not recorded against
                // whatever is selected now.
                plugin.ParameterChanged -= plugin_ParameterChanged;
            }
            if (e.AddedItems.Count > 0)
            {
                IBitmapEffectPlugin plugin = (e.AddedItems[0] as Effect).Plugin;
                plugin.ParameterChanged += plugin_ParameterChanged;

                AutoGenOptions(plugin);
            }
        }

        /// <summary>
        /// Automatically create controls based on a Plugins' fields to control the plugin
        /// </summary>
        /// <param name="plugin"></param>
        protected void AutoGenOptions(IBitmapEffectPlugin plugin)
        {
            // Clears both children and rows so the panel reflects only the newly selected plugin.
            this.options.Children.Clear();
            this.options.RowDefinitions.Clear();

            // Loop through the plugin fields...             
            foreach (FieldInfo info in plugin.GetType().GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy))
            {
                // Loop through attributes (its possible to have more than one)
                foreach (ArgumentAttribute arg in info.GetCustomAttributes(typeof(ArgumentAttribute), false))
                {
                    // One auto-height row per attribute, holding a label in column 0 and a control
                    // in column 1.
                    RowDefinition row = new RowDefinition();
                    row.Height = new GridLength(0, GridUnitType.Auto);
                    options.RowDefinitions.Add(row);

                    // Create the label
                    TextBlock label = new TextBlock();
                    label.HorizontalAlignment = HorizontalAlignment.Right;
                    label.Margin = new Thickness(0, 0, 5, 0);
                    label.Text = StringTableHelper.GetString(plugin.GetType(), arg.Name);

                    Border labelBorder = new Border();
                    labelBorder.VerticalAlignment = VerticalAlignment.Center;
                    labelBorder.Child = label;
                    options.Children.Add(labelBorder);

                    // Move it to where we want it
                    labelBorder.SetValue(Grid.RowProperty, options.RowDefinitions.Count - 1);
                    // The first label has Count 1 here and gets no top margin; every later row is
                    // spaced 5 units down.
                    if (options.Children.Count > 1)
                        labelBorder.Margin = new Thickness(0, 5, 0, 0);

                    // Create the control                    
                    FrameworkElement control = null;

                    if (arg.ControlType == "ColorBox" || arg.ControlType == "ColorButtonSlider")
                    {
                        // The property name is the field name with "Property" removed, e.g.
                        // "GlowColorProperty" becomes "GlowColor"; Replace removes every
                        // occurrence, not just a suffix.
                        DependencyProperty prop = (plugin as DependencyObject).GetDependencyProperty(info.Name.Replace("Property", ""), true);

                        ColorButton colorButton = new ColorButton();

                        Binding b = new Binding(info.Name.Replace("Property", ""));
                        b.Source = plugin as DependencyObject;
                        // A Brush-valued property is converted, since the ColorButton binds
                        // through its ColorProperty.
                        if ((plugin as DependencyObject).GetValue(prop) is Brush)
                        {
                            b.Converter = new BrushToColorConverter();
                        }
                        b.Mode = BindingMode.TwoWay;
                        colorButton.SetBinding(ColorButton.ColorProperty, b);

                        control = colorButton;
                    }
                    else if (arg.ControlType == "Slider")
                    {
                        // Sliders have to be added manually
                        if (info.Name.Contains("Opacity"))
                        {
                            PercentBox box = new PercentBox();
                            // Limits come from the attribute and are applied before the binding
                            // sets the initial value.
                            box.Minimum = arg.Minimum;
                            box.Maximum = arg.Maximum;

                            Binding b = new Binding(info.Name.Replace("Property", ""));
                            b.Source = plugin as DependencyObject;
                            b.Mode = BindingMode.TwoWay;
                            // Two-way binding writes edits straight into the plugin, which raises
                            // ParameterChanged and leads to an undo entry and a re-render.
                            box.SetBinding(NumericBox.ValueProperty, b);

                            control = box;
                        }
                        else
                        {
                            NumericBox box = new NumericBox();
                            box.Minimum = arg.Minimum;
                            box.Maximum = arg.Maximum;

                            Binding b = new Binding(info.Name.Replace("Property", ""));
                            b.Source = plugin as DependencyObject;
                            b.Mode = BindingMode.TwoWay;
                            box.SetBinding(NumericBox.ValueProperty, b);

                            control = box;
                        }
                    }
                    else
                        control = ControlHelper.CreateControl(plugin as DependencyObject, info.Name.Replace("Property", ""), arg.ControlType, arg.Minimum, arg.Maximum);
                    
                    if (control != null)
                    {
                        Border controlBorder = new Border();
                        controlBorder.VerticalAlignment = VerticalAlignment.Center;
                        controlBorder.Child = control;

                        // By now this row's label is in Children, so for the first row Count is 1
                        // and the control gets no margin, matching its label.
                        if (options.Children.Count > 1)
                            controlBorder.Margin = new Thickness(0,5,0,0);

                        options.Children.Add(controlBorder);
                        
                        // Col/row stuff so it gets centred
                        controlBorder.SetValue(Grid.ColumnProperty, 1);
                        controlBorder.SetValue(Grid.RowProperty, options.RowDefinitions.Count - 1);
                    }
                }
            }
        }
    }
}
