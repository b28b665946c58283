namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known settings link operation.
    /// </summary>
    public enum SettingLinkOperations
    {
        /// <summary>
        /// Min, Max, MinMax and Bool are the named operations, 0 to 3.
        /// </summary>
        Min         = 0,
        Max         = 1,
        MinMax      = 2,
        Bool        = 3,
        /// <summary>
        /// Undefined1 to Undefined7 fill 4 to 10 so that Defined1 stays at 11.
        /// </summary>
        Undefined1  = 4,
        Undefined2  = 5,
        Undefined3  = 6,
        Undefined4  = 7,
        Undefined5  = 8,
        Undefined6  = 9,
        Undefined7  = 10,
        Defined1    = 11,
        Defined2    = 12
    }
}
