namespace WelriFen;

/// <summary>Odczyt jednego składnika: kategoria i funkcja czytająca zasób.</summary>
/// <param name="Read">Funkcja przyjmująca pozostały budżet czasu [ms]. Powinna sama zwracać
/// <c>null</c> lub pustą wartość, gdy zasobu brak albo jest nieczytelny.</param>
public sealed record ComponentProbe(string Category, Func<int, string?> Read);
