namespace WelriFen;

/// <summary>
/// Numer seryjny i UUID platformy odczytane z wyniku ioreg -l -c IOPlatformExpertDevice.
/// </summary>
public sealed record IoPlatformInfo(string? SerialNumber, string? PlatformUuid);
