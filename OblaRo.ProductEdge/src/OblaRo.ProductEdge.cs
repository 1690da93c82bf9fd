/*
 * Immutable records carry an import review: a request pairing a column mapping and classifications
 * with a mode, excluded rows and option switches, and per-row parse results with values, placement
 * and messages.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.PrinterDiscovery;
using SkiaSharp;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace OblaRo.ProductEdge;

public sealed record ImportReviewRequest(
    ImportMapping Mapping,
    ImportClassification[] Classifications,
    string Mode,
    int[] ExcludedRows,
    bool CostOnly = true,
    bool GenericClassifications = true,
    bool UseDefaults = false,
    bool SkipInvalidRows = true,
    bool UseGeneralVendor = false,
    bool UseReservedCatalogOne = false);
public sealed record ImportDefaultedField(string Field, string Source);
/// <summary>
/// Warnings, DefaultedFields and LookupNames default to null rather than empty, so readers must
/// check for null before iterating them.
/// </summary>
public sealed record ImportParsedRow(
    int Row,
    JsonObject Values,
    string Department,
    string Section,
    string[] Errors,
    string[] Warnings = null,
    ImportDefaultedField[] DefaultedFields = null,
    Dictionary<string, string> LookupNames = null);
