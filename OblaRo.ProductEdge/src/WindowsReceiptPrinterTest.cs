/*
 * Runs a one-at-a-time raw receipt test to a Windows print queue and keeps every state of it
 * durably in SQLite, keyed by organization, store and operation GUIDs. SubmitAsync validates
 * input, returns any existing record for the same printer, takes a non-blocking gate, stores a
 * "sending" record with the receipt bytes already built, and starts SendAsync on the thread pool,
 * waiting up to ten seconds for it. SendAsync prints, records submitted, not_sent or review with a
 * compare-and-swap update, and then releases the gate and the active key. ReadAsync turns a
 * "sending" record that has no active worker in this instance into "review". Each saved state
 * writes a sync_log row in the same transaction.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record WindowsReceiptTestRequest(string OperationId, string? PrinterName);

/// <summary>
/// State is sending, submitted, not_sent or review; Message says what is known about physical output.
/// </summary>
public sealed record WindowsReceiptTestResult(string OperationId, string PrinterName, string State, string Message, DateTimeOffset UpdatedAt);

public sealed class WindowsReceiptPrinterTest(IOptions<EdgeOptions> options,
    IWindowsReceiptSpooler spooler)
{
    /// <summary>
    /// Keeps the Base64 receipt bytes next to the result, so the bytes sent are the ones stored
    /// before sending. The whole record is serialized to compare it on update.
    /// </summary>
    private sealed record SavedTest(WindowsReceiptTestResult Result, string ContentBase64);

    /// <summary>
    /// One shared options instance is used for every write and for the compare value, so that the
    /// serialized strings match exactly.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly IOptions<EdgeOptions> options = options;
    readonly IWindowsReceiptSpooler spooler = spooler;
    /// <summary>
    /// Allows one test per instance. It is taken with a zero wait, so a second submit fails at once
    /// instead of queuing.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Holds the keys whose worker is running in this instance; the byte value is ignored.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> active = new();

    static string Key(string organizationId, string storeId, string operationId)
    {
        // Only the operation GUID must be non-empty. Formatting with "D" normalizes input, so
        // "{ABC...}" and "abc..." map to the same lowercase key.
        if (!Guid.TryParse(organizationId, out var organization) ||
            !Guid.TryParse(storeId, out var store) ||
            !Guid.TryParse(operationId, out var operation) ||
            operation == Guid.Empty)
            throw new ArgumentException("A valid store and original print operation ID are required.");
        return $"windows-receipt-test:{organization:D}:{store:D}:{operation:D}";
    }

    async Task<SqliteConnection> OpenAsync()
    {
        // ReadWrite mode does not create the file, so product-edge.db and its tables must already
        // exist.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(options.Value.DataDirectory, "product-edge.db"),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ToString());
        try
        {
            await connection.OpenAsync();
            await using var busy = connection.CreateCommand();
            // Waits up to 5000 ms on a locked database instead of failing, and syncs fully on
            // commit.
            busy.CommandText = "PRAGMA busy_timeout=5000; PRAGMA synchronous=FULL;";
            await busy.ExecuteNonQueryAsync();
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    async Task<SavedTest?> ReadSavedAsync(string key)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key=$key";
        command.Parameters.AddWithValue("$key", key);
        // No row gives null. A stored JSON null throws instead of being treated as "no test".
        return await command.ExecuteScalarAsync() is string saved
            ? JsonSerializer.Deserialize<SavedTest>(saved, Json)
              ?? throw new IOException("Saved print identity is unreadable; nothing resent.")
            : null;
    }

    async Task<bool> SaveAsync(string key, SavedTest value, SavedTest? previous = null)
    {
        await using var connection = await OpenAsync();
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // With no previous value, INSERT OR IGNORE affects 0 rows when the key exists. Otherwise
        // UPDATE matches only if the stored string still equals the serialized previous value, so
        // a concurrent change also yields 0 rows.
        command.CommandText = previous is null
            ? "INSERT OR IGNORE INTO edge_state(key,value) VALUES($key,$value)"
            : "UPDATE edge_state SET value=$value WHERE key=$key AND value=$previous";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(value, Json));
        if (previous is not null)
        command.Parameters.AddWithValue("$previous", JsonSerializer.Serialize(previous, Json));
        // Returns false before the log insert; the transaction is disposed uncommitted, so no log
        // row is written.
        if (await command.ExecuteNonQueryAsync() != 1)
            return false;
        await using var log = connection.CreateCommand();
        log.Transaction = transaction;
        log.CommandText = "INSERT INTO sync_log(timestamp_utc,level,phase,message,operation_id) "
            + "VALUES($time,$level,'WindowsReceiptPrinter',$message,$id)";
        log.Parameters.AddWithValue("$time", value.Result.UpdatedAt.ToString("O"));
        // review and not_sent are logged as Warning; sending and submitted are logged as
        // Information.
        log.Parameters.AddWithValue("$level", value.Result.State is "review" or "not_sent" ? "Warning" : "Information");
        log.Parameters.AddWithValue("$message", $"{key}; Queue={value.Result.PrinterName}; Outcome={value.Result.State}; {value.Result.Message}");
        log.Parameters.AddWithValue("$id", value.Result.OperationId);
        await log.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
        return true;
    }

    public async Task<WindowsReceiptTestResult?> ReadAsync(string organizationId, string storeId, string operationId)
    {
        var key = Key(organizationId, storeId, operationId);
        var saved = await ReadSavedAsync(key);
        if (saved is null)
            return null;
        // A "sending" record without an active key means no worker in this instance owns it, for
        // example after a restart.
        if (saved.Result.State == "sending" && !active.ContainsKey(key))
        {
            var recovered = saved with { Result = saved.Result with
            {
                State = "review",
                UpdatedAt = DateTimeOffset.UtcNow,
                Message = "The service was interrupted. Check the physical receipt and Windows queue; nothing resent."
            }};
            // If the compare-and-swap loses, the winner's stored result is reread and returned.
            return await SaveAsync(key, recovered, saved)
                ? recovered.Result
                : (await ReadSavedAsync(key))?.Result;
        }
        return saved.Result;
    }

    public async Task<WindowsReceiptTestResult> SubmitAsync(string organizationId, string storeId,
        WindowsReceiptTestRequest input, CancellationToken ct = default)
    {
        var key = Key(organizationId, storeId, input.OperationId);
        var name = input.PrinterName?.Trim() ?? "";
        // The name is trimmed before the checks: "  " becomes "" and fails, and 41 visible
        // characters fail.
        if (name.Length is < 1 or > 40 || name.Any(char.IsControl))
            throw new ArgumentException("Choose the exact installed Windows receipt printer (maximum 40 characters).");
        if (BluetoothPrinterTarget.IsAlias(name))
            throw new ArgumentException("This test uses a Windows print queue, not a BT: device. Test the paired Bluetooth target in a supported OblaRo station.");
        // ReadAsync may first convert a stale "sending" record to review; SameTarget then returns
        // it or throws.
        if (await ReadAsync(organizationId, storeId, input.OperationId) is { } existing)
            return SameTarget(existing, name);
        if (!await gate.WaitAsync(0, ct))
            throw new InvalidOperationException("A receipt test is already running. Check its original result before starting another.");
        var ownsWorker = false;
        // Marked active before the "sending" row is saved, so a concurrent ReadAsync cannot
        // mistake the new record for an interrupted one.
        active.TryAdd(key, 0);
        try
        {
            var now = DateTimeOffset.UtcNow;
            var saved = new SavedTest(new WindowsReceiptTestResult(
                Guid.Parse(input.OperationId).ToString("D"), name, "sending",
                "Preparing the original test. Physical output is not confirmed.", now),
                Convert.ToBase64String(BuildReceipt(Guid.Parse(input.OperationId), now)));
            // A false result means another writer inserted this key first; its record is returned
            // through the same printer check.
            if (!await SaveAsync(key, saved))
                return SameTarget((await ReadSavedAsync(key))!.Result, name);
            var task = Task.Run(() => SendAsync(key, saved));
            // From here SendAsync owns the gate and the active key. A timeout or cancellation
            // below leaves both held until the worker finishes.
            ownsWorker = true;
            try
            {
                return await task.WaitAsync(TimeSpan.FromSeconds(10), ct);
            }
            catch (TimeoutException)
            {
                // After ten seconds the stored state, usually still "sending", is returned while
                // the worker continues.
                return (await ReadSavedAsync(key))!.Result;
            }
        }
        finally { if (!ownsWorker) { active.TryRemove(key, out var _); gate.Release(); } }
    }

    /// <summary>
    /// Ordinal comparison, so "Receipt" and "receipt" count as different printers and the call
    /// throws.
    /// </summary>
    static WindowsReceiptTestResult SameTarget(WindowsReceiptTestResult existing, string name)
        => string.Equals(existing.PrinterName, name, StringComparison.Ordinal)
            ? existing
            : throw new InvalidOperationException("This operation ID already belongs to another printer. The original target was preserved; nothing resent.");

    async Task<WindowsReceiptTestResult> SendAsync(string key, SavedTest saved)
    {
        // Set only just before PrintRaw, so failures in lookup or status checks become not_sent,
        // and any failure after it becomes review.
        var attempted = false;
        WindowsReceiptTestResult outcome;
        try
        {
            var printer = spooler.Read().FirstOrDefault(p => string.Equals(p.Name, saved.Result.PrinterName, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("The selected printer is not installed or accessible to the BackOffice Windows service. Pair it in Windows and install its driver.");
            // Any of these four reported statuses stops the test before bytes are sent.
            if (printer.Status is "Offline" or "Error" or "Paper jam" or "Out of paper")
                throw new InvalidOperationException($"Windows reports '{printer.Status}'. No test bytes were sent.");
            attempted = true;
            spooler.PrintRaw(printer.Name, Convert.FromBase64String(saved.ContentBase64), "OblaRo receipt test " + saved.Result.OperationId);
            outcome = saved.Result with
            {
                State = "submitted",
                UpdatedAt = DateTimeOffset.UtcNow,
                Message = "Test submitted to the Windows print queue. Check the physical receipt; Windows acceptance does not confirm printing."
            };
        }
        catch (Exception ex) { outcome = saved.Result with
        {
            State = attempted ? "review" : "not_sent",
            UpdatedAt = DateTimeOffset.UtcNow,
            Message = attempted
                ? $"Windows output is uncertain ({ex.GetType().Name}). Check the physical receipt and queue; nothing resent."
                : "No test bytes were sent. " + ex.Message
        }; }
        try
        {
            // Compares against the "sending" record. If the stored value changed, or the save
            // throws, the review result below is returned but not stored; once the active key is
            // removed, ReadAsync turns the stored "sending" record into review.
            if (!await SaveAsync(key, saved with { Result = outcome }, saved))
                throw new IOException("The original print outcome could not be durably recorded.");
            return outcome;
        }
        catch
        {
            return saved.Result with
            {
                State = "review",
                Message = "The final outcome could not be saved. Check the physical receipt and original operation; nothing resent.",
                UpdatedAt = DateTimeOffset.UtcNow
            };
        }
        finally { active.TryRemove(key, out var _); gate.Release(); }
    }

    /// <summary>
    /// Starts with 0x1B 0x40, the ESC/POS initialize command ESC @. It is followed by ASCII text
    /// with the UTC time and the operation ID, then trailing blank lines.
    /// </summary>
    internal static byte[] BuildReceipt(Guid operationId, DateTimeOffset now) =>
        new byte[] { 0x1B, 0x40 }.Concat(Encoding.ASCII.GetBytes(
            "OBLARO BACKOFFICE\nRECEIPT PRINTER TEST - NOT A SALE\n3nStar RPT006B / ESC-POS / 80 mm\n"
            + "Windows server -> printer\n"
            + $"{now.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC\nID: {operationId:D}\n"
            + "0123456789 ABCDEFGHIJKLMNOPQRSTUVWXYZ\nCheck this receipt before another test.\n\n\n\n")).ToArray();
}
