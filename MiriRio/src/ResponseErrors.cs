namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known responseerror.
    /// </summary>
    [System.Flags]
    public enum ResponseErrors
    {
        /// <summary>
        /// Values are single bits and may be combined, for example OverCurrent | Stall = 0x0014.
        /// HasFlag(NoError) is always true because it is zero, so test for no error with ==
        /// NoError.
        /// </summary>
        NoError         = 0x0000, //!< No error
        SensorFailure   = 0x0001, //!< Actuator sensor failure
        NoLoad          = 0x0002, //!< No load
        OverCurrent     = 0x0004, //!< Over current
        Inhibit         = 0x0008, //!< Obstacle inhibit detected in actuator
        Stall           = 0x0010, //!< Actuator stall
        UribFailure     = 0x0020, //!< URIB failure
        /// <summary>
        /// Undefined sits on the top bit, away from the low fault bits.
        /// </summary>
        Undefined       = 0x8000  //!< Undefined response error
    }
}
