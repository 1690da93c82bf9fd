/*
 * Describes one replica record write, with its payload as JSON text; omitted flags default to
 * false and the checksum to null.
 */
namespace OblaRo.ProductEdge;

public sealed record ReplicaRecordWrite(
    string OrganizationId,
    string StoreId,
    string Entity,
    string Action,
    string RecordId,
    string PayloadJson,
    bool AutoAssignSourceKey = false,
    bool IsNew = false,
    string? ExpectedSourceChecksum = null);
