using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Xml;
using PelbeTro.Plugin;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Photos
{
    /// <summary>
    /// One effect of a photo: an instance of an <see cref="IBitmapEffectPlugin"/>, which can be
    /// switched off.
    /// </summary>
    public class Effect : INotifyPropertyChanged
    {
        /// <summary>
        /// Whether the effect applies; read by the program's undo, which records the value before
        /// a change.
        /// </summary>
        public bool _isEnabled = true;

        private IBitmapEffectPlugin _plugin;
        private string _name;

        /// <summary>
        /// Raised when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when <see cref="IsEnabled"/> is set to a new value (not by an undo).
        /// </summary>
        internal event EventHandler IsEnabledChanged;

        /// <summary>
        /// Creates the effect of the plug-in type <paramref name="pluginType"/>, through its
        /// public parameterless constructor.
        /// </summary>
        public Effect(Type pluginType)
        {
            _plugin = (IBitmapEffectPlugin)Activator.CreateInstance(pluginType);
            _name = pluginType.Name;
            foreach (BitmapEffectAttribute attribute in pluginType.GetCustomAttributes(typeof(BitmapEffectAttribute), false))
            {
                _name = StringTableHelper.GetString(pluginType, attribute.Name);
                break;
            }
        }

        /// <summary>
        /// The localized name of the effect.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// The plug-in, whose dependency properties are the effect's parameters.
        /// </summary>
        public IBitmapEffectPlugin Plugin
        {
            get { return _plugin; }
        }

        /// <summary>
        /// Gets or sets whether the effect applies.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled != value)
                {
                    SetIsEnabled(value);
                    if (IsEnabledChanged != null)
                        IsEnabledChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Sets <see cref="IsEnabled"/> without telling the owning collection (for undo).
        /// </summary>
        internal void SetIsEnabled(bool value)
        {
            _isEnabled = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("IsEnabled"));
        }

        /// <summary>
        /// Writes the plug-in type, whether the effect applies and the values of the plug-in's
        /// parameters (its dependency properties marked with <see cref="ArgumentAttribute"/>).
        /// </summary>
        internal void Save(XmlElement element)
        {
            Type type = _plugin.GetType();
            element.SetAttribute("Type", type.FullName + ", " + type.Assembly.GetName().Name);
            element.SetAttribute("IsEnabled", _isEnabled.ToString());
            DependencyObject plugin = _plugin as DependencyObject;
            if (plugin == null)
                return;
            foreach (DependencyProperty property in GetParameters(type))
                element.SetAttribute(property.Name, XamlWriter.Save(plugin.GetValue(property)));
        }

        /// <summary>
        /// Returns the effect that <see cref="Save"/> wrote, or null when its plug-in cannot be
        /// found, beside the program in its Plugins folder either.
        /// </summary>
        internal static Effect Load(XmlElement element)
        {
            string typeName = element.GetAttribute("Type");
            Type type = Type.GetType(typeName, false);
            if (type == null)
            {
                int comma = typeName.IndexOf(',');
                string file = System.IO.Path.Combine(System.IO.Path.Combine(PathHelper.EntryDirectory(), "Plugins"), typeName.Substring(comma + 1).Trim() + ".dll");
                if (comma < 0 || !File.Exists(file))
                    return null;
                type = Assembly.LoadFrom(file).GetType(typeName.Substring(0, comma), false);
                if (type == null)
                    return null;
            }

            Effect effect = new Effect(type);
            effect._isEnabled = element.GetAttribute("IsEnabled") != bool.FalseString;
            DependencyObject plugin = effect._plugin as DependencyObject;
            if (plugin != null)
            {
                foreach (DependencyProperty property in GetParameters(type))
                {
                    if (element.HasAttribute(property.Name))
                        plugin.SetValue(property, XamlReader.Parse(element.GetAttribute(property.Name)));
                }
            }
            return effect;
        }

        private static System.Collections.Generic.IEnumerable<DependencyProperty> GetParameters(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy))
            {
                DependencyProperty property = field.GetValue(null) as DependencyProperty;
                if (property != null && !property.ReadOnly && field.IsDefined(typeof(ArgumentAttribute), false))
                    yield return property;
            }
        }

        /// <summary>
        /// Returns <paramref name="source"/> with the effect applied, or as is when it is off.
        /// </summary>
        public BitmapSource Apply(BitmapSource source)
        {
            return _isEnabled ? _plugin.Apply(source) : source;
        }
    }

    /// <summary>
    /// The effects of a photo, applied in order.
    /// </summary>
    public class EffectCollection : ObservableCollection<Effect>
    {
        /// <summary>
        /// Raised, with the effect as sender, when an effect is switched on or off.
        /// </summary>
        public event EventHandler ItemChanged;

        /// <summary>
        /// Inserts an effect and follows its switching.
        /// </summary>
        protected override void InsertItem(int index, Effect item)
        {
            item.IsEnabledChanged += Item_IsEnabledChanged;
            base.InsertItem(index, item);
        }

        /// <summary>
        /// Replaces an effect.
        /// </summary>
        protected override void SetItem(int index, Effect item)
        {
            this[index].IsEnabledChanged -= Item_IsEnabledChanged;
            item.IsEnabledChanged += Item_IsEnabledChanged;
            base.SetItem(index, item);
        }

        /// <summary>
        /// Removes an effect.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            this[index].IsEnabledChanged -= Item_IsEnabledChanged;
            base.RemoveItem(index);
        }

        /// <summary>
        /// Removes every effect.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (Effect effect in this)
                effect.IsEnabledChanged -= Item_IsEnabledChanged;
            base.ClearItems();
        }

        /// <summary>
        /// Replaces every effect by <paramref name="effects"/>, with a single change notification.
        /// </summary>
        internal void Reset(Effect[] effects)
        {
            foreach (Effect effect in Items)
                effect.IsEnabledChanged -= Item_IsEnabledChanged;
            Items.Clear();
            foreach (Effect effect in effects)
            {
                effect.IsEnabledChanged += Item_IsEnabledChanged;
                Items.Add(effect);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void Item_IsEnabledChanged(object sender, EventArgs e)
        {
            if (ItemChanged != null)
                ItemChanged(sender, e);
        }
    }
}
