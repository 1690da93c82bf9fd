/*
 * Immutable records that carry the outcome of a kiosk menu selection: the products kept, those
 * left out, the station and pricing inputs used, and any issues raised.
 */
using System.Text.Json;

namespace OblaRo.KitchenHub;

/// <summary>One product left out of the kiosk selection, with the first rule it failed.</summary>
public sealed record MenuSelectionExclusion(int ProductId, string Reason);

public sealed record MenuSourceSelection(
    string CategoryId,
    int ProductId,
    string SourceCode,
    int SelectedPresentation,
    decimal? Price);

/// <summary>
/// Records the inputs that shaped the selection together with its included and excluded products.
/// </summary>
public sealed record MenuSelectionEvidence(
    int StationId,
    int? PriceLevel,
    decimal? ValueFeeC,
    bool? SectionTouch,
    string PriceRule,
    IReadOnlyList<MenuSelectionExclusion> Excluded,
    IReadOnlyList<MenuSourceSelection> Selected)
{
    /// <summary>
    /// Defaults to an empty list, so it is never null when an initializer omits it.
    /// </summary>
    public IReadOnlyList<MenuIssue> ExcludedSourceIssues { get; init; } = [];
}

/// <summary>
/// Bundles the built snapshot with its evidence and the issues found.
/// </summary>
public sealed record KioskMenuSelectionResult(
    AlaCarteSnapshot Snapshot,
    MenuSelectionEvidence Evidence,
    IReadOnlyList<MenuIssue> Issues);
