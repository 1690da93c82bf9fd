/*
 * Holds one line of a stock document as an immutable value with record equality, set only through
 * object initializers or with-expressions and serialized with System.Text.Json. No member computes
 * another, so totals, tax and case figures are kept exactly as supplied.
 */
using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

public sealed record FirebirdStockDocumentLine
{
    /// <summary>
    /// When null, both previous-case values are left out of the JSON output instead of being
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? PreviousCaseCost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? PreviousCaseQuantity { get; init; }

    /// <summary>
    /// Unlike the two properties above, a null entered case cost is still written, as a JSON null.
    /// </summary>
    public decimal? EnteredCaseCost { get; init; }

    public int PurchaseOrderNumber { get; init; }

    public int ItemId { get; init; }

    public string Barcode { get; init; } = "";

    public string Description { get; init; } = "";

    public string Reference { get; init; } = "";

    /// <summary>
    /// This and the other initialized defaults below apply whenever an initializer omits the
    /// member, and also when deserialized JSON lacks that key.
    /// </summary>
    public string DocumentType { get; init; } = "INV";

    public decimal OrderedQuantity { get; init; }

    public decimal Quantity { get; init; }

    public decimal ReceivedQuantity { get; init; }

    public decimal UnitCost { get; init; }

    public decimal MarkupPercent { get; init; }

    public decimal PriceEach { get; init; }

    /// <summary>
    /// Extended and total amounts are not checked against quantity, cost or tax here.
    /// </summary>
    public decimal CostExtended { get; init; }

    public decimal PriceExtended { get; init; }

    public int TaxTable { get; init; }

    public decimal TaxRate { get; init; } = 1m;

    public int DepartmentId { get; init; }

    public int SectionId { get; init; }

    public int VendorId { get; init; }

    public int UserId { get; init; }

    public decimal TaxValue { get; init; }

    public decimal UnitFactor { get; init; } = 1m;

    public decimal CaseQuantity { get; init; } = 1m;

    public string Measure { get; init; } = "1/1";

    public decimal CaseCost { get; init; }

    public decimal LineTax { get; init; }

    public decimal TotalExtended { get; init; }

    public decimal Discount { get; init; }

    public decimal OrderPoint { get; init; }

    public decimal MinimumOnHand { get; init; }

    public decimal MaximumOnHand { get; init; }

    public decimal OnHand { get; init; }
}
