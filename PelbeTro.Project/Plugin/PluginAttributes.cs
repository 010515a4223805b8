using System;

namespace PelbeTro.Plugin
{
    /// <summary>
    /// Marks a public static dependency-property field (named "XxxProperty") as an option the
    /// program shows an editor for. Names and categories are string-table keys.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class ArgumentAttribute : Attribute
    {
        private double _minimum = double.MinValue;
        private double _maximum = double.MaxValue;
        private double _valueChange = double.NaN;

        /// <summary>
        /// The string-table key of the label.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The string-table key of the tab the editor goes in; none keeps it out of the panel.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// The kind of editor: "NumericBox", "Slider", "ColorBox", "BrushBox", "NumericUpDown"...
        /// </summary>
        public string ControlType { get; set; }

        /// <summary>
        /// The smallest value the editor allows.
        /// </summary>
        public double Minimum
        {
            get { return _minimum; }
            set { _minimum = value; }
        }

        /// <summary>
        /// The largest value the editor allows.
        /// </summary>
        public double Maximum
        {
            get { return _maximum; }
            set { _maximum = value; }
        }

        /// <summary>
        /// The step of a numeric editor; NaN keeps the editor's own.
        /// </summary>
        public double ValueChange
        {
            get { return _valueChange; }
            set { _valueChange = value; }
        }

        /// <summary>
        /// Whether the editor goes in the advanced part of its tab.
        /// </summary>
        public bool IsAdvanced { get; set; }

        /// <summary>
        /// Whether the editor spans the whole row, with no label.
        /// </summary>
        public bool IsLarge { get; set; }

        /// <summary>
        /// The width of the editor; 0 lets it stretch.
        /// </summary>
        public double DefaultWidth { get; set; }
    }

    /// <summary>
    /// Names an <see cref="IBitmapEffectPlugin"/> in the effect menu (string-table keys).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BitmapEffectAttribute : Attribute
    {
        /// <summary>
        /// The menu entry.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The submenu the entry goes in.
        /// </summary>
        public string Category { get; set; }
    }

    /// <summary>
    /// Names an <see cref="IExportPlugin"/> in the export menu (a string-table key).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ExportPluginAttribute : Attribute
    {
        /// <summary>
        /// The menu entry.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Describes a tool plug-in in the edit pane. Name, Category and ToolTip are string-table
    /// keys, Icon the key of an Image in the plug-in's string table.
    /// </summary>
    public abstract class ToolPluginAttribute : Attribute
    {
        private string _toolTip = string.Empty;

        /// <summary>
        /// The name shown for the tool.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The group of the tool list; null is "Default".
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// The key of the tool's icon, or null.
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// The tool tip; empty for none.
        /// </summary>
        public string ToolTip
        {
            get { return _toolTip; }
            set { _toolTip = value; }
        }
    }

    /// <summary>
    /// Marks an edit tool or data edit plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditPluginAttribute : ToolPluginAttribute
    {
        /// <summary>
        /// The rank of the tool when the program picks one for the selection: lower first.
        /// </summary>
        public int ZIndex { get; set; }
    }

    /// <summary>
    /// Marks a create tool plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CreatePluginAttribute : ToolPluginAttribute
    {
    }
}
