namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known settings link reference.
    /// </summary>
    public enum SettingLinkReferences
    {
        /// <summary>
        /// A link refers either to another setting's id or to a value.
        /// </summary>
        Id      = 0,
        Value   = 1
    }
}
