namespace MiriRio
{
    // HexFile record types constants
    /// <summary>
    /// This enumerator gives a number to each known Hex Record type.
    /// </summary>
    public enum RecordTypes : byte
    {
        /// <summary>Hex Records containing data</summary>
        Data                    = 0x00,
        /// <summary>Hex Records containing end of File indication</summary>
        EndOfFile               = 0x01,
        /// <summary>Extended Segment Address of Hex Records</summary>
        ExtendedSegmentAddress  = 0x02,
        /// <summary>Start Segment Address of Hex Records</summary>
        StartSegmentAddress     = 0x03,
        /// <summary>Extended Linear Address of Hex Records</summary>
        ExtendedLinearAddress   = 0x04,
        /// <summary>Start Linear Address of Hex Records</summary>
        StartLinearAddress      = 0x05
    }
}
