namespace OblaRo.ProductEdge;

/// <summary>
/// Durable checkpoint of one spreadsheet import (progress.json): Next is the first row not yet
/// done, Confirmed counts rows whose write was confirmed.
/// </summary>
public sealed record ImportProgress(string Revision, int Next, int Confirmed, string State, string? Message)
{
    public int RuntimeOmissions { get; init; }
    public ImportRowOmission? LastOmission { get; init; }
}

/// <summary>
/// Evidence of one row left out during apply, kept under row-omissions/ for review.
/// </summary>
public sealed record ImportRowOmission(
    string? Revision, int Row, string RecordId, string Barcode, string Description,
    string Kind, string Reason, string Outcome, DateTimeOffset RecordedUtc);

/// <summary>
/// One page of omission evidence; Total counts every omission file of the import.
/// </summary>
public record ImportOmissionPage(int Total, int Offset, ImportRowOmission[] Rows);

public sealed record ImportUpload(string? FileName, string? Base64);

public sealed record ImportCandidates(string? Revision);

public sealed record ImportApply(string Revision, bool Confirmed);
