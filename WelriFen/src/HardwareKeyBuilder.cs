/*
 * Turns normalized hardware elements into one key string. Each distinct category:value pair is
 * hashed, the sorted per-element hashes are joined after the prefix, and a digest of the whole set
 * closes the key.
 */
namespace WelriFen;

/// <summary>Budowa klucza sprzętowego ze znormalizowanych składników.</summary>
public static class HardwareKeyBuilder
{
    /// <summary>Przedrostek wersji formatu klucza.</summary>
    public const string Prefix = "V3-";

    /// <summary>Klucz końcowy: prefiks, posortowane skróty składników, skrót kompletu.</summary>
    public static string BuildKey(IReadOnlyCollection<HardwareElement> elements)
    {
        // Dropping duplicates and sorting ordinally make the key independent of probe order and of
        // repeated readings.
        var tokens = elements
                     .Select(e => e.Category + ":" + e.Value)
                     .Distinct()
                     .OrderBy(t => t, StringComparer.Ordinal)
                     .ToList();
        if (tokens.Count == 0)
            throw new ArgumentException("Klucz wymaga co najmniej jednego składnika.", nameof(elements));

        // The category stays readable. The first ':' is the boundary because Normalize rejects any
        // value containing a colon.
        var id = tokens.Select(t => t.Substring(0, t.IndexOf(':')) + ":" + HardwareDigest.Of(t)).ToList();
        var full = HardwareDigest.Of(string.Join("\n", tokens));
        return Prefix + string.Join("|", id) + "|all:" + full;
    }
}
