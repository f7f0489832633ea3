using System.Text.Json;

namespace QuaneTia.Core.Presets;

/// <summary>
/// Where the program keeps its files: %APPDATA%\QuaneTia (profiles, stores, settings, the licence
/// and the window's own files), and the JSON settings the stores are written with.
/// </summary>
public static class PresetFiles
{
    /// <summary>
    /// Read on each use, so a store built later follows a changed application-data folder.
    /// DoNotVerify: a folder that does not exist yet is created on save, not turned into "".
    /// </summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "QuaneTia");

    /// <summary>camelCase names, case-insensitive reading, indented so a file can be read by eye.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>True for the failures a read or write of one of these small files can meet.</summary>
    public static bool IsFileProblem(Exception e)
        => e is IOException or UnauthorizedAccessException or JsonException;
}
