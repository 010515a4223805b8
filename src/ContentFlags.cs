/*
 * Kinds of comic content as distinct bits, so one value can combine several.
 */
using System;

namespace PelbeTro.Comic
{
    [Flags]
    public enum ContentFlags
    {
        Picture = 1,
        Shape = 2,
        PageTemplate = 4,
        Audio = 8,
        Panel =16,
        Balloon=32,
        Character=64,
        Backdrop=128,
        Lettering=256,
        Props=512,
    }
}
