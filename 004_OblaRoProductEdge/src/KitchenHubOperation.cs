namespace OblaRo.ProductEdge;

/// <summary>
/// MaximumImages defaults to one image when the caller passes none.
/// </summary>
public sealed record KitchenHubPhotoPrepareWrite(Guid OperationId, long ExpectedRevision, int MaximumImages = 1);
public sealed record KitchenHubPhotoView(int ProductId, string State, string? Code, string? Sha256, string? Url);
