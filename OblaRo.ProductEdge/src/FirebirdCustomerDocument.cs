/*
 * Holds the editable fields of a CUSTOMER row and of a LOYALTY_CUS row as immutable records with
 * init-only members. Every text member defaults to empty, so a document that leaves a field unset
 * carries empty text rather than null.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// One CUSTOMER row; a null or non-positive Id asks for a new record. DiscountPercent is stored in
/// DAYCREDITPAY.
/// </summary>
public sealed record FirebirdCustomerDocument
{
    public int? Id { get; init; }
    public string Description { get; init; } = "";
    public string Street { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
    public string Zip { get; init; } = "";
    public string Country { get; init; } = "";
    public string Telephone { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string Fax { get; init; } = "";
    public string Contact { get; init; } = "";
    public string ContactPhone { get; init; } = "";
    /// <summary>
    /// Birthday and DateCreated are nullable, so a missing date stays null instead of becoming a
    /// default date.
    /// </summary>
    public DateOnly? Birthday { get; init; }
    public DateOnly? DateCreated { get; init; }
    public short CustomerType { get; init; }
    public short Status { get; init; }
    /// <summary>
    /// LineCredit is a decimal, so amounts keep exact cents.
    /// </summary>
    public decimal LineCredit { get; init; }
    public short Terms { get; init; }
    public short DiscountPercent { get; init; }
    public string Email { get; init; } = "";
    public short TaxTable { get; init; }
    public short PriceLevel { get; init; }
    public short Type { get; init; }
    public string Loyalty { get; init; } = "";
    /// <summary>
    /// Checksum and ExpectedChecksum are separate members, so one document can carry both the
    /// checksum it was read with and the one a save expects.
    /// </summary>
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}

/// <summary>
/// One LOYALTY_CUS row; Telephone and Loyalty cannot change once the member exists.
/// </summary>
public sealed record FirebirdLoyaltyMemberDocument
{
    /// <summary>
    /// This record itself accepts any Telephone and Loyalty value, and nothing in it blocks a
    /// change to them.
    /// </summary>
    public int? Id { get; init; }
    public string Description { get; init; } = "";
    public string Street { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
    public string Zip { get; init; } = "";
    public string Country { get; init; } = "";
    public string Telephone { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string Fax { get; init; } = "";
    public string Email { get; init; } = "";
    public DateOnly? Birthday { get; init; }
    public DateOnly? DateCreated { get; init; }
    public string Loyalty { get; init; } = "";
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}
