/*
 * Groups what a Firebird analysis preview reports: connection view, manifest, department mapping
 * and previewed departments.
 */
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Mode defaults to read_only_preview when omitted.
/// </summary>
public sealed record FirebirdAnalysisPreview(
    FirebirdConnectionProfileView Connection,
    LegacyFirebirdManifest Manifest,
    FirebirdDepartmentMapping DepartmentMapping,
    IReadOnlyList<FirebirdDepartmentPreview> Departments,
    bool HistoricalHeadDptoExcluded,
    string Mode = "read_only_preview");
