using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

#if DUPLICATE_IMPORT_PLAN // Out of the build: LegacyImportPlan.cs holds the plan records that LegacyImportRepository reads.
public sealed record LegacyImportTablePlan(
    string SourceTable,
    string? TargetCatalog,
    long EstimatedRows,
    long ProcessedRows,
    int BatchSize,
    string FilterJson,
    string SchemaChecksum,
    string Status,
    string? LastError);

public sealed record LegacyImportPlan(
    string Id,
    string DatabaseKey,
    string OrganizationId,
    string StoreId,
    string SourcePath,
    string SourceChecksum,
    string? WatermarkCursor,
    int BatchSize,
    string Status,
    string Checksum,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<LegacyImportTablePlan> Tables);
#endif

/// <summary>
/// Builds an import plan from a manifest: tables on the allowlist become pending, all others are
/// excluded with a recorded reason.
/// </summary>
public sealed class FirebirdImportPlanner
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Keys are the normalized table names, upper case with only letters and digits, so
    /// "Item_Price" matches ITEMPRICE.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> InitialCatalogMappings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["COMPANY"] = "store_settings", ["STORE"] = "store_settings", ["SETUP"] = "store_settings",
        ["STATION"] = "stations", ["STATIONS"] = "stations", ["TAX"] = "tax_rates", ["TAXTABLE"] = "tax_rates",
        ["EMPLOYEE"] = "store_employees", ["EMPLOYEES"] = "store_employees", ["CUSTOMER"] = "customers", ["CUSTOMERS"] = "customers",
        ["LOYALTY"] = "loyalty_accounts", ["LOYALTYACCOUNT"] = "loyalty_accounts", ["LOYALTYMEMBER"] = "loyalty_accounts",
        ["DEPARTMENT"] = "departments", ["DEPARTMENTS"] = "departments", ["DPTO"] = "departments", ["SECTION"] = "sections", ["SECTIONS"] = "sections",
        ["CATEGORY"] = "categories", ["CATEGORIES"] = "categories", ["GROUP"] = "groups", ["GROUPS"] = "groups", ["ITEMGROUP"] = "groups",
        ["DIVISION"] = "divisions", ["DIVISIONS"] = "divisions", ["ITEM"] = "items", ["ITEMS"] = "items", ["PRODUCT"] = "items", ["PRODUCTS"] = "items", ["PLU"] = "items",
        ["ITEMPRICE"] = "item_prices", ["ITEMPRICES"] = "item_prices", ["INVENTORY"] = "inventory_balances", ["INVENTORYBALANCE"] = "inventory_balances",
        ["INVENTORYADJUSTMENT"] = "inventory_adjustments", ["ADJUSTMENTINVENTORY"] = "inventory_adjustments",
        ["MIXMATCH"] = "mix_matches", ["DEPARTMENTDISCOUNT"] = "department_discounts", ["DISCBYDAY"] = "department_discounts",
        ["TWEIGHT"] = "tare_weights", ["CONTDEP"] = "container_deposits", ["CONTAINERDEPOSIT"] = "container_deposits",
        ["MODIFIERCLASS"] = "modifier_classes", ["MODIFIER"] = "modifiers", ["VENDOR"] = "vendors", ["VENDORS"] = "vendors"
    };
    /// <summary>
    /// Any table whose normalized name contains one of these tokens is treated as historical, so
    /// matching is by substring, not whole name.
    /// </summary>
    private static readonly string[] HistoricalOperationTokens =
    [
        "HEADDPTO", "HEADSALE", "DETSALE", "SALE", "PAYMENT", "TENDER", "CASHIER", "SHIFT", "CLOSE", "CLOSURE", "EOD",
        "PAIDOUT", "TIMECLOCK", "TRANSACTION", "RECEIVING", "PURCHASEORDER", "VENDORRETURN"
    ];

    public LegacyImportPlan Create(LegacyFirebirdManifest manifest, string organizationId, string storeId, int batchSize = 500)
    {
        if (!Guid.TryParse(organizationId, out _) || !Guid.TryParse(storeId, out _))
            throw new InvalidOperationException("The organization and store identifiers are invalid.");
        if (batchSize is < 10 or > 10000)
            throw new InvalidOperationException("The import batch size must be between 10 and 10000.");
        // The database key stays the same for the same store and path whatever their letter case.
        var databaseKey = Sha256($"{organizationId.ToLowerInvariant()}|{storeId.ToLowerInvariant()}|{manifest.DatabasePath.ToUpperInvariant()}");
        // LOGSQL is never part of the plan.
        var tables = manifest.Tables.Where(table => !string.Equals(table.Name, "LOGSQL", StringComparison.OrdinalIgnoreCase)).Select(table =>
        {
            var normalized = Normalize(table.Name);
            var target = InitialCatalogMappings.GetValueOrDefault(normalized);
            var historical = IsHistoricalOperation(normalized);
            // An allowlisted name wins over a historical token, so a mapped table is pending even
            // if its name contains such a token.
            var status = target is not null ? "pending" : historical ? "excluded_historical" : "excluded_not_approved";
            var schema = Sha256(JsonSerializer.Serialize(table, JsonOptions));
            var filter = status == "pending" ? "{}" : JsonSerializer.Serialize(new { excluded = true, reason = historical ? "historical_operation" : "not_in_initial_catalog_allowlist" }, JsonOptions);
            return new LegacyImportTablePlan(table.Name, target, table.RowCount, 0, batchSize, filter, schema, status, null);
        }).OrderBy(table => table.SourceTable, StringComparer.Ordinal).ToArray();
        var now = DateTimeOffset.UtcNow;
        var plan = new LegacyImportPlan(Guid.NewGuid().ToString(), databaseKey, organizationId, storeId, manifest.DatabasePath, manifest.Checksum, manifest.InitialLogSqlWatermark?.Value, batchSize,
            manifest.InitialLogSqlWatermark is null ? "watermark_required" : "ready", "", now, now, tables);
        // The checksum is taken over the plan with an empty Checksum field, so recomputing it
        // requires blanking that field first.
        return plan with { Checksum = Sha256(JsonSerializer.Serialize(plan, JsonOptions)) };
    }
    private static string Normalize(string value) => new([.. value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
    public static bool IsHistoricalOperation(string tableName)
    {
        var normalized = Normalize(tableName);
        return HistoricalOperationTokens.Any(normalized.Contains);
    }
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
