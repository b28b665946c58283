namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known position parameter id.
    /// </summary>
    public enum PositionParameterIds
    {
        /// <summary>
        /// SystemStatus is a status word rather than a position, so it is not read like the angles
        /// and height below.
        /// </summary>
        SystemStatus            = 0,     //!< System status contains information about system errors and maintence codes
        /// <summary>
        /// Leg, back, tilt and lift take the ids 1 to 4 in this fixed order.
        /// </summary>
        LegAngle                = 1,     //!< Leg angle position parameter
        BackAngle               = 2,     //!< Back angle position parameter
        TiltAngle               = 3,     //!< Tilt angle position parameter
        LiftHeight              = 4      //!< Lift height position parameter
    }
}
