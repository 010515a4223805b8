using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using PelbeTro.Design;

namespace PelbeTro.Plugin
{
    /// <summary>
    /// A scanner plug-in. The program calls its public static <c>RunPlugin()</c>, which returns
    /// the path of the image it acquired (or null).
    /// </summary>
    public interface ITwainPlugin
    {
    }

    /// <summary>
    /// An effect applied to a photo's image. Its parameters are dependency properties of the
    /// plug-in, announced by public static fields carrying <see cref="ArgumentAttribute"/>.
    /// </summary>
    public interface IBitmapEffectPlugin
    {
        /// <summary>
        /// Raised when one of the plug-in's parameters changes.
        /// </summary>
        event DependencyPropertyChangedEventHandler ParameterChanged;

        /// <summary>
        /// Returns <paramref name="source"/> with the effect applied.
        /// </summary>
        BitmapSource Apply(BitmapSource source);
    }

    /// <summary>
    /// A plug-in that edits the data of the selected item. It has a public parameterless
    /// constructor and a public static <c>bool CanExecute()</c>, and carries
    /// <see cref="EditPluginAttribute"/>.
    /// </summary>
    public interface IDataEditPlugin
    {
        /// <summary>
        /// Starts editing <paramref name="item"/>, the first selected entity.
        /// </summary>
        void Activate(Entity item);
    }

    /// <summary>
    /// A plug-in that exports the document; its types sit in "Export.*.dll" files and carry
    /// <see cref="ExportPluginAttribute"/>.
    /// </summary>
    public interface IExportPlugin
    {
        /// <summary>
        /// Reads the settings saved by <see cref="SaveSettings"/>.
        /// </summary>
        void LoadSettings(XmlReader reader);

        /// <summary>
        /// Writes the plug-in's settings.
        /// </summary>
        void SaveSettings(XmlWriter writer);

        /// <summary>
        /// Exports <paramref name="document"/> (the program's comic document); with
        /// <paramref name="interactive"/> the plug-in may ask the user for its options.
        /// </summary>
        void Export(object document, bool interactive);
    }
}

namespace PelbeTro.Plugin.Edition
{
    /// <summary>
    /// An edit or create tool plug-in: a tool class with a constructor taking the edited
    /// element (UIElement). Edit tools carry <see cref="PelbeTro.Plugin.EditPluginAttribute"/> and
    /// a public static <c>bool CanExecute()</c>; create tools carry
    /// <see cref="PelbeTro.Plugin.CreatePluginAttribute"/>.
    /// </summary>
    public interface IEditToolPlugin
    {
    }
}
