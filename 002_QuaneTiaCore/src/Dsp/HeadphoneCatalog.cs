/*
 * Loads a headphone catalog from a JSON resource embedded in the assembly, once, on first use, and
 * answers name and per-band gain lookups from it. The loader reads a band list and a phone list,
 * keeps only phones whose gain count matches the band count, and builds exact-case and
 * case-insensitive name indexes plus a frequency-to-index map. Every public member reads the same
 * shared snapshot, so callers need no setup call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuaneTia.Core.Dsp;

/// <summary>Un casque : nom, nature IEM et gain en dB à chaque bande de 1/3 d'octave ISO 266.</summary>
public sealed record HeadphoneEntry(string Name, bool IsIem, double[] GainsDb);

/// <summary>
/// Catalogue de casques OPRA embarqué (cf. HeadphoneCatalog.json).
/// </summary>
public static class HeadphoneCatalog
{
    private const string ResourceName = "QuaneTia.Core.Dsp.HeadphoneCatalog.json";

    /// <summary>
    /// Default Lazy mode runs Load at most once across threads; if Load throws, the exception is
    /// cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Loaded> Data = new(Load);

    public static IReadOnlyList<HeadphoneEntry> Entries => Data.Value.Entries;

    public static IReadOnlyList<float> Bands => Data.Value.Bands;

    public static bool TryGet(string name, out HeadphoneEntry entry)
        => Data.Value.ByName.TryGetValue(name, out entry!);

    /// <summary>
    /// Only the query is trimmed; stored names are indexed as written, so a catalog name with
    /// surrounding spaces never matches here.
    /// </summary>
    public static bool TryGetIgnoreCase(string name, out HeadphoneEntry entry)
        => Data.Value.ByNameIgnoreCase.TryGetValue(name.Trim(), out entry!);

    /// <summary>Gain (dB) du casque à la bande exacte demandée (neutre si casque ou bande inconnus).</summary>
    public static double GetGainDb(string name, float centerFrequencyHz)
    {
        var data = Data.Value;
        // Band lookup uses exact float equality: 1000f finds its band, but 1000.5f returns 0 dB
        // with no interpolation.
        if (!data.ByName.TryGetValue(name, out var entry) || !data.BandIndex.TryGetValue(centerFrequencyHz, out var i))
        {
            return 0d;
        }

        return entry.GainsDb[i];
    }

    private static Loaded Load()
    {
        using var stream = typeof(HeadphoneCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Catalogue de casques introuvable dans l'assembly.");
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;

        var bands = root.GetProperty("bands").EnumerateArray().Select(b => b.GetSingle()).ToArray();
        var entries = new List<HeadphoneEntry>();
        foreach (var phone in root.GetProperty("phones").EnumerateArray())
        {
            var gains = phone.GetProperty("c").EnumerateArray().Select(g => g.GetDouble()).ToArray();
            // Dropping mismatched phones guarantees that GainsDb[i] in GetGainDb stays in range.
            if (gains.Length != bands.Length)
            {
                continue;
            }

            // A missing "t" or any value other than "iem" gives false.
            var isIem = phone.TryGetProperty("t", out var type) && type.GetString() == "iem";
            entries.Add(new HeadphoneEntry(phone.GetProperty("n").GetString() ?? string.Empty, isIem, gains));
        }

        var byName = new Dictionary<string, HeadphoneEntry>(StringComparer.Ordinal);
        var byNameIgnoreCase = new Dictionary<string, HeadphoneEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            // Unnamed phones stay in Entries but are not indexed.
            if (e.Name.Length == 0)
            {
                continue;
            }

            // TryAdd keeps the first of duplicate names; in the case-insensitive index, names
            // differing only by case collapse to the first one.
            byName.TryAdd(e.Name, e);
            byNameIgnoreCase.TryAdd(e.Name, e);
        }

        var bandIndex = new Dictionary<float, int>();
        for (var i = 0; i < bands.Length; i++)
        {
            // A repeated band frequency maps to its last index.
            bandIndex[bands[i]] = i;
        }

        return new Loaded(entries, byName, byNameIgnoreCase, bands, bandIndex);
    }

    private sealed record Loaded(
        IReadOnlyList<HeadphoneEntry> Entries,
        IReadOnlyDictionary<string, HeadphoneEntry> ByName,
        IReadOnlyDictionary<string, HeadphoneEntry> ByNameIgnoreCase,
        IReadOnlyList<float> Bands,
        IReadOnlyDictionary<float, int> BandIndex);
}
