/*
 * After an item upsert is committed to Firebird, reads the saved row back, and when its serial is
 * 1, 2 or 3 creates a tracked job and queues it for the store's configured CAS scales. A hosted
 * background loop drains the bounded queue one job at a time. It sends the item to each scale in
 * turn through an external bridge process that takes JSON on standard input and answers with JSON
 * on standard output. Job state lives in an in-memory concurrent dictionary where both paths
 * replace whole records, and Find reads it scoped by organization and store. CAS failures never
 * undo the Firebird write; they end as completed jobs with failed or unconfirmed scale results.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Ensures Firebird is the only write that blocks item creation. CAS writes happen after the
/// transaction and are tracked independently.
/// </summary>
public sealed class CasItemTransferService(
    FirebirdConnectionProfileStore profiles,
    IOptions<EdgeOptions> options,
    FirebirdCasSetupService setup,
    ILogger<CasItemTransferService> logger) : BackgroundService
{
    /// <summary>
    /// Holds at most 256 pending jobs; AfterCommitAsync uses TryWrite, so a full queue is reported
    /// on the job instead of waiting.
    /// </summary>
    private readonly Channel<Work> _queue = Channel.CreateBounded<Work>(256);
    /// <summary>
    /// Keyed by job id; records are immutable and replaced wholesale on each change, so readers
    /// always get one consistent version.
    /// </summary>
    private readonly ConcurrentDictionary<string, CasTransferJob> _jobs = new();

    public static bool ShouldSend(string entity, string action, int serial)
        => entity == "items" && action == "upsert" && serial is 1 or 2 or 3;

    /// <summary>
    /// Returns null both for unknown ids and for jobs of another organization or store, so callers
    /// cannot tell these apart.
    /// </summary>
    public CasTransferJob? Find(string id, string organizationId, string storeId)
        => _jobs.TryGetValue(id, out var job) && job.OrganizationId == organizationId && job.StoreId == storeId ? job : null;

    public async Task<CasTransferJob?> AfterCommitAsync(ReplicaRecordWrite input, string payload)
    {
        if (input.Entity != "items" || input.Action != "upsert") return null;

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var json = JsonDocument.Parse(payload);
            // The payload serial is only an early filter: a parseable serial outside 1 to 3 (for
            // example 7) returns null before any database work, while a missing or unparseable one
            // falls through to the stored value check below.
            if (json.RootElement.TryGetProperty("serial", out var serialElement)
                && int.TryParse(serialElement.ToString(), out var submittedSerial)
                && !ShouldSend(input.Entity, input.Action, submittedSerial))
                return null;
            // A missing or non-integer code throws, which leads to the catch path's completed job
            // with no scales.
            var code = int.Parse(json.RootElement.GetProperty("code").ToString(),
                System.Globalization.CultureInfo.InvariantCulture);
            // The 20-second timeout covers the profile lookup, connection, query and scale setup
            // read together.
            var profile = await profiles.RequireAsync(input.OrganizationId, input.StoreId, timeout.Token);
            await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
            await connection.OpenAsync(timeout.Token);
            await using var command = new FbCommand("SELECT BARCODE,DESCRIP,SERIAL,PRICE1 FROM ITEMS WHERE ID=@id", connection);
            command.CommandTimeout = 10;
            command.Parameters.AddWithValue("@id", code);
            await using var reader = await command.ExecuteReaderAsync(timeout.Token);
            if (!await reader.ReadAsync(timeout.Token))
                throw new InvalidOperationException("The committed item could not be read for CAS.");
            // A NULL serial becomes 0, which ShouldSend rejects, so no job is created.
            var serial = reader["SERIAL"] is DBNull ? 0 : Convert.ToInt32(reader["SERIAL"]);
            if (!ShouldSend(input.Entity, input.Action, serial)) return null;
            var item = new CasCommittedItem(Convert.ToString(reader["BARCODE"])!.Trim(),
                Convert.ToString(reader["DESCRIP"])!.Trim(), serial, Convert.ToDecimal(reader["PRICE1"]));
            // Releases the reader before the scale setup read instead of at method end.
            await reader.DisposeAsync();
            var scales = await setup.ReadAsync(input.OrganizationId, input.StoreId, timeout.Token);
            // With no scales the job starts completed and nothing is queued.
            var status = scales.Count == 0 ? "completed" : "queued";
            var message = scales.Count == 0
                ? "No CAS scales are configured. The item is saved in Firebird."
                : "Updating configured scales…";
            var job = new CasTransferJob(Guid.NewGuid().ToString("N"), input.OrganizationId, input.StoreId, status,
                message, scales.Select(x => new CasScaleResult(x.Id, x.Description, x.Ip, "pending",
                    "Waiting to send.")).ToArray(), DateTime.UtcNow);
            _jobs[job.Id] = job;
            // On a full queue the stored job is replaced by a completed one with every scale
            // marked failed; the method returns whichever version is stored.
            if (scales.Count > 0 && !_queue.Writer.TryWrite(new Work(job, item, scales)))
                _jobs[job.Id] = job with { Status = "completed", Message = "CAS queue is full. No transmission was started; the item remains saved.", Scales = job.Scales.Select(x => x with { Status = "failed", Message = "Not sent: queue full."}).ToArray() };
            return _jobs[job.Id];
        }
        catch (Exception ex)
        {
            // Any failure, including the timeout, still yields a completed job with an empty scale
            // list, so the caller gets an id to report.
            logger.LogWarning(ex, "CAS preparation failed after the Firebird item was saved");
            var job = new CasTransferJob(Guid.NewGuid().ToString("N"), input.OrganizationId, input.StoreId,
                "completed", "The item is saved in Firebird, but CAS transmission could not be prepared. Check CAS configuration and the server log.", [],
                DateTime.UtcNow);
            _jobs[job.Id] = job;
            return job;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var work in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            // Each update builds from this running copy, so the queue-time message stays until the
            // final update; results and work.Scales share the same order because both come from
            // the same scale list.
            var job = work.Job with { Status = "running" };
            var results = job.Scales.ToArray();
            for (var i = 0; i < work.Scales.Count; i++)
            {
                results[i] = results[i] with { Status = "sending", Message = "Sending item and waiting for CAS acknowledgment…" };
                _jobs[job.Id] = job with { Scales = results.ToArray() };
                // Scales are sent strictly one after another; shutdown cancellation inside
                // SendAsync is caught there and reported as unconfirmed.
                var outcome = await SendAsync(work.Item, work.Scales[i], stoppingToken);
                results[i] = results[i] with { Status = outcome.status, Message = outcome.message };
                _jobs[job.Id] = job with { Scales = results.ToArray() };
            }
            // Status is completed regardless of outcome; only the message depends on every scale
            // being confirmed.
            _jobs[job.Id] = job with { Status="completed", Message = results.All(x => x.Status=="confirmed") ? "All configured scales acknowledged the item." : "Transmission finished. Review each scale below. The item remains saved in Firebird.", Scales=results };
            // Prunes completed jobs created over two hours ago, but only when a job finishes, so
            // nothing is pruned while the queue stays idle.
            foreach (var expired in _jobs.Values.Where(x => x.Status=="completed" && x.CreatedUtc < DateTime.UtcNow.AddHours(-2)))
                _jobs.TryRemove(expired.Id, out _);
        }
    }

    private static async Task<(string status,string message)> SendAsync(CasCommittedItem item, FirebirdCasSetupDocument scale, CancellationToken ct)
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "cas");
        if (!File.Exists(Path.Combine(directory, "OblaRo.CasBridge.exe")))
            return ("failed", "CAS component is missing. Install the Full version. The item is saved.");
        // Where Windows is absent, the .NET Framework bridge runs under Mono.
        using var process = new Process { StartInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? Path.Combine(directory, "OblaRo.CasBridge.exe") : "mono", OperatingSystem.IsWindows() ? [] : [Path.Combine(directory, "OblaRo.CasBridge.exe")]) { WorkingDirectory = directory, UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true }};
        // Each scale gets at most 25 seconds, also ended early by service shutdown.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        operation.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
            process.Start();
            // Both output streams are read before input is written, so the bridge cannot stall on
            // a full pipe.
            var output = process.StandardOutput.ReadToEndAsync(operation.Token);
            var error = process.StandardError.ReadToEndAsync(operation.Token);
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(new
            {
                item.Barcode,
                item.Description,
                item.Serial,
                item.Price,
                scale.Model,
                scale.Ip,
                scale.TcpPort,
                scale.Department,
                UnitWeight = scale.UnitWeight.GetValueOrDefault(),
                scale.SellByDate,
                scale.SellByTime,
                PackedDate = scale.PackedDate.GetValueOrDefault()
            }).AsMemory(), operation.Token);
            // Closing input marks the end of the request for the bridge.
            process.StandardInput.Close();
            await process.WaitForExitAsync(operation.Token);
            var stdout = await output;
            await error;
            
            // A nonzero exit is reported as unconfirmed rather than failed, telling the user to
            // check the scale before retrying.
            if (process.ExitCode != 0) // Operational failure
                return ("unconfirmed", "CAS component stopped unexpectedly. Check the scale before retrying; the item is saved.");
            using var result = JsonDocument.Parse(stdout);
            // Any status other than confirmed, failed or unconfirmed becomes unconfirmed; a
            // missing Status or Message property throws into the catch.
            var status = result.RootElement.GetProperty("Status").GetString() is "confirmed" or "failed" or "unconfirmed"
                ? result.RootElement.GetProperty("Status").GetString()! : "unconfirmed";
            return (status, result.RootElement.GetProperty("Message").GetString()!); // Protocol result
        }
        catch (Exception)
        {
            // Kills the whole process tree after a timeout or error, ignoring any failure to kill.
            try { if (!process.HasExited) process.Kill(true); } catch (Exception) { }
            return ("unconfirmed", "No reliable CAS confirmation was received. Check the PLU on the scale before retrying. The item is saved.");
        }
    }
    /// <summary>
    /// Scales here carry the full setup needed for sending, while the job holds only display
    /// results in the same order.
    /// </summary>
    private sealed record Work(CasTransferJob Job, CasCommittedItem Item, IReadOnlyList<FirebirdCasSetupDocument> Scales);
}
