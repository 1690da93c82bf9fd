/*
 * Declares immutable record types for a stock document line item, a delete request carrying an
 * expected checksum, and a per-item price change from receiving; they hold data only, with
 * value-based equality.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Security.Principal;
using System.Text.Json;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting.WindowsServices;
using SkiaSharp;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;

namespace OblaRo.ProductEdge;

public sealed record FirebirdStockDocumentItem(
    int Id,
    string Barcode,
    string Description,
    decimal Cost,
    decimal Price,
    decimal VatPrice,
    int TaxTable,
    decimal TaxRate,
    int DepartmentId,
    int SectionId,
    int VendorId,
    decimal CaseQuantity,
    decimal OrderPoint,
    decimal MinimumOnHand,
    decimal MaximumOnHand,
    decimal OnHand,
    string Reference
)
{
    /// <summary>
    /// Sits outside the positional constructor, so it stays null unless set through an object
    /// initializer or a with expression.
    /// </summary>
    public decimal? PreviousCaseCost { get; init; }
}

public sealed record FirebirdStockDocumentDeleteRequest(string ExpectedChecksum);
/// <summary>
/// CaseQuantity defaults to 1 when omitted; PriceChanged is stored as given, not computed from
/// PreviousPrice and Price.
/// </summary>
public sealed record ReceivingItemPriceChange(
    int ItemId,
    string Barcode,
    string Description,
    decimal PreviousPrice,
    decimal PriceEach,
    decimal CaseCost,
    decimal CostEach,
    decimal Price,
    bool PriceChanged,
    decimal CaseQuantity = 1);
