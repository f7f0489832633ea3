using System.Text.Json;

namespace QuaneTia.Core.Licensing;

/// <summary>
/// What the licence keeps between runs, in <c>%APPDATA%\QuaneTia\license.json</c>: the activated
/// key, the last token the server signed for it (its issue time starts the offline grace) and the
/// highest time this machine has shown — the two times <see cref="OfflineGracePolicy"/> takes.
/// </summary>
internal sealed class LicenseStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public LicenseStore(string? path = null)
    {
        _path = path ?? DefaultPath;
        Load();
    }

    public static string DefaultPath => Path.Combine(Presets.PresetFiles.Folder, "license.json");

    public string? Key { get; set; }
    public LicenseToken? Token { get; set; }
    public DateTime? HighestSeenUtc { get; set; }

    /// <summary>Raise <see cref="HighestSeenUtc"/> to <paramref name="nowUtc"/>; it never goes back.</summary>
    public void RecordSeen(DateTime nowUtc)
    {
        if (HighestSeenUtc is not { } high || nowUtc > high)
        {
            HighestSeenUtc = nowUtc;
        }
    }

    /// <summary>
    /// Written to a temporary file first and moved over the old one, so a crash mid-write never
    /// loses the key.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Stored(Key, Token, HighestSeenUtc), Json));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not fatal: the licence runs on from memory, and at worst the key is asked again.
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }
            Stored? stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json);
            Key = stored?.Key;
            Token = stored?.Token;
            HighestSeenUtc = stored?.HighestSeenUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable store is an empty one: no key, no token, so no offline grace.
        }
    }

    private sealed record Stored(string? Key, LicenseToken? Token, DateTime? HighestSeenUtc);
}
