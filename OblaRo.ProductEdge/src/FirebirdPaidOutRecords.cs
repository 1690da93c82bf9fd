/*
 * Declares immutable records that carry a paid-out bill, a delete request holding only an expected
 * checksum, and department and vendor lists of id and description pairs.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// Init-only properties fix each instance after construction; string properties default to empty
/// rather than null, while Id and Date alone may be null.
/// </summary>
public sealed record FirebirdPaidOutBillDocument
{
    public int? Id { get; init; }
    public string Note { get; init; } = "";
    public string Invoice { get; init; } = "";
    public int DepartmentId { get; init; }
    public string Department { get; init; } = "";
    public int VendorId { get; init; }
    public string Vendor { get; init; } = "";
    public decimal Amount { get; init; }
    public DateOnly? Date { get; init; }
    public string Time { get; init; } = "";
    public decimal Cash { get; init; }
    public decimal Check { get; init; }
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}

public sealed record FirebirdPaidOutBillDeleteRequest(string ExpectedChecksum);

public sealed record FirebirdPaidOutReference(int Id, string Description);

public sealed record FirebirdPaidOutReferences(
    IReadOnlyList<FirebirdPaidOutReference> Departments,
    IReadOnlyList<FirebirdPaidOutReference> Vendors);
