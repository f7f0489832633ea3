using System.Text.Json;
using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Presets;

/// <summary>
/// Profiles in and out of the app: export to a portable file, import from a file or pasted text.
/// Two inputs are accepted: the app's own versioned format (what <see cref="Export"/> writes,
/// <c>{"format":"QuaneTia.Profile","version":1,"headphoneModel":...,"profile":{...}}</c>), and a
/// bare JSON list of one gain in dB per band of <see cref="GraphicEqBands.Defaults"/>, low to high
/// (an EQ curve such as a web site gives, with its headphone correction already inside).
/// </summary>
public static class ProfileExchange
{
    /// <summary>Largest file <see cref="ParseFile"/> reads: 1 MB, as the refusal text says.</summary>
    public const long MaxFileBytes = 1024 * 1024;

    /// <summary>The format version this build writes and the newest it reads.</summary>
    public const int FormatVersion = 1;

    private const string FormatName = "QuaneTia.Profile";

    /// <summary>The name given to a profile that arrives without one (the window's own fallback name).</summary>
    private const string FallbackName = "Profil";

    private sealed record Envelope(string Format, int Version, string? HeadphoneModel, AudioProfile Profile);

    /// <summary>Reads a profile file; an oversized file is refused before any of it is read.</summary>
    public static ProfileImportResult ParseFile(string path)
    {
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new ProfileImportException(ProfileImportFailure.TooLarge);
        return Parse(File.ReadAllText(path));
    }

    /// <summary>Reads a profile from text (a file's content or the clipboard).</summary>
    public static ProfileImportResult Parse(string text)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException e)
        {
            throw new ProfileImportException(ProfileImportFailure.NotJson, e);
        }

        using (document)
        {
            var root = document.RootElement;
            return root.ValueKind switch
            {
                JsonValueKind.Array => FromValueList(root),
                JsonValueKind.Object => FromEnvelope(root),
                _ => throw new ProfileImportException(ProfileImportFailure.NotAProfile),
            };
        }
    }

    /// <summary>
    /// <paramref name="name"/> when no existing profile has it (case ignored, as the store's files
    /// are), else the first free "name (2)", "name (3)", ... A seeded name is never handed out,
    /// so an import cannot replace a factory profile. A blank name becomes "Profil".
    /// </summary>
    public static string UniqueName(string name, IEnumerable<string> existing)
    {
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        var baseName = string.IsNullOrWhiteSpace(name) ? FallbackName : name.Trim();
        if (!taken.Contains(baseName) && !ProfileStore.IsSeededName(baseName))
            return baseName;
        for (int n = 2; ; n++)
        {
            var candidate = $"{baseName} ({n})";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>The profile and the headphone model it was tuned with, in the app's own format.</summary>
    public static string Export(AudioProfile profile, string headphoneModel)
        => JsonSerializer.Serialize(new Envelope(FormatName, FormatVersion, headphoneModel, profile), PresetFiles.Json);

    private static ProfileImportResult FromEnvelope(JsonElement root)
    {
        if (!root.TryGetProperty("format", out var format)
            || format.ValueKind != JsonValueKind.String
            || format.GetString() != FormatName
            || !root.TryGetProperty("version", out var versionElement)
            || !versionElement.TryGetInt32(out var version)
            || version < 1)
            throw new ProfileImportException(ProfileImportFailure.NotAProfile);
        if (version > FormatVersion)
            throw new ProfileImportException(ProfileImportFailure.UnsupportedVersion);

        AudioProfile? profile = null;
        try
        {
            if (root.TryGetProperty("profile", out var body) && body.ValueKind == JsonValueKind.Object)
                profile = body.Deserialize<AudioProfile>(PresetFiles.Json);
        }
        catch (Exception e) when (e is JsonException or FormatException or NotSupportedException)
        {
            throw new ProfileImportException(ProfileImportFailure.NotAProfile, e);
        }
        if (profile is null)
            throw new ProfileImportException(ProfileImportFailure.NotAProfile);

        // Only a model the catalogue knows is offered back to the user; "none" and unknown names
        // give no offer.
        string? headphone = null;
        if (root.TryGetProperty("headphoneModel", out var model)
            && model.ValueKind == JsonValueKind.String
            && HeadphoneCorrectionCatalog.TryResolveName(model.GetString()!, out var canonical))
            headphone = canonical;

        profile.Name = string.IsNullOrWhiteSpace(profile.Name) ? FallbackName : profile.Name.Trim();
        profile.BandGainsDb = BandGains(band => profile.BandGainsDb?.GetValueOrDefault(band.CenterFrequencyHz, band.DefaultGainDb)
                                                ?? band.DefaultGainDb);
        return new ProfileImportResult(profile, FromValueList: false, headphone);
    }

    private static ProfileImportResult FromValueList(JsonElement root)
    {
        var bands = GraphicEqBands.Defaults;
        if (root.GetArrayLength() != bands.Count)
            throw new ProfileImportException(ProfileImportFailure.NotAProfile);
        var values = new double[bands.Count];
        int i = 0;
        foreach (var item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out values[i++]))
                throw new ProfileImportException(ProfileImportFailure.NotAProfile);
        }

        int next = 0;
        var profile = new AudioProfile { Name = FallbackName, BandGainsDb = BandGains(_ => values[next++]) };
        return new ProfileImportResult(profile, FromValueList: true, HeadphoneModel: null);
    }

    /// <summary>
    /// One gain for every band of <see cref="GraphicEqBands.Defaults"/>, in band order, held to the
    /// band's limits; a gain that is not a finite number makes the input no profile.
    /// </summary>
    private static Dictionary<float, double> BandGains(Func<GraphicEqBand, double> gainOf)
    {
        var gains = new Dictionary<float, double>();
        foreach (var band in GraphicEqBands.Defaults)
        {
            var gain = gainOf(band);
            if (!double.IsFinite(gain))
                throw new ProfileImportException(ProfileImportFailure.NotAProfile);
            gains[band.CenterFrequencyHz] = Math.Clamp(gain, band.MinGainDb, band.MaxGainDb);
        }
        return gains;
    }
}
