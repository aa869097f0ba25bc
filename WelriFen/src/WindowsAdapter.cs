using System.Collections.Generic;

namespace WelriFen;

/// <summary>
/// Pure helpers shaping the Windows collection source. They carry no
/// Win32 dependency.
/// </summary>
public static class WindowsAdapter
{
    /// <summary>First non-empty value for <paramref name="property"/> across WMI rows, in caller's preference order.</summary>
    public static string? FirstValue(IReadOnlyList<Dictionary<string, string>> rows, string property)
    {
        foreach (var row in rows)
            if (row.TryGetValue(property, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
        return null;
    }

    /// <summary>True when a NetworkAddress registry override is present and must replace the burned-in NIC MAC.</summary>
    public static bool IsMacOverridden(string? registryNetworkAddress) => !string.IsNullOrWhiteSpace(registryNetworkAddress);

    internal static string? CategoryFor(string? burnedIn, string? presented, bool overridden)
    {
        // The burned-in address is used only without an override. Otherwise the presented address
        // can still qualify as macp.
        if (!overridden && Usable(burnedIn)) return "mac";
        if (Usable(presented)) return "macp";
        return null;
    }

    private static bool Usable(string? address)
    {
        var mac = HardwareValues.Normalize("mac", address);
        if (mac is null) return false;
        // Expects Normalize to yield separator-free hex pairs. "001A2B3C4D5E" gives 6 bytes.
        var bytes = new byte[mac.Length / 2];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = System.Convert.ToByte(mac.Substring(i * 2, 2), 16);
        // Only address-level checks run here. Name, description and type filtering is left to the
        // caller.
        return NicQualityFilter.IsUsable(bytes, null, null, null, isLoopback: false, networkInterfaceTypeName: "Ethernet", isWindows: true);
    }
}
