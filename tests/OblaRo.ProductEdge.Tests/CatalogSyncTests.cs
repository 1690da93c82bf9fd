/*
 * Tests catalog sync between the local edge database and the Firebird POS database. Saving a
 * replica record through EdgeDatabase queues a write-back. Repository and service calls then read,
 * flush or acknowledge that queue, and refreshes pull Firebird rows back into the replica. Each
 * test builds its own configured store through LocalStoreTests.ConfiguredAsync, FirebirdStoreAsync
 * or LegacyServer.SetUpAsync. It seeds the shared test Firebird database with UPDATE OR INSERT, so
 * a rerun overwrites rows instead of adding them. Order matters inside each test: Firebird rows
 * are seeded before a refresh, and a change is saved before the flush that writes it back.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.DataProtection;

namespace OblaRo.ProductEdge.Tests;

/// <summary>The catalog sync core: a repository's checksums and write-back queue, and key allocation.</summary>
public sealed class CatalogSyncTests
{
    /// <summary>
    /// Builds a category upsert whose payload code is "AUTO" when auto is set and the fixed "12"
    /// otherwise, and passes auto for both trailing flags of ReplicaRecordWrite. The name is
    /// spliced into the JSON as it is, so callers pass names without quotes or backslashes.
    /// </summary>
    private static ReplicaRecordWrite Category(string organization, string store, string record, string name, bool auto = false) =>
        new(organization, store, "categories", "upsert", record, $$"""{"code":"{{(auto ? "AUTO" : "12")}}","name":"{{name}}"}""", auto, auto);

    [Fact]
    public async Task CategoryChangeIsQueuedWithTheSynchronizedChecksumAndAcknowledgedOnce()
    {
        // ConfiguredAsync hands back the local database, its options, and the organization and
        // store that every call below is scoped to.
        var (database, options, organization, store) = await LocalStoreTests.ConfiguredAsync();
        var repository = new FirebirdCategoryRepository(options);
        var record = Guid.NewGuid().ToString();
        // The mapping names the Firebird table, its key column and its description column, and is
        // saved before any checksum or queue call for the store.
        await repository.SaveMappingAsync(store, new FirebirdCategoryMapping("CATEGORY", "ID", "DESCRIP"));
        // The checksum marked as synchronized here is what a later queued change carries as
        // ExpectedSourceChecksum, checked a few lines down.
        await repository.MarkSynchronizedAsync(store, record, "source-checksum");
        Assert.Equal("source-checksum", (await repository.ReadChecksumsAsync(store))[record]);

        await database.SaveReplicaRecordAsync(Category(organization, store, record, "Snacks"));
        // Saving the category leaves its outbox row waiting for the Firebird write-back.
        Assert.Equal("waiting_firebird", await LocalStoreTests.SqlAsync(options, "SELECT status FROM outbox;"));
        // ReadQueueAsync yields pairs of a queued item and a second value that AcknowledgeAsync
        // needs back. Exactly one item is queued at this point.
        var (item, value) = Assert.Single(await repository.ReadQueueAsync(store));
        Assert.Equal((record, "upsert", "source-checksum"), (item.RecordId, item.Action, item.ExpectedSourceChecksum));
        Assert.Contains("Snacks", item.PayloadJson);

        // A change queued again meanwhile survives the acknowledgement of the older one.
        await database.SaveReplicaRecordAsync(Category(organization, store, record, "Snacks 2"));
        // The record was queued again with "Snacks 2" after the older pair was read, so
        // acknowledging the older pair returns false and the newer entry stays queued.
        Assert.False(await repository.AcknowledgeAsync(item, value));
        var (newer, newerValue) = Assert.Single(await repository.ReadQueueAsync(store));
        // Only the pair read after the requeue acknowledges, and the queue is then empty.
        Assert.True(await repository.AcknowledgeAsync(newer, newerValue));
        Assert.Empty(await repository.ReadQueueAsync(store));
        // A store id with nothing queued reads as an empty queue, not an error.
        Assert.Empty(await repository.ReadQueueAsync(Guid.NewGuid().ToString()));
    }

    // The archive support keeps a deleted item's row, so saving that item again restores the row, which can then be deleted again.
    [Fact]
    public async Task AnItemSavedAgainAfterItsDeletionIsRestored()
    {
        // SetUpAsync runs the first-run setup, which adds the archive support to POS.FDB that lets
        // ITEMS keep a deleted row.
        var server = await LegacyServer.SetUpAsync();
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,PRICE1,DELETED) VALUES (96760,'96760000001','T67 TEA',1,2.5,0) MATCHING (ID)");
        var items = server.Get<FirebirdItemService>();
        // The refresh pulls the seeded item into the replica, so SearchAsync can return its record
        // id and payload by barcode.
        await items.RefreshAsync(server.Org, server.Store, true);
        var (record, _, item, _) = (await items.SearchAsync(server.Org, server.Store, "96760000001", "barcode")).Single();
        item.Remove("balance");
        // Each save queues the action for the same record and then flushes only that record.
        // WrittenBack is the count the flush reports, so 1 means this action reached Firebird.
        async Task<int> SaveAsync(string action, string description)
        {
            item["description"] = description;
            await server.Database.SaveReplicaRecordAsync(new(server.Org, server.Store, "items", action, record, item.ToJsonString()));
            return (await items.FlushRecordAsync(server.Org, server.Store, record)).WrittenBack;
        }

        // Delete, then upsert, then delete: the upsert must restore the archived row with the new
        // description, and the last delete must archive it again.
        Assert.Equal(1, await SaveAsync("delete", "T67 TEA"));
        Assert.Equal(1, await SaveAsync("upsert", "T67 GREEN TEA"));
        Assert.Equal(1, await SaveAsync("delete", "T67 GREEN TEA"));

        await using var db = new FirebirdSql.Data.FirebirdClient.FbConnection(TestStore.ConnectionString());
        await db.OpenAsync();
        // The row still exists with the description from the restoring upsert and DELETED set to
        // 1, so the last delete archived it and did not remove it.
        Assert.Equal("T67 GREEN TEA|1", await new FirebirdSql.Data.FirebirdClient.FbCommand("SELECT DESCRIP||'|'||DELETED FROM ITEMS WHERE ID=96760", db).ExecuteScalarAsync());
    }

    /// <summary>A store whose Firebird profile and PELRAVEL.DAT point at the test POS.FDB.</summary>
    private static async Task<(EdgeDatabase Database, string Organization, string Store)> FirebirdStoreAsync()
    {
        var options = TestStore.Options();
        // The profile store protects saved logins with an in-memory key, so the profile saved
        // below can be read back only within this test run.
        var profiles = new FirebirdConnectionProfileStore(new EphemeralDataProtectionProvider(), new LegacyFirebirdPathResolver(), options);
        // The category key allocator gets the same profile store, so it reserves keys through the
        // profile saved next.
        var (database, _, organization, store) = await LocalStoreTests.ConfiguredAsync(options, new FirebirdCategorySequenceAllocator(profiles, options));
        await profiles.SaveAsync(organization, store, new FirebirdConnectionProfileWrite("server", TestStore.MainDatabase, "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        var pelravel = Path.Combine(options.Value.DataDirectory, "PELRAVEL.DAT");
        // The PELRAVEL.DAT names the same main database, at the same local address and port, as
        // the profile.
        await File.WriteAllTextAsync(pelravel, $"DB=127.0.0.1/3050:{TestStore.MainDatabase}\n");
        // Where the setup (SavePelravelDatPathAsync) records the PELRAVEL.DAT it detected.
        await File.WriteAllTextAsync(Path.Combine(options.Value.DataDirectory, "protected", "firebird", "pelravel-dat.path"), pelravel);
        return (database, organization, store);
    }

    [Fact]
    public async Task NewCategoryKeyIsReservedFromFirebirdOnceAndReusedOnRetry()
    {
        // This store is built through FirebirdStoreAsync, so a category saved with code AUTO gets
        // a key from the Firebird POS database.
        var (database, organization, store) = await FirebirdStoreAsync();
        // The random suffix keeps the name unique across runs, because names are checked against
        // the shared Firebird categories.
        var write = Category(organization, store, Guid.NewGuid().ToString(), "T3 " + Guid.NewGuid().ToString("N")[..8], auto: true);

        var first = await database.SaveReplicaRecordAsync(write);
        var code = int.Parse(first.Record.GetProperty("code").GetString()!);
        // The AUTO code was replaced by a positive integer key.
        Assert.InRange(code, 1, int.MaxValue);
        // Saving the identical write again must return the same code: the retry reuses the
        // reserved key and does not reserve a second one.
        var retried = await database.SaveReplicaRecordAsync(write);
        Assert.Equal(code.ToString(), retried.Record.GetProperty("code").GetString());
    }

    [Fact]
    public async Task NewCategoryWithATakenNameIsRefused()
    {
        var (database, organization, store) = await FirebirdStoreAsync();
        // Seeds a Firebird category that already has the name the new category asks for.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO CATEGORIES (ID, DESCRIP1) VALUES (9301, 'T3 taken') MATCHING (ID);");

        // The save is refused with InvalidOperationException, and the message is matched exactly.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            database.SaveReplicaRecordAsync(Category(organization, store, Guid.NewGuid().ToString(), "T3 taken", auto: true)));
        Assert.Equal("Category name must be unique.", error.Message);
    }

    /// <summary>
    /// Vendor insert template for string.Format: {0} is the id and {1} the description, and every
    /// other required column gets a fixed value.
    /// </summary>
    private const string Vendor = "VENDOR (ID,DESCRIP,TYPE_VENDOR,STATUS,TERMS,ID_INTERFACE,CREDITLIMIT,DATECREATED) VALUES ({0},'{1}',1,1,1,0,0,'2024-01-02')";

    /// <summary>The sections or vendors as a refresh or a single-record flush leaves them: (record id, code) pairs.</summary>
    private static async Task<(string Id, string Code)[]> SyncAsync(LegacyServer server, string entity, string? flushRecord = null) => entity == "sections"
        ? (flushRecord is null ? await server.Get<FirebirdSectionService>().RefreshAsync(server.Org, server.Store, true) : await server.Get<FirebirdSectionService>().FlushRecordAsync(server.Org, server.Store, flushRecord)).Sections.Select(s => (s.Id, s.Code)).ToArray()
        : (flushRecord is null ? await server.Get<FirebirdVendorService>().RefreshAsync(server.Org, server.Store, true) : await server.Get<FirebirdVendorService>().FlushRecordAsync(server.Org, server.Store, flushRecord)).Vendors.Select(v => (v.Id, v.Code)).ToArray();

    [Theory]
    [InlineData("sections", "SECTION (ID,DESCRIP,DPTO) VALUES ({0},'{1}',9310)", "SECTION")]
    [InlineData("vendors", Vendor, "VENDOR")]
    public async Task RowDeletedInFirebirdBeforeASingleRecordFlushIsDeletedFromTheReplica(string entity, string row, string table)
    {
        var server = await LegacyServer.SetUpAsync();
        // Department 9310 is seeded first because the section template refers to it through DPTO.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5,AGECHECK,POS,PICTURE,VIEWPOS,KITCHEN1,KITCHEN2) VALUES (9310,'T3 DEPARTMENT',0,0,1,0,0,0,0,0,0,0,'',1,0,0) MATCHING (ID);");
        // string.Format fills the template with id 9311, and MATCHING (ID) makes the insert an
        // upsert.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO " + string.Format(row, 9311, "T3 GONE") + " MATCHING (ID);");
        // A full refresh must bring the row into the replica with code 9311.
        Assert.Single(await SyncAsync(server, entity), r => r.Code == "9311");
        Assert.Contains("T3 GONE", await server.Database.ReadLocalRecordsJsonAsync(entity, server.Store));

        // The row is removed in Firebird only, behind the replica's back.
        await TestStore.ExecuteAsync($"DELETE FROM {table} WHERE ID=9311;");
        // A flush of an unrelated, random record id runs first, then a full refresh. After both,
        // the row deleted in Firebird must be gone from the replica as well.
        await SyncAsync(server, entity, Guid.NewGuid().ToString());
        await SyncAsync(server, entity);

        Assert.DoesNotContain("T3 GONE", await server.Database.ReadLocalRecordsJsonAsync(entity, server.Store));
    }

    [Theory]
    [InlineData("sections", "SECTION (ID,DESCRIP,DPTO) VALUES ({0},'{1}',9310)", """{"code":"9312","name":"T3 BROTH","department_key":"9310","view_pos":false,"picture":"","markup_default":12.50,"no_point":false,"charge_hour":0,"percent":false,"hour_start":"00:00:00","hour_start_2":"00:00:00","hour_end":"00:00:00","hour_end_2":"00:00:00","pos":0}""")]
    [InlineData("vendors", Vendor, """{"code":"9312","name":"T3 BROTH","street":"","city":"","state":"","zip":"","country":"","telephone":"","fax":"","contact_name":"","contact_phone":"","date_created":"2024-01-02","vendor_type":"1","status":"1","terms":"1","account_number":"","interface_id":0,"email":"","credit_limit":500.00}""")]
    public async Task EditWithTrailingZerosInADecimalIsWrittenBack(string entity, string row, string payload)
    {
        var server = await LegacyServer.SetUpAsync();
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5,AGECHECK,POS,PICTURE,VIEWPOS,KITCHEN1,KITCHEN2) VALUES (9310,'T3 DEPARTMENT',0,0,1,0,0,0,0,0,0,0,'',1,0,0) MATCHING (ID);");
        // Seeds row 9312 under the name T3 SOUP; the payload in each data row renames it to T3
        // BROTH.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO " + string.Format(row, 9312, "T3 SOUP") + " MATCHING (ID);");
        var soup = Assert.Single(await SyncAsync(server, entity), r => r.Code == "9312");

        // The payloads carry decimals with trailing zeros, 12.50 and 500.00. The single-record
        // flush must still write the new name to Firebird.
        await server.Database.SaveReplicaRecordAsync(new(server.Org, server.Store, entity, "upsert", soup.Id, payload));
        await SyncAsync(server, entity, soup.Id);

        await using var db = new FbConnection(TestStore.ConnectionString());
        await db.OpenAsync();
        // The table is SECTION or VENDOR to match the entity, and the description is read straight
        // from Firebird.
        Assert.Equal("T3 BROTH", await new FbCommand($"SELECT DESCRIP FROM {(entity == "sections" ? "SECTION" : "VENDOR")} WHERE ID=9312", db).ExecuteScalarAsync());
    }

    [Fact]
    public async Task ItemChangedInFirebirdAndSearchedBeforeTheRefreshIsStillQueued()
    {
        var server = await LegacyServer.SetUpAsync();
        var items = server.Get<FirebirdItemService>();
        // Seeds an item and refreshes, so the replica holds the description T3 TEA.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,PRICE1) VALUES (9313,'931300000001','T3 TEA',2) MATCHING (ID);");
        await items.RefreshAsync(server.Org, server.Store, true);
        // The description changes in Firebird after the refresh, so the replica's copy is now
        // stale.
        await TestStore.ExecuteAsync("UPDATE ITEMS SET DESCRIP='T3 GREEN TEA' WHERE ID=9313;");

        // Search already returns the new Firebird description before any refresh.
        Assert.Contains(await items.SearchAsync(server.Org, server.Store, "931300000001", "barcode"), item => item.Payload.ToJsonString().Contains("T3 GREEN TEA"));
        await items.RefreshAsync(server.Org, server.Store, true);

        // After the next refresh, exactly one items row in the outbox carries the new description.
        // The search must neither stop it from being queued nor queue it twice.
        Assert.Equal(1L, await LocalStoreTests.SqlAsync(server.Options, "SELECT COUNT(*) FROM outbox WHERE entity='items' AND payload_json LIKE '%T3 GREEN TEA%';"));
    }
}
