/*
 * Holds one source table's name, its key column, sixteen further column names, and a
 * WriteBackApproved flag that is false unless a caller sets it.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// As a positional record, two mappings with identical column names and flag compare equal.
/// </summary>
public sealed record FirebirdDepartmentMapping(
    string SourceTable,
    string SourceKeyColumn,
    string DescriptionColumn,
    string FoodStampColumn,
    string WicColumn,
    string TaxTableColumn,
    string Tax1Column,
    string Tax2Column,
    string Tax3Column,
    string Tax4Column,
    string Tax5Column,
    string AgeCheckColumn,
    string PosColumn,
    string PictureColumn,
    string ViewPosColumn,
    string Kitchen1Column,
    string Kitchen2Column,
    bool WriteBackApproved = false
);
