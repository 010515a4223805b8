using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PelbeTro.Plugin
{
    /// <summary>
    /// Plug-in types found in a folder, each with the attributes it was found by.
    /// </summary>
    public class PluginCollection : Dictionary<Type, object[]>
    {
    }

    /// <summary>
    /// Finds the plug-in types in the assemblies of a folder: the public classes that implement a
    /// plug-in interface (matched by its full name, as the program matches them).
    /// </summary>
    public static class PluginStore
    {
        /// <summary>
        /// Returns the plug-in types of the assemblies in <paramref name="folder"/> whose file names
        /// match <paramref name="pattern"/> (e.g. "*.dll"), that implement
        /// <paramref name="interfaceType"/> and carry at least one <paramref name="attributeType"/>
        /// attribute; each maps to its attributes of that type. The collection is empty when the
        /// folder does not exist.
        /// </summary>
        public static PluginCollection FindPlugins(Type interfaceType, Type attributeType, string folder, string pattern)
        {
            PluginCollection plugins = new PluginCollection();
            foreach (Type type in GetPluginTypes(interfaceType, folder, pattern))
            {
                object[] attributes = type.GetCustomAttributes(attributeType, false);
                if (attributes.Length > 0 && !plugins.ContainsKey(type))
                    plugins.Add(type, attributes);
            }
            return plugins;
        }

        /// <summary>
        /// Returns the first type of the assemblies in <paramref name="folder"/> matching
        /// <paramref name="pattern"/> that implements <paramref name="interfaceType"/>, or null
        /// when there is none (or no such folder).
        /// </summary>
        public static Type FindPluginsWithInterface(Type interfaceType, string folder, string pattern)
        {
            foreach (Type type in GetPluginTypes(interfaceType, folder, pattern))
                return type;
            return null;
        }

        /// <summary>
        /// The concrete public classes implementing <paramref name="interfaceType"/> in the
        /// assemblies of the folder. A file that is not a .NET assembly is skipped.
        /// </summary>
        private static IEnumerable<Type> GetPluginTypes(Type interfaceType, string folder, string pattern)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                yield break;

            string[] files = Directory.GetFiles(folder, pattern);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }

                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.IsClass && !type.IsAbstract && type.GetInterface(interfaceType.FullName, false) != null)
                        yield return type;
                }
            }
        }
    }
}
