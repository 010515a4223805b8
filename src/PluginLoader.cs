/*
 * Finds a type implementing the given interface among the *.dll files in the Plugins folder beside
 * the entry assembly, then calls that type's public static RunPlugin with the parameters and
 * returns the result.
 */
using PelbeTro.Plugin;
using PelbeTro.Utilities.Extensions;
using System;
using System.IO;
using System.Reflection;

namespace PelbeTro.Comic
{
    public class PluginLoader
    {
        internal static object RunPlugin(object[] parameters, Type interfaceType)
        {
            Type type = PluginStore.FindPluginsWithInterface(interfaceType, Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Plugins"), "*.dll");
            if (type != null)
            {
                MethodInfo method = type.GetMethod("RunPlugin", BindingFlags.Static | BindingFlags.Public);
                if (method != null)
                {
                    try
                    {
                        return method.Invoke(null, parameters);
                    }
                    catch (Exception ex)
                    {
                        ex.TraceException();
                    }
                }
            }
            // A boxed false is returned alike when no plugin type is found, when it has no
            // RunPlugin method, and when the call throws and the exception is traced.
            return false;
        }
    }
}
