/*
 * Reads, validates, writes and deletes scale configuration rows in a Firebird CASSETUP table for
 * one organization and store, and checks whether a scale's IPv4 address and TCP port accept a
 * connection. Each database call resolves a connection profile, opens its own connection and
 * transaction, and passes the table name and column list to a schema call before it touches rows.
 * Every row that is read gets a SHA-256 checksum of its values. Updates and deletes must present
 * the checksum the caller last saw, so a row changed in between is rejected. Writes go through a
 * single-slot semaphore that is held for the whole connect, write, verify and commit sequence.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// Outcome of a TCP reachability probe. Ip echoes the parsed address in canonical form rather than
/// the raw input, and Message is the user-facing text for success, timeout or failure.
/// </summary>
public sealed record CasConnectionTestResult(bool Connected, string Ip, int TcpPort, string Message);

/// <summary>
/// One CASSETUP row as exchanged with callers. Checksum is filled only when a row is read back from
/// the database; ExpectedChecksum carries the checksum the caller got earlier and is required for
/// update and delete.
/// </summary>
public sealed record FirebirdCasSetupDocument
{
    /// <summary>
    /// Null means a new record whose code is allocated on save; a value means an update of that
    /// existing code, which must lie in 1..32767.
    /// </summary>
    public int? Id { get; init; }

    public string Description { get; init; } = "";

    public string Model { get; init; } = "CL5500";

    public string Ip { get; init; } = "";

    public int TcpPort { get; init; } = 20304;

    public int Department { get; init; } = 1;

    /// <summary>
    /// UnitWeight and PackedDate are nullable so that a NULL column round-trips; on save a null is
    /// written as DBNull through a SMALLINT parameter.
    /// </summary>
    public int? UnitWeight { get; init; } = 0;

    public int SellByDate { get; init; }

    public int SellByTime { get; init; }

    public int? PackedDate { get; init; } = 0;

    public string Checksum { get; init; } = "";

    public string ExpectedChecksum { get; init; } = "";
}

public sealed partial class FirebirdCasSetupService
{
    /// <summary>
    /// Column list shared by both SELECT statements and the schema call. ReadRecord reads by name,
    /// so reordering does not change parsing, but adding a column needs a matching field, read and
    /// write parameter.
    /// </summary>
    private static readonly string[] Columns =
    [
        "ID", "DESCRIP", "MODEL", "IP", "TCPPORT", "DPTO", "UNITWEIGHT", "SELLBYDATE",
        "SELLBYTIME", "PACKEDDATE"
    ];

    private FirebirdConnectionProfileStore _profiles;
    private Microsoft.Extensions.Options.IOptions<EdgeOptions> _options;
    /// <summary>
    /// Single-permit lock, so only one save or delete on this instance runs at a time; reads and
    /// connection tests do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FirebirdCasSetupService(FirebirdConnectionProfileStore profiles, Microsoft.Extensions.Options.IOptions<EdgeOptions> options) { _profiles = profiles; _options = options; }

    public static async Task<CasConnectionTestResult> TestConnectionAsync(CasConnectionTestRequest input, CancellationToken ct = default)
    {
        // Only IPv4 is accepted: an IPv6 literal parses but fails the address-family check. A null
        // Ip stays null through ?., and TryParse then returns false.
        if (!System.Net.IPAddress.TryParse(input.Ip?.Trim(), out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            throw new InvalidOperationException("Enter a valid IPv4 address before testing.");
        if (input.TcpPort is < 1 or > 65535)
            throw new InvalidOperationException("Enter a valid TCP port before testing.");
        // Fails fast if the caller has already cancelled, before any socket is created.
        ct.ThrowIfCancellationRequested();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5)); // bound the pool-blocking connect to 5 s
        using var client = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
        try
        {
            await client.ConnectAsync(address, input.TcpPort, timeout.Token);
            return new CasConnectionTestResult(true, address.ToString(), input.TcpPort,
                "TCP connection successful. The port is reachable from Product Edge. No products were sent.");
        }
        // OperationCanceledException when the 5 s timeout fires.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The exception filter separates the local 5 s timeout from caller cancellation; if ct
            // itself was cancelled, the exception propagates instead of being reported as a
            // timeout.
            return new CasConnectionTestResult(false, address.ToString(), input.TcpPort,
                "Connection timed out after 5 seconds. Check the scale, IP address, port and network.");
        }
        catch (SocketException)
        {
            // Refused or unreachable connections surface as SocketException and are reported as a
            // failed result; other exceptions propagate.
            return new CasConnectionTestResult(false, address.ToString(), input.TcpPort,
                "Could not connect. Check that the scale is on and the IP address and TCP port are correct.");
        }
    }

    /// <summary>
    /// Returns all rows ordered by ID inside a read-only snapshot transaction, with the schema call
    /// made in that same transaction before the SELECT.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdCasSetupDocument>> ReadAsync(string organizationId, string storeId, CancellationToken ct = default)
    {
        var profile = await _profiles.RequireAsync(organizationId, storeId, ct);
        await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options.Value).ConnectionString);
        await connection.OpenAsync(ct);
        await using var transaction = await BeginAsync(connection, false, ct);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "CASSETUP", Columns, ct);
        var command = new FbCommand($"SELECT {string.Join(',', Columns)} FROM CASSETUP ORDER BY ID", connection, transaction) { CommandTimeout = 15 };
        await using (command)
        {
            var records = new List<FirebirdCasSetupDocument>();
            var reader = await command.ExecuteReaderAsync(ct);
            // Rows are materialized into the list before the reader closes, so callers get
            // detached records whose checksums are already computed.
            await using (reader) while (await reader.ReadAsync(ct)) records.Add(ReadRecord(reader));
            await transaction.CommitAsync(ct);
            return records;
        }
    }

    /// <summary>
    /// Inserts when input.Id is null and updates otherwise, all in one write transaction, and
    /// returns the row as re-read from the database with a fresh checksum.
    /// </summary>
    public async Task<FirebirdCasSetupDocument> SaveAsync(string organizationId, string storeId, FirebirdCasSetupDocument input, CancellationToken ct = default)
    {
        // Validation runs before the gate is taken, so bad input never waits for or holds the
        // lock.
        var value = Normalize(input);
        await _gate.WaitAsync(ct);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, ct);
            await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options.Value).ConnectionString);
            await connection.OpenAsync(ct);
            await using var transaction = await BeginAsync(connection, true, ct);
            await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "CASSETUP", Columns, ct);
            // For an insert the code comes from NextIdAsync inside the same transaction, and the
            // range check applies to given and allocated codes alike. For example, Id 40000 is
            // rejected before the row is read or written.
            var id = value.Id ?? await FirebirdCustomerSql.NextIdAsync(connection, transaction, "CASSETUP", ct);
            if (id is < 1 or > 32767)
                throw new InvalidOperationException("The CAS code must be between 1 and 32767.");
            // An update requires the row to exist with a checksum equal to ExpectedChecksum. An
            // insert requires the allocated code to be free and throws if a row already holds it.
            var current = await ReadOneAsync(connection, transaction, id, ct);
            if (value.Id is not null) RequireCurrent(current, value.ExpectedChecksum);
            else if (current is not null) throw new InvalidOperationException("The assigned CAS code already exists. Refresh and try again.");
            var verb = value.Id is null ? "INSERT INTO CASSETUP (ID,DESCRIP,MODEL,IP,TCPPORT,DPTO,UNITWEIGHT,SELLBYDATE,SELLBYTIME,PACKEDDATE) VALUES (@id,@description,@model,@ip,@port,@department,@unit,@date,@time,@packed)" : "UPDATE CASSETUP SET DESCRIP=@description,MODEL=@model,IP=@ip,TCPPORT=@port,DPTO=@department,UNITWEIGHT=@unit,SELLBYDATE=@date,SELLBYTIME=@time,PACKEDDATE=@packed WHERE ID=@id";
            var command = new FbCommand(verb, connection, transaction) { CommandTimeout = 15 };
            await using (command)
            {
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@description", value.Description);
                command.Parameters.AddWithValue("@model", value.Model);
                command.Parameters.AddWithValue("@ip", value.Ip);
                command.Parameters.AddWithValue("@port", value.TcpPort);
                command.Parameters.AddWithValue("@department", value.Department);
                // Typed SmallInt parameters let a null go in as DBNull, whose type AddWithValue
                // could not infer.
                command.Parameters.Add("@unit", FbDbType.SmallInt).Value = value.UnitWeight ?? (object)DBNull.Value;
                command.Parameters.AddWithValue("@date", value.SellByDate);
                command.Parameters.AddWithValue("@time", value.SellByTime);
                command.Parameters.Add("@packed", FbDbType.SmallInt).Value = value.PackedDate ?? (object)DBNull.Value;
                // Any count other than one, such as zero when the row vanished, throws before
                // commit, so disposing the uncommitted transaction discards the write.
                if (await command.ExecuteNonQueryAsync(ct) != 1)
                    throw new InvalidOperationException("Firebird did not save exactly one CAS record.");
            }
            // Re-reading in the same transaction returns the stored values and their checksum,
            // which the caller needs for its next update or delete.
            var saved = await ReadOneAsync(connection, transaction, id, ct) ?? throw new InvalidOperationException("The saved CAS record could not be verified.");
            await transaction.CommitAsync(ct);
            return saved;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes a row only while it still exists and matches expectedChecksum; the code range is
    /// checked before the gate is taken.
    /// </summary>
    public async Task DeleteAsync(string organizationId, string storeId, int id, string expectedChecksum, CancellationToken ct = default)
    {
        if (id is < 1 or > 32767)
            throw new InvalidOperationException("Select a valid CAS record.");
        await _gate.WaitAsync(ct);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, ct);
            await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options.Value).ConnectionString);
            await connection.OpenAsync(ct);
            await using var transaction = await BeginAsync(connection, true, ct);
            // The check and the delete share one write transaction, so the checksum comparison and
            // the removal see the same snapshot.
            RequireCurrent(await ReadOneAsync(connection, transaction, id, ct), expectedChecksum);
            await FirebirdCustomerSql.DeleteAsync(connection, transaction, "CASSETUP", id, ct);
            await transaction.CommitAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Serializes the record with both checksum fields blanked, so the hash depends only on the row
    /// values. A change to any column value, or to the record's serialized properties, changes the
    /// uppercase hex result.
    /// </summary>
    internal static string ComputeChecksum(FirebirdCasSetupDocument value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value with { Checksum = "", ExpectedChecksum = "" }))));

    /// <summary>
    /// Trims the text fields and checks each value against its CASSETUP column before any write;
    /// the address is stored in its canonical IPv4 form.
    /// </summary>
    private static FirebirdCasSetupDocument Normalize(FirebirdCasSetupDocument input)
    {
        // Example: "  Scale 1 " becomes "Scale 1". Null or whitespace-only text becomes empty and
        // fails the length check.
        var description = input.Description?.Trim() ?? "";
        if (description.Length is < 1 or > 100) throw new InvalidOperationException("Enter a CAS description of up to 100 characters.");
        var model = input.Model?.Trim() ?? "";
        if (model.Length is < 1 or > 100) throw new InvalidOperationException("Enter the CAS scale model.");
        if (!System.Net.IPAddress.TryParse(input.Ip?.Trim(), out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("Enter a valid IPv4 address.");
        if (input.TcpPort is < 1 or > 65535) throw new InvalidOperationException("Enter a valid TCP port.");
        if (input.Department < 1) throw new InvalidOperationException("Enter the CAS department.");
        return input with { Description = description, Model = model, Ip = address.ToString(), Checksum = "", ExpectedChecksum = input.ExpectedChecksum?.Trim() ?? "" };
    }

    /// <summary>
    /// Throws when the row is gone, or when the supplied checksum is blank or differs. The
    /// comparison is ordinal, so a lower-case hex string never matches the uppercase value from
    /// ComputeChecksum.
    /// </summary>
    internal static void RequireCurrent(FirebirdCasSetupDocument? current, string checksum)
    {
        if (current is null) throw new InvalidOperationException("The CAS record no longer exists. Refresh the list.");
        if (string.IsNullOrWhiteSpace(checksum) || !string.Equals(current.Checksum, checksum.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("The CAS record changed. Reopen it before continuing.");
    }

    /// <summary>
    /// Concurrency gives a snapshot view, and NoWait makes lock conflicts raise an error
    /// immediately instead of blocking; reads use a read-only transaction.
    /// </summary>
    private static async Task<FbTransaction> BeginAsync(FbConnection connection, bool write, CancellationToken ct) => await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = (write ? FbTransactionBehavior.Write : FbTransactionBehavior.Read) | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait }, ct);

    /// <summary>
    /// Returns null when no row has the code, and throws if a second row shares it, because an
    /// update or delete by ID would then touch more than one record.
    /// </summary>
    private static async Task<FirebirdCasSetupDocument?> ReadOneAsync(FbConnection connection, FbTransaction transaction, int id, CancellationToken ct)
    {
        var command = new FbCommand($"SELECT {string.Join(',', Columns)} FROM CASSETUP WHERE ID=@id", connection, transaction) { CommandTimeout = 15 };
        await using (command)
        {
            command.Parameters.AddWithValue("@id", id);
            var reader = await command.ExecuteReaderAsync(ct);
            await using (reader)
            {
                if (!await reader.ReadAsync(ct)) return null;
                var value = ReadRecord(reader);
                if (await reader.ReadAsync(ct)) throw new InvalidOperationException("Duplicate CAS codes exist. The record cannot be changed.");
                return value;
            }
        }
    }

    private static FirebirdCasSetupDocument ReadRecord(System.Data.Common.DbDataReader r)
    {
        // Number converts whatever integer type the column yields to int; Optional turns DBNull
        // into null for the two nullable columns.
        int Number(string key) => Convert.ToInt32(r[key]);
        int? Optional(string key) => r.IsDBNull(r.GetOrdinal(key)) ? null : Number(key);
        var value = new FirebirdCasSetupDocument { Id = Number("ID"), Description = FirebirdCustomerSql.Text(r, "DESCRIP"), Model = FirebirdCustomerSql.Text(r, "MODEL"), Ip = FirebirdCustomerSql.Text(r, "IP"), TcpPort = Number("TCPPORT"), Department = Number("DPTO"), UnitWeight = Optional("UNITWEIGHT"), SellByDate = Number("SELLBYDATE"), SellByTime = Number("SELLBYTIME"), PackedDate = Optional("PACKEDDATE") };
        // The checksum is computed from the freshly read values, so two reads of an unchanged row
        // give the same string.
        return value with { Checksum = ComputeChecksum(value) };
    }

}
