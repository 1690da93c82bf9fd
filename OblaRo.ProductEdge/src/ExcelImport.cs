/*
 * Immutable records that carry a spreadsheet import: a session ties one workbook to an
 * organization and store, and a plan holds planned rows, each with its action, payload, expected
 * checksum and errors.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ExcelDataReader;

namespace OblaRo.ProductEdge;

public sealed record ImportPlannedRow(
    int Row, string Barcode, string Description, string Department, string Section,
    string Action, string RecordId, JsonObject Payload, string ExpectedChecksum,
    string[] Errors, string SourceDepartment, string SourceSection,
    string[]? Warnings = null, string? SkipReason = null, string? VendorName = null,
    bool ReuseVendorOnly = false, bool ReservedDepartmentOne = false,
    bool ReservedSectionOne = false, bool ReservedVendorOne = false);

public sealed record ImportPlan(
    string Revision, ImportReviewRequest Review, ImportPlannedRow[] Rows,
    ImportCatalog Catalog, DateTimeOffset CreatedUtc);

/// <summary>
/// Plan defaults to null, so a session can exist with only its workbook.
/// </summary>
public sealed record ImportSession(
    string Id, string OrganizationId, string StoreId, ImportWorkbook Workbook, ImportPlan? Plan = null);
