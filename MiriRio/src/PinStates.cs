namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known pin state.
    /// </summary>
    public enum PinStates
    {
        /// <summary>
        /// Low is 0 and High is 1, so a raw bit value casts straight to this enum.
        /// </summary>
        Low         = 0, //!< Pin Low
        High        = 1, //!< Pin High
    }
}
