using System.Text;
using System.Text.RegularExpressions;
using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Devices;

/// <summary>
/// Recognises a headphone model in an output device's friendly name, such as "Headphones (HyperX
/// Cloud II Wireless)", by name alone. Names are compared as lower-case letter/digit words, where
/// spacing and punctuation do not count ("PC 373D" = "pc373d", "7+" = "7 plus") but a word is
/// never cut ("G93" does not name a "G930").
/// </summary>
public sealed partial class HeadphoneNameMatcher
{
    private static readonly Lazy<HeadphoneNameMatcher> LazyDefault = new(
        () => new HeadphoneNameMatcher(HeadphoneCorrectionCatalog.Names.Where(n => n != HeadphoneCorrectionCatalog.GenericName)));

    /// <summary>The matcher over every headphone name the correction catalogue offers.</summary>
    public static HeadphoneNameMatcher Default => LazyDefault.Value;

    /// <summary>Each measured model with the keys its name is found by: the whole name, and the name
    /// without its brand, since Windows names often leave the brand out ("Arctis Nova Pro Wireless").</summary>
    private readonly List<(string Name, string[] Keys)> _models = [];

    /// <summary>The brand and series each catalogue name belongs to ("hyperx" + "cloud", "logitech" + a
    /// "g" followed by a number).</summary>
    private readonly List<Series> _series = [];

    internal HeadphoneNameMatcher(IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            // Bracketed qualifiers ("(2019)", "(wired)") are not part of a device's name.
            string[] words = Qualifier().Replace(name, " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }

            string[] keys = new[] { Words(string.Join(' ', words)), Words(string.Join(' ', words.Skip(1))) }
                .Where(IsSpecific)
                .Select(w => string.Concat(w))
                .Distinct()
                .ToArray();
            if (keys.Length > 0)
            {
                _models.Add((name, keys));
            }

            if (words.Length > 1 && Words(words[1]) is [var first, ..] && char.IsLetter(first[0]))
            {
                string letters = new(first.TakeWhile(char.IsLetter).ToArray());
                var series = new Series(string.Concat(Words(words[0])), letters, Numbered: letters.Length < first.Length);
                if (series.Brand.Length > 0 && !_series.Contains(series))
                {
                    _series.Add(series);
                }
            }
        }
    }

    /// <summary>
    /// The catalogue name of the model the device name holds, whatever its case and the words
    /// around it; the most specific one when several fit ("BlackShark V2 Pro" over "BlackShark V2").
    /// Null when none does.
    /// </summary>
    public string? FindMatch(string deviceFriendlyName)
    {
        string[] words = Words(deviceFriendlyName);
        string? best = null;
        int bestLength = 0;

        foreach ((string name, string[] keys) in _models)
        {
            foreach (string key in keys)
            {
                if (key.Length > bestLength && Holds(words, key))
                {
                    best = name;
                    bestLength = key.Length;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// For a device name with no measured model but naming a brand and series the catalogue knows
    /// ("HyperX Cloud Flight" beside a measured "HyperX Cloud II"): the headphone's name as the
    /// device gives it, for the HeadphoneUnmeasured text. Null when a model matches or the name
    /// does not name both brand and series.
    /// </summary>
    public string? FindUnmeasured(string deviceFriendlyName)
    {
        if (FindMatch(deviceFriendlyName) is not null)
        {
            return null;
        }

        string[] words = Words(deviceFriendlyName);
        Series? known = _series.FirstOrDefault(s => s.IsNamedBy(words));
        if (known is null)
        {
            return null;
        }

        // Windows names an endpoint "Headphones (device)", sometimes "2- device": the device part
        // is the headphone's name, unless the brand sits outside it.
        string text = deviceFriendlyName.Trim();
        int open = text.IndexOf('(');
        int close = text.LastIndexOf(')');
        if (open >= 0 && close > open)
        {
            string inner = EndpointIndex().Replace(text[(open + 1)..close], "").Trim();
            if (Holds(Words(inner), known.Brand))
            {
                return inner;
            }
        }

        return text;
    }

    /// <summary>True when some run of whole words spells the key.</summary>
    private static bool Holds(string[] words, string key)
    {
        for (int start = 0; start < words.Length; start++)
        {
            var run = new StringBuilder();
            for (int end = start; end < words.Length && run.Length < key.Length; end++)
            {
                run.Append(words[end]);
                if (run.Length == key.Length && run.ToString() == key)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>A key specific enough to name one model: two words or more, or a single word of
    /// letters and digits ("G935", "MH752"); "II" or "Pro" alone would match anything.</summary>
    private static bool IsSpecific(string[] words)
        => words.Length >= 2
            || (words is [var only] && only.Length >= 3 && only.Any(char.IsLetter) && only.Any(char.IsDigit));

    /// <summary>Lower-case letter/digit words, "+" read as "plus".</summary>
    private static string[] Words(string text)
        => NonWord().Split(text.Replace("+", " plus ").ToLowerInvariant())
            .Where(w => w.Length > 0)
            .ToArray();

    [GeneratedRegex(@"\([^)]*\)")]
    private static partial Regex Qualifier();

    [GeneratedRegex(@"[^\p{L}\p{Nd}]+")]
    private static partial Regex NonWord();

    [GeneratedRegex(@"^\d+\s*-\s*")]
    private static partial Regex EndpointIndex();

    /// <param name="Numbered">The series is a letter prefix before a model number ("g" in "G433").</param>
    private sealed record Series(string Brand, string Name, bool Numbered)
    {
        public bool IsNamedBy(string[] words)
            => Holds(words, Brand)
                && words.Any(w => Numbered
                    ? w.Length > Name.Length && w.StartsWith(Name, StringComparison.Ordinal) && char.IsDigit(w[Name.Length])
                    : w == Name);
    }
}
