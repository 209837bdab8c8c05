using System.Runtime.CompilerServices;

namespace ElsaNix.Windows.Tests;

/// Points AppConfig.DataDir at a fresh temporary folder before any test runs: on Linux
/// LocalApplicationData follows XDG_DATA_HOME.
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "elsanix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointDataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }
}
