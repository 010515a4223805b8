/*
 * Two video format choices, WMV valued zero and MP4 one.
 */
namespace PelbeTro.Comic
{
    public enum VideoFormat
    {
        WMV,
        MP4,
    }
}
