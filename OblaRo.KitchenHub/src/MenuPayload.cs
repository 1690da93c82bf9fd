/*
 * Bundles one menu with flat, cross-referenced lists of its parts; availabilities are kept as
 * untyped objects.
 */
namespace OblaRo.KitchenHub;

public sealed record MenuPayload(
    MenuInfo Menu,
    IReadOnlyList<MenuCategory> Categories,
    IReadOnlyList<MenuItem> Items,
    IReadOnlyList<MenuModifier> Modifiers,
    IReadOnlyList<MenuOption> Options,
    IReadOnlyList<object> Availabilities);
