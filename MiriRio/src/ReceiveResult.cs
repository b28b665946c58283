namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known receive result.
    /// </summary>
    public enum ReceiveResult
    {
        /// <summary>Unknown/unimportant message</summary>
        Invalid = 0,
        /// <summary>Ack</summary>
        Ack = 1,
        /// <summary>No reason</summary>
        NackUndefined = 2,
        /// <summary>Message too short to be decoded correctly</summary>
        NackCorruptRequest = 3,
        /// <summary>Old firmware/missing control for feature</summary>
        NackDataOutOfRange = 4,
        /// <summary>Old firmware/missing control for feature</summary>
        NackIndexOutOfRange = 5,
        /// <summary>Old firmware/missing control for feature</summary>
        NackIncorrectId = 6,
        /// <summary>Operation not allowed in current position state</summary>
        NackNoActuatorPosition = 7,
        /// <summary>Eeprom write error</summary>
        NackWriteFailed = 8,
        /// <summary>LIN bus error</summary>
        NackNoResponseFromNode = 9,
        /// <summary>LIN bus error</summary>
        NackLinBusMalfunction = 10,
        /// <summary>LIN bus error</summary>
        NackUndefinedNodeError = 11
    }
}
