using System;
using System.IO;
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
        /// The project's folder (holding WheelchairBuilder and stubs), found upwards from the tests.
        /// </summary>
        internal static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "WheelchairBuilder", "Samples")))
                dir = dir.Parent;
            return dir.FullName;
        }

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
