/*
 * Holds one stock receiving document as an immutable record with vendor, totals, lines and two
 * checksums. JSON serialization always leaves out the vendor history, and leaves out the item
 * price changes and the log flag when they are null.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record FirebirdStockDocument
{
    /// <summary>
    /// This property is skipped both when writing and when reading JSON. Its empty default lets
    /// callers enumerate it without a null check.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReceivingVendorHistory> VendorHistoryChanges { get; init; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ReceivingItemPriceChange>? ItemPriceChanges { get; init; }

    /// <summary>
    /// Null drops the field from the output, but false is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LogServerRecorded { get; init; }

    public int? DocumentNumber { get; init; }
    public int VendorId { get; init; }
    public string Vendor { get; init; } = "";
    public int PurchaseOrderNumber { get; init; }
    public DateOnly? Date { get; init; }
    public string Invoice { get; init; } = "";
    public decimal CostTotal { get; init; }
    public decimal SaleTotal { get; init; }
    public decimal TaxCost { get; init; }
    public decimal Tax { get; init; }
    public decimal Discount { get; init; }
    public decimal Total { get; init; }
    public int UserId { get; init; }
    public bool UpdateItemPrices { get; init; }
    public IReadOnlyList<FirebirdStockDocumentLine> Lines { get; init; } = [];
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}
