using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record CateringMonth(int Year, int Month, int Sales, decimal Total);
public sealed record CateringSummary(int Year, int Month, int Sales, decimal Quantity, decimal Total);
public sealed record CateringLine(string Description, decimal Quantity, decimal Amount);
/// <summary>Id is the sale's invoice number (HEADSALE.NUMINV).</summary>
public sealed record CateringSale(int Id, DateOnly Date, string Customer, decimal Total, CateringLine[] Lines);

/// <summary>
/// Catering sales: the HEADSALE rows of the sales database (DBSALE) marked CATERING, with their
/// DETSALE lines, for this node's store. Each report's page image is kept in
/// catering-reports/yyyy-MM/{id}.png of the data folder.
/// </summary>
public sealed partial class LegacyLogServerWriter
{
    public async Task<IReadOnlyList<CateringMonth>> ReadCateringMonthsAsync(CancellationToken ct)
    {
        var months = new List<CateringMonth>();
        await ReadSalesAsync("SELECT EXTRACT(YEAR FROM XDATE),EXTRACT(MONTH FROM XDATE),COUNT(*),COALESCE(SUM(TOTAL),0) FROM HEADSALE WHERE CATERING=1 GROUP BY 1,2 ORDER BY 1 DESC,2 DESC",
            null, reader => months.Add(new(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetDecimal(3))), ct);
        return months;
    }

    public async Task<CateringSummary> ReadCateringSummaryAsync(int year, int month, CancellationToken ct)
    {
        var sales = await ReadCateringSalesAsync(year, month, ct);
        return new(year, month, sales.Count, sales.Sum(s => s.Lines.Sum(l => l.Quantity)), sales.Sum(s => s.Total));
    }

    public string? CateringReportImage(int id, int year, int month)
        => month is >= 1 and <= 12 && year is >= 1 and <= 9998 && File.Exists(CateringReportImagePath(id, year, month)) ? CateringReportImagePath(id, year, month) : null;

    internal string CateringReportImagePath(int id, int year, int month)
        => Path.Combine(_options.DataDirectory, "catering-reports", $"{year:D4}-{month:D2}", $"{id}.png");

    /// <summary>The month's catering sales with their lines; a month out of range throws ArgumentOutOfRangeException.</summary>
    internal async Task<IReadOnlyList<CateringSale>> ReadCateringSalesAsync(int year, int month, CancellationToken ct)
    {
        if (month is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(month));
        if (year is < 1 or > 9998) throw new ArgumentOutOfRangeException(nameof(year));
        var from = new DateTime(year, month, 1);
        var heads = new List<(int Id, DateOnly Date, string Customer, decimal Total)>();
        var lines = new List<(int Id, DateOnly Date, CateringLine Line)>();
        await ReadSalesAsync("SELECT NUMINV,XDATE,COALESCE(CUSTOMER,''),COALESCE(TOTAL,0) FROM HEADSALE WHERE CATERING=1 AND XDATE>=@from AND XDATE<@until ORDER BY XDATE,NUMINV",
            from, reader => heads.Add((reader.GetInt32(0), DateOnly.FromDateTime(reader.GetDateTime(1)), reader.GetString(2).Trim(), reader.GetDecimal(3))), ct);
        await ReadSalesAsync("SELECT d.NUMINV,d.XDATE,COALESCE(d.DESCRIP,''),COALESCE(d.CANT,0),COALESCE(d.VPRICEEXT,0) FROM DETSALE d JOIN HEADSALE h ON h.NUMINV=d.NUMINV AND h.XDATE=d.XDATE WHERE h.CATERING=1 AND h.XDATE>=@from AND h.XDATE<@until",
            from, reader => lines.Add((reader.GetInt32(0), DateOnly.FromDateTime(reader.GetDateTime(1)), new(reader.GetString(2).Trim(), reader.GetDecimal(3), reader.GetDecimal(4)))), ct);
        return [.. heads.Select(h => new CateringSale(h.Id, h.Date, h.Customer, h.Total, [.. lines.Where(l => l.Id == h.Id && l.Date == h.Date).Select(l => l.Line)]))];
    }

    /// <summary>Reads the sales database named by PELRAVEL.DAT's DBSALE with the store's saved login; from gives @from and @until (a month later).</summary>
    private async Task ReadSalesAsync(string sql, DateTime? from, Action<FbDataReader> read, CancellationToken ct)
    {
        var node = await _database.GetSystemNodeConfigurationAsync();
        var profile = await _profiles.RequireAsync(node.OrganizationId, node.StoreId, ct);
        var pelravelDatPath = await _profiles.ReadPelravelDatPathAsync(ct) ?? @"C:\OblaRo\PELRAVEL.DAT";
        var pelravel = await _pelravelDatParser.ParseAsync(pelravelDatPath, ct);
        var builder = FirebirdCustomerSql.BuildConnection(profile, _options);
        builder.Database = FirebirdPurchaseService.ResolveSalesDatabaseValue(profile.Mode, pelravel.Path ?? pelravelDatPath, pelravel.Tags);
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(ct);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, ct);
        await using (var command = new FbCommand(sql, connection, transaction))
        {
            if (from is { } start)
            {
                command.Parameters.Add(new FbParameter("@from", FbDbType.Date) { Value = start });
                command.Parameters.Add(new FbParameter("@until", FbDbType.Date) { Value = start.AddMonths(1) });
            }
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) read(reader);
        }
        await transaction.CommitAsync(ct);
    }
}
