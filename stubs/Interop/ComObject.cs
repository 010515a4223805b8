// Stand-in support for the ADOX and IWshRuntimeLibrary interop stand-ins: late-bound calls on a COM
// object created from its ProgID. Works where COM does (Windows) and throws elsewhere.
using System;
using System.Reflection;

namespace Interop
{
    /// <summary>
    /// Late-bound access to a COM object.
    /// </summary>
    internal static class ComObject
    {
        /// <summary>
        /// Creates the COM object registered under <paramref name="progId"/>; throws when it is not
        /// registered or there is no COM.
        /// </summary>
        public static object Create(string progId)
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
        }

        /// <summary>
        /// Calls the method <paramref name="name"/> of <paramref name="target"/>.
        /// </summary>
        public static object Invoke(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }

        /// <summary>
        /// Reads the property <paramref name="name"/> of <paramref name="target"/>.
        /// </summary>
        public static object Get(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        /// <summary>
        /// Sets the property <paramref name="name"/> of <paramref name="target"/>.
        /// </summary>
        public static void Set(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new object[] { value });
        }
    }
}
