namespace PelbeTro.Controls
{
    /// <summary>
    /// Handles an event with CommandEventArgs.
    /// </summary>
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
}
