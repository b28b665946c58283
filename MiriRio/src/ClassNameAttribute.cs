using System;

namespace MiriRio
{
    /// <summary>
    /// Names a class in the log; ToString gives the name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface, Inherited = false)]
    public sealed class ClassNameAttribute : Attribute
    {
        public string Name { get; }

        public ClassNameAttribute(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
