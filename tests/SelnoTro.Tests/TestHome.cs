using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using SelnoTro;
using Xunit;

// The starts, the pktwallet stand-ins and the proxy settings are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoTro.Tests
{
    /// <summary>
    /// Points the settings folder at a fresh temporary home for the whole test run.
    /// </summary>
    static class TestHome
    {
        public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selnotro-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("HOME", Path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Path, ".local", "share"));
        }

        /// <summary>
        /// Drops the loaded settings, as a restart of the program would.
        /// </summary>
        public static void ReloadSettings()
        {
            typeof(Settings).GetField("defaultSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
