namespace WelriFen;

/// <summary>Jeden port sprzętowy wyrzuceny przez networksetup: nazwa portu, BSD device, adres.</summary>
public sealed record MacPort(string HardwarePort, string Device, string? Address);
