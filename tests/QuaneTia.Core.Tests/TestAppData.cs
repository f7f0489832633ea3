using System.Runtime.CompilerServices;

namespace QuaneTia.Core.Tests;

/// <summary>
/// Points the application-data folder at a fresh temporary folder before any test runs, so the
/// stores under %APPDATA%\QuaneTia never touch the real one (on Linux ApplicationData follows
/// XDG_CONFIG_HOME).
/// </summary>
internal static class TestAppData
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "quanetia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Redirect()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Environment.SetEnvironmentVariable("APPDATA", Root);
    }
}
