/*
 * Loads a batch of touch-list items into a store's TOITEM table. The batch is validated entirely
 * in memory before any connection is opened: an empty list, a non-positive item or department id,
 * and an item id listed twice are all refused. Each item is then written with UPDATE OR INSERT
 * matched on IDMENU inside one write transaction, which is committed only after the last row.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// A touch-list exchange file: the TOITEM rows of another POS to load into this store.
/// </summary>
public sealed record FirebirdTouchListItemExchangeRequest(IReadOnlyList<FirebirdTouchListItemDocument> Items);

/// <summary>
/// Loads touch-list (and CAS) items exported from another POS. Rows are matched on IDMENU, the
/// item id, so loading the same file twice changes nothing; all rows commit together or none.
/// </summary>
public sealed class FirebirdSalesDataMigrationService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    /// <summary>
    /// The TOITEM columns EnsureSchemaAsync checks before the upsert runs.
    /// </summary>
    private static readonly string[] Columns = ["IDMENU", "DESCRIP", "CMD", "CODMENU", "BTNCOLOR", "IMG", "TYPE"];

    public async Task UpsertTouchItemsAsync(string organizationId, string storeId, IReadOnlyList<FirebirdTouchListItemDocument> items, CancellationToken cancellationToken = default)
    {
        // A null list and an empty list are refused the same way.
        if (items is not { Count: > 0 })
            throw new InvalidOperationException("The exchange file holds no touch-list items.");
        // Only the first offending item is reported, even if several are invalid.
        var invalid = items.FirstOrDefault(item => item.ItemId <= 0 || item.DepartmentId <= 0);
        if (invalid is not null)
            throw new InvalidOperationException($"The touch-list item {invalid.ItemId} needs an item id and a list department.");
        // For example, two rows with ItemId 42 fail with "The item 42 is listed more than once.".
        // Without this check, the second row would overwrite the first inside the same
        // transaction.
        if (items.GroupBy(item => item.ItemId).FirstOrDefault(group => group.Count() > 1) is { } duplicate)
            throw new InvalidOperationException($"The item {duplicate.Key} is listed more than once.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "TOITEM", Columns, cancellationToken);
        // One command is reused for every row. MATCHING (IDMENU) updates the row with that IDMENU
        // when it exists and inserts it otherwise.
        await using var command = new FbCommand("UPDATE OR INSERT INTO TOITEM (IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG,TYPE) VALUES (@item,@description,@barcode,@department,@color,@image,@type) MATCHING (IDMENU)", connection, transaction);
        foreach (var item in items)
        {
            // The parameters are cleared so each row binds a fresh set instead of adding to the
            // previous row's parameters.
            command.Parameters.Clear();
            command.Parameters.AddWithValue("@item", item.ItemId);
            // The description is checked against a limit of 50 and the barcode goes through Upper
            // with a limit of 16. A failure throws before the transaction commits, so the rows
            // already written are not kept.
            command.Parameters.AddWithValue("@description", FirebirdCustomerSql.Description(item.Description, 50, true, $"The description of item {item.ItemId}"));
            command.Parameters.AddWithValue("@barcode", FirebirdCustomerSql.Upper(item.Barcode, 16, $"The barcode of item {item.ItemId}"));
            command.Parameters.AddWithValue("@department", item.DepartmentId);
            command.Parameters.AddWithValue("@color", item.ButtonColor);
            // A null image is stored as an empty string, and surrounding whitespace is trimmed.
            command.Parameters.AddWithValue("@image", (item.Image ?? "").Trim());
            command.Parameters.AddWithValue("@type", (short)item.Type);
            // The affected-row count is not checked. Only an exception stops the batch.
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }
}
