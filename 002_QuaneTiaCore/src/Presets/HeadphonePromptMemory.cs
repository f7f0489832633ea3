using System.Text.Json;

namespace QuaneTia.Core.Presets;

/// <summary>
/// The headphone prompts the user answered "later" to, kept across runs in
/// %APPDATA%\QuaneTia\headphone-prompts.json. A key is a model name, or "non-mesure:" + a name
/// for the prompt about an unmeasured headphone; keys are compared ignoring case.
/// </summary>
public sealed class HeadphonePromptMemory
{
    private readonly string _path = Path.Combine(PresetFiles.Folder, "headphone-prompts.json");
    private readonly HashSet<string> _dismissed = new(StringComparer.OrdinalIgnoreCase);

    public HeadphonePromptMemory()
    {
        try
        {
            if (File.Exists(_path))
                _dismissed.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path)) ?? []);
        }
        catch (Exception e) when (PresetFiles.IsFileProblem(e))
        {
            // An unreadable file only means the prompts show again.
        }
    }

    public bool IsDismissed(string key) => _dismissed.Contains(key);

    public void Dismiss(string key)
    {
        if (!_dismissed.Add(key))
            return;
        try
        {
            Directory.CreateDirectory(PresetFiles.Folder);
            File.WriteAllText(_path, JsonSerializer.Serialize(_dismissed.Order(StringComparer.OrdinalIgnoreCase), PresetFiles.Json));
        }
        catch (Exception e) when (PresetFiles.IsFileProblem(e))
        {
            // Not fatal: the prompt stays dismissed for this run and may show again on the next.
        }
    }
}
