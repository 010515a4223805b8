namespace PelbeTro.Math
{
    /// <summary>
    /// What an envelope gives before its first key (pre behavior) or after its last key (post
    /// behavior). The order matches the graph editor's lists, whose index is cast to this type.
    /// </summary>
    public enum Behavior
    {
        /// <summary>The value is 0.</summary>
        Reset,
        /// <summary>The value of the first (or last) key.</summary>
        Constant,
        /// <summary>The keyed span repeats.</summary>
        Repeat,
        /// <summary>The keyed span repeats, every other copy played backwards.</summary>
        Oscillate,
        /// <summary>The keyed span repeats, each copy shifted by the difference between the last and first values.</summary>
        OffsetRepeat,
        /// <summary>The curve goes on straight along its slope at the first (or last) key.</summary>
        Linear
    }
}
