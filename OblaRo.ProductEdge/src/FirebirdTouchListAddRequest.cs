/*
 * Positional record pairing a department id with an item id.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdTouchListAddRequest(
    int DepartmentId,
    int ItemId);
