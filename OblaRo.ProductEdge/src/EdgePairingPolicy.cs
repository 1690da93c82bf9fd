namespace OblaRo.ProductEdge;

/// <summary>
/// The KitchenHub pairings this Edge allows, read from a comma- or semicolon-separated list;
/// entries are trimmed and compared case-insensitively, and an empty list allows none.
/// </summary>
public sealed record EdgePairingPolicy(IReadOnlySet<string> Pairings)
{
    public static EdgePairingPolicy Parse(string? value) => new(new HashSet<string>(
        (value ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase));
}
