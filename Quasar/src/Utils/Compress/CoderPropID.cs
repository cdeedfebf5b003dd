namespace Quasar.Utils.Compress
{
    /// <summary>
    /// Identifies a coder property passed to ISetCoderProperties.SetCoderProperties.
    /// </summary>
    public enum CoderPropID
    {
        /// <summary>
        /// Dictionary (window) size in bytes (int).
        /// </summary>
        DictionarySize,
        /// <summary>
        /// Number of position bits (pb, int 0..4).
        /// </summary>
        PosStateBits,
        /// <summary>
        /// Number of literal context bits (lc, int 0..8).
        /// </summary>
        LitContextBits,
        /// <summary>
        /// Number of literal position bits (lp, int 0..4).
        /// </summary>
        LitPosBits,
        /// <summary>
        /// Longest match the encoder looks for (int 5..273).
        /// </summary>
        NumFastBytes,
        /// <summary>
        /// Whether an end marker is written after the data (bool).
        /// </summary>
        EndMarker
    }
}
