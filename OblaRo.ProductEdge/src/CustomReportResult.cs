/*
 * Immutable record holding one generated report: its columns, text rows, decimal totals keyed by
 * string, a truncation flag, generation timestamp and source.
 */
using System.Collections.Generic;

namespace OblaRo.ProductEdge
{
    public sealed record CustomReportResult(
        CustomReportColumn[] Columns,
        string[][] Rows,
        Dictionary<string, decimal> Totals,
        bool Truncated,
        string GeneratedAt,
        string Source
    );
}
