using System.Text.Json;

namespace QuaneTia.Core.Presets;

/// <summary>
/// Where the profiles and the small stores live: %APPDATA%\QuaneTia, the folder the VB-Cable flag
/// already uses, and the JSON settings they are written with.
/// </summary>
internal static class PresetFiles
{
    /// <summary>Read on each use, so a store built later follows a changed application-data folder.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaneTia");

    /// <summary>camelCase names, case-insensitive reading, indented so a file can be read by eye.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>True for the failures a read or write of one of these small files can meet.</summary>
    public static bool IsFileProblem(Exception e)
        => e is IOException or UnauthorizedAccessException or JsonException;
}
