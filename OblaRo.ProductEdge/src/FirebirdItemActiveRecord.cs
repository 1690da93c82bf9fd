using System.Text.Json.Nodes;

namespace OblaRo.ProductEdge;

/// <summary>
/// One active ITEMS row found by a search: its local record id and replica version (0 when none is
/// stored), the source payload, and whether a local write-back of it is still pending.
/// </summary>
public sealed record FirebirdItemActiveRecord(string RecordId, long RecordVersion, JsonObject Payload, bool Pending);
