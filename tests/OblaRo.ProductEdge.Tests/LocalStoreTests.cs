/*
 * Covers the local SQLite store behind EdgeDatabase: schema creation and compatibility checks,
 * local employee and administrator sessions, and the outbox that queues mutations for leasing and
 * acknowledgement. ConfiguredAsync gives each test a fresh initialized store, saved as a primary
 * node of a new organization and store. SqlAsync reaches into product-edge.db directly to age
 * sessions, disable credentials or drop columns, so the tests can see how the store reacts.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge.Tests;

/// <summary>The local store: its schema, local sessions and the outbox.</summary>
public sealed class LocalStoreTests
{
    /// <summary>A fresh store initialized and configured as a primary node of a new store.</summary>
    internal static async Task<(EdgeDatabase Database, IOptions<EdgeOptions> Options, string Organization, string Store)> ConfiguredAsync(
        IOptions<EdgeOptions>? options = null, IFirebirdCategorySequenceAllocator? categories = null)
    {
        // Without given options, a fresh TestStore.Options() is used; the category allocator is
        // passed through as given, null included.
        options ??= TestStore.Options();
        var database = new EdgeDatabase(options, categorySequenceAllocator: categories);
        await database.InitializeAsync();
        var (organization, store) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        await database.SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite("Server1", "primary", true, "Store", "S1"), organization, store);
        return (database, options, organization, store);
    }

    /// <summary>Runs SQL on product-edge.db and returns the first column of the first row.</summary>
    internal static async Task<object?> SqlAsync(IOptions<EdgeOptions> options, string sql)
    {
        // Pooling is turned off so each call opens and closes its own connection to the file
        // instead of leaving a pooled one behind after the raw SQL.
        await using var connection = new SqliteConnection("Data Source=" + Path.Combine(options.Value.DataDirectory, "product-edge.db") + ";Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Every call builds the same departments upsert for record r1 with payload {"name":"Dairy"},
    /// differing only in a new GUID each time.
    /// </summary>
    private static EdgeMutation Mutation() => new("departments", "upsert", "r1", Guid.NewGuid().ToString(), """{"name":"Dairy"}""", "");

    [Fact]
    public async Task NewDatabaseGetsItsSchemaAndKeepsRowsOnRestart()
    {
        var options = TestStore.Options();
        var database = new EdgeDatabase(options);
        await database.InitializeAsync();
        // The report lists each issue as text; joining them into the assertion message shows them
        // if the fresh schema is ever judged incompatible.
        var report = await database.RefreshSchemaCompatibilityAsync();
        Assert.True(report.IsCompatible, string.Join(" ", report.Issues));
        Assert.Equal(ProductEdgeSyncContract.LocalSchemaVersion, report.LocalSchemaVersion);

        await database.EnqueueAsync(Mutation());
        // A second EdgeDatabase over the same options opens the same file, and the queued row is
        // still there to lease.
        var restarted = new EdgeDatabase(options);
        await restarted.InitializeAsync();
        Assert.Single(await restarted.LeaseBatchAsync(10));
    }

    [Fact]
    public async Task EnqueueIsRefusedUntilTheSchemaIsVerifiedAndAfterItDrifts()
    {
        var options = TestStore.Options();
        var database = new EdgeDatabase(options);
        // Before InitializeAsync has checked the schema, EnqueueAsync throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => database.EnqueueAsync(Mutation()));

        await database.InitializeAsync();
        // Dropping outbox.last_error outside the store makes the next refresh report the schema as
        // drifted, and enqueueing is then refused again.
        await SqlAsync(options, "ALTER TABLE outbox DROP COLUMN last_error;");
        var report = await database.RefreshSchemaCompatibilityAsync();
        Assert.False(report.IsCompatible);
        Assert.Contains("Column outbox.last_error is missing.", report.Issues);
        await Assert.ThrowsAsync<InvalidOperationException>(() => database.EnqueueAsync(Mutation()));
    }

    [Fact]
    public async Task EmployeeSessionIsIssuedValidatedAndRefusedOnceRevoked()
    {
        var (database, _, organization, store) = await ConfiguredAsync();
        // The validated session reports employee id 9101 as the string "9101", together with the
        // organization and store the node was configured with.
        var issued = await database.CreateFirebirdEmployeeSessionAsync(
            new FirebirdEmployeePrincipal(9101, "Ana", "manager", ["management.system_log"], true, true, false));

        var validated = await database.ValidateLocalSessionAsync(issued.AccessToken);
        Assert.NotNull(validated);
        Assert.Equal(("9101", store, organization, "Ana", "manager"), (validated.EmployeeId, validated.StoreId, validated.OrganizationId, validated.FirstName, validated.Occupation));
        Assert.Equal(["management.system_log"], validated.Permissions);

        await database.RevokeLocalSessionAsync(issued.AccessToken);
        Assert.Null(await database.ValidateLocalSessionAsync(issued.AccessToken));
    }

    /// <summary>
    /// Each case breaks one thing the session relies on: the session's expiry is set far in the
    /// past, store access is switched off in the credentials, or the store_employees record is
    /// marked inactive.
    /// </summary>
    [Theory]
    [InlineData("UPDATE local_sessions SET expires_utc='2000-01-01T00:00:00.0000000+00:00';")]
    [InlineData("UPDATE local_credentials SET store_access_enabled=0;")]
    [InlineData("UPDATE local_records SET payload_json=json_set(payload_json,'$.is_active',json('false')) WHERE entity='store_employees';")]
    public async Task ExpiredOrDisabledSessionIsRefusedAndRevoked(string change)
    {
        var (database, options, _, _) = await ConfiguredAsync();
        var issued = await database.CreateFirebirdEmployeeSessionAsync(
            new FirebirdEmployeePrincipal(9102, "Bo", "cashier", [], true, false, true));
        await SqlAsync(options, change);

        Assert.Null(await database.ValidateLocalSessionAsync(issued.AccessToken));
        // Refusal also deletes the session row, so none is left in local_sessions.
        Assert.Equal(0L, await SqlAsync(options, "SELECT COUNT(*) FROM local_sessions;"));
    }

    [Fact]
    public async Task AdministratorSessionIsValidatedAfterTheEmployeeLookupAndRefusedOnceExpired()
    {
        var (database, options, organization, store) = await ConfiguredAsync();
        await database.SaveLocalAdministratorAsync(new LocalAdministratorCredentialWrite(
            Guid.NewGuid().ToString(), organization, store, "owner9103", "correct-horse", "Ada", "Lee", "owner"));
        // A wrong password returns null instead of throwing.
        Assert.Null(await database.AuthenticateLocalAdministratorAsync(new LocalAuthRequest(store, "owner9103", "wrong-horse")));
        var issued = await database.AuthenticateLocalAdministratorAsync(new LocalAuthRequest(store, "owner9103", "correct-horse"));

        // The same ValidateLocalSessionAsync used for employee tokens resolves an administrator
        // token too.
        var validated = await database.ValidateLocalSessionAsync(issued!.AccessToken);
        Assert.Equal(("administrator", "Ada"), (validated?.Occupation, validated?.FirstName));
        Assert.Contains("management.store_setup", validated!.Permissions);

        // Administrator sessions live in their own table, local_administrator_sessions, so
        // expiring them takes a separate UPDATE from the employee case.
        await SqlAsync(options, "UPDATE local_administrator_sessions SET expires_utc='2000-01-01T00:00:00.0000000+00:00';");
        Assert.Null(await database.ValidateLocalSessionAsync(issued.AccessToken));
    }

    [Fact]
    public async Task QueuedOperationIsLeasedOnceAndRemovedByItsAcknowledgement()
    {
        var (database, options, _, _) = await ConfiguredAsync();
        var queued = await database.EnqueueAsync(Mutation());
        // The checksum is the lower-case hex SHA-256 of the payload's UTF-8 bytes, here of
        // {"name":"Dairy"}.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("""{"name":"Dairy"}"""u8)), queued.Checksum);

        var leased = Assert.Single(await database.LeaseBatchAsync(10));
        Assert.Equal((queued.Id, queued.Sequence, queued.Checksum), (leased.Id, leased.Sequence, leased.Checksum));
        // A leased row is not handed out again, so a second lease with room for ten returns
        // nothing.
        Assert.Empty(await database.LeaseBatchAsync(10));

        // The acknowledgement repeats the leased id, record id, sequence and checksum; when they
        // match, the row is deleted from the outbox.
        await database.AcknowledgeAsync([leased], [new SyncAcknowledgement(leased.Id, leased.RecordId, leased.Sequence, leased.Checksum)]);
        Assert.Equal(0L, await SqlAsync(options, "SELECT COUNT(*) FROM outbox;"));
    }

    /// <summary>
    /// Three mismatches: no acknowledgement at all, a checksum of "0", and a sequence one higher
    /// than the leased one.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "checksum")]
    [InlineData(1, "sequence")]
    public async Task MismatchedAcknowledgementKeepsTheOperation(int count, string wrong)
    {
        var (database, options, _, _) = await ConfiguredAsync();
        await database.EnqueueAsync(Mutation());
        var leased = await database.LeaseBatchAsync(10);
        var item = Assert.Single(leased);
        var ack = new SyncAcknowledgement(item.Id, item.RecordId, item.Sequence + (wrong == "sequence" ? 1 : 0), wrong == "checksum" ? "0" : item.Checksum);

        // Each mismatch throws InvalidOperationException and the row stays in the outbox.
        await Assert.ThrowsAsync<InvalidOperationException>(() => database.AcknowledgeAsync(leased, Enumerable.Repeat(ack, count).ToArray()));
        Assert.Equal(1L, await SqlAsync(options, "SELECT COUNT(*) FROM outbox;"));
    }
}
