/*
 * Immutable records for a department list entry and a delete request, each optionally carrying an
 * expected checksum.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdListDepartmentDocument
{
    public int? Id { get; init; }
    public string Description { get; init; } = "";
    public string Checksum { get; init; } = "";
    public string? ExpectedChecksum { get; init; }
}

public sealed record FirebirdListDepartmentDeleteRequest(string? ExpectedChecksum);
