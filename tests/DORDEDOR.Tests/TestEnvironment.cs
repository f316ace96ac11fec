using System.Runtime.CompilerServices;

namespace DORDEDOR.Tests;

/// <summary>Points the app's data folders at a temporary folder before any class under test is touched.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dordedor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // Created now: the folder lookups answer "" for a folder that does not exist (Windows' always do).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "roaming")).FullName);
    }
}
