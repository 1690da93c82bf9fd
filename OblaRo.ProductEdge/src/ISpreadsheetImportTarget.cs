namespace OblaRo.ProductEdge;

/// <summary>
/// Existing targets for one selected spreadsheet file. Relationship lists come from the active catalog.
/// Item search is barcode-bounded and walks that barcode's alternate-page chain in one scan.
/// TextLengths carries the backend's enforced lengths (MAX_LENGTH for text; numeric/date column
/// precision and scale for numerics and dates). DefaultExpressions seeds relationship and blank-code
/// placeholders from the non-negative backend expression; RT/dismissed create paths intentionally
/// remain final registry validation.
/// </summary>
public sealed record ImportCatalog(
    ImportTarget[] Departments,
    ImportTarget[] Sections,
    Dictionary<string, ImportExisting[]> Items,
    Dictionary<string, int> TextLengths,
    decimal[]? TaxRates = null,
    Dictionary<string, string>? DefaultExpressions = null,
    ImportTarget[]? Vendors = null,
    /// <summary>Additional ACTIVE item barcodes (e.g. kit components) the caller has resolved and wants pinned into the catalog,
    ///   because a package/kit row's VS_BARCODE list resolves against this per-import catalog rather than a raw live lookup.</summary>
    HashSet<string>? AuxiliaryBarcodes = null,
    /// <summary>False when the effective data's entity wasn't read (pseudo customer terminal without
    ///   MST_POS/MST_SPR access) — the importer then neither resolves vendor codes nor mutates VENDOR rows.</summary>
    bool VendorsAvailable = true,
    /// <summary>Reserved/system slot codes whose catalog durable state isn't readable. Any such slot
    ///   remains owned by the backend even if it was absent from this import-local snapshot.</summary>
    HashSet<string>? UnavailableReservedSlots = null);

/// <summary>
/// Contract for reading and writing the catalog that a spreadsheet import works against. Only
/// ReadAsync and WriteAsync must be implemented; the other members have default bodies.
/// </summary>
public interface ISpreadsheetImportTarget
{
    /// <summary>
    /// Reads the catalog for one org and store, with item lookups limited to the given barcodes.
    /// </summary>
    Task<ImportCatalog> ReadAsync(string org, string store, string[] barcodes, CancellationToken ct);
    /// <summary>
    /// Writes one imported record; isNew separates creating a record from updating one. The
    /// checksum is passed through with the payload, and the returned string comes from the
    /// implementation.
    /// </summary>
    Task<string> WriteAsync(string org, string store, string entity, string recordId, System.Text.Json.Nodes.JsonObject payload, bool isNew, string checksum, CancellationToken ct);

    /// <summary>Startup compatibility check for MST_KEY and every import-written table/column.</summary>
    Task PreflightAsync(string org, string store, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Reads the catalog for header auto-map and item search. The default delegates to the regular read.
    /// </summary>
    Task<ImportCatalog> ReadForMappingAsync(string org, string store, string[] barcodes, bool includeVendors, CancellationToken ct) =>
        ReadAsync(org, store, barcodes, ct);

    /// <summary>A vendor/relationship catalog for a specific source contract.  Defaults delegate to the existing
    ///   mapping read until every implementation implements a surface-specific catalog.</summary>
    Task<ImportCatalog> ReadForRelationshipsAsync(string org, string store, string[] barcodes, bool includeVendors, bool includeGeneralVendor, CancellationToken ct, bool reservedOne = false) =>
        ReadForMappingAsync(org, store, barcodes, includeVendors, ct);
}
