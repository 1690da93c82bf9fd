namespace OblaRo.ProductEdge;

internal static class FirebirdDocumentDescription
{
    /// <summary>Trims, upper-cases and keeps at most 40 Unicode scalar values before writing Firebird's documento.descricao.</summary>
    internal static string Normalize(string value) => string.Concat((value?.Trim().ToUpperInvariant() ?? "").EnumerateRunes().Take(40).Select(rune => rune.ToString()));
}
