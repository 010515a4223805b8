namespace PelbeTro.Controls
{
    /// <summary>
    /// How times are shown: as frame numbers or in seconds.
    /// </summary>
    public enum TimeFormat
    {
        Frames,
        Seconds
    }
}
