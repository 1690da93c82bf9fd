/*
 * Declares immutable records for an item's related promotions, vendors, aux codes and modifiers: a
 * snapshot with a checksum and per-kind availability flags, a write request carrying an expected
 * checksum, and a replace result naming the changed kinds.
 */
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record FirebirdItemModifier(int ModifierId, string Description);

public sealed record FirebirdItemRelationsSnapshot(
    int ItemId,
    string Checksum,
    bool PromotionsAvailable,
    bool VendorsAvailable,
    bool AuxCodesAvailable,
    bool ModifiersAvailable,
    IReadOnlyList<FirebirdItemPromotion> Promotions,
    IReadOnlyList<FirebirdItemVendor> Vendors,
    IReadOnlyList<FirebirdItemAuxCode> AuxCodes,
    IReadOnlyList<FirebirdItemModifier> Modifiers)
{
    /// <summary>
    /// Nullable, so a missing value stays apart from true and false.
    /// </summary>
    public bool? LogServerRecorded { get; init; }

    /// <summary>
    /// JsonIgnore keeps this and the next two properties out of System.Text.Json output; the list
    /// defaults to an empty array rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<FirebirdItemAuxCode> PreviousAuxCodes { get; init; } = Array.Empty<FirebirdItemAuxCode>();

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<FirebirdItemOrphanAuxCode> ReclaimedAuxCodes { get; init; } = Array.Empty<FirebirdItemOrphanAuxCode>();

    [System.Text.Json.Serialization.JsonIgnore]
    public string? AuxRecoveryOperationId { get; init; }
}

/// <summary>
/// RelationKind is optional and is null when the caller omits it.
/// </summary>
public sealed record FirebirdItemRelationsWrite(
    string ExpectedChecksum,
    IReadOnlyList<FirebirdItemPromotion> Promotions,
    IReadOnlyList<FirebirdItemVendor> Vendors,
    IReadOnlyList<FirebirdItemAuxCode> AuxCodes,
    IReadOnlyList<FirebirdItemModifier> Modifiers,
    string? RelationKind = null);

public sealed record FirebirdItemRelationsReplaceResult(
    FirebirdItemRelationsSnapshot Snapshot,
    IReadOnlyList<string> ChangedRelationKinds);
