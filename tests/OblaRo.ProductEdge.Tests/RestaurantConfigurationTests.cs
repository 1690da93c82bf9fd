/*
 * Drives restaurant floor and QR configuration end to end on a POS and a LOGSERVER database made
 * fresh for the class. Before each test, InitializeAsync resets operation tables and revisions,
 * records the node as primary and builds the origin and connections that every service here
 * shares. A save lands as pending, and a publisher's RetryAsync delivers it, after which a LOGSQL
 * row on the log server holds the operation. Write encodes a one-area floor document. The
 * refused-save theory shows how the expected revision and the origin guard a save.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using OblaRo.Core;
using OblaRo.ProductEdge.Testing;

namespace OblaRo.ProductEdge.Tests;

/// <summary>
/// Restaurant floor and QR setups on their own POS and LOGSERVER databases (the stores require
/// exactly one SETUP row), reached through a saved profile and PELRAVEL.DAT as on a primary node.
/// </summary>
public sealed class RestaurantConfigurationTests(RestaurantDatabases files) : IClassFixture<RestaurantDatabases>, IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own organization, store
    /// and area ids while sharing the fixture's databases.
    /// </summary>
    private readonly string org = Guid.NewGuid().ToString("D"), store = Guid.NewGuid().ToString("D");
    private readonly string area = Guid.NewGuid().ToString("D");
    private EdgeDatabase database = null!;
    private RestaurantConfigurationOrigin origin = null!;
    private FirebirdRestaurantConfigurationConnections connections = null!;

    public async Task InitializeAsync()
    {
        // Clears earlier operations and blanks the revisions on SETUP row 1 and station 3, so each
        // test starts with no saved floor or QR setup even though the databases are shared.
        foreach (var reset in new[] { "DELETE FROM GP_REST_CONFIG_OPS", "DELETE FROM GP_QR_CONFIG_OPS", "UPDATE OR INSERT INTO SETUP (ID, RESTCFG_REV) VALUES (1, '')",
            "UPDATE OR INSERT INTO STATION (ID, QR_ENABLED, QR_REV) VALUES (3, 0, '')" })
            await RestaurantDatabases.ScalarAsync(files.Main, reset);
        var options = TestStore.Options();
        database = new EdgeDatabase(options);
        await database.InitializeAsync();
        await database.SaveSystemNodeConfigurationAsync(new("EDGE-T5", "primary", false), org, store);
        // The PELRAVEL.DAT text names both databases, DB for the POS database and LOGSERVER for
        // the log database.
        var profiles = await ProfilesAsync(options, org, store, $"DB=127.0.0.1:{files.Main}\nLOGSERVER=127.0.0.1:{files.Log}\n");
        origin = new RestaurantConfigurationOrigin(database, profiles, new LegacyPelravelDatParser());
        connections = new FirebirdRestaurantConfigurationConnections(profiles, new LegacyPelravelDatParser(), origin, options);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task FirstFloorIsSavedAndDeliveredToTheLogServer()
    {
        var storage = new FirebirdRestaurantConfigurationStore(connections);
        var service = new RestaurantConfigurationService(storage, origin);
        // One FirebirdRestaurantConfigurationStore fills several of the publisher's and delivery's
        // parameters.
        var publisher = new RestaurantConfigurationPublisher(storage, storage, origin,
            new FirebirdRestaurantConfigurationDelivery(storage, storage, origin, connections), new RestaurantConfigurationDiagnostics(database));
        var source = await origin.ReadAsync(org, store, default);
        var operation = Guid.NewGuid().ToString("D");

        // The first save passes an empty expected revision and stays pending until published.
        var saved = await service.CreateAsync(org, store, source, Write(operation, "", "Patio"), default);
        Assert.Equal("pending", saved.Receipt.State);
        // RetryAsync gets the same source and operation id as the save it delivers.
        var delivered = await publisher.RetryAsync(org, store, source, operation, default);

        Assert.Equal("published", delivered.State);
        var current = await service.ReadAsync(org, store, default);
        Assert.Equal(operation, current.Configuration.Revision);
        Assert.True(current.Receipt.LogServerPublished);
        // The log server XML carries the operation id upper-cased.
        Assert.Contains($"<RESTCFG_OP>{operation.ToUpperInvariant()}</RESTCFG_OP>",
            await RestaurantDatabases.ScalarAsync(files.Log, "SELECT XML FROM LOGSQL WHERE ID=@value AND SOURCE='SETUP'", delivered.LogServerId));
    }

    /// <summary>
    /// After saving first and then second: "stale" expects first, "" expects no baseline though one
    /// exists, and "origin" sends a different origin with the current revision.
    /// </summary>
    [Theory]
    [InlineData("stale", "restaurant_revision_conflict")]
    [InlineData("", "verified_restaurant_baseline_required")]
    [InlineData("origin", "restaurant_origin_changed")]
    public async Task SaveOverAReplacedRevisionOrOriginIsRefused(string expected, string code)
    {
        var service = new RestaurantConfigurationService(new FirebirdRestaurantConfigurationStore(connections), origin);
        var source = await origin.ReadAsync(org, store, default);
        string first = Guid.NewGuid().ToString("D"), second = Guid.NewGuid().ToString("D");
        await service.CreateAsync(org, store, source, Write(first, "", "Patio"), default);
        await service.SaveAsync(org, store, source, Write(second, first, "Terrace"), default);

        var error = await Assert.ThrowsAsync<RestaurantConfigurationException>(() => service.SaveAsync(org, store,
            expected == "origin" ? new string('0', 64) : source, Write(Guid.NewGuid().ToString("D"), expected == "stale" ? first : expected == "" ? "" : second, "Bar"), default));

        Assert.Equal((code, 409), (error.Code, error.Status));
        // A refused save leaves the second revision current.
        Assert.Equal(second, (await service.ReadAsync(org, store, default)).Configuration.Revision);
    }

    [Fact]
    public async Task QrConfigurationIsSavedAndPublishedToTheStation()
    {
        string market = Guid.NewGuid().ToString("D"), requestId = Guid.NewGuid().ToString("D"), operation = Guid.NewGuid().ToString("D");
        var retained = new RestaurantQrStationRequest(1, requestId, new('a', 64), new('b', 64), new('c', 64), 3, null, market, Guid.NewGuid().ToString("D"), "");
        // The fingerprint is computed from the retained request and set on it before encoding. The
        // hex goes into station 3's QR_REQUEST_HEX, and the hash is what the save quotes.
        var (requestHex, requestHash) = RestaurantQrContract.Encode(retained with { KeyFingerprint = RestaurantQrStationProvisioning.RetainedFingerprint(retained) });
        await RestaurantDatabases.ScalarAsync(files.Main, "UPDATE STATION SET QR_REQUEST_HEX=@value WHERE ID=3", requestHex);
        var storage = new FirebirdRestaurantQrStore(connections);
        var options = TestStore.Options();
        var service = new RestaurantQrService(storage, origin, new MarketRegistry(org, store, market),
            new RestaurantQrPrivateJobs(new EphemeralDataProtectionProvider(), options));
        var publisher = new RestaurantQrPublisher(storage, origin, connections, new RestaurantConfigurationDiagnostics(database));
        var source = await origin.ReadAsync(org, store, default);

        // The save names station 3 with the request id and hash that were stored on the station
        // row.
        var saved = await service.SaveAsync(org, store, source, new(operation, 3, requestId, requestHash, "", "Test Store"), default);
        Assert.Equal("pending", saved.Receipt.State);
        var published = await publisher.RetryAsync(org, store, source, operation, default);

        Assert.Equal("published", published.State);
        Assert.Equal("published", (await service.ReadAsync(org, store, default)).Stations.Single().State);
        // The station XML names the operation upper-cased and a WHERE clause for station 3.
        Assert.Contains($"<QR_OPERATION>{operation.ToUpperInvariant()}</QR_OPERATION><WHERE>WHERE ID=3</WHERE>",
            await RestaurantDatabases.ScalarAsync(files.Log, "SELECT XML FROM LOGSQL WHERE ID=@value AND SOURCE='STATION'", published.LogServerId));
    }

    /// <summary>The Market association as the bridge grants it; the registration is confirmed locally.</summary>
    private sealed class MarketRegistry(string org, string store, string market) : IRestaurantQrRegistry
    {
        /// <summary>
        /// Grants an active association with the given market, valid for one hour, whose origin
        /// view names this test's organization and store.
        /// </summary>
        public Task<NmiBridgeGrant> GrantAsync(string o, string s, CancellationToken ct) => Task.FromResult(new NmiBridgeGrant(
            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), market, "active", DateTimeOffset.UtcNow.AddHours(1),
            new NmiBridgeOriginView(1, org, store, Guid.NewGuid().ToString("D"), new('d', 64), 1, "", "SANDBOX", "", "")));
        /// <summary>
        /// Confirmation does nothing here, so saving and publishing make no further registry call.
        /// </summary>
        public Task ConfirmAsync(string o, string s, RestaurantQrStationDelivery original, string registerHex, string registerHash, CancellationToken ct) => Task.CompletedTask;
    }

    private RestaurantConfigurationWrite Write(string operation, string expected, string name)
    {
        // The document has one area with the given name, and a map entry keyed by that area holds
        // 800; the document's operation field is set to the operation id.
        var document = new RestaurantCentralDocument(1, org, store, operation, 0, [new(area, name, false)], [],
            new(new() { [area] = new(800, [], []) }));
        // Encode returns the hex document and its hash, which the write carries along with the
        // operation and the expected revision.
        var (hex, hash) = RestaurantCentralConfiguration.Encode(document);
        return new(operation, expected, hex, hash);
    }

    /// <summary>The protected Firebird profile of one store, located by the PELRAVEL.DAT it names.</summary>
    internal static async Task<FirebirdConnectionProfileStore> ProfilesAsync(IOptions<EdgeOptions> options, string org, string store, string pelravel)
    {
        // The data protection keys are ephemeral, held in memory, so the saved profile can be read
        // back only through this provider.
        var profiles = new FirebirdConnectionProfileStore(new EphemeralDataProtectionProvider(), new LegacyFirebirdPathResolver(), options);
        await profiles.SaveAsync(org, store, new("server", TestStore.MainDatabase, "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        // PELRAVEL.DAT is written into the data directory, and its full path is recorded in
        // protected/firebird/pelravel-dat.path.
        var file = Path.Combine(options.Value.DataDirectory, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(file, pelravel);
        await File.WriteAllTextAsync(Path.Combine(options.Value.DataDirectory, "protected", "firebird", "pelravel-dat.path"), file);
        return profiles;
    }

}

/// <summary>Fresh POS and LOGSERVER databases from the shipped schema, dropped after the class.</summary>
public sealed class RestaurantDatabases : IAsyncLifetime
{
    /// <summary>
    /// Each file name carries a new GUID, so every fixture gets its own databases in the Firebird
    /// directory.
    /// </summary>
    public string Main { get; } = Path.Combine(TestStore.FirebirdDirectory, $"REST-{Guid.NewGuid():N}.FDB");
    public string Log { get; } = Path.Combine(TestStore.FirebirdDirectory, $"RESTLOG-{Guid.NewGuid():N}.FDB");

    public async Task InitializeAsync()
    {
        // The POS database is built from main.sql followed by main-restaurant.sql, and the log
        // database from logserver.sql.
        await SchemaDatabase.CreateAsync(Main, "main.sql", "main-restaurant.sql");
        await SchemaDatabase.CreateAsync(Log, "logserver.sql");
    }

    public async Task DisposeAsync()
    {
        // Pools are cleared first because a pooled open connection would keep the database in use
        // and the drop would fail.
        FbConnection.ClearAllPools();
        foreach (var file in new[] { Main, Log }) await FbConnection.DropDatabaseAsync(Connection(file));
    }

    private static string Connection(string file) => SchemaDatabase.Connection(file);

    /// <summary>The first column of the first row; @value in sql takes value.</summary>
    internal static async Task<string> ScalarAsync(string file, string sql, object? value = null)
    {
        await using var connection = new FbConnection(Connection(file));
        await connection.OpenAsync();
        await using var command = new FbCommand(sql, connection);
        // The parameter is added only when a value is given, so SQL without @value runs as
        // written.
        if (value is not null) command.Parameters.AddWithValue("@value", value);
        // A null result becomes an empty string.
        return Convert.ToString(await command.ExecuteScalarAsync()) ?? "";
    }
}
