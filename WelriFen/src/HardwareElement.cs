namespace WelriFen;

/// <summary>Pojedynczy znormalizowany składnik sprzętu.</summary>
/// <param name="Category">board, cpu, disk, mac, macp (adres nośnika) lub fallback.</param>
public sealed record HardwareElement(string Category, string Value);
