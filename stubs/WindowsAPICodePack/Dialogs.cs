// Stand-in for Microsoft.WindowsAPICodePack.Dialogs: the program imports the namespace but calls
// nothing in it, so it only holds this marker type to exist.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    internal static class NamespaceMarker
    {
    }
}
