namespace OblaRo.ProductEdge;

/// <summary>
/// Clock-time rules shared by the clock and manager reports.
/// </summary>
public static class FirebirdClockTimeService
{
    public static void ValidateDateRange(DateOnly dateFrom, DateOnly dateTo)
    {
        if (dateTo < dateFrom)
            throw new InvalidOperationException("Choose a valid date range. The end date cannot be before the start date.");
    }
}
