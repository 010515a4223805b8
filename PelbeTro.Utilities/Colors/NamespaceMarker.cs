namespace PelbeTro.Colors
{
    /// <summary>
    /// The program imports this namespace but uses nothing in it; this type only makes it exist.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
