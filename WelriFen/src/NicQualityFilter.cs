using System;
using System.Linq;

namespace WelriFen;

/// <summary>
/// Decides whether a physical NIC MAC is a stable, real-hardware identity or one of the
/// dynamic/virtual adapters that change with VPN, Wi-Fi, Hyper-V and sleep.
/// </summary>
public static class NicQualityFilter
{
    // Per-adapter blocked tokens (match anywhere, case-insensitive).
    private static readonly string[] BlockedDescription = { "Hyper-V", "VMware", "VirtualBox", "TAP", "VPN", "WAN Miniport", "Pseudo", "Loopback", "Bridge", "Bluetooth" };
    private static readonly string[] BlockedName = { "Hyper-V", "vEthernet", "VMware", "VirtualBox", "TAP", "VPN", "WAN Miniport", "Pseudo", "Loopback", "Bridge", "Bluetooth" };
    private static readonly string[] BlockedTypes = { "Loopback", "Tunnel", "Ppptp" };
    private static readonly string[] BlockedMacOsServicePrefixes = { "utun", "awdl", "llw", "bridge", "ap", "anpi", "gif", "stf", "pktap", "lo" };

    public static bool IsUsable(byte[]? address, string? name, string? description, string? serviceOrId, bool isLoopback, string? networkInterfaceTypeName, bool isWindows)
    {
        // Only 6-byte addresses qualify. Null, other lengths and all-zero addresses are rejected
        // before any single byte is read.
        if (address is null || address.Length != 6 || address.All(b => b == 0)) return false;
        // Bit 0x02 of the first octet marks a locally administered address. A first octet of 02 or
        // 0A is rejected, 00 passes.
        if ((address[0] & 0x02) != 0) return false;                 // locally administered: dynamic/virtual
        if (isLoopback || BlockedTypes.Any(t => Matches(networkInterfaceTypeName, t))) return false;
        if (BlockedDescription.Any(b => Matches(description, b))) return false;
        if (BlockedName.Any(b => Matches(name, b))) return false;
        // These prefixes are checked only off Windows and only when an id is given. "lo0" or
        // "utun3" is rejected there.
        if (!isWindows && !string.IsNullOrEmpty(serviceOrId) && BlockedMacOsServicePrefixes.Any(p => serviceOrId!.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return false;
        return true;
    }

    /// <summary>
    /// A null value never matches, so a missing name, description or type never blocks an adapter.
    /// </summary>
    private static bool Matches(string? value, string token) => value is not null && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
}
