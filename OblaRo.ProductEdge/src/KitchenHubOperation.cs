namespace OblaRo.ProductEdge;

/// <summary>
/// MaximumImages defaults to one image when the caller passes none.
/// </summary>
public sealed record KitchenHubPhotoPrepareWrite(Guid OperationId, long ExpectedRevision, int MaximumImages = 1);
public sealed record KitchenHubPhotoView(int ProductId, string State, string? Code, string? Sha256, string? Url);
/// <summary>
/// Turns off an item's published photo; ExpectedUrl is the URL the caller saw, so a newer photo is
/// never cleared.
/// </summary>
public sealed record ItemPhotoDisableWrite(Guid OperationId, string ExpectedUrl);
