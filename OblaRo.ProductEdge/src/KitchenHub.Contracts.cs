/*
 * Immutable positional records with value equality: three write requests, each carrying an
 * operation id and expected revision, plus menu count, category and item summaries.
 */
using System.Security.Cryptography;

namespace OblaRo.ProductEdge;

public sealed record KitchenHubStatusWrite(Guid OperationId, long ExpectedRevision, bool Online);

public sealed record KitchenHubConnectWrite(Guid OperationId, long ExpectedRevision, string RedirectUrl);

public sealed record KitchenHubMenuWrite(Guid OperationId, long ExpectedRevision, Guid PreviewId, string SnapshotSha256);

public sealed record KitchenHubMenuCounts(int Categories, int Items, int Modifiers, int Options);

public sealed record KitchenHubMenuCategory(string Id, string Name, int ItemCount);

/// <summary>
/// Price is decimal, so amounts keep exact base-ten values.
/// </summary>
public sealed record KitchenHubMenuItem(string Id, string Name, decimal Price, int ModifierCount);
