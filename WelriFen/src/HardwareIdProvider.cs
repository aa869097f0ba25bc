using System.Diagnostics;
using System.Net;

namespace WelriFen;

/// <summary>
/// Dostarcza klucz sprzętowy urządzenia. Obliczenie wykonuje się raz (leniwie) i nigdy
/// nie rzuca na zewnątrz: każde niepowodzenie kończy się kluczem awaryjnym.
/// </summary>
public class HardwareIdProvider
{
    private readonly Func<IReadOnlyList<ComponentProbe>> _probesFactory;
    private readonly Action<string>? _log;
    private readonly int _budgetMs;
    private readonly Func<string> _hostName;
    private readonly Lazy<Outcome> _computation;

    /// <param name="probesFactory">Budowa listy sond konkretnego urządzenia, wywoływana przy obliczeniu.</param>
    /// <param name="log">Opcjonalna diagnostyka.</param>
    /// <param name="budgetMs">Łączny limit czasu obliczenia klucza.</param>
    /// <param name="hostName">Nazwa hosta dla klucza awaryjnego; domyślnie Dns.GetHostName.</param>
    public HardwareIdProvider(Func<IReadOnlyList<ComponentProbe>> probesFactory,
                              Action<string>? log = null,
                              int budgetMs = 3000,
                              Func<string>? hostName = null)
    {
        _probesFactory = probesFactory ?? throw new ArgumentNullException(nameof(probesFactory));
        _log = log;
        _budgetMs = budgetMs;
        _hostName = hostName ?? DefaultHostName;
        // ExecutionAndPublication runs the probes at most once, even with concurrent callers. If
        // Compute throws, Lazy caches the exception and rethrows it on every later access, so each
        // call then takes a catch path.
        _computation = new Lazy<Outcome>(Compute, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    private static string DefaultHostName() => Dns.GetHostName();

    /// <summary>
    /// Instancja współdzielona. Dopóki nie zostanie skonfigurowana, nie ma sond
    /// i oddaje klucz awaryjny.
    /// </summary>
    public static HardwareIdProvider Default { get; private set; } =
        new HardwareIdProvider(() => Array.Empty<ComponentProbe>());

    /// <summary>Zastępuje instancję współdzieloną nową, z podaną fabryką sond i logiem.</summary>
    public static void ConfigureDefault(Func<IReadOnlyList<ComponentProbe>> probesFactory,
                                        Action<string>? log = null)
    {
        // The previous instance keeps its own cached result. Code that still holds that instance
        // keeps getting the old key.
        Default = new HardwareIdProvider(probesFactory, log);
    }

    /// <summary>
    /// Wynik obliczenia: znormalizowane składniki i zbudowany z nich klucz.
    /// </summary>
    private sealed record Outcome(IReadOnlyList<HardwareElement> Elements, string Key);

    /// <summary>
    /// Klucz sprzętowy. Przy błędzie obliczenia zwraca klucz awaryjny zbudowany z nazwy hosta.
    /// </summary>
    public string GetDeviceId()
    {
        try
        {
            return _computation.Value.Key;
        }
        catch (Exception ex)
        {
            Write(ex);
            // This fallback is rebuilt on every call and is not cached. BuildFallbackKey never
            // returns null, so BuildKey always receives exactly one element.
            return HardwareKeyBuilder.BuildKey(new[] { new HardwareElement("fallback", BuildFallbackKey(SafeHostName())) });
        }
    }

    /// <summary>
    /// Znormalizowane składniki, z których zbudowano klucz; obliczenie jest współdzielone
    /// z GetDeviceId. Przy błędzie zwraca pustą listę.
    /// </summary>
    public IReadOnlyList<HardwareElement> GetComponents()
    {
        try
        {
            return _computation.Value.Elements;
        }
        catch (Exception ex)
        {
            Write(ex);
            return Array.Empty<HardwareElement>();
        }
    }

    /// <summary>
    /// Uruchamia obliczenie klucza w tle, aby pierwsze wywołanie GetDeviceId nie musiało na nie czekać.
    /// </summary>
    public void WarmUp() => Task.Run(() =>
                                     {
                                         try
                                         {
                                             // GetDeviceId already catches its own errors. The
                                             // task is not awaited, so this catch only guards the
                                             // background task.
                                             GetDeviceId();
                                         }
                                         catch (Exception)
                                         {
                                         }
                                     });

    /// <summary>Znormalizowana nazwa hosta; host pusty również kończy się placeholderem.</summary>
    internal string BuildFallbackKey(string hostName)
    {
        var normalized = HardwareValues.Normalize("fallback", hostName);
        // An empty or unreadable host name still produces a non-empty value, so a fallback element
        // can always be built.
        return normalized ?? "UNKNOWN-HOST";
    }

    private Outcome Compute()
    {
        var clock = Stopwatch.StartNew();
        var elements = new List<HardwareElement>();
        IReadOnlyList<ComponentProbe> probes;
        try
        {
            // A factory that returns null is treated like one that returns no probes.
            probes = _probesFactory() ?? Array.Empty<ComponentProbe>();
        }
        catch (Exception ex)
        {
            Write(ex, "fabryka sond");
            probes = Array.Empty<ComponentProbe>();
        }

        foreach (var probe in probes)
        {
            // Budżet jest sprawdzany przed każdą sondą; po jego wyczerpaniu pozostałe sondy są pomijane.
            // Wyjątek sondy pomija tylko ten składnik.
            var remaining = _budgetMs - (int)clock.ElapsedMilliseconds;
            // The budget is checked only between probes, so a single slow probe can overrun the
            // total. Each probe gets the time left, not a fixed share.
            if (remaining <= 0)
            {
                _log?.Invoke("przekroczono budżet, pomijam pozostałe sondy");
                break;
            }

            try
            {
                var normalized = HardwareValues.Normalize(probe.Category, probe.Read(remaining));
                // A null result after normalization means the reading is skipped. Placeholders and
                // invalid addresses never reach the key.
                if (normalized != null) elements.Add(new HardwareElement(probe.Category, normalized));
                else _log?.Invoke("pominięto składnik " + probe.Category + ": pusty odczyt");
            }
            catch (Exception ex)
            {
                Write(ex, probe.Category);
            }
        }

        // The host name is used only when no probe gave a value, so it never mixes with hardware
        // elements.
        if (elements.Count == 0)
        {
            var key = BuildFallbackKey(SafeHostName());
            _log?.Invoke("klucz awaryjny: składnik fallback=" + key);
            elements.Add(new HardwareElement("fallback", key));
        }

        // BuildKey throws on an empty list, but elements always holds at least one entry here.
        return new Outcome(elements, HardwareKeyBuilder.BuildKey(elements));
    }

    private string SafeHostName()
    {
        try
        {
            return _hostName();
        }
        catch (Exception ex)
        {
            Write(ex, "nazwa hosta");
            // An empty host name turns into the UNKNOWN-HOST placeholder in BuildFallbackKey.
            return string.Empty;
        }
    }

    private void Write(Exception ex, string? context = null)
    {
        // Only the exception type name is logged, never its message.
        _log?.Invoke(context == null
                         ? "błąd wyliczenia klucza: " + ex.GetType().Name
                         : "pominięto składnik " + context + ": " + ex.GetType().Name);
    }
}
