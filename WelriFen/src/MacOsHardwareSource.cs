using System.Net.NetworkInformation;

namespace WelriFen;

/// <summary>
/// Sondy składników na macOS: numer seryjny platformy z ioreg, CPU z sysctl, adresy kart sieciowych
/// z networksetup -listallhardwareports i numer seryjny dysku z system_profiler.
/// </summary>
public static class MacOsHardwareSource
{
    private const string NetworkSetupArguments = "-listallhardwareports";

    private const string IoregArguments = "-l -c IOPlatformExpertDevice";
    private const string CpuArguments = "-n machdep.cpu.brand_string";
    private const string DiskArguments = "SPSerialNumberDataType SPNVMeDataType";

    /// <summary>
    /// Lista sond: płyta, CPU, przydatne porty sieciowe i dysk.
    /// </summary>
    public static IReadOnlyList<ComponentProbe> CreateProbes()
    {
        // The ports are read below while the list is built, so networksetup runs during the
        // factory call with a fixed 800 ms limit instead of the remaining budget.
        var ports = new Lazy<IReadOnlyList<MacPort>>(() => MacPorts.ParseNetworkSetup(
            ProcessRunner.Run("networksetup", NetworkSetupArguments, 800)));
        // Lazy caches an exception from PresentedByDevice. Every port then hits the catch and
        // falls back to a null presented address.
        var presented = new Lazy<Dictionary<string, string>>(PresentedByDevice);

        var probes = new List<ComponentProbe>
        {
            // Numer seryjny platformy, a gdy go brak - UUID platformy.
            new ComponentProbe("board", ms =>
            {
                var info = IoPlatformOutputParser.Parse(ProcessRunner.Run("ioreg", IoregArguments, ms));
                // The platform UUID is used only when no serial number was found.
                return info.SerialNumber ?? info.PlatformUuid;
            }),

            new ComponentProbe("cpu", ms => ProcessRunner.Run("sysctl", CpuArguments, ms))
        };

        foreach (var port in ports.Value)
        {
            string? presentedAddress;
            try
            {
                presentedAddress = presented.Value.TryGetValue(port.Device, out var addr) ? addr : null;
            }
            catch (Exception)
            {
                presentedAddress = null;
            }

            if (!IsPortUsable(port, presentedAddress, out var category, out var address)) continue;

            // The address is captured when the list is built. This probe ignores its time budget.
            probes.Add(new ComponentProbe(category, _ => address));
        }

        probes.Add(new ComponentProbe("disk", ms =>
                                                  FirstSerial(
                                                      ProcessRunner.Run("system_profiler", DiskArguments, ms))));
        return probes;
    }

    /// <summary>
    /// Ustala kategorię portu ("mac" dla adresu fabrycznego, "macp" dla adresu widocznego w systemie)
    /// i sprawdza port filtrem jakości kart sieciowych.
    /// </summary>
    internal static bool IsPortUsable(MacPort port, string? presentedAddress, out string category, out string? address)
    {
        category = CategoryFor(port.Address, presentedAddress);
        address = null;
        if (category == null) return false;
        var viaPresented = category == "macp";
        // The selected address is already known to normalize, because CategoryFor accepted it. The
        // empty-string default would give FromHex zero bytes.
        var selected = HardwareValues.Normalize("mac", viaPresented ? presentedAddress : port.Address) ?? string.Empty;
        // The un-normalized address is stored. Compute normalizes it again under the returned
        // category.
        address = viaPresented ? presentedAddress : port.Address;
        var usable = NicQualityFilter.IsUsable(FromHex(selected), port.HardwarePort, port.HardwarePort, port.Device,
                                               false, "Ethernet", false);
        if (!usable)
        {
            category = null;
            address = null;
        }

        return usable;
    }

    /// <summary>Kategoria portu: przydatny adres fabryczny daje "mac", w drugiej kolejności adres widoczny daje "macp".</summary>
    internal static string? CategoryFor(string? burnedIn, string? presented)
    {
        // A presented address is used only when the burned-in address is missing or rejected.
        if (Usable("mac", burnedIn)) return "mac";
        if (Usable("mac", presented)) return "macp";
        return null;
    }

    private static bool Usable(string category, string? address)
    {
        var normalized = HardwareValues.Normalize(category, address);
        return normalized != null && NicQualityFilter.IsUsable(FromHex(normalized), null, null, null, false, "Ethernet",
                                                               false);
    }

    private static byte[] FromHex(string hex)
    {
        // Expects an even-length hex string. A normalized address gives 6 bytes, and an odd
        // trailing character is dropped.
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// Znormalizowane adresy fizyczne interfejsów widoczne w systemie, według nazwy urządzenia.
    /// </summary>
    private static Dictionary<string, string> PresentedByDevice()
    {
        var presented = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            var address = HardwareValues.Normalize("mac", ni.GetPhysicalAddress().ToString());
            // Interface names are matched case-insensitively. A later interface with the same name
            // overwrites an earlier one.
            if (address != null) presented[ni.Name] = address;
        }

        return presented;
    }

    /// <summary>Pierwszy niepusty numer seryjny z wyniku system_profiler.</summary>
    private static string? FirstSerial(string? output)
    {
        if (string.IsNullOrEmpty(output)) return null;
        foreach (var line in output.Split('\n'))
        {
            // The first matching line wins, so the order of data types in DiskArguments decides
            // which serial is used.
            var at = line.IndexOf("Serial Number", StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            // The colon is searched from the start of the line. For example, "Serial Number
            // (system): ABC" yields "ABC".
            var colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (colon < 0) continue;
            var value = line.Substring(colon + 2).Trim();
            if (value.Length > 0) return value;
        }

        return null;
    }
}
