/*
 * Holds per-headphone correction curves, each a gain in dB at the same ten center frequencies, and
 * routes name lookups between them and HeadphoneCatalog. A name first passes through Redirect,
 * which swaps a legacy name for its catalog name only when HeadphoneCatalog has that entry.
 * GetGainDb then prefers HeadphoneCatalog and falls back to the local Curves tables, returning 0
 * for anything unmatched. Names builds the selectable list from both sources, and TryResolveName
 * maps typed text onto one of those names. Nothing here changes the tables after static
 * initialization, so the methods need no call order.
 */
using System;
using System.Collections.Generic;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Point d'entrée UI/moteur. Tous les gabarits viennent désormais de
/// <see cref="HeadphoneCatalog"/> ; il ne reste dans ce fichier que la
/// compatibilité avec les noms de gabarits sauvegardés avant l'unification.
/// </summary>
public static class HeadphoneCorrectionCatalog
{
    /// <summary>
    /// Curves has no key with this text, so the local fallback in GetGainDb gives 0 for it. Names
    /// always puts it first in the list.
    /// </summary>
    public const string GenericName = "Aucun / générique";

    /// <summary>
    /// Each curve maps 40 Hz through 16 kHz to a gain in dB. The integer keys are stored as float
    /// keys, and GetGainDb matches them exactly. A band at 50 Hz, for example, finds no entry and
    /// gets 0 rather than an interpolated value.
    /// </summary>
    private static readonly Dictionary<float, double> ArctisNovaPro = new()
    {
        [40] = -4.1,
        [63] = 0.7,
        [100] = -7.5,
        [250] = 0.3,
        [400] = 0.4,
        [1000] = -0.5,
        [2500] = 0.3,
        [4000] = 2.9,
        [10000] = 2.8,
        [16000] = -5
    };

    /// <summary>
    /// This name is both a Curves key and an identical LegacyToCatalog target. This table is read
    /// only when HeadphoneCatalog lacks that name; otherwise the catalog's gains win.
    /// </summary>
    private static readonly Dictionary<float, double> HyperXCloudII = new()
    {
        [40] = 1.7,
        [63] = -1,
        [100] = -4.6,
        [250] = -1,
        [400] = 1.7,
        [1000] = 1.4,
        [2500] = -2.2,
        [4000] = 5.4,
        [10000] = -4.3,
        [16000] = -12
    };

    private static readonly Dictionary<float, double> HyperXCloudAlpha = new()
    {
        [40] = 3.9,
        [63] = 0.5,
        [100] = -2.7,
        [250] = -4.6,
        [400] = 0.8,
        [1000] = 2.7,
        [2500] = -0.6,
        [4000] = 4.4,
        [10000] = -0.9,
        [16000] = -11.2
    };

    private static readonly Dictionary<float, double> LogitechG433 = new()
    {
        [40] = -0.1,
        [63] = -0.9,
        [100] = -5.3,
        [250] = -1.7,
        [400] = 3.1,
        [1000] = -1.9,
        [2500] = 0.1,
        [4000] = 5.5,
        [10000] = 0.3,
        [16000] = -8
    };

    private static readonly Dictionary<float, double> SennheiserGameOne = new()
    {
        [40] = 6.8,
        [63] = 4.2,
        [100] = -1.4,
        [250] = -2.2,
        [400] = -0.4,
        [1000] = -0.7,
        [2500] = -0.2,
        [4000] = 0.4,
        [10000] = 4.3,
        [16000] = -1.5
    };

    private static readonly Dictionary<float, double> SennheiserPC37X = new()
    {
        [40] = 6.8,
        [63] = 4.1,
        [100] = -0.4,
        [250] = -3,
        [400] = -0.4,
        [1000] = -0.6,
        [2500] = 1.6,
        [4000] = -0.3,
        [10000] = 2.4,
        [16000] = -1.9
    };

    private static readonly Dictionary<float, double> Arctis7 = new()
    {
        [40] = 7.5,
        [63] = 0.9,
        [100] = -2.6,
        [250] = -2.2,
        [400] = 0.6,
        [1000] = 2.7,
        [2500] = 1.4,
        [4000] = 4.6,
        [10000] = -6.4,
        [16000] = -9.1
    };

    private static readonly Dictionary<float, double> Arctis7Plus = new()
    {
        [40] = 4.8,
        [63] = 0.2,
        [100] = -4.2,
        [250] = -4.2,
        [400] = 2.1,
        [1000] = 2.9,
        [2500] = 2.2,
        [4000] = 2,
        [10000] = -2.2,
        [16000] = -7.6
    };

    private static readonly Dictionary<float, double> Arctis9 = new()
    {
        [40] = 7.8,
        [63] = 0.5,
        [100] = -3.9,
        [250] = -2.9,
        [400] = 0.8,
        [1000] = 0.4,
        [2500] = 0.8,
        [4000] = 5.1,
        [10000] = -2.6,
        [16000] = -8.8
    };

    private static readonly Dictionary<float, double> Arctis1 = new()
    {
        [40] = 3.2,
        [63] = 0.9,
        [100] = -3.2,
        [250] = -2.9,
        [400] = -0.7,
        [1000] = 2,
        [2500] = 5.3,
        [4000] = 1,
        [10000] = -3.4,
        [16000] = -5.7
    };

    private static readonly Dictionary<float, double> BlackSharkV2 = new()
    {
        [40] = 5.7,
        [63] = 1.6,
        [100] = -0.8,
        [250] = -1.6,
        [400] = 2.2,
        [1000] = 2.8,
        [2500] = 0.2,
        [4000] = -0.8,
        [10000] = -2.8,
        [16000] = -4.8
    };

    private static readonly Dictionary<float, double> BlackSharkV2X = new()
    {
        [40] = -1.1,
        [63] = -2,
        [100] = -6.8,
        [250] = 0.3,
        [400] = -0.3,
        [1000] = -1.4,
        [2500] = 1.1,
        [4000] = 5.4,
        [10000] = -0.3,
        [16000] = -1.3
    };

    private static readonly Dictionary<float, double> BlackSharkV2Pro = new()
    {
        [40] = 1.8,
        [63] = 0.4,
        [100] = -3.2,
        [250] = -4.1,
        [400] = 3.4,
        [1000] = 2,
        [2500] = 5.3,
        [4000] = 0.2,
        [10000] = -5.9,
        [16000] = 3.8
    };

    private static readonly Dictionary<float, double> KrakenV3 = new()
    {
        [40] = 3.5,
        [63] = 2.6,
        [100] = -5.3,
        [250] = -3.3,
        [400] = 2,
        [1000] = 0.3,
        [2500] = 1,
        [4000] = 3.9,
        [10000] = 0.3,
        [16000] = -0.8
    };

    private static readonly Dictionary<float, double> KrakenV3X = new()
    {
        [40] = 4.4,
        [63] = -3.9,
        [100] = -6.4,
        [250] = -5.8,
        [400] = -0.3,
        [1000] = -1.1,
        [2500] = -2.3,
        [4000] = 6.6,
        [10000] = 4.4,
        [16000] = -0.6
    };

    /// <summary>
    /// This table is stored under "Corsair HS70 Wireless", which LegacyToCatalog sends to "Corsair
    /// HS70 Pro". Once HeadphoneCatalog holds that target, GetGainDb reads the catalog and this
    /// table is bypassed.
    /// </summary>
    private static readonly Dictionary<float, double> HS70Wireless = new()
    {
        [40] = 2.9,
        [63] = -1.4,
        [100] = -3.4,
        [250] = 0.5,
        [400] = 0.4,
        [1000] = 2.4,
        [2500] = 0.8,
        [4000] = 1.7,
        [10000] = -4.1,
        [16000] = -9.9
    };

    private static readonly Dictionary<float, double> HS80RgbWireless = new()
    {
        [40] = 6.7,
        [63] = 1.2,
        [100] = -3,
        [250] = -5.5,
        [400] = 1.1,
        [1000] = -2.2,
        [2500] = 2.8,
        [4000] = 4.8,
        [10000] = 1.3,
        [16000] = 8
    };

    private static readonly Dictionary<float, double> VoidProRgb = new()
    {
        [40] = 7.9,
        [63] = -4.2,
        [100] = -2.5,
        [250] = -1.1,
        [400] = 3.4,
        [1000] = -5.1,
        [2500] = 3.1,
        [4000] = 3.7,
        [10000] = -3.5,
        [16000] = 11.4
    };

    private static readonly Dictionary<float, double> Stealth700 = new()
    {
        [40] = -2,
        [63] = -2.1,
        [100] = -4,
        [250] = -6.2,
        [400] = 2.1,
        [1000] = -0.3,
        [2500] = 5.1,
        [4000] = 2.6,
        [10000] = 0.2,
        [16000] = 3.1
    };

    private static readonly Dictionary<float, double> Gsp600 = new()
    {
        [40] = 3.8,
        [63] = 2.4,
        [100] = 5.7,
        [250] = -0.9,
        [400] = -0.5,
        [1000] = 0.1,
        [2500] = -1.4,
        [4000] = -2.3,
        [10000] = -0.8,
        [16000] = 0.9
    };

    private static readonly Dictionary<float, double> Quantum100 = new()
    {
        [40] = 3,
        [63] = 4,
        [100] = -4.4,
        [250] = -5.8,
        [400] = 3.4,
        [1000] = 1.1,
        [2500] = 2.6,
        [4000] = 5,
        [10000] = -7.3,
        [16000] = -4.9
    };

    private static readonly Dictionary<float, double> Quantum800 = new()
    {
        [40] = -0.1,
        [63] = -2.5,
        [100] = -4.7,
        [250] = -0.4,
        [400] = 1.6,
        [1000] = 2,
        [2500] = -1.5,
        [4000] = 5.9,
        [10000] = -7,
        [16000] = -3.6
    };

    private static readonly Dictionary<float, double> G733Lightspeed = new()
    {
        [40] = 3.8,
        [63] = 1.6,
        [100] = -1,
        [250] = -1.5,
        [400] = 0.1,
        [1000] = 3.5,
        [2500] = -3.4,
        [4000] = 2,
        [10000] = 0.3,
        [16000] = 0.8
    };

    private static readonly Dictionary<float, double> G935 = new()
    {
        [40] = 1.5,
        [63] = -1.6,
        [100] = -3.2,
        [250] = -0.6,
        [400] = 2.3,
        [1000] = 1.9,
        [2500] = 0.2,
        [4000] = 0.2,
        [10000] = -1.7,
        [16000] = 2.8
    };

    private static readonly Dictionary<float, double> G432 = new()
    {
        [40] = 5.4,
        [63] = 4.1,
        [100] = -0.2,
        [250] = -1.2,
        [400] = -1,
        [1000] = -0.4,
        [2500] = 0.6,
        [4000] = 3.2,
        [10000] = -1.5,
        [16000] = -6.7
    };

    private static readonly Dictionary<float, double> G930 = new()
    {
        [40] = 0.3,
        [63] = 0.6,
        [100] = -4.9,
        [250] = 0.2,
        [400] = 0.4,
        [1000] = -1.4,
        [2500] = 1.2,
        [4000] = -0.6,
        [10000] = 0.3,
        [16000] = 12
    };

    private static readonly Dictionary<float, double> CloudStinger = new()
    {
        [40] = -1.9,
        [63] = -1.4,
        [100] = -5.2,
        [250] = 1,
        [400] = 5.6,
        [1000] = 1.1,
        [2500] = -5.3,
        [4000] = 3.8,
        [10000] = -2.1,
        [16000] = -9.4
    };

    private static readonly Dictionary<float, double> CloudRevolver = new()
    {
        [40] = 1.6,
        [63] = -1,
        [100] = -2.8,
        [250] = -1,
        [400] = 2.7,
        [1000] = 1,
        [2500] = -5.5,
        [4000] = 5.7,
        [10000] = -0.1,
        [16000] = -3.5
    };

    private static readonly Dictionary<float, double> CloudAlphaS = new()
    {
        [40] = 2.2,
        [63] = -0.8,
        [100] = -2.9,
        [250] = -3.1,
        [400] = 0.1,
        [1000] = 3,
        [2500] = -1.4,
        [4000] = 4.3,
        [10000] = -2.3,
        [16000] = -6.6
    };

    private static readonly Dictionary<float, double> CloudIIIWireless = new()
    {
        [40] = 3,
        [63] = -1,
        [100] = -0.4,
        [250] = 2.3,
        [400] = -1.6,
        [1000] = -3.1,
        [2500] = 0.5,
        [4000] = 3.4,
        [10000] = -2,
        [16000] = 12
    };

    private static readonly Dictionary<float, double> Astro40Tr = new()
    {
        [40] = 4.9,
        [63] = 1.5,
        [100] = -2.5,
        [250] = -2.2,
        [400] = -1.1,
        [1000] = 0,
        [2500] = 1.5,
        [4000] = 4.9,
        [10000] = -4.1,
        [16000] = 11.7
    };

    private static readonly Dictionary<float, double> Astro50Gen4 = new()
    {
        [40] = 7.1,
        [63] = 2,
        [100] = -1.2,
        [250] = -1.7,
        [400] = 3,
        [1000] = -0.5,
        [2500] = -0.7,
        [4000] = 1.1,
        [10000] = -3.5,
        [16000] = 8.1
    };

    private static readonly Dictionary<float, double> Dt770Pro = new()
    {
        [40] = -4.1,
        [63] = -1.4,
        [100] = -1.8,
        [250] = 2.6,
        [400] = -0.4,
        [1000] = -0.5,
        [2500] = 0.1,
        [4000] = 3.2,
        [10000] = -4.1,
        [16000] = -10.2
    };

    private static readonly Dictionary<float, double> Tygr300 = new()
    {
        [40] = 4.5,
        [63] = 0.5,
        [100] = -1.7,
        [250] = -3.1,
        [400] = 1.6,
        [1000] = 1.3,
        [2500] = 1.2,
        [4000] = 0.6,
        [10000] = -0.9,
        [16000] = -9.4
    };

    private static readonly Dictionary<float, double> CoolerMasterMh752 = new()
    {
        [40] = -0.3,
        [63] = 2.1,
        [100] = -5.4,
        [250] = 0.3,
        [400] = 1.2,
        [1000] = -1.2,
        [2500] = -1.9,
        [4000] = 4.1,
        [10000] = 2.8,
        [16000] = -12
    };

    private static readonly Dictionary<float, double> SennheiserPc38X = new()
    {
        [40] = 6.3,
        [63] = 0.7,
        [100] = -0.5,
        [250] = -1.5,
        [400] = 1.1,
        [1000] = -1.7,
        [2500] = -0.7,
        [4000] = -0.9,
        [10000] = 5.4,
        [16000] = 0
    };

    private static readonly Dictionary<float, double> SennheiserPc373D = new()
    {
        [40] = 6.7,
        [63] = 4,
        [100] = -0.7,
        [250] = -2.8,
        [400] = 0.1,
        [1000] = -0.8,
        [2500] = 0.8,
        [4000] = 1.1,
        [10000] = 0.9,
        [16000] = -3.1
    };

    /// <summary>
    /// Keys are the display names used by TryResolveName, Names and GetGainDb. TryGetValue and
    /// ContainsKey use the dictionary's default ordinal, case-sensitive comparer; only
    /// TryResolveName scans the keys ignoring case. Keys without a LegacyToCatalog entry, such as
    /// "Razer Kraken V3", redirect to themselves. They therefore reach their table here unless
    /// HeadphoneCatalog has an entry with the identical name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<float, double>> Curves =
        new Dictionary<string, IReadOnlyDictionary<float, double>>
        {
            ["SteelSeries Arctis Nova Pro"] = ArctisNovaPro,
            ["HyperX Cloud II"] = HyperXCloudII,
            ["HyperX Cloud Alpha"] = HyperXCloudAlpha,
            ["Logitech G433"] = LogitechG433,
            ["Sennheiser GAME ONE"] = SennheiserGameOne,
            ["Sennheiser PC37X"] = SennheiserPC37X,
            ["SteelSeries Arctis 7 (2019)"] = Arctis7,
            ["SteelSeries Arctis 7+"] = Arctis7Plus,
            ["SteelSeries Arctis 9"] = Arctis9,
            ["SteelSeries Arctis 1"] = Arctis1,
            ["Razer BlackShark V2"] = BlackSharkV2,
            ["Razer BlackShark V2 X"] = BlackSharkV2X,
            ["Razer BlackShark V2 Pro"] = BlackSharkV2Pro,
            ["Razer Kraken V3"] = KrakenV3,
            ["Razer Kraken V3 X"] = KrakenV3X,
            ["Corsair HS70 Wireless"] = HS70Wireless,
            ["Corsair HS80 RGB Wireless"] = HS80RgbWireless,
            ["Corsair Void PRO RGB"] = VoidProRgb,
            ["Turtle Beach Stealth 700"] = Stealth700,
            ["EPOS GSP 600"] = Gsp600,
            ["JBL Quantum 100"] = Quantum100,
            ["JBL Quantum 800"] = Quantum800,
            ["Logitech G733 LIGHTSPEED"] = G733Lightspeed,
            ["Logitech G935"] = G935,
            ["Logitech G432"] = G432,
            ["Logitech G930"] = G930,
            ["HyperX Cloud Stinger"] = CloudStinger,
            ["HyperX Cloud Revolver"] = CloudRevolver,
            ["HyperX Cloud Alpha S"] = CloudAlphaS,
            ["HyperX Cloud III Wireless"] = CloudIIIWireless,
            ["ASTRO A40 TR"] = Astro40Tr,
            ["ASTRO A50 (Gen 4)"] = Astro50Gen4,
            ["Beyerdynamic DT 770 Pro"] = Dt770Pro,
            ["Beyerdynamic TYGR 300"] = Tygr300,
            ["Cooler Master MH752"] = CoolerMasterMh752,
            ["Sennheiser PC38X"] = SennheiserPc38X,
            ["Sennheiser PC 373D"] = SennheiserPc373D
        };

    /// <summary>
    /// Correspondance entre les anciens noms de profils et le catalogue officiel ;
    /// les anciennes sélections sont donc redirigées vers le catalogue officiel.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> LegacyToCatalog =
        new Dictionary<string, string>
        {
            ["SteelSeries Arctis Nova Pro"] = "SteelSeries Arctis Nova Pro Wireless (wired)",
            ["HyperX Cloud II"] = "HyperX Cloud II",
            ["HyperX Cloud Alpha"] = "HyperX Cloud Alpha",
            ["Logitech G433"] = "Logitech G433",
            ["Sennheiser GAME ONE"] = "Sennheiser GAME ONE",
            ["Sennheiser PC37X"] = "Sennheiser PC37X",
            ["Razer BlackShark V2"] = "Razer BlackShark V2",
            ["Corsair HS70 Wireless"] = "Corsair HS70 Pro",
            ["Logitech G733 LIGHTSPEED"] = "Logitech G733 LIGHTSPEED",
            ["Logitech G930"] = "Logitech G930",
            ["Beyerdynamic DT 770 Pro"] = "Beyerdynamic DT 770 Pro",
            ["Beyerdynamic TYGR 300"] = "Beyerdynamic TYGR 300",
            ["Cooler Master MH752"] = "Cooler Master MH752",
            ["Sennheiser PC38X"] = "Sennheiser PC38X",
            ["Sennheiser PC 373D"] = "Sennheiser PC 373D"
        };

    /// <summary>
    /// Returns the catalog name only when both tests pass: the name is a LegacyToCatalog key, and
    /// HeadphoneCatalog knows the target. Otherwise the input comes back unchanged, so the old name
    /// and its local curve stay usable. For example, "SteelSeries Arctis Nova Pro" becomes
    /// "SteelSeries Arctis Nova Pro Wireless (wired)" only if that catalog entry exists. A null
    /// name makes Dictionary.TryGetValue throw, so callers must check null first, as GetGainDb
    /// does.
    /// </summary>
    public static string Redirect(string name)
        => LegacyToCatalog.TryGetValue(name, out var canonical) && HeadphoneCatalog.TryGet(canonical, out _)
            ? canonical
            : name;

    /// <summary>
    /// True for a Curves key or for any LegacyToCatalog target, so a catalog name such as "Corsair
    /// HS70 Pro" also counts. Values.Contains uses default string equality, so the match is
    /// case-sensitive.
    /// </summary>
    public static bool IsLegacyModel(string name)
        => Curves.ContainsKey(name) || LegacyToCatalog.Values.Contains(name);

    /// <summary>
    /// Rebuilt on each access. GenericName comes first, then the Curves names that do not redirect
    /// to a HeadphoneCatalog entry, then every non-empty catalog name. Distinct ignoring case keeps
    /// the first spelling seen. A legacy name that redirects is therefore hidden in favour of its
    /// catalog entry, and a case-variant duplicate collapses into the earlier item.
    /// </summary>
    public static IEnumerable<string> Names
        => new[] { GenericName }
            .Concat(Curves.Keys.Where(k => !HeadphoneCatalog.TryGet(Redirect(k), out _)))
            .Concat(HeadphoneCatalog.Entries.Select(e => e.Name).Where(n => n.Length > 0))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Résout un nom saisi (ex. depuis une importation texte) vers le nom exact d'un gabarit connu.</summary>
    public static bool TryResolveName(string name, out string canonical)
    {
        // Set before any check so that every false return leaves an empty string, not null.
        canonical = string.Empty;
        // Null, empty or whitespace-only input resolves to nothing.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var trimmed = name.Trim();
        // Local Curves names are tried first, by a case-insensitive linear scan of the trimmed
        // text. A hit returns the redirected name, so " hyperx cloud ii " yields "HyperX Cloud II"
        // or that entry's catalog target.
        foreach (var key in Curves.Keys)
            if (key.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) { canonical = Redirect(key); return true; }
        // HeadphoneCatalog is searched only when no local name matches. The entry's own Name is
        // returned, giving the exact stored spelling.
        if (HeadphoneCatalog.TryGetIgnoreCase(trimmed, out var entry)) { canonical = entry.Name; return true; }
        return false;
    }

    public static double GetGainDb(string? headphoneName, float centerFrequencyHz)
    {
        // No headphone selected gives a flat 0 dB. This check also keeps null away from Redirect.
        if (headphoneName is null) return 0;
        var canonical = Redirect(headphoneName);
        // A redirected name that HeadphoneCatalog holds is served entirely by it. A local table
        // with the same name is then ignored.
        if (HeadphoneCatalog.TryGet(canonical, out _)) return HeadphoneCatalog.GetGainDb(canonical, centerFrequencyHz);
        // Falls back to an exact float match in the local curve, and returns 0 for unknown names
        // or frequencies. Example: "Razer Kraken V3" at 100 Hz gives -5.3 when the catalog lacks
        // that name; at 120 Hz it gives 0.
        return Curves.TryGetValue(canonical, out var curve) ? curve.GetValueOrDefault(centerFrequencyHz, 0) : 0;
    }
}
