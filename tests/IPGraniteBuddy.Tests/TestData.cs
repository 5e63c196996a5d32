using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The client's collections are singletons over one data folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace IPGraniteBuddy.Tests
{
    /// <summary>
    /// The client keeps its data in the user's application data folder: the tests get a fresh one.
    /// </summary>
    internal static class TestData
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ipg-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);    // the user settings (Mono keeps them in LocalApplicationData)
        }
    }
}
