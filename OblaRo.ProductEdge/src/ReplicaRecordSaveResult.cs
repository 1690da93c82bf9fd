/*
 * Pairs an outbox operation with its JSON record; the Firebird payload defaults to an empty JSON
 * object.
 */
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed record ReplicaRecordSaveResult(
    OutboxItem Operation,
    JsonElement Record,
    string FirebirdPayloadJson = "{}");
