namespace MiriRio
{
    /// <summary>
    /// Named by the program (as a using alias) but implemented and used nowhere, so it declares
    /// no member.
    /// </summary>
    [ClassName("ITabControlProperty")]
    public interface ITabControlProperty
    {
    }
}
