using System;
using System.Runtime.CompilerServices;
using MiriRio;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    { }
}

namespace Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// The library's log thread keeps a process alive until the program stops logging at its close;
        /// the tests log nothing.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            EnvironmentHandler.NoLogging = true;
        }
    }
}
