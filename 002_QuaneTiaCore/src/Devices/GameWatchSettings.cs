using System.Text.Json;

namespace QuaneTia.Core.Devices;

/// <summary>
/// Which process names count as a game for auto-start, and whether auto-start is on. The built-in
/// names are always watched; the user adds and removes names of their own. Stored as JSON in
/// %APPDATA%\QuaneTia\game-watch.json and written on every change. Names compare ignoring case,
/// as Windows does with executable names.
/// </summary>
public sealed class GameWatchSettings
{
    /// <summary>Watched on every machine and never removable ("cod", per the watched-games tip).</summary>
    public static IEnumerable<string> DefaultNames { get; } = Array.AsReadOnly(new[] { "cod" });

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    /// <summary>
    /// Guards the fields below: the process watcher reads <see cref="AllNames"/> on its own thread
    /// while the window adds and removes names.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _userNames = new();
    private bool _autoStartEnabled;

    public GameWatchSettings()
    {
        _path = Path.Combine(Presets.PresetFiles.Folder, "game-watch.json");
        Load();
    }

    /// <summary>Starts processing on its own when a watched game starts. Off until the user switches it on.</summary>
    public bool AutoStartEnabled
    {
        get { lock (_gate) return _autoStartEnabled; }
    }

    /// <summary>The names the user added, in the order added (a copy, safe to enumerate while names change).</summary>
    public IEnumerable<string> UserNames
    {
        get { lock (_gate) return _userNames.ToArray(); }
    }

    /// <summary>The built-in names and the user's, read afresh on every call so the watcher sees edits at once.</summary>
    public IEnumerable<string> AllNames
    {
        get { lock (_gate) return DefaultNames.Concat(_userNames).ToArray(); }
    }

    public void SetAutoStartEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_autoStartEnabled == enabled)
            {
                return;
            }

            _autoStartEnabled = enabled;
            Save();
        }
    }

    public bool IsWatched(string processName)
    {
        lock (_gate)
        {
            return DefaultNames.Concat(_userNames).Contains(processName.Trim(), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Adds a user name; a blank name or one already watched (built-in included) changes nothing.</summary>
    public void Add(string processName)
    {
        var name = processName.Trim();
        lock (_gate)
        {
            if (name.Length == 0 || IsWatched(name))
            {
                return;
            }

            _userNames.Add(name);
            Save();
        }
    }

    /// <summary>Removes a user name, whatever its case. Built-in names stay watched.</summary>
    public void Remove(string processName)
    {
        var name = processName.Trim();
        lock (_gate)
        {
            if (_userNames.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                Save();
            }
        }
    }

    /// <summary>A missing or unreadable file leaves the defaults: auto-start off, no user names.</summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }

            var stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(_path), Json);
            if (stored is null)
            {
                return;
            }

            _autoStartEnabled = stored.AutoStartEnabled;
            foreach (var name in stored.UserNames ?? [])
            {
                var trimmed = name?.Trim() ?? string.Empty;
                if (trimmed.Length > 0 && !IsWatched(trimmed))
                {
                    _userNames.Add(trimmed);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged file is not fatal: the next change rewrites it.
        }
    }

    /// <summary>Called under the lock.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var stored = new StoredSettings { AutoStartEnabled = _autoStartEnabled, UserNames = _userNames.ToList() };
            File.WriteAllText(_path, JsonSerializer.Serialize(stored, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not fatal: the change holds for this session, it is only not remembered.
        }
    }

    private sealed class StoredSettings
    {
        public bool AutoStartEnabled { get; set; }
        public List<string>? UserNames { get; set; }
    }
}
