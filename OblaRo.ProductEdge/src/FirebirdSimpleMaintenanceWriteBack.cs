/*
 * Declares immutable records: a queued change carrying a JSON payload and an expected source
 * checksum, a tally of applied, conflicting and failed counts, and a source-table mapping.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed record FirebirdSimpleMaintenanceWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Entity,
    string Action,
    string RecordId,
    string PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);

public sealed record FirebirdSimpleMaintenanceWriteBackResult(
    int Applied,
    int Conflicts,
    int Failed);

/// <summary>
/// WriteBackApproved defaults to true, so a mapping built with only a table name counts as
/// approved.
/// </summary>
public sealed record FirebirdMixMatchMapping(
    string SourceTable,
    bool WriteBackApproved = true);
