using System.Text;
using System.Text.Json;
using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Presets;

/// <summary>
/// The saved profiles, one JSON file per name under %APPDATA%\QuaneTia\Profiles. Names are
/// compared ignoring case (as Windows compares file names), so saving "hauteur" replaces
/// "Hauteur". Two profiles are seeded and can never be deleted: the factory preset
/// "Pas prioritaires", which is never changed, and "Hauteur", the profile the window falls back to,
/// which the user may save over but which is always loadable.
/// </summary>
public sealed class ProfileStore
{
    /// <summary>The factory preset: footsteps first.</summary>
    public const string FootstepsPriorityName = "Pas prioritaires";

    /// <summary>The engine's own profile, the one the window selects when no other is chosen.</summary>
    public const string HeightName = "Hauteur";

    private static readonly string[] FactoryNames = [FootstepsPriorityName];

    /// <summary>Windows device names, which no file may be called, whatever its extension.</summary>
    private static readonly HashSet<string> ReservedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };

    private readonly string _folder = Path.Combine(PresetFiles.Folder, "Profiles");

    /// <summary>A factory preset: its name is reserved and its values are never changed.</summary>
    public static bool IsFactoryName(string name)
        => FactoryNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>A profile the app seeds itself; it cannot be deleted.</summary>
    public static bool IsSeededName(string name)
        => IsFactoryName(name) || string.Equals(name, HeightName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes every factory preset missing from the store (first run, or a file removed by hand).</summary>
    public void EnsureDefaultProfiles()
    {
        foreach (var name in FactoryNames)
            if (!TryRead(name, out _))
                Save(Factory(name));
    }

    /// <summary>Puts "Pas prioritaires" back to its factory values whenever it holds anything else.</summary>
    public void EnsureFootstepsPriorityProfile()
    {
        var factory = Factory(FootstepsPriorityName);
        if (!TryRead(FootstepsPriorityName, out var stored) || Serialize(stored) != Serialize(factory))
            Save(factory);
    }

    /// <summary>Writes "Hauteur" when it is missing or unreadable; a version the user saved is kept.</summary>
    public void EnsureHeightProfile()
    {
        if (!TryRead(HeightName, out _))
            Save(Factory(HeightName));
    }

    /// <summary>
    /// The stored profile. A seeded profile whose file is missing or unreadable comes back with
    /// its factory values; any other missing name throws <see cref="FileNotFoundException"/>.
    /// </summary>
    public AudioProfile Load(string name)
    {
        if (TryRead(name, out var profile))
            return profile;
        if (IsSeededName(name))
            return Factory(IsFactoryName(name) ? FootstepsPriorityName : HeightName);
        throw new FileNotFoundException($"No readable profile named '{name}'.", FileFor(name));
    }

    /// <summary>Stores the profile under its name, replacing any profile of the same name.</summary>
    public void Save(AudioProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
            throw new ArgumentException("A profile needs a name to be saved.", nameof(profile));
        Directory.CreateDirectory(_folder);
        File.WriteAllText(FileFor(profile.Name), Serialize(profile));
    }

    /// <summary>Removes the profile; nothing happens when it does not exist.</summary>
    public void Delete(string name) => File.Delete(FileFor(name));

    /// <summary>The names of every readable profile, in alphabetical order.</summary>
    public IReadOnlyList<string> ListProfileNames()
    {
        if (!Directory.Exists(_folder))
            return [];
        var names = new List<string>();
        foreach (var path in Directory.EnumerateFiles(_folder, "*.json"))
            if (TryReadFile(path, out var profile))
                names.Add(profile.Name);
        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        return names;
    }

    private bool TryRead(string name, out AudioProfile profile) => TryReadFile(FileFor(name), out profile);

    private static bool TryReadFile(string path, out AudioProfile profile)
    {
        profile = null!;
        try
        {
            if (!File.Exists(path))
                return false;
            var read = JsonSerializer.Deserialize<AudioProfile>(File.ReadAllText(path), PresetFiles.Json);
            if (read is null || string.IsNullOrWhiteSpace(read.Name))
                return false;
            read.BandGainsDb ??= new();
            profile = read;
            return true;
        }
        catch (Exception e) when (PresetFiles.IsFileProblem(e))
        {
            return false;
        }
    }

    private static string Serialize(AudioProfile profile) => JsonSerializer.Serialize(profile, PresetFiles.Json);

    /// <summary>
    /// The file of a name: lower-cased, then every character other than a letter, a digit, '-',
    /// '_' or an inner space written as %XX per UTF-8 byte (so '%' itself, path separators, a
    /// trailing dot or space are all escaped and two names never share a file). A Windows device
    /// name has its first character escaped too.
    /// </summary>
    private string FileFor(string name)
    {
        var lower = name.ToLowerInvariant();
        var file = new StringBuilder();
        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            bool plain = char.IsLetterOrDigit(c) || c is '-' or '_'
                         || (c == ' ' && i > 0 && i < lower.Length - 1);
            if (i == 0 && ReservedFileNames.Contains(lower))
                plain = false;
            if (plain)
            {
                file.Append(c);
                continue;
            }
            // A surrogate pair is escaped as one character.
            int length = char.IsHighSurrogate(c) && i + 1 < lower.Length ? 2 : 1;
            foreach (var b in Encoding.UTF8.GetBytes(lower.Substring(i, length)))
                file.Append('%').Append(b.ToString("x2"));
            i += length - 1;
        }
        return Path.Combine(_folder, file + ".json");
    }

    /// <summary>
    /// The seeded profiles. Both start from the window's competitive defaults (transient boost on
    /// at 6 dB, discrete-sound shaper off at 40 dB, stereo widener on, explosions tamed at 4,
    /// gunfire and UI sounds untouched, front centre ducked 85 % by the player's own sounds,
    /// front-gun compression off, output at 100 %); their EQ curves differ.
    /// </summary>
    private static AudioProfile Factory(string name)
    {
        // One gain per band of GraphicEqBands.Defaults, 25 Hz to 16 kHz.
        double[] curve = name == FootstepsPriorityName
            // Footsteps first: rumble from explosions and vehicles lowered, the steps' thump
            // (160-250 Hz) and presence (1.6-6.3 kHz) raised, the boxy middle slightly lowered.
            ? [-6, -5, -3, 0, 1, 1, -1, -1, 0, 2, 4, 4, 2, 0, -2]
            // Height: the treble where the ear reads whether a sound is above or below
            // (6-16 kHz) raised, the low rumble that masks it lowered.
            : [-4, -3, -2, 0, 0, 0, -1, -1, 0, 1, 2, 2, 4, 5, 3];
        var profile = new AudioProfile
        {
            Name = name,
            TransientBoostEnabled = true,
            TransientBoostAmountDb = 6f,
            MultibandShaperEnabled = false,
            MultibandShaperBoostDb = 40f,
            StereoWidthEnabled = true,
            StereoWidthPercent = 120f,
            ExplosionTamerAmount = 4f,
            GunfireTamerAmount = 0f,
            UiSfxTamerAmount = 0f,
            FcSelfDuckPercent = 85f,
            OwnFrontGunCompressionRatio = 1f,
            OutputBoostPercent = 100f,
        };
        for (int i = 0; i < GraphicEqBands.Defaults.Count; i++)
            profile.BandGainsDb[GraphicEqBands.Defaults[i].CenterFrequencyHz] = curve[i];
        return profile;
    }
}
