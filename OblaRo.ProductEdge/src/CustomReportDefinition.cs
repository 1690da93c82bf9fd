/*
 * Immutable record describing a saved custom report: its data source, columns and filters, plus
 * optional sorting, date window, row cap and page orientation.
 */
namespace OblaRo.ProductEdge
{
    /// <summary>
    /// Trailing parameters are optional and default to a "none" date range, a 500-row limit and
    /// landscape orientation.
    /// </summary>
    public sealed record CustomReportDefinition(
        string Id,
        int Revision,
        string Name,
        string Source,
        CustomReportColumn[] Columns,
        CustomReportFilter[] Filters,
        string SortField = "",
        bool Descending = false,
        string DateField = "",
        string DateRange = "none",
        string DateFrom = "",
        string DateTo = "",
        int Limit = 500,
        string Orientation = "landscape"
    );
}
