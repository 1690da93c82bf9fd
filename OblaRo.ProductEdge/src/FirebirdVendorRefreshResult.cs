/*
 * Immutable records hold one vendor row with its source table, key and checksum, and a refresh
 * result that pairs those rows with change counts.
 */
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

/// <summary>
/// As a positional record, equality compares every field; SyncState is "synchronized" when omitted.
/// </summary>
public sealed record FirebirdVendorPreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string SourceKey,
    string Code,
    string Name,
    string Street,
    string City,
    string State,
    string Zip,
    string Country,
    string Telephone,
    string Fax,
    string ContactName,
    string ContactPhone,
    string DateCreated,
    string VendorType,
    string Status,
    string Terms,
    string AccountNumber,
    int InterfaceId,
    string Email,
    decimal CreditLimit,
    string SourceChecksum,
    System.DateTimeOffset CreatedUtc,
    System.DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized");

/// <summary>
/// WrittenBack defaults to 0, so a caller can pass only the vendor list and QueuedChanges.
/// </summary>
public sealed record FirebirdVendorRefreshResult(
    IReadOnlyList<FirebirdVendorPreview> Vendors,
    int QueuedChanges,
    int WrittenBack = 0);
