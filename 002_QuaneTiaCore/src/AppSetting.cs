namespace QuaneTia.Core;

/// <summary>
/// A setting the program reads from outside its code, such as a server address: an environment
/// variable first, then the first non-blank line of a file under %APPDATA%\QuaneTia.
/// </summary>
internal static class AppSetting
{
    /// <summary>The trimmed value, or null when neither the variable nor a readable file gives one.</summary>
    public static string? Read(string environmentVariable, string fileName)
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(environmentVariable);
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment.Trim();
        try
        {
            var file = Path.Combine(Presets.PresetFiles.Folder, fileName);
            return File.Exists(file) ? File.ReadLines(file).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable settings file counts as no setting.
            return null;
        }
    }
}
