/*
 * Posts inventory adjustments into a store's Firebird ADJUST table and keeps queue entries and
 * confirmed keys in FirebirdSyncStateStore. Adjustments arrive two ways. ExecuteAsync posts one at
 * once, and FlushQueuedAsync drains queued write-back items. Both carry the same JSON payload to
 * ApplyAsync, which inserts the ADJUST row and moves the balance in one Firebird transaction and
 * returns NUMADJ. The confirmed key is written after a successful apply and checked before the
 * next one, so the same record id is not posted twice. SearchItemsAsync lists items with balances
 * and per-account totals, and ExecuteAsync reuses it to read the posted item back.
 */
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
    /// <summary>
    /// Sync state built from the same options. Queue entries, confirmed keys and the local_records
    /// lookup in ResolveItemIdAsync all go through it.
    /// </summary>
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
        // Reads entries under the store's queue key, keeping this store's items and, when recordId
        // is given, only that record. Each entry comes with the value that was read for it, which
        // DeleteIfAsync receives below.
        var queue = await _state.ReadQueueAsync<FirebirdInventoryAdjustmentWriteBackItem>(
            QueueKey(storeId, ""),
            item => item.StoreId == storeId && (recordId is null || item.RecordId == recordId),
            cancellationToken);
        if (queue.Count == 0)
            return 0;
        // The profile is resolved only once there is something to write, so an empty queue returns
        // 0 without needing a profile.
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var applied = 0;
        foreach (var (item, value) in queue)
        {
            try
            {
                var confirmedKey = ConfirmedKey(storeId, item.RecordId);
                // The confirmed key is written right after ApplyAsync and before the queue entry
                // is removed. If the process stops between the two, the next flush finds the key
                // and only clears the entry, instead of posting a second ADJUST row.
                if (await _state.ReadAsync(confirmedKey, cancellationToken) is null)
                {
                    var number = await ApplyAsync(profile, storeId, item, cancellationToken);
                    await _state.WriteAsync(confirmedKey, number.ToString(CultureInfo.InvariantCulture), cancellationToken);
                }
                // The entry is counted and marked verified only when DeleteIfAsync returns true.
                // When it returns false the entry is not counted, even though the adjustment is
                // already confirmed.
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

    /// <summary>
    /// Finds up to 100 active items by UPC, code or description words, each with its balance and
    /// the net quantity and cost value adjusted so far per account (1 lost, 2 store use, 3 general).
    /// </summary>
    public async Task<IReadOnlyList<FirebirdInventoryAdjustmentItem>> SearchItemsAsync(
        string organizationId,
        string storeId,
        string query,
        CancellationToken cancellationToken = default)
    {
        // Upper-cased once, so the same text serves as barcode, numeric ID and description search.
        // Blank or null input returns an empty list without opening a connection.
        var text = (query ?? "").Trim().ToUpperInvariant();
        if (text.Length == 0)
            return [];
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        // Archived items are left out. The alias "i" matches the ITEMS alias in the SELECT.
        var active = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "ITEMS", "i", cancellationToken);
        // FIRST 100 caps the result, and CONTAINING matches the text anywhere in the description.
        // The LEFT JOIN with COALESCE gives an item with no ITEMS_BAL row a balance of 0.
        await using var command = new FbCommand($"""
            SELECT FIRST 100 i.ID,i.BARCODE,i.DESCRIP,i.COST,i.PRICE1,COALESCE(b.BALANCE,0) AS BALANCE,
              {Totals(1)},{Totals(2)},{Totals(3)}
            FROM ITEMS i LEFT JOIN ITEMS_BAL b ON b.ID=i.ID
            WHERE {active} AND (i.BARCODE=@code OR i.ID=@id OR UPPER(i.DESCRIP) CONTAINING @text)
            ORDER BY i.DESCRIP,i.ID
            """, connection, transaction);
        command.Parameters.AddWithValue("@code", text);
        // NumberStyles.None accepts digits only, so "12" also searches ID 12, while "-12" or "12a"
        // pass 0 as the ID.
        command.Parameters.AddWithValue("@id", int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0);
        command.Parameters.AddWithValue("@text", text);
        var items = new List<FirebirdInventoryAdjustmentItem>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                items.Add(new(FirebirdCustomerSql.Integer(reader, "ID"), FirebirdCustomerSql.Text(reader, "BARCODE"),
                    FirebirdCustomerSql.Text(reader, "DESCRIP"), FirebirdCustomerSql.Decimal(reader, "COST"),
                    FirebirdCustomerSql.Decimal(reader, "PRICE1"), FirebirdCustomerSql.Decimal(reader, "BALANCE"),
                    FirebirdCustomerSql.Decimal(reader, "QTY1"), FirebirdCustomerSql.Decimal(reader, "AMOUNT1"),
                    FirebirdCustomerSql.Decimal(reader, "QTY2"), FirebirdCustomerSql.Decimal(reader, "AMOUNT2"),
                    FirebirdCustomerSql.Decimal(reader, "QTY3"), FirebirdCustomerSql.Decimal(reader, "AMOUNT3")));
            }
        }
        await transaction.CommitAsync(cancellationToken);
        return items;
    }

    // A removal (NTYPE 1) counts positive and an addition (NTYPE 2) negative, as in the loss report.
    private static string Totals(int account) =>
        $"(SELECT COALESCE(SUM(CASE WHEN a.NTYPE=2 THEN -a.QTYADJ ELSE a.QTYADJ END),0) FROM ADJUST a WHERE a.IDITEM=i.ID AND a.ACCOUNT={account}) AS QTY{account}," +
        $"(SELECT COALESCE(SUM(ROUND(COALESCE(a.COST,0)*(CASE WHEN a.NTYPE=2 THEN -a.QTYADJ ELSE a.QTYADJ END),2)),0) FROM ADJUST a WHERE a.IDITEM=i.ID AND a.ACCOUNT={account}) AS AMOUNT{account}";

    /// <summary>
    /// Posts one adjustment straight to Firebird (the ADJUST row and the balance move, as a queued
    /// one is applied) under the caller's CommandId, which is then confirmed so neither a repeat nor
    /// the queue posts it again. With queueChanges the posted adjustment is also queued for the cloud.
    /// </summary>
    public async Task<FirebirdInventoryAdjustmentResult> ExecuteAsync(
        string organizationId,
        string storeId,
        FirebirdInventoryAdjustmentRequest input,
        bool queueChanges,
        CancellationToken cancellationToken = default)
    {
        // Trimmed, and it must be 1 to 200 characters long. It becomes the record id of the queue
        // key, the confirmed key and the replica record.
        var commandId = (input.CommandId ?? "").Trim();
        if (commandId.Length is 0 or > 200)
            throw new InvalidOperationException("The adjustment needs a command id.");
        if (input.ItemId <= 0)
            throw new InvalidOperationException("Select an item to adjust.");
        if (input.Quantity <= 0)
            throw new InvalidOperationException("The quantity must be greater than zero.");
        // Matched exactly, so "Add" or "SUBTRACT" are rejected. The account check below also picks
        // the reason text that goes into the replica record.
        if (input.Operation is not ("add" or "subtract"))
            throw new InvalidOperationException("Choose add or subtract.");
        var reason = input.Account switch
        {
            1 => "Lost / Damaged",
            2 => "Store Use",
            3 => "General",
            _ => throw new InvalidOperationException("Choose Lost / Damaged (1), Store Use (2) or General (3).")
        };
        var confirmedKey = ConfirmedKey(storeId, commandId);
        // A repeat of a command id that was already posted fails here, before anything is written
        // to Firebird.
        if (await _state.ReadAsync(confirmedKey, cancellationToken) is not null)
            throw new InvalidOperationException("This adjustment was already posted.");
        // Holds the fields ApplyAsync reads from queued items, so direct posting and the queue
        // share one code path. item_key is the numeric item id, which ResolveItemIdAsync takes as
        // it is.
        var payload = new JsonObject
        {
            ["item_key"] = input.ItemId.ToString(CultureInfo.InvariantCulture),
            ["quantity"] = input.Quantity.ToString(CultureInfo.InvariantCulture),
            ["operation"] = input.Operation,
            ["account"] = input.Account.ToString(CultureInfo.InvariantCulture),
            ["firebird_user_id"] = input.FirebirdUserId.ToString(CultureInfo.InvariantCulture),
            ["adjusted_at"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // The write-back item only carries the payload into ApplyAsync; it is not added to the
        // queue here.
        var item = new FirebirdInventoryAdjustmentWriteBackItem(QueueKey(storeId, commandId), organizationId, storeId, commandId,
            payload.ToJsonString(), DateTimeOffset.UtcNow);
        var number = await ApplyAsync(profile, storeId, item, cancellationToken);
        await _state.WriteAsync(confirmedKey, number.ToString(CultureInfo.InvariantCulture), cancellationToken);
        // Read back after the commit through a new search, so Balance is the balance after the
        // move. The search text can also match barcodes or descriptions that contain the digits,
        // hence the filter on ItemId. First throws when the item is no longer returned, for
        // example once it is archived.
        var posted = (await SearchItemsAsync(organizationId, storeId, input.ItemId.ToString(CultureInfo.InvariantCulture), cancellationToken))
            .First(found => found.ItemId == input.ItemId);
        var subtract = input.Operation == "subtract";
        // The balance before the move is rebuilt by undoing the quantity: a subtract of 3 that
        // leaves 7 gives 10, and an add of 3 that leaves 7 gives 4. Action is EXT for subtract and
        // ENT for add, as in ApplyAsync. adjusted_at is parsed back so the result carries the
        // payload's timestamp.
        var result = new FirebirdInventoryAdjustmentResult(commandId, number, number, input.ItemId, posted.Barcode, posted.Description,
            input.Quantity, input.Operation, input.Account, reason, posted.Balance + (subtract ? input.Quantity : -input.Quantity),
            posted.Balance, posted.Cost, posted.Price, input.FirebirdUserId, subtract ? "EXT" : "ENT",
            DateTimeOffset.Parse(payload["adjusted_at"]!.ToString(), CultureInfo.InvariantCulture));
        // Saved as an upsert under the command id, with adjustment_number and group_adjustment
        // both set to the NUMADJ that ApplyAsync returned.
        if (queueChanges)
        {
            await database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(organizationId, storeId, "inventory_adjustments", "upsert",
                commandId, new JsonObject
                {
                    ["adjustment_number"] = number.ToString(CultureInfo.InvariantCulture), ["group_adjustment"] = number,
                    ["item_key"] = payload["item_key"]!.ToString(), ["upc"] = result.Barcode, ["description"] = result.Description,
                    ["quantity"] = result.Quantity, ["operation"] = result.Operation, ["account"] = result.Account,
                    ["reason"] = reason, ["previous_balance"] = result.PreviousBalance, ["new_balance"] = result.NewBalance,
                    ["cost"] = result.Cost, ["price"] = result.Price, ["firebird_user_id"] = result.FirebirdUserId,
                    ["action"] = result.Action, ["adjusted_at"] = payload["adjusted_at"]!.ToString()
                }.ToJsonString()));
        }
        return result;
    }

    public static string MappingKey(string storeId) => "firebird:inventory_adjustments:mapping:v2:" + storeId;

    /// <summary>
    /// With an empty recordId the key ends right after the store's colon, which is the key
    /// FlushQueuedAsync reads its queue by.
    /// </summary>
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
        // The payload comes from ExecuteAsync or from a queue entry. item_key, quantity, operation
        // and account are required. adjusted_at, group_adjustment and firebird_user_id fall back
        // to now, NUMADJ and 0.
        var payload = JsonNode.Parse(item.PayloadJson)?.AsObject()
            ?? throw new InvalidOperationException("Inventory adjustment data must be a JSON object.");
        var itemId = await ResolveItemIdAsync(storeId, Text(payload, "item_key"), cancellationToken);
        var quantity = decimal.Parse(Text(payload, "quantity"), NumberStyles.Number, CultureInfo.InvariantCulture);
        // Any operation other than "subtract" is treated as an add here; ExecuteAsync lets only
        // the two values through.
        var subtract = Text(payload, "operation") == "subtract";
        // The timestamp is converted to the machine's local time before DATEX and TIMEX are
        // filled, so both hold local date and time.
        var adjustedAt = payload["adjusted_at"] is { } at
            ? DateTimeOffset.Parse(at.ToString(), CultureInfo.InvariantCulture).ToLocalTime()
            : DateTimeOffset.Now;
        await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // With NoWait, a lock conflict fails at once instead of waiting. The item read, the NUMADJ
        // pick, the insert and the balance move all share this one transaction, so nothing is
        // committed unless every step succeeds.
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
            // BALANCE is never null because of the COALESCE in the query. A null SECTION, COST or
            // PRICE1 is stored as 0.
            balance = Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture);
        }
        // The next NUMADJ is the highest existing one plus 1, or 1 when ADJUST is empty.
        await using var next = new FbCommand("SELECT COALESCE(MAX(NUMADJ),0)+1 FROM ADJUST", connection, transaction);
        var number = Convert.ToInt32(await next.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        await using var insert = new FbCommand("""
            INSERT INTO ADJUST(NUMADJ,NTYPE,IDITEM,QTYADJ,DIFF,ACCOUNT,ACTION,SECTION,GROUPADJ,QTYOLD,DATEX,TIMEX,COST,PRICE,NUSER)
            VALUES(@number,@type,@item,@quantity,@diff,@account,@action,@section,@group,@old,@date,@time,@cost,@price,@user)
            """, connection, transaction);
        insert.Parameters.AddWithValue("@number", number);
        // Example: subtracting 4 writes NTYPE 1, QTYADJ 4, DIFF -4 and ACTION EXT, then calls
        // ITEM_QTY_LESS(item, 4). Adding 4 writes NTYPE 2, DIFF 4 and ENT, then calls
        // ITEM_QTY_ADD.
        insert.Parameters.AddWithValue("@type", subtract ? 1 : 2);
        insert.Parameters.AddWithValue("@item", itemId);
        insert.Parameters.AddWithValue("@quantity", quantity);
        insert.Parameters.AddWithValue("@diff", subtract ? -quantity : quantity);
        insert.Parameters.AddWithValue("@account", int.Parse(Text(payload, "account"), CultureInfo.InvariantCulture));
        insert.Parameters.AddWithValue("@action", subtract ? "EXT" : "ENT");
        insert.Parameters.AddWithValue("@section", section);
        // Without group_adjustment the row forms its own group, with GROUPADJ equal to NUMADJ.
        insert.Parameters.AddWithValue("@group", payload["group_adjustment"] is { } group
            ? int.Parse(group.ToString(), CultureInfo.InvariantCulture)
            : number);
        // QTYOLD keeps the balance that was read before the move.
        insert.Parameters.AddWithValue("@old", balance);
        insert.Parameters.Add(new FbParameter("@date", FbDbType.Date) { Value = adjustedAt.Date });
        // TIMEX is sent as 24-hour HH:mm:ss text taken from the local timestamp.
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
        // A digits-only key such as "1042" is taken as the ITEMS ID itself. Anything else, such as
        // a signed number or a text id, is looked up in local_records.
        if (int.TryParse(itemKey, NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            return code;
        await using var connection = await _state.OpenAsync(cancellationToken);
        // json_extract reads the code field of this store's local items row. No row, a null code
        // or a code that is not all digits all end in the error below.
        var stored = await FirebirdSyncStateStore.Command(connection, null,
            "SELECT json_extract(payload_json,'$.code') FROM local_records WHERE entity='items' AND store_id=$store AND record_id=$record;",
            ("$store", storeId), ("$record", itemKey)).ExecuteScalarAsync(cancellationToken);
        return int.TryParse(Convert.ToString(stored, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out code)
            ? code
            : throw new InvalidOperationException("The adjusted item is not known to this store.");
    }

    /// <summary>
    /// The value is trimmed, and a missing, null or blank field throws with the field's name.
    /// </summary>
    private static string Text(JsonObject payload, string name) =>
        payload[name]?.ToString().Trim() is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"Field {name} is required.");
}
