/*
 * Immutable records describe a report query: lookup lists for choosing filters, and a criteria
 * record with a required date range plus optional narrowing values that default to null or false,
 * so callers set only what they need.
 */
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

/// <summary>
/// Id and description pair used by six of the seven filter lists.
/// </summary>
public sealed record FirebirdManagerReportReference(
    int Id,
    string Description);

/// <summary>
/// Stations hold bare numbers with no description, unlike every other list here.
/// </summary>
public sealed record FirebirdManagerReportFilters(
    IReadOnlyList<FirebirdManagerReportReference> Cashiers,
    IReadOnlyList<FirebirdManagerReportReference> Vendors,
    IReadOnlyList<int> Stations,
    IReadOnlyList<FirebirdManagerReportReference> Departments,
    IReadOnlyList<FirebirdManagerReportReference> Sections,
    IReadOnlyList<FirebirdManagerReportReference> Categories,
    IReadOnlyList<FirebirdManagerReportReference> Divisions);

public sealed record FirebirdManagerReportCriteria(
    DateOnly DateFrom,
    DateOnly DateTo,
    int? CashierId = null,
    int? VendorId = null,
    int? Station = null,
    string? Variant = null,
    int? CustomerId = null,
    int? ReceiptNumber = null,
    int? DepartmentId = null,
    int? SectionId = null,
    int? CategoryId = null,
    int? DivisionId = null,
    int? ItemId = null,
    bool InStockOnly = false,
    int? MaximumRecords = null,
    bool CompleteOutput = false,
    int? AdjustmentAccount = null);
