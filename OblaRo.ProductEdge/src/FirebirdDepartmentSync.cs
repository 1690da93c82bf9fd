/*
 * Declares three immutable records with no logic of their own: column names for one Firebird
 * source table, a single queued write-back item, and counts of write-back outcomes.
 */
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Every column name must be passed in, and only WriteBackApproved has a default, which is true
/// when the caller leaves it out.
/// </summary>
public sealed record FirebirdSectionMapping(
    string SourceTable,
    string SourceKeyColumn,
    string DescriptionColumn,
    string DepartmentColumn,
    string ViewPosColumn,
    string PictureColumn,
    string MarkupDefaultColumn,
    string NoPointColumn,
    string ChargeHourColumn,
    string PercentColumn,
    string HourStartColumn,
    string HourStart2Column,
    string HourEndColumn,
    string HourEnd2Column,
    string PosColumn,
    bool WriteBackApproved = true);
public sealed record FirebirdDepartmentWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);
public sealed record FirebirdDepartmentWriteBackResult(
    int Applied,
    int Conflicts,
    int Failed);
