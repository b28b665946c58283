namespace MiriRio
{
    /// <summary>
    /// Tag numbers of the universal TLV class (ISO/IEC 8825-1).
    /// </summary>
    public static class TlvIdentifierUniversal
    {
        public const byte Sequence = 0x10;
    }

    /// <summary>
    /// Tag numbers of the application TLV class used by the ICS4 protocol.
    /// </summary>
    public static class TlvIdentifierApplication
    {
        public const byte Parameter = 0x01;
    }
}
