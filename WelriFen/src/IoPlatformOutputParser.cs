namespace WelriFen;

/// <summary>
/// Parser wyniku ioreg -l -c IOPlatformExpertDevice: wyciąga IOPlatformSerialNumber i IOPlatformUUID.
/// </summary>
public static class IoPlatformOutputParser
{
    private const string SerialKey = "\"IOPlatformSerialNumber\" = \"";
    private const string UuidKey = "\"IOPlatformUUID\" = \"";

    public static IoPlatformInfo Parse(string? ioregOutput)
    {
        if (string.IsNullOrEmpty(ioregOutput)) return new IoPlatformInfo(null, null);
        return new IoPlatformInfo(ValueOf(ioregOutput, SerialKey), ValueOf(ioregOutput, UuidKey));
    }

    /// <summary>Wartość bezpośrednio po kluczu, ucięta do zamykającego cudzysłowu; null gdy pusto.</summary>
    private static string? ValueOf(string output, string key)
    {
        // Only the first occurrence of the key is used.
        var at = output.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) return null;
        at += key.Length;
        var end = output.IndexOf('"', at);
        // A value is cut at the first quote that follows it. An empty value ("") returns null, so
        // the board probe falls back to the UUID.
        return end > at ? output.Substring(at, end - at) : null;
    }
}
