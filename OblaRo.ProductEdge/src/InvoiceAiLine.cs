namespace OblaRo.ProductEdge;

/// <summary>One extracted invoice row.</summary>
public sealed record InvoiceAiLine(string? Reference, string? Description, string? Upc, decimal? Quantity, decimal? UnitsPerCase, decimal? Cost, decimal? Amount, string[] Warnings);
