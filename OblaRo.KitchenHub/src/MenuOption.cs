/*
 * Immutable option record with a decimal price that links back to modifiers by partner ID strings.
 */
namespace OblaRo.KitchenHub;

public sealed record MenuOption(
    string PartnerId,
    string Name,
    decimal Price,
    IReadOnlyList<string> PartnerModifiers);
