/*
 * Tracks short-lived Bluetooth pairing handoffs in memory, keyed by a random hex ticket, and moves
 * each one through the states pending, claimed, pairing, and then verified, cancelled or review.
 * CreateAsync issues the ticket for an owner and station. ClaimAsync, AuthorizeSelectedAsync and
 * CompleteAsync must then run in that order, and each checks expiry and the current state.
 * ReadAsync lets the owner poll, and turns an expired unfinished handoff into review. One
 * semaphore serialises all access to the dictionary, and each change is logged to the database
 * before the dictionary is updated.
 */
namespace OblaRo.ProductEdge;

/// <summary>Bounded, bearer-named handoff for the desktop UI process. One pairing per station row at a time.</summary>
public sealed record BluetoothPairingResult(string OperationId, string State, string? Target, string Message);

public sealed record BluetoothPairingCompletion(string State, string? Target, int? NativeErrorCode = null);

/// <summary>The device the helper's user chose, sent to /authorize before the one pairing attempt.</summary>
public sealed record BluetoothPairingSelection(string Target);

public sealed class BluetoothPairingHandoff(EdgeDatabase database, TimeProvider? clock = null)
{
    /// <summary>
    /// Keyed by ticket; the only removal is the purge at the start of CreateAsync, so finished
    /// entries stay readable until then.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Falls back to the system clock when none is injected, so tests can pin time.
    /// </summary>
    private DateTimeOffset Now => (clock ?? TimeProvider.System).GetUtcNow();

    public async Task<object> CreateAsync(string owner, string org, string store, int stationId)
    {
        if (stationId <= 0) throw new ArgumentException("Save the station before opening local Bluetooth pairing.");
        await gate.WaitAsync();
        try
        {
            var now = Now;
            // Drops entries whose expiry passed more than 12 hours ago; an entry created at 10:00
            // expires at 10:05 and is purged only by a CreateAsync call after 22:05.
            foreach (var k in entries.Where(e => e.Value.Expires < now.AddHours(-12)).Select(e => e.Key).ToArray()) entries.Remove(k);
            // The cap counts expired but not yet purged entries too, so 32 recent handoffs block
            // new ones until they age out.
            if (entries.Count >= 32) throw new InvalidOperationException("Too many Bluetooth handoffs. Wait for earlier requests to expire.");
            // Replacing a client-held bearer must not orphan a helper URL the user may already have paired.
            if (entries.Values.Any(e => e.Owner == owner && e.StationId == stationId && e.Expires > now && e.Result.State is "pending" or "claimed" or "pairing"))
                throw new InvalidOperationException("A Bluetooth pairing request is already pending. Check that request before opening another.");
            // 32 random bytes give a 64-character lowercase hex bearer.
            var ticket = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var op = Guid.NewGuid().ToString("D");
            // The five-minute lifetime is fixed here; no later transition extends it.
            var entry = new Entry(owner, $"{org}/{store}", stationId, now.AddMinutes(5),
                new BluetoothPairingResult(op, "pending", null, "Waiting for the local desktop helper. No pairing has been confirmed."));
            await Log(entry);
            entries.Add(ticket, entry);
            return new { ticket, operation = op, host = Environment.MachineName };
        }
        finally { gate.Release(); }
    }

    public async Task<object?> ClaimAsync(string ticket)
    {
        await gate.WaitAsync();
        try
        {
            // Only an unexpired pending entry can be claimed, so a ticket is claimed at most once;
            // unknown, expired and already claimed tickets all give the same null.
            if (!entries.TryGetValue(ticket, out var entry) || entry.Expires <= Now || entry.Result.State != "pending") return null;
            var claimed = entry with { Result = entry.Result with { State = "claimed", Message = "Local helper opened. Any Windows authentication must be confirmed by the user; nothing is printed or saved to STATION." } };
            await Log(claimed);
            entries[ticket] = claimed;
            return new { operation = claimed.Result.OperationId, host = Environment.MachineName, scope = claimed.Scope, stationId = claimed.StationId };
        }
        finally { gate.Release(); }
    }

    public async Task<bool> CompleteAsync(string ticket, BluetoothPairingCompletion completion)
    {
        await gate.WaitAsync();
        try
        {
            if (!entries.TryGetValue(ticket, out var entry) || entry.Expires <= Now ||
                entry.Result.State is not ("claimed" or "pairing")) return false;
            // Unknown outcome states are rejected before anything is changed or logged.
            if (completion.State is not ("verified" or "cancelled" or "review")) return false;
            string? target = entry.Result.Target;
            if (completion.State == "verified")
            {
                // A verified report that also carries a native error code is refused as
                // contradictory.
                if (completion.NativeErrorCode is not null) return false;
                // A missing target becomes an empty string, which Normalize may reject with
                // ArgumentException, turning it into false.
                try { target = BluetoothPrinterTarget.Normalize(completion.Target ?? ""); }
                catch (ArgumentException) { return false; }
                // The WinForms path must confirm the exact address this bearer selected after its explicit click.
                if (entry.Result.State != "pairing" || target != entry.Result.Target) return false;
            }
            // Cancelled and review are accepted from claimed as well as pairing and keep any
            // target already authorized; a code of 5 appends " Windows native error=5." to the
            // message.
            entry = entry with { Result = entry.Result with { State = completion.State, Target = target,
                Message = completion.State == "verified" ? "The local helper verified the selected paired SPP address. This is a draft only; station settings and physical output are not confirmed." :
                    "Local pairing was cancelled or not confirmed. Original station settings were preserved; no automatic retry." +
                    (completion.NativeErrorCode is int code ? $" Windows native error={code}." : "") } };
            await Log(entry);
            entries[ticket] = entry;
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task<BluetoothPairingResult?> ReadAsync(string ticket, string owner)
    {
        await gate.WaitAsync();
        try
        {
            // A wrong owner looks the same as an unknown ticket.
            if (!entries.TryGetValue(ticket, out var entry) || entry.Owner != owner) return null;
            // Expiry is only acted on here, when the owner polls; an expired entry that nobody
            // reads keeps its old state.
            if (entry.Expires <= Now && entry.Result.State is "pending" or "claimed" or "pairing")
            {
                entry = entry with { Result = entry.Result with { State = "review", Message = "The pairing handoff expired. Check the local Windows result and original operation in System Log. Nothing was retried or saved to STATION." } };
                await Log(entry);
                entries[ticket] = entry;
            }
            return entry.Result;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Review outcomes log as Warning and all others as Information, with the operation id passed
    /// alongside the message.
    /// </summary>
    private Task Log(Entry entry) => database.WriteLogAsync(entry.Result.State == "review" ? "Warning" : "Information", "BluetoothPairing",
        $"Host={Environment.MachineName}; Scope={entry.Scope}; Station={entry.StationId}; Outcome={entry.Result.State}; Target={entry.Result.Target ?? "not selected"}; {entry.Result.Message}", entry.Result.OperationId);

    public async Task<bool> AuthorizeSelectedAsync(string ticket, string target)
    {
        // The target is normalised before taking the gate, so malformed input never waits on it.
        try { target = BluetoothPrinterTarget.Normalize(target); }
        catch (ArgumentException) { return false; }
        await gate.WaitAsync();
        try
        {
            // Only a claimed entry can move to pairing, so a second selection for the same ticket
            // fails.
            if (!entries.TryGetValue(ticket, out var entry) || entry.Expires <= Now || entry.Result.State != "claimed") return false;
            var selected = entry with { Result = entry.Result with { State = "pairing", Target = target, Message = "One pairing attempt was explicitly selected in the local desktop UI. Windows result is not confirmed." } };
            await Log(selected);
            entries[ticket] = selected;
            return true;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Immutable; each transition builds a copy with "with" and replaces the dictionary value.
    /// </summary>
    private sealed record Entry(string Owner, string Scope, int StationId, DateTimeOffset Expires, BluetoothPairingResult Result);
}
