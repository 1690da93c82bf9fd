/*
 * Declares immutable record types for purchase documents, sales-history figures and
 * checksum-carrying delete requests; they hold values only and contain no logic.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

/// <summary>
/// Positional record, so equality compares all eight values, including SourceDatabase.
/// </summary>
public sealed record FirebirdPurchaseSalesHistory(
    decimal Days7,
    decimal Days15,
    decimal Days21,
    decimal Days30,
    decimal Days45,
    decimal Days60,
    decimal QuantitySold,
    string SourceDatabase);

public sealed record FirebirdPurchaseDeleteRequest(
    string ExpectedChecksum);

public sealed record FirebirdPurchaseDocument
{
    public int? PurchaseNumber { get; init; }

    public int VendorId { get; init; }

    /// <summary>
    /// String and list properties default to empty values, so an initializer that omits them leaves
    /// them non-null.
    /// </summary>
    public string Vendor { get; init; } = "";

    public DateOnly? Date { get; init; }

    public string Invoice { get; init; } = "";

    public decimal CostTotal { get; init; }

    public decimal SaleTotal { get; init; }

    public decimal TaxCost { get; init; }

    public decimal Tax { get; init; }

    public decimal Discount { get; init; }

    public decimal Total { get; init; }

    public int UserId { get; init; }

    public IReadOnlyList<FirebirdPurchaseLine> Lines { get; init; } = [];

    public string Checksum { get; init; } = "";

    public string ExpectedChecksum { get; init; } = "";
}
