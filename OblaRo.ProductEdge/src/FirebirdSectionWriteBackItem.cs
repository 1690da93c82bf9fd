/*
 * Holds one queued section write-back: its action, target record, JSON payload, queue time and
 * expected source checksum.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed record FirebirdSectionWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);
