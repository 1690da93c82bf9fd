using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.DataProtection;

namespace OblaRo.ProductEdge;

public sealed partial class GalaxyMarketConnector
{
    private async Task<ConfigurationRead> ReadConfiguration(string org, string store, CancellationToken ct)
    {
        string path = ConfigPath(org, store);
        // No key file means nothing is set up yet. A file that cannot be opened or parsed counts as
        // unreadable, so setup copies it aside and replaces it.
        if (!File.Exists(path)) return new(null, "missing", null);
        try
        {
            Configuration? config = JsonSerializer.Deserialize<Configuration>(protector.Unprotect(Encoding.UTF8.GetString(await File.ReadAllBytesAsync(path, ct))), Json);
            return config is not null && ValidToken(config.Token) ? new(config, "ready", null) : new(null, "unreadable", "galaxy_market_credential_unreadable");
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        { return new(null, "unreadable", "galaxy_market_credential_unreadable"); }
    }

    /// <summary>
    /// One pass for the store: reads the catalog, prepares photos, queues what changed since the
    /// last accepted batch and sends the queue in order. A 4xx answer other than 408/429 sets the
    /// batch aside as rejected; any other failure leaves it queued for the next pass.
    /// </summary>
    private async Task SynchronizeAsync(string organizationId, string storeId, CancellationToken stoppingToken)
    {
        string org = organizationId, store = storeId; CancellationToken ct = stoppingToken;
        await gate.WaitAsync(ct);
        try
        {
            ConfigurationRead read = await ReadConfiguration(org, store, ct);
            if (read.Value is not { Enabled: true } config) return;
            State state = await ReadState(org, store, ct);
            CheckCompany(state, config, config.CompanyId);
            Task<(MarketProduct[], MarketDepartment[])> Catalog() => CatalogReaderForTests is null
                ? ReadCatalog(org, store, config.PriceLevel, ct)
                : CatalogReaderForTests(org, store, config.PriceLevel, ct);
            (MarketProduct[] products, MarketDepartment[] departments) = await Catalog();
            if (await ReadOnlinePhotoRequest(org, store, ct) is string request)
                await PrepareOnlinePhotos(org, store, state, products, request, ct);
            HashSet<string> held = await ReconcileMissingItemPhotos(org, store, state, products, ct);
            held.UnionWith(await PrepareRequestedItemPhotos(org, store, state, products, ct));
            // The photos published above are saved on their items: the catalogue is read again so
            // those items go out with their links (a show needs one) in this same pass. An item the
            // first read did not see was never considered for holding: it is left for the next pass.
            MarketProduct[] seen = products;
            (products, departments) = await Catalog();
            held.UnionWith(products.Select(p => p.Id).Except(seen.Select(p => p.Id)));
            (products, HashSet<string> incomplete) = await ProductsAsync(products, state, org, store, ct);
            int[] withdrawals = PendingItemWithdrawals(state);
            // A withdrawn item is no longer read as chosen for the online store: it goes out hidden as last sent.
            products = [.. products, .. state.Known.Values.Where(known => withdrawals.Contains(ProductNumber(known)) && products.All(p => p.Id != known.Id))];
            // Held and incomplete items keep their last sent value; a pending withdrawal sends the item hidden.
            Dictionary<string, MarketProduct> current = products.Where(p => !held.Contains(p.Id) && !incomplete.Contains(p.Id))
                .Select(p => withdrawals.Contains(ProductNumber(p)) ? p with { Active = false } : p)
                .ToDictionary(p => p.Id, StringComparer.Ordinal);
            SetItemVisibilityTargets(state, current);
            Dictionary<string, MarketDepartment> oldDepartments = state.Departments.ToDictionary(d => d.Id, StringComparer.Ordinal);
            MarketDepartment[] changedDepartments = departments.Where(d => DepartmentPending(state, oldDepartments, d)).ToArray();
            MarketProduct[] changed = current.Values.Where(p => ProductPending(state, p)
                && !state.Pending.Any(b => b.Products.Any(q => SameMarketProduct(p, q)))).ToArray();
            long sequence = state.Pending.Select(b => b.Sequence).Concat(state.Accepted.Select(a => a.Batch.Sequence)).DefaultIfEmpty(0).Max();
            // Batches hold at most 500 products; departments travel with the first one.
            IEnumerable<MarketProduct[]> chunks = changed.Length == 0 && changedDepartments.Length > 0 ? [[]] : changed.Chunk(500);
            foreach (MarketProduct[] chunk in chunks)
            {
                AddPending(state, new(Guid.NewGuid().ToString("D"), ++sequence, chunk, changedDepartments));
                changedDepartments = [];
            }
            await SaveState(org, store, state, ct);
            foreach (MarketBatch batch in state.Pending.ToArray())
            {
                string body = state.PendingBodies[batch.BatchId];
                try
                {
                    JsonElement receipt = await Send(config.Token, body, ct);
                    state.Accepted.Add(new(config.CompanyId, batch, body, receipt, DateTimeOffset.UtcNow));
                    foreach (MarketProduct product in batch.Products) state.Known[product.Id] = product;
                    state.Departments = state.Departments.Where(d => !batch.Departments.Any(n => n.Id == d.Id)).Concat(batch.Departments).ToArray();
                    state.LastSuccess = DateTimeOffset.UtcNow; state.LastCode = "catalog_synced";
                }
                catch (RemoteError error) when (error.Status is >= 400 and < 500 and not 408 and not 429)
                {
                    state.Ignored.Add(batch);
                    state.Rejections[batch.BatchId] = new(error.Status, SafeErrorCode(error.Code), body, DateTimeOffset.UtcNow);
                    RejectItemVisibility(state, batch, error.Status);
                    state.LastCode = SafeErrorCode(error.Code);
                    await database.WriteLogAsync("Warning", "GalaxyMarket", "Catalog batch rejected; status=" + error.Status + "; code=" + state.LastCode, batch.BatchId);
                }
                catch (Exception error) when (error is RemoteError or HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    state.LastCode = "catalog_sync_unavailable";
                    break;
                }
                state.Pending.Remove(batch); state.PendingBodies.Remove(batch.BatchId);
            }
            ConfirmItemVisibility(state);
            await SaveState(org, store, state, ct);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reads departments and the items chosen for online publication (ITEMS.PUBLISH_ONLINE=1) at
    /// the configured price level, with their promotions, modifier groups and tax profile (when the
    /// schema has the five tax slots). A row that cannot be mapped is logged and left out.
    /// </summary>
    private async Task<(MarketProduct[] Products, MarketDepartment[] Departments)> ReadCatalog(string org, string store, int priceLevel, CancellationToken ct)
    {
        if (priceLevel is < 1 or > 5) throw new InvalidOperationException("galaxy_market_invalid_price_level");
        ProtectedFirebirdConnectionProfile profile = await profiles.RequireAsync(org, store, ct);
        await using FbConnection db = new(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await db.OpenAsync(ct);
        await using FbTransaction tx = await db.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait }, ct);
        HashSet<string> fields = new(StringComparer.Ordinal);
        await using (FbCommand command = new("SELECT TRIM(RDB$RELATION_NAME)||'.'||TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME IN ('ITEMS','DPTO','MODIFIER','ITEMS_MODI','TOMODIFIER','TAXTABLE')", db, tx))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) fields.Add(reader.GetString(0));
        string Active(string table) => fields.Contains(table + ".DELETED") ? "CASE WHEN COALESCE(DELETED,0)=0 THEN 1 ELSE 0 END" : "1";
        List<MarketDepartment> departments = new();
        await using (FbCommand command = new("SELECT ID,DESCRIP," + Active("DPTO") + " FROM DPTO ORDER BY ID", db, tx))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                int id = IntOrZero(reader, 0);
                try { departments.Add(new(id.ToString(CultureInfo.InvariantCulture), Text(Text(reader, 1), 200), IntOrZero(reader, 2) == 1)); }
                catch (Exception error) when (IsRowError(error)) { await RowWarning("Department skipped; code=" + SafeRowCode(error), id, org, store); }
            }
        if (!HasItemField(fields, "PUBLISH_ONLINE")) return ([], departments.ToArray());
        bool taxes = Enumerable.Range(1, 5).SelectMany(TaxSlotFields).All(fields.Contains);
        List<(int Id, MarketTaxRateSource[] Rates)> taxSetup = new();
        if (taxes)
            await using (FbCommand command = new("SELECT ID," + string.Join(',', Enumerable.Range(1, 5).SelectMany(TaxTableColumns)) + " FROM TAXTABLE", db, tx))
            await using (FbDataReader reader = await command.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct)) taxSetup.Add((IntOrZero(reader, 0), Enumerable.Range(1, 5).Select(slot => ReadTaxRate(reader, slot)).ToArray()));
        List<(int Id, string? Sku, string? Name, int Department, string? Unit, decimal Price, bool Active, string? Image, decimal?[] TaxFlags)> rows = new();
        await using (FbCommand command = new("SELECT ID,BARCODE,DESCRIP,DPTO," + (HasItemField(fields, "UNITSYMBOL") ? "UNITSYMBOL" : "NULL") + ",PRICE" + priceLevel
            + "," + Active("ITEMS") + "," + (HasItemField(fields, "ITEMS_URL") ? "ITEMS_URL" : "NULL") + (taxes ? ",TAX1,TAX2,TAX3,TAX4,TAX5" : "") + " FROM ITEMS WHERE PUBLISH_ONLINE=1 ORDER BY ID", db, tx))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                rows.Add((IntOrZero(reader, 0), Text(reader, 1), Text(reader, 2), IntOrZero(reader, 3), Text(reader, 4), ZeroWhenNull(reader, 5), IntOrZero(reader, 6) == 1, Text(reader, 7),
                    taxes ? Enumerable.Range(8, 5).Select(n => NullableNumber(reader, n)).ToArray() : []));
        Dictionary<int, MarketPromotionResolution> promotions = await ReadMarketPromotions(db, tx, rows.Select(r => r.Id), priceLevel, org, store, ct);
        ModifierClassSource query = new() { fields = fields, db = db, tx = tx, ct = ct, org = org, store = store, imageRoot = await ImageRoot(db, tx, ct) };
        bool modifiers = fields.Contains("ITEMS_MODI.IDITEM") && fields.Contains("MODIFIER.XACTIVE") && fields.Contains("TOMODIFIER.XACTIVE");
        ModifierTaxSource taxGroups = new() { db = db, tx = tx, fields = fields };
        List<MarketProduct> products = new();
        foreach (var row in rows)
        {
            try
            {
                MarketPromotionResolution promotion = promotions[row.Id];
                MarketProduct product = MapProduct(row.Id, row.Sku, row.Name, row.Department.ToString(CultureInfo.InvariantCulture), row.Unit, row.Price,
                    row.Active, row.Image, org, store, promotion.LegacySpecial) with { Promotion = promotion.Promotion, TaxProfile = taxes
                    ? await ProjectMarketTaxProfileAsync(row.Id, RequireMarketTaxSetup(taxSetup), row.TaxFlags, taxGroups.LoadGroupsAsync, ct) : NoTaxProfile(row.Id) };
                MarketModifierGroup[] groups = modifiers ? await new ModifierRenderer { ancestors = new(), query = query }.RenderAsync(row.Id, "", 0) : [];
                products.Add(groups.Length == 0 ? product : product with { ModifierGroups = groups });
            }
            catch (Exception error) when (IsRowError(error)) { await RowWarning("Item skipped; code=" + SafeRowCode(error), row.Id, org, store); }
        }
        return (products.ToArray(), departments.ToArray());
    }

    private static async Task<string> ImageRoot(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        await using FbCommand setup = new("SELECT FIRST 1 IMAGE_PATH FROM SETUP ORDER BY ID", db, tx);
        return Convert.ToString(await setup.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture)?.Trim() ?? "";
    }
}
