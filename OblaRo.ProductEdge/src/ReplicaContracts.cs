namespace OblaRo.ProductEdge;

public sealed record StoreSyncNode(
    string NodeId,
    string StoreId,
    string NodeKind,
    string NodeKey,
    string DisplayName,
    int? PosNumber,
    bool IsActive,
    DateTimeOffset? LastSeenUtc,
    string MetadataJson);

/// <summary>
/// MessageId identifies this snapshot delivery, like a command's, and keys its receipt;
/// SourceMessageId names the cloud write the record came from. AutoAssignSourceKey asks this edge
/// to give a cloud-created record its Firebird key before the save; it is false when the server
/// leaves it out.
/// </summary>
public sealed record RemoteReplicaSnapshot(
    string MessageId,
    string Entity,
    string Action,
    string RecordId,
    string StoreId,
    int SchemaVersion,
    long RecordVersion,
    string PayloadJson,
    string Checksum,
    string SourceMessageId,
    DateTimeOffset SourceUpdatedUtc,
    bool AutoAssignSourceKey = false);

/// <summary>
/// Paging is by a numeric offset into the remote snapshot list; the request carries only the offset
/// to start from, with no page size.
/// </summary>
public sealed record ReplicaReconciliationRequest(int Offset);

/// <summary>
/// A caller resumes by sending NextOffset as the next Offset while HasMore is true.
/// </summary>
public sealed record ReplicaReconciliationResponse(
    int Offset,
    int NextOffset,
    bool HasMore,
    IReadOnlyList<RemoteReplicaSnapshot> Snapshots);
