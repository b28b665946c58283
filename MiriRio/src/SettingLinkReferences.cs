namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each known settings link reference.
    /// </summary>
    public enum SettingLinkReferences
    {
        /// <summary>
        /// A link refers either to another setting's id or to a value; LinkedValueIndex makes
        /// the value an index into a linked range (shown as a two-state toggle).
        /// </summary>
        Setting = 0,
        Value   = 1,
        LinkedValueIndex = 2
    }
}
