namespace PelbeTro.Math
{
    /// <summary>
    /// How an envelope runs from the previous key into a key. The values are stored as numbers
    /// (the graph editor casts its list index), so they must not be renumbered.
    /// </summary>
    public enum IncomingCurves
    {
        /// <summary>TCB (Kochanek-Bartels) spline, shaped by the key's tension, continuity and bias.</summary>
        Smooth = 0,
        /// <summary>Hermite spline through explicit incoming and outgoing tangents.</summary>
        Hermite = 1,
        /// <summary>Bezier segment through the key's own handles, kept as set (not edited by handles).</summary>
        Custom = 2,
        /// <summary>Straight line from the previous key.</summary>
        Linear = 3,
        /// <summary>Keeps the previous key's value until this key.</summary>
        Hold = 4,
        /// <summary>Bezier segment through handles given as time/value offsets from the keys.</summary>
        Bezier = 5
    }
}
