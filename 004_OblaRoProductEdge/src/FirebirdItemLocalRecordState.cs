namespace OblaRo.ProductEdge;

/// <summary>
/// A local item identity stored for an ITEMS code; Pending is true while a write-back of that
/// record is still queued.
/// </summary>
public sealed record FirebirdItemLocalRecordState(string RecordId, bool Pending);
