using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>A sheet column (0-based) and the table column it fills.</summary>
public sealed record GenericColumnMapping(Int32 SheetColumn, String Header, String Column);
public sealed record GenericColumnPreview(String Table, String Sheet, String[] Headers, GenericColumnMapping[] SuggestedMappings, Int32 Rows);
/// <summary>DryRun inserts and then rolls back, so the answer counts what would go in.</summary>
public sealed record GenericColumnMapRequest(String FileName, String MediaType, GenericColumnMapping[] Mappings, Boolean DryRun);
/// <summary>A refused sheet row (1-based, the header being row 1) and why.</summary>
public sealed record GenericColumnRefusal(Int32 Row, String Reason);
public sealed record GenericColumnImportResult(String Table, Int32 Inserted, GenericColumnRefusal[] Refused, String[] UnmatchedColumns);

/// <summary>
/// Puts the rows of a sheet's first page into a POS table: the sheet's first row holds the
/// headers, matched to the table's columns by name (case, spaces and punctuation ignored).
/// </summary>
public sealed class GenericColumnMapper(DatabaseBrowserService browser, XlsSheetReader reader)
{
    /// <summary>Each named header is suggested for the column of the same name; ApplyAsync keeps those the table has.</summary>
    public GenericColumnPreview Preview(String table, byte[] bytes, String fileName, String mediaType)
    {
        ImportSheet sheet = reader.ReadFirst(bytes, fileName);
        String[] headers = sheet.Rows.FirstOrDefault() ?? [];
        GenericColumnMapping[] mappings = [.. headers.Select((header, index) => new GenericColumnMapping(index, header.Trim(), header.Trim()))
            .Where(mapping => SpreadsheetImportWorkbook.Normalize(mapping.Column).Length > 0)];
        return new(table, sheet.Name, headers, mappings, Math.Max(0, sheet.Rows.Length - 1));
    }

    /// <summary>Null when the database has no user table of that name; mappings to no column of the table are left out and named.</summary>
    public async Task<GenericColumnImportResult?> ApplyAsync(String table, byte[] bytes, GenericColumnMapRequest request, CancellationToken ct)
    {
        ImportSheet sheet = reader.ReadFirst(bytes, request.FileName);
        await using FbConnection connection = await browser.OpenAsync(ct);
        String? name = await DatabaseBrowserService.FindTableAsync(connection, table, ct);
        if (name is null) return null;
        DatabaseColumn[] columns = await DatabaseBrowserService.ColumnsAsync(connection, name, ct);
        var matched = new List<(Int32 SheetColumn, String Column)>();
        var unmatched = new List<String>();
        foreach (GenericColumnMapping mapping in request.Mappings)
        {
            DatabaseColumn? column = columns.FirstOrDefault(value => SpreadsheetImportWorkbook.Normalize(value.Name) == SpreadsheetImportWorkbook.Normalize(mapping.Column));
            if (column is null || matched.Any(value => value.Column == column.Name)) unmatched.Add(mapping.Column);
            else matched.Add((mapping.SheetColumn, column.Name));
        }
        var refused = new List<GenericColumnRefusal>();
        Int32 inserted = 0;
        if (matched.Count == 0) return new(name, 0, [], [.. unmatched]);
        String sql = $"INSERT INTO {DatabaseBrowserService.Quote(name)} ({String.Join(",", matched.Select(value => DatabaseBrowserService.Quote(value.Column)))}) VALUES ({String.Join(",", matched.Select((_, index) => "@p" + index))})";
        await using FbTransaction transaction = await connection.BeginTransactionAsync(ct);
        for (Int32 row = 1; row < sheet.Rows.Length; row++)
        {
            String[] cells = sheet.Rows[row];
            if (cells.All(String.IsNullOrWhiteSpace)) continue;
            await using var command = new FbCommand(sql, connection, transaction);
            for (Int32 index = 0; index < matched.Count; index++)
            {
                String? value = matched[index].SheetColumn < cells.Length ? cells[matched[index].SheetColumn] : null;
                command.Parameters.AddWithValue("@p" + index, String.IsNullOrEmpty(value) ? DBNull.Value : value);
            }
            // A refused row leaves the rows before and after it in place: Firebird undoes only the
            // failed statement.
            try { await command.ExecuteNonQueryAsync(ct); inserted++; }
            catch (Exception exception) when (exception is FbException or FormatException) { refused.Add(new(row + 1, exception.Message)); }
        }
        if (request.DryRun) await transaction.RollbackAsync(ct); else await transaction.CommitAsync(ct);
        return new(name, inserted, [.. refused], [.. unmatched]);
    }
}
