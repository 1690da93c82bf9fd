using System.Globalization;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Writes queued inventory adjustments into the legacy ADJUST table and moves the item balance
/// with ITEM_QTY_ADD / ITEM_QTY_LESS, as stock documents do.
/// </summary>
public sealed class FirebirdInventoryAdjustmentService(
    FirebirdConnectionProfileStore profiles,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    private readonly FirebirdSyncStateStore _state = new(options);
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// Writes every queued adjustment of the store, or only recordId's, and returns how many were
    /// written and acknowledged. A record already confirmed is not written again; only its queue
    /// entry is cleared. A failed batch item is logged and stays queued; a single record rethrows.
    /// </summary>
    public async Task<int> FlushQueuedAsync(
        string organizationId,
        string storeId,
        string? recordId,
        CancellationToken cancellationToken = default)
    {
        var queue = await _state.ReadQueueAsync<FirebirdInventoryAdjustmentWriteBackItem>(
            QueueKey(storeId, ""),
            item => item.StoreId == storeId && (recordId is null || item.RecordId == recordId),
            cancellationToken);
        if (queue.Count == 0)
            return 0;
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var applied = 0;
        foreach (var (item, value) in queue)
        {
            try
            {
                var confirmedKey = ConfirmedKey(storeId, item.RecordId);
                if (await _state.ReadAsync(confirmedKey, cancellationToken) is null)
                {
                    var number = await ApplyAsync(profile, storeId, item, cancellationToken);
                    await _state.WriteAsync(confirmedKey, number.ToString(CultureInfo.InvariantCulture), cancellationToken);
                }
                if (await _state.DeleteIfAsync(item.QueueKey, value, cancellationToken))
                {
                    applied++;
                    await database.MarkFirebirdWriteBackVerifiedAsync("inventory_adjustments", storeId, item.RecordId, cancellationToken);
                }
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                await database.WriteLogAsync("Error", "Firebird", "ADJUST write-back remains queued: " + error.Message, item.RecordId);
                if (recordId is not null)
                    throw;
            }
        }
        return applied;
    }

    public static string MappingKey(string storeId) => "firebird:inventory_adjustments:mapping:v2:" + storeId;

    public static string QueueKey(string storeId, string recordId) =>
        "firebird:inventory_adjustments:writeback:v2:" + storeId + ":" + recordId;

    /// <summary>The key EdgeDatabase reads as the adjustment's synchronized state.</summary>
    private static string ConfirmedKey(string storeId, string recordId) =>
        "firebird:inventory_adjustments:confirmed:v2:" + storeId + ":" + recordId;

    /// <summary>
    /// Inserts one ADJUST row (NTYPE 1 and EXT subtract, NTYPE 2 and ENT add) with the item's
    /// balance, section, cost and price as they stand, moves the balance, and returns NUMADJ.
    /// </summary>
    private async Task<int> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        string storeId,
        FirebirdInventoryAdjustmentWriteBackItem item,
        CancellationToken cancellationToken)
    {
        var payload = JsonNode.Parse(item.PayloadJson)?.AsObject()
            ?? throw new InvalidOperationException("Inventory adjustment data must be a JSON object.");
        var itemId = await ResolveItemIdAsync(storeId, Text(payload, "item_key"), cancellationToken);
        var quantity = decimal.Parse(Text(payload, "quantity"), NumberStyles.Number, CultureInfo.InvariantCulture);
        var subtract = Text(payload, "operation") == "subtract";
        var adjustedAt = payload["adjusted_at"] is { } at
            ? DateTimeOffset.Parse(at.ToString(), CultureInfo.InvariantCulture).ToLocalTime()
            : DateTimeOffset.Now;
        await using var connection = new FbConnection(new FbConnectionStringBuilder
        {
            Database = profile.Database,
            DataSource = profile.Host,
            Port = profile.Port,
            UserID = profile.User,
            Password = profile.Password,
            Charset = profile.Charset,
            Dialect = 3,
            Pooling = false,
            NoDatabaseTriggers = true,
            ConnectionTimeout = 15,
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
            ServerType = FbServerType.Default
        }.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
        }, cancellationToken);
        await using var current = new FbCommand(
            "SELECT i.SECTION,i.COST,i.PRICE1,COALESCE(b.BALANCE,0) FROM ITEMS i LEFT JOIN ITEMS_BAL b ON b.ID=i.ID WHERE i.ID=@item",
            connection,
            transaction);
        current.Parameters.AddWithValue("@item", itemId);
        int section;
        decimal cost, price, balance;
        await using (var reader = await current.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidOperationException($"ITEMS has no item {itemId} to adjust.");
            section = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
            cost = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
            price = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);
            balance = Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture);
        }
        await using var next = new FbCommand("SELECT COALESCE(MAX(NUMADJ),0)+1 FROM ADJUST", connection, transaction);
        var number = Convert.ToInt32(await next.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        await using var insert = new FbCommand("""
            INSERT INTO ADJUST(NUMADJ,NTYPE,IDITEM,QTYADJ,DIFF,ACCOUNT,ACTION,SECTION,GROUPADJ,QTYOLD,DATEX,TIMEX,COST,PRICE,NUSER)
            VALUES(@number,@type,@item,@quantity,@diff,@account,@action,@section,@group,@old,@date,@time,@cost,@price,@user)
            """, connection, transaction);
        insert.Parameters.AddWithValue("@number", number);
        insert.Parameters.AddWithValue("@type", subtract ? 1 : 2);
        insert.Parameters.AddWithValue("@item", itemId);
        insert.Parameters.AddWithValue("@quantity", quantity);
        insert.Parameters.AddWithValue("@diff", subtract ? -quantity : quantity);
        insert.Parameters.AddWithValue("@account", int.Parse(Text(payload, "account"), CultureInfo.InvariantCulture));
        insert.Parameters.AddWithValue("@action", subtract ? "EXT" : "ENT");
        insert.Parameters.AddWithValue("@section", section);
        insert.Parameters.AddWithValue("@group", payload["group_adjustment"] is { } group
            ? int.Parse(group.ToString(), CultureInfo.InvariantCulture)
            : number);
        insert.Parameters.AddWithValue("@old", balance);
        insert.Parameters.Add(new FbParameter("@date", FbDbType.Date) { Value = adjustedAt.Date });
        insert.Parameters.AddWithValue("@time", adjustedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        insert.Parameters.AddWithValue("@cost", cost);
        insert.Parameters.AddWithValue("@price", price);
        insert.Parameters.AddWithValue("@user", payload["firebird_user_id"] is { } user
            ? int.Parse(user.ToString(), CultureInfo.InvariantCulture)
            : 0);
        await insert.ExecuteNonQueryAsync(cancellationToken);
        await using var move = new FbCommand(
            "EXECUTE PROCEDURE " + (subtract ? "ITEM_QTY_LESS" : "ITEM_QTY_ADD") + "(@item,@quantity)",
            connection,
            transaction);
        move.Parameters.AddWithValue("@item", itemId);
        move.Parameters.AddWithValue("@quantity", quantity);
        await move.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return number;
    }

    /// <summary>
    /// item_key is the ITEMS code itself, or the record id of a local items row whose code is used.
    /// </summary>
    private async Task<int> ResolveItemIdAsync(string storeId, string itemKey, CancellationToken cancellationToken)
    {
        if (int.TryParse(itemKey, NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            return code;
        await using var connection = await _state.OpenAsync(cancellationToken);
        var stored = await FirebirdSyncStateStore.Command(connection, null,
            "SELECT json_extract(payload_json,'$.code') FROM local_records WHERE entity='items' AND store_id=$store AND record_id=$record;",
            ("$store", storeId), ("$record", itemKey)).ExecuteScalarAsync(cancellationToken);
        return int.TryParse(Convert.ToString(stored, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out code)
            ? code
            : throw new InvalidOperationException("The adjusted item is not known to this store.");
    }

    private static string Text(JsonObject payload, string name) =>
        payload[name]?.ToString().Trim() is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"Field {name} is required.");
}
