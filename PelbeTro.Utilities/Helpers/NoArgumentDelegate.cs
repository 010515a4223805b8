namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// A method without arguments or result, as handed to a dispatcher.
    /// </summary>
    public delegate void NoArgumentDelegate();
}
