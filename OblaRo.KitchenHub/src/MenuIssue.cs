/*
 * Immutable record pairing an issue code and string source ID with a publication-blocking flag.
 */
namespace OblaRo.KitchenHub;

public sealed record MenuIssue(
    string Code,
    string SourceId,
    bool BlocksPublication);
