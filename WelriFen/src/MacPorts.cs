/*
 * Parses networksetup port listings line by line. A port record is collected each time both a
 * device and an address have been seen since the last Hardware Port header.
 */
namespace WelriFen;

/// <summary>
/// Parser wyniku networksetup -listallhardwareports: port trafia na listę, gdy ma urządzenie i adres.
/// </summary>
public static class MacPorts
{
    private const string PortKey = "Hardware Port:";
    private const string DeviceKey = "Device:";
    private const string AddressKey = "Ethernet Address:";

    public static IReadOnlyList<MacPort> ParseNetworkSetup(string? output)
    {
        var ports = new List<MacPort>();
        if (string.IsNullOrEmpty(output)) return ports;

        // State carried across lines. A Hardware Port line resets device and address so values
        // never leak from one block into the next.
        string? port = null;
        string? device = null;
        string? address = null;
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith(PortKey, StringComparison.Ordinal))
            {
                port = Value(line, PortKey);
                device = null;
                address = null;
            }
            else if (line.StartsWith(DeviceKey, StringComparison.Ordinal))
            {
                device = Value(line, DeviceKey);
            }
            else if (line.StartsWith(AddressKey, StringComparison.Ordinal))
            {
                address = Value(line, AddressKey);
            }

            // Emits as soon as both values are present, whichever came first. Clearing them means
            // the next port needs its own pair. A missing header yields an empty port name.
            if (string.IsNullOrEmpty(device) || string.IsNullOrEmpty(address)) continue;
            ports.Add(new MacPort(port ?? string.Empty, device!, address));
            device = null;
            address = null;
        }

        return ports;
    }

    private static string Value(string line, string key) => line.Substring(key.Length).Trim();
}
