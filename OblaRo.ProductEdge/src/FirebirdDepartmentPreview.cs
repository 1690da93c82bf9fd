/*
 * Holds one department row taken from a Firebird source table, with its tax, food-stamp, WIC,
 * kitchen and POS flags and its source table, key and checksum.
 */
using System;

namespace OblaRo.ProductEdge;

/// <summary>
/// SourceKey and Picture may be null; SyncState defaults to preview_read_only.
/// </summary>
public sealed record FirebirdDepartmentPreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string? SourceKey,
    string Code,
    string Name,
    bool FoodStamp,
    bool Wic,
    int TaxTable,
    bool Tax1,
    bool Tax2,
    bool Tax3,
    bool Tax4,
    bool Tax5,
    int AgeCheck,
    int Pos,
    string? Picture,
    bool ViewPos,
    bool Kitchen1,
    bool Kitchen2,
    string SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "preview_read_only");
