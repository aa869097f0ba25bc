namespace WelriFen;

/// <summary>
/// Wspólna normalizacja składników klucza sprzętowego.
/// </summary>
public static class HardwareValues
{
    /// <summary>
    /// Normalizacja odczytu sprzętowego według kategorii. Wartości puste, nieznane kategorie,
    /// znane placeholdery i wyniki zawierające dwukropek dają null.
    /// </summary>
    public static string? Normalize(string category, string? raw)
    {
        var trimmed = raw?.Trim();
        // A null, empty or whitespace-only reading returns null before the category is even
        // checked.
        if (string.IsNullOrEmpty(trimmed)) return null;
        var normalized = category switch
                         {
                             "mac" or "macp" => NormalizeAddress(trimmed),
                             "board" or "disk" or "fallback" => NormalizeSerial(trimmed),
                             "cpu" => CollapseSpaces(trimmed),
                             _ => null
                         };
        // Any result containing ':' is dropped, whatever the category.
        return normalized != null && normalized.IndexOf(':') >= 0 ? null : normalized;
    }

    /// <summary>AA-BB-CC-DD-EE-FF oraz aa:bb:cc:dd:ee:ff i aabbccddeeff to ten sam adres; adres zerowy odrzucony.</summary>
    private static string? NormalizeAddress(string value)
    {
        // Separators are removed before the length check. For example, "aa:bb:cc:dd:ee:ff" becomes
        // "AABBCCDDEEFF", which is 12 characters.
        var hex = new string(value.Where(c => c != ':' && c != '-' && c != '.').ToArray()).ToUpperInvariant();
        return hex.Length == 12 && hex.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')) &&
               !hex.All(c => c == '0')
                   ? hex
                   : null;
    }

    /// <summary>Trim, upper, zduplikowane spacje zwinięte, znane placeholdery i same zera odrzucone.</summary>
    private static string? NormalizeSerial(string value)
    {
        // The placeholder check runs after upper-casing and space collapsing, so case and spacing
        // variants still match.
        var normalized = CollapseSpaces(value).ToUpperInvariant();
        return Array.IndexOf(Placeholders, normalized) >= 0
            || normalized.All(c => c == '0')
                   ? null
                   : normalized;
    }

    private static string CollapseSpaces(string value)
    {
        var sb = new System.Text.StringBuilder(value.Length);
        var blank = false;
        var trimmed = value.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            var space = c == ' ' || c == '\t';
            // Only the first character of a run of spaces or tabs is kept. For example, "Intel  \t
            // Core" becomes "Intel Core".
            if (!space || !blank) sb.Append(c);
            blank = space;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Entries must be uppercase with single spaces, or they will never match.
    /// </summary>
    private static readonly string[] Placeholders =
    {
        "TO BE FILLED BY O.E.M.", "DEFAULT STRING", "SYSTEM SERIAL NUMBER", "TO BE FILLED BY OEM"
    };
}
