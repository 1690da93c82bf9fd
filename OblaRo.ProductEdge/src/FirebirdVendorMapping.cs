/*
 * Holds table and column names as one positional record: the table, key, description and
 * interface-id columns are required, and the other column names may be null.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// Two mappings with the same values compare equal, since records use value equality;
/// WriteBackApproved is true unless the caller passes false.
/// </summary>
public sealed record FirebirdVendorMapping(
    string SourceTable,
    string SourceKeyColumn,
    string DescriptionColumn,
    string? StreetColumn,
    string? CityColumn,
    string? StateColumn,
    string? ZipColumn,
    string? CountryColumn,
    string? TelephoneColumn,
    string? FaxColumn,
    string? ContactColumn,
    string? ContactPhoneColumn,
    string? DateCreatedColumn,
    string? VendorTypeColumn,
    string? StatusColumn,
    string? TermsColumn,
    string? AccountColumn,
    string InterfaceIdColumn,
    string? EmailColumn,
    string? CreditLimitColumn,
    bool WriteBackApproved = true
);
