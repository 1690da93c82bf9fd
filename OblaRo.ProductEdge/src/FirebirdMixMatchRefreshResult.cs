namespace OblaRo.ProductEdge;

/// <summary>Preview rows and local refresh effect from one refresh pass.</summary>
public sealed record FirebirdMixMatchRefreshResult(
    IReadOnlyList<FirebirdMixMatchPreview> Records,
    int QueuedChanges,
    int WrittenBack = 0);
