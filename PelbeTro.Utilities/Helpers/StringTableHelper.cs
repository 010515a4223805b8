using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Reads the localized strings and objects of the XAML string tables: resource dictionaries
    /// of strings, such as the program's "/StringTable.xaml", and the "StringTable.xaml" that each
    /// library assembly holds.
    /// </summary>
    public static class StringTableHelper
    {
        private static Dictionary<string, ResourceDictionary> s_tables = new Dictionary<string, ResourceDictionary>();

        /// <summary>
        /// Returns the string of <paramref name="key"/> in the string table at
        /// <paramref name="path"/> (a pack URI relative to the program, e.g. "/StringTable.xaml"),
        /// or the key itself when the table does not hold it.
        /// </summary>
        public static string GetString(string path, string key)
        {
            string text = GetValue(path, key) as string;
            return (text != null) ? text : key;
        }

        /// <summary>
        /// Returns the string of <paramref name="key"/> in the string table of the assembly that
        /// holds <paramref name="type"/>, or the key itself when the table does not hold it.
        /// </summary>
        public static string GetString(Type type, string key)
        {
            return GetString(GetPath(type), key);
        }

        /// <summary>
        /// Returns the object of <paramref name="key"/> (e.g. an image) in the string table of the
        /// assembly that holds <paramref name="type"/>, or null.
        /// </summary>
        public static object GetObject(Type type, string key)
        {
            return GetValue(GetPath(type), key);
        }

        private static string GetPath(Type type)
        {
            return "/" + type.Assembly.GetName().Name + ";component/StringTable.xaml";
        }

        private static object GetValue(string path, string key)
        {
            if (key == null)
                return null;
            ResourceDictionary table;
            lock (s_tables)
            {
                if (!s_tables.TryGetValue(path, out table))
                {
                    try
                    {
                        table = new ResourceDictionary();
                        table.Source = new Uri(path, UriKind.Relative);
                    }
                    catch (Exception)
                    {
                        // An assembly without a string table (e.g. a plug-in) shows its keys.
                        table = null;
                    }
                    s_tables[path] = table;
                }
            }
            return (table != null) ? table[key] : null;
        }
    }
}
