/*
 * Immutable record of a Firebird modifier class: description, minimum and maximum selections,
 * position, picture and behaviour flags. Strings default to empty and Active defaults to true;
 * Checksum and ExpectedChecksum are kept side by side for comparison.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdModifierClass
{
    public int Id { get; init; }
    public string Description { get; init; } = "";
    public int MaximumSelections { get; init; }
    public int MinimumSelections { get; init; }
    public int Position { get; init; }
    public bool Active { get; init; } = true;
    public string Picture { get; init; } = "";
    public bool JumpWhenMaximum { get; init; }
    public bool OptionBox { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from false, unlike the non-nullable
    /// ExtraAddonsAvailable.
    /// </summary>
    public bool? ExtraAddons { get; init; }
    public bool ExtraAddonsAvailable { get; init; }
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}
