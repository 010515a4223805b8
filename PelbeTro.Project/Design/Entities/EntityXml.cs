using System.Globalization;
using System.Windows.Markup;
using System.Xml;

namespace PelbeTro.Project.Design.Entities
{
    /// <summary>
    /// Writes and reads the values of entity properties in the document's XML: objects (brushes,
    /// geometries, pens...) as XAML, numbers in the invariant culture.
    /// </summary>
    internal static class EntityXml
    {
        /// <summary>
        /// Writes <paramref name="value"/> as XAML; nothing for null.
        /// </summary>
        public static void SetObject(XmlElement element, string name, object value)
        {
            if (value != null)
                element.SetAttribute(name, XamlWriter.Save(value));
        }

        /// <summary>
        /// Reads a value written by <see cref="SetObject"/>, or returns
        /// <paramref name="defaultValue"/> when the attribute is missing.
        /// </summary>
        public static T GetObject<T>(XmlElement element, string name, T defaultValue) where T : class
        {
            if (!element.HasAttribute(name))
                return defaultValue;
            return XamlReader.Parse(element.GetAttribute(name)) as T;
        }

        /// <summary>
        /// Writes a number in the invariant culture.
        /// </summary>
        public static void SetDouble(XmlElement element, string name, double value)
        {
            element.SetAttribute(name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads a number written by <see cref="SetDouble"/>, or returns
        /// <paramref name="defaultValue"/> when the attribute is missing.
        /// </summary>
        public static double GetDouble(XmlElement element, string name, double defaultValue)
        {
            if (!element.HasAttribute(name))
                return defaultValue;
            return double.Parse(element.GetAttribute(name), CultureInfo.InvariantCulture);
        }
    }
}
