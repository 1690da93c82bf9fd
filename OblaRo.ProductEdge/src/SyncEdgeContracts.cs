/*
 * Declares immutable data records for a sync response, a schema compatibility result, an edge
 * status snapshot and a log entry; they hold no logic and compare by value.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

/// <summary>
/// The last two parameters have defaults, so a caller that omits them gets a baseline of zero and a
/// null reconciliation.
/// </summary>
public sealed record SyncResponse(
    int ContractVersion,
    IReadOnlyList<SyncAcknowledgement> Acknowledgements,
    IReadOnlyList<RemoteChange> Changes,
    IReadOnlyList<RemoteReplicaCommand> Commands,
    long NextRevision,
    bool HasMore,
    long ProducerSequenceBaseline = 0,
    ReplicaReconciliationResponse? Reconciliation = null);

public sealed record SchemaCompatibilityReport(
    int ContractVersion,
    int LocalSchemaVersion,
    bool IsCompatible,
    IReadOnlyList<string> Issues);

/// <summary>
/// Pending, Processing and Failed are separate 64-bit counts.
/// </summary>
public sealed record EdgeStatus(
    string State,
    long Pending,
    long Processing,
    long Failed,
    DateTimeOffset? LastSuccessUtc,
    string? LastError,
    int ContractVersion,
    int LocalSchemaVersion,
    string SchemaState,
    IReadOnlyList<string> SchemaIssues,
    int? RemoteContractVersion,
    string NodeRole,
    string SyncRoute);

public sealed record EdgeLog(
    DateTimeOffset TimestampUtc,
    string Level,
    string Phase,
    string Message,
    string? OperationId);
