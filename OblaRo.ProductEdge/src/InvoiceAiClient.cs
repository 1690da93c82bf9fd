/*
 * Records for one request-and-result exchange: the request carries an invoice image as a data URL,
 * and the result holds an array of extracted invoice documents with their lines and warnings.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record InvoiceAiRequest(string ImageDataUrl);
public sealed record InvoiceAiUsage(int InputTokens, int OutputTokens);

public sealed record InvoiceAiDocument(string Supplier, string InvoiceNumber, string Date, string Currency,
    string Basis, bool Partial, decimal? Subtotal, decimal? Discount, decimal? OtherCharges, decimal? Total,
    InvoiceAiLine[] Lines, string[] Warnings);
/// <summary>
/// Model and Usage default to null, so a result can be built from the invoices alone.
/// </summary>
public sealed record InvoiceAiResult(InvoiceAiDocument[] Invoices, string? Model = null, InvoiceAiUsage? Usage = null);
