/*
 * Immutable modifier record that refers to its options by partner ID strings instead of embedding
 * them.
 */
namespace OblaRo.KitchenHub;

public sealed record MenuModifier(
    string PartnerId,
    string Name,
    string Type,
    bool IsRequired,
    int MinOptions,
    int MaxOptions,
    IReadOnlyList<string> PartnerOptions,
    IReadOnlyList<string> DefaultOptions);
