using System.Text.Json;
using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Presets;

/// <summary>
/// The headphone model the user last confirmed, kept in %APPDATA%\QuaneTia\headphone.json.
/// </summary>
public sealed class HeadphoneChoiceStore
{
    private readonly string _path = Path.Combine(PresetFiles.Folder, "headphone.json");

    private sealed record Choice(string? Model);

    /// <summary>
    /// The stored model, passed through <see cref="HeadphoneCorrectionCatalog.Redirect"/> so a
    /// name saved before the catalogue was unified finds its catalogue entry; the generic entry
    /// when nothing (readable) was stored.
    /// </summary>
    public string Load()
    {
        try
        {
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<Choice>(File.ReadAllText(_path), PresetFiles.Json)?.Model is { } model
                && !string.IsNullOrWhiteSpace(model))
                return HeadphoneCorrectionCatalog.Redirect(model);
        }
        catch (Exception e) when (PresetFiles.IsFileProblem(e))
        {
        }
        return HeadphoneCorrectionCatalog.GenericName;
    }

    public void Save(string model)
    {
        try
        {
            Directory.CreateDirectory(PresetFiles.Folder);
            File.WriteAllText(_path, JsonSerializer.Serialize(new Choice(model), PresetFiles.Json));
        }
        catch (Exception e) when (PresetFiles.IsFileProblem(e))
        {
            // Not fatal: the choice applies for this run; the next starts from the previous one.
        }
    }
}
