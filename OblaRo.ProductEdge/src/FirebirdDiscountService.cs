using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// The POS discounts (DISCOUNT): each a description and either an amount or a percent taken off.
/// </summary>
public sealed class FirebirdDiscountService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    public async Task<FirebirdDiscountListResult> ListAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        try { return new(true, await FirebirdPromotionTable.ListAsync(profiles, options.Value, organizationId, storeId, "DISCOUNT", Read, cancellationToken), null); }
        catch (InvalidOperationException error) { return new(false, [], error.Message); }
    }

    /// <summary>
    /// Changes discount id, or adds one where no id is given; a refused request answers Ready false with the reason.
    /// </summary>
    public async Task<FirebirdDiscountSaveResult> SaveAsync(string organizationId, string storeId, int? id, FirebirdDiscountRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var values = FirebirdPromotionTable.Values(request.Description, request.Amount, request.Percent);
            return new(true, await FirebirdPromotionTable.SaveAsync(profiles, options.Value, organizationId, storeId, "DISCOUNT", id, values, Read, cancellationToken), null);
        }
        catch (InvalidOperationException error) { return new(false, null, error.Message); }
    }

    private static FirebirdDiscount Read(DbDataReader reader) => new(FirebirdCustomerSql.Integer(reader, "ID"),
        FirebirdCustomerSql.Text(reader, "DESCRIP"), FirebirdCustomerSql.Decimal(reader, "AMOUNT"), FirebirdCustomerSql.Decimal(reader, "PERCENT"));
}

public sealed record FirebirdDiscountRequest(string Description, decimal Amount, decimal Percent);

public sealed record FirebirdDiscount(int Id, string Description, decimal Amount, decimal Percent);

public sealed record FirebirdDiscountListResult(bool Ready, IReadOnlyList<FirebirdDiscount> Discounts, string? Message);

public sealed record FirebirdDiscountSaveResult(bool Ready, FirebirdDiscount? Discount, string? Message);

/// <summary>
/// The rows of DISCOUNT and COUPON, read in ID order, added with the next AUTOSEQ ID or changed by ID.
/// </summary>
internal static class FirebirdPromotionTable
{
    /// <summary>
    /// The columns both tables share, checked: a description and exactly one of an amount or a percent (up to 100).
    /// </summary>
    internal static Dictionary<string, object> Values(string description, decimal amount, decimal percent)
    {
        var text = FirebirdCustomerSql.Description(description, 40, true, "Description");
        if (amount < 0 || percent < 0 || percent > 100 || (amount > 0) == (percent > 0))
            throw new InvalidOperationException("Enter either an amount or a percent (up to 100).");
        return new() { ["DESCRIP"] = text, ["AMOUNT"] = amount, ["PERCENT"] = percent };
    }

    internal static async Task<IReadOnlyList<T>> ListAsync<T>(FirebirdConnectionProfileStore profiles, EdgeOptions options, string organizationId, string storeId,
        string table, Func<DbDataReader, T> read, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(profiles, options, organizationId, storeId, cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        return await ReadAsync(connection, transaction, $"SELECT * FROM {table} ORDER BY ID", null, read, cancellationToken);
    }

    internal static async Task<T> SaveAsync<T>(FirebirdConnectionProfileStore profiles, EdgeOptions options, string organizationId, string storeId,
        string table, int? id, Dictionary<string, object> values, Func<DbDataReader, T> read, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(profiles, options, organizationId, storeId, cancellationToken);
        await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
        var rowId = id ?? await FirebirdCustomerSql.NextIdAsync(connection, transaction, table, cancellationToken);
        var sql = id is null
            ? $"INSERT INTO {table} (ID,{string.Join(',', values.Keys)}) VALUES (@ID,{string.Join(',', values.Keys.Select(column => "@" + column))})"
            : $"UPDATE {table} SET {string.Join(',', values.Keys.Select(column => column + "=@" + column))} WHERE ID=@ID";
        await using (var command = new FbCommand(sql, connection, transaction))
        {
            command.Parameters.AddWithValue("@ID", rowId);
            foreach (var (column, value) in values)
                command.Parameters.AddWithValue("@" + column, value);
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new InvalidOperationException($"The {table} record {rowId} was not found.");
        }
        var saved = (await ReadAsync(connection, transaction, $"SELECT * FROM {table} WHERE ID=@ID", rowId, read, cancellationToken)).Single();
        await transaction.CommitAsync(cancellationToken);
        return saved;
    }

    private static async Task<FbConnection> OpenAsync(FirebirdConnectionProfileStore profiles, EdgeOptions options, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options).ConnectionString);
        try { await connection.OpenAsync(cancellationToken); return connection; }
        catch { await connection.DisposeAsync(); throw; }
    }

    private static async Task<IReadOnlyList<T>> ReadAsync<T>(FbConnection connection, FbTransaction transaction, string sql, int? id, Func<DbDataReader, T> read, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        if (id is not null)
            command.Parameters.AddWithValue("@ID", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
            rows.Add(read(reader));
        return rows;
    }
}
