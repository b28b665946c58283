namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known TLV
    /// (type-length-value) identifier meaning.
    /// 
    /// The identifier class can be primitive or composite,
    /// depending of the scope of the datafield.
    /// </summary>
    public enum TlvIdentifierMeaning
    {
        /// <summary>
        /// The raw value is 0 or 1. In a BER identifier octet this flag is bit 0x20, so shift it
        /// left by 5 before combining.
        /// </summary>
        Primitive = 0x00,  //data object primitive type (unstructured data field)
        Composite = 0x01   //data object constructed type (structured data field)
    }
}
