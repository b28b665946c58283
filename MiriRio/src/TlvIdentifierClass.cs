namespace MiriRio
{
    /// <summary>
    /// TLV identifier class constants (first two bits of identifier field).
    /// 
    /// The Type-Length-Value (TLV) encoding is defined in ISO/IEC 8825-1.
    /// </summary>
    public enum TlvIdentifierClass
    {
        /// <summary>
        /// These are the raw two-bit class values, 0 to 3. In an identifier octet they sit in the
        /// top two bits, so Application becomes 0x40 after a shift left by 6.
        /// </summary>
        Universal           = 0x00,
        Application         = 0x01,
        ContextSpecific     = 0x02,
        Private             = 0x03
    }
}
