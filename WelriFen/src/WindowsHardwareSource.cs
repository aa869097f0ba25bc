/*
 * Builds the hardware probes for this machine: board (product UUID, falling back to BIOS serial),
 * CPU name and disk serial through WMI, plus one probe per qualifying NIC on Windows. Each NIC's
 * MAC is read once, its registry override is looked up, a category is picked by
 * WindowsAdapter.CategoryFor, and NicQualityFilter then screens the adapter itself. WMI and
 * registry failures become null values instead of exceptions. The resulting order is board, cpu,
 * any NIC probes, then disk.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace WelriFen;

/// <summary>
/// Collects hardware identifiers without any new dependency: CIM/WMI via System.Management and
/// the NIC list via NetworkInterface. All CIM access is best effort — a miss
/// yields a null probe rather than an exception.
/// </summary>
public static class WindowsHardwareSource
{
    /// <summary>
    /// Each sub-key under this class key describes one adapter and is matched against a NIC by its
    /// *NetCfgInstanceId value.
    /// </summary>
    private const string NetworkClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    public static bool IsWindows => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    public static IReadOnlyList<ComponentProbe> CreateProbes()
    {
        var probes = new List<ComponentProbe>
        {
            new("board", _ => Query("select UUID from Win32_ComputerSystemProduct", "UUID") ?? Query("select SerialNumber from Win32_BIOS", "SerialNumber")),
            new("cpu", _ => Query("select Name from Win32_Processor", "Name")),
        };

        if (IsWindows)
        {
            // Capture each value once (no stale-closure double read) and name the category by what
            // is captured. A single NIC may legitimately qualify as both mac and macp.
            var interfaces = SafeInterfaces();
            // The mac element of each tuple is the normalized address taken when the list was
            // built.
            foreach (var (nic, mac) in interfaces)
            {
                var presented = HardwareValues.Normalize("mac", nic.GetPhysicalAddress().ToString());
                var overridden = WindowsAdapter.IsMacOverridden(ReadRegistryNetworkAddress(nic.Id));
                var category = WindowsAdapter.CategoryFor(mac, presented, overridden);
                if (category is null) continue;
                // CategoryFor tested only the address bytes with a fixed Ethernet type, so this
                // second check is what rejects adapters by their real name, description, id and
                // type.
                if (!NicQualityFilter.IsUsable(Physical(nic), nic.Name, nic.Description, nic.Id,
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback, nic.NetworkInterfaceType.ToString(),
                    isWindows: true)) continue;
                // macp holds the presented value when overridden, plain mac otherwise.
                var captured = overridden ? presented : (mac ?? presented);
                if (captured is null) continue;
                // The lambda ignores its argument and returns the string captured here, so later
                // NIC changes do not alter the probe.
                probes.Add(new ComponentProbe(category, _ => captured));
            }
        }

        probes.Add(new ComponentProbe("disk", _ => Query("select SerialNumber from Win32_DiskDrive", "SerialNumber")));
        return probes;
    }

    // Queries that are cheaper on Windows than WMI: the NIC inventory and the MAC registry override.
    private static byte[]? Physical(NetworkInterface nic)
    {
        // An empty address becomes null, which NicQualityFilter.IsUsable rejects.
        try { var p = nic.GetPhysicalAddress(); return p is null || p.GetAddressBytes().Length == 0 ? null : p.GetAddressBytes(); }
        catch (Exception) { return null; }
    }

    private static IEnumerable<(NetworkInterface, string?)> SafeInterfaces()
    {
        // One failing NIC anywhere in the loop discards the whole list, so no NIC probes are added
        // at all.
        try
        {
            var list = new List<(NetworkInterface, string?)>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                list.Add((nic, HardwareValues.Normalize("mac", nic.GetPhysicalAddress().ToString())));
            return list;
        }
        catch (Exception) { return Array.Empty<(NetworkInterface, string?)>(); }
    }

    // --- WMI ---

    private static string? Query(string wql, string property)
    {
        // Off Windows every WMI-backed probe (board, cpu, disk) yields null.
        if (!IsWindows) return null;
        try
        {
            var rows = new List<Dictionary<string, string>>();
            using (var searcher = new ManagementObjectSearcher(wql))
            using (var collection = searcher.Get())
            {
                foreach (var baseObject in collection)
                    using (var obj = baseObject as ManagementObject ?? (ManagementObject)baseObject)
                    {
                        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // The dictionary ignores case, so property lookups do not depend on WMI
                        // casing; Convert.ToString turns a null value into an empty string, which
                        // FirstValue skips.
                        foreach (var prop in obj.Properties) row[prop.Name] = Convert.ToString(prop.Value);
                        rows.Add(row);
                    }
            }
            // With several rows, such as two disks, the first row with a non-blank value wins.
            return WindowsAdapter.FirstValue(rows, property);
        }
        catch (Exception) { return null; }
    }

    private static string? ReadRegistryNetworkAddress(string? instanceId)
    {
        if (!IsWindows || string.IsNullOrEmpty(instanceId)) return null;
        try
        {
            using var network = Registry.LocalMachine.OpenSubKey(NetworkClassKey);
            if (network is null) return null;
            foreach (var name in network.GetSubKeyNames())
            {
                // A sub-key that throws is skipped, so one unreadable adapter entry does not end
                // the search.
                try
                {
                    using var adapter = network.OpenSubKey(name);
                    if (!string.Equals(adapter?.GetValue("*NetCfgInstanceId") as string, instanceId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Returns the NetworkAddress of the first matching sub-key, possibly null;
                    // when nothing matches, null is returned after the loop.
                    return adapter?.GetValue("NetworkAddress") as string;
                }
                catch (Exception) { /* skip this sub-key */ }
            }
            return null;
        }
        catch (Exception) { return null; }
    }
}
