/*
 * An immutable record that names a source table, its key column and its description column, plus a
 * write-back flag. Two instances are equal when all four values match.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdCategoryMapping
{
    /// <summary>
    /// If the last argument is left out, WriteBackApproved stays true, so write-back is on unless a
    /// caller passes false.
    /// </summary>
    public FirebirdCategoryMapping(string SourceTable, string SourceKeyColumn, string DescriptionColumn, bool WriteBackApproved = true)
    {
        this.SourceTable = SourceTable;
        this.SourceKeyColumn = SourceKeyColumn;
        this.DescriptionColumn = DescriptionColumn;
        this.WriteBackApproved = WriteBackApproved;
    }

    public string SourceTable { get; init; }

    public string SourceKeyColumn { get; init; }

    public string DescriptionColumn { get; init; }

    public bool WriteBackApproved { get; init; }

    public void Deconstruct(out string SourceTable, out string SourceKeyColumn, out string DescriptionColumn, out bool WriteBackApproved)
    {
        SourceTable = this.SourceTable;
        SourceKeyColumn = this.SourceKeyColumn;
        DescriptionColumn = this.DescriptionColumn;
        WriteBackApproved = this.WriteBackApproved;
    }
}
