using Microsoft.Win32;

namespace QuaneTia.Core;

/// <summary>
/// Windows ilə birlikdə başlamanı qeydiyyatda idarə edir:
/// HKCU ... Run/QuaneTia — tək istifadəçiyə aiddir və admin tələb etmir.
/// </summary>
public static class StartupLaunchManager
{
    /// <summary>
    /// This is the per-user Run key, so writing to it needs no admin rights and affects only the
    /// current user.
    /// </summary>
    private const string RunKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "QuaneTia";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A value that is missing, empty or not a string is reported as disabled.
        return key?.GetValue(ValueName) is string s && !string.IsNullOrEmpty(s);
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        // Yalnız .exe-nin özü qeydiyyatda saxlanır — əlavə arqument yoxdur.
        var exe = Environment.ProcessPath;
        // When the process path is unknown nothing is written, so any existing value stays as it
        // was.
        if (string.IsNullOrEmpty(exe))
            return;

        // The path is quoted so that a folder name containing spaces is still read as a single
        // executable path.
        key.SetValue(ValueName, $"\"{exe}\"", RegistryValueKind.String);
    }
}
