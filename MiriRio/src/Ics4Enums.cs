namespace MiriRio
{
    /// <summary>
    /// Parameter ids with a fixed meaning in every ICS4 master module (the module's serial
    /// numbers are parameters 256 and 257).
    /// </summary>
    public enum Ics4FixParameterIds : uint
    {
        ChassisType = 258,
        SeatingType = 259,
        WheelchairSerialNumber = 260
    }

    /// <summary>
    /// Context specific tag numbers of the ICS4 request composite.
    /// </summary>
    public enum Ics4CommandNumbers : byte
    {
        HandleCommand = 0x00
    }
}
