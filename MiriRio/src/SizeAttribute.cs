using System;

namespace MiriRio
{
    /// <summary>
    /// Named by the program (as a using alias) but applied nowhere, so it carries no value.
    /// </summary>
    [ClassName("SizeAttribute")]
    [AttributeUsage(AttributeTargets.All)]
    public sealed class SizeAttribute : Attribute
    {
    }

    /// <summary>
    /// Named by the program (as a using alias) but applied nowhere, so it carries no value.
    /// </summary>
    [ClassName("ColorAttribute")]
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ColorAttribute : Attribute
    {
    }
}
