/*
 * Retries publication of a stored restaurant configuration operation and keeps an in-memory
 * backoff schedule for failed attempts. RetryAsync holds a single-slot semaphore for its whole
 * run. It loads the operation and checks the caller's expected origin and the live origin. It then
 * either returns a receipt for an already published revision, or delivers it, re-checks the origin
 * and records it as published. Failures are written back through the publication store, counted in
 * the retry map and sent to diagnostics before being rethrown, while PumpAsync feeds the next
 * pending id into RetryAsync once its backoff has passed.
 */
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

public sealed class RestaurantConfigurationPublisher
{
    /// <summary>
    /// Collaborators are set once in the constructor: storage loads operations by id, publications
    /// tracks pending, published and failed states, origin reports the live origin hash, delivery
    /// performs delivery and returns the resulting operation, diagnostics receives failure records.
    /// </summary>
    private IRestaurantConfigurationStorage storage;
    private IRestaurantConfigurationPublicationStorage publications;
    private IRestaurantConfigurationOrigin origin;
    private IRestaurantConfigurationDelivery delivery;
    private IRestaurantConfigurationDiagnostics diagnostics;
    /// <summary>
    /// Initial count of one, so on this instance only one RetryAsync body runs at a time; PumpAsync
    /// reaches the gate only through RetryAsync.
    /// </summary>
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// Failure count and earliest next attempt per operation id, compared ordinally; held only in
    /// memory, removed on successful publication and consulted by PumpAsync.
    /// </summary>
    private readonly Dictionary<string, (
        int Count,
        DateTimeOffset NextAttempt
    )> retry;

    public RestaurantConfigurationPublisher(
        IRestaurantConfigurationStorage storage,
        IRestaurantConfigurationPublicationStorage publications,
        IRestaurantConfigurationOrigin origin,
        IRestaurantConfigurationDelivery delivery,
        IRestaurantConfigurationDiagnostics diagnostics
    )
    {
        this.storage = storage;
        this.publications = publications;
        this.origin = origin;
        this.delivery = delivery;
        this.diagnostics = diagnostics;
        gate = new SemaphoreSlim(1);
        retry = new Dictionary<string, (
            int Count,
            DateTimeOffset NextAttempt
        )>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Status 409 is the one status RetryAsync treats as a review case rather than an error.
    /// </summary>
    private static RestaurantConfigurationException Review(string code)
    {
        return new RestaurantConfigurationException(code, 409);
    }

    /// <summary>
    /// Throws 409 unless SetupId is positive, both ids pass the contract UUID check and the payload
    /// hash is exactly 64 lowercase hex characters, so an upper-case hash is rejected even though
    /// the output is upper-cased. For SetupId 42 the result ends with &lt;WHERE&gt;WHERE
    /// ID=42&lt;/WHERE&gt;, and the invariant culture keeps the digits free of locale formatting.
    /// </summary>
    internal static string Notification(RestaurantConfigurationOperation op)
    {
        string d;
        if (op.SetupId <= 0 ||
            !RestaurantConfigurationContract.Uuid(op.Revision) ||
            !RestaurantConfigurationContract.Uuid(op.Original.OperationId) ||
            !Regex.IsMatch(op.Original.PayloadHash, "^[a-f0-9]{64}$"))
        {
            throw Review("restaurant_notification_invalid");
        }
        d = "<RESTCFG_REV>" +
            op.Revision.ToUpperInvariant() +
            "</RESTCFG_REV><RESTCFG_HASH>" +
            op.Original.PayloadHash.ToUpperInvariant() +
            "</RESTCFG_HASH><RESTCFG_OP>" +
            op.Original.OperationId.ToUpperInvariant() +
            "</RESTCFG_OP><WHERE>WHERE ID=" +
            op.SetupId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "</WHERE>";
        return d;
    }

    /// <summary>
    /// Exact, case-sensitive comparison of the origin's current hash with the operation's
    /// OriginHash; any difference throws 409 restaurant_origin_changed.
    /// </summary>
    private async Task RequireOrigin(
        string org,
        string store,
        RestaurantConfigurationOperation op,
        CancellationToken ct
    )
    {
        string current;
        current = await origin.ReadAsync(org!, store!, ct);
        if (current != op.OriginHash)
        {
            throw Review("restaurant_origin_changed");
        }
    }

    /// <summary>
    /// A malformed operation id fails with 400 before the gate is taken, so it neither waits nor
    /// records a failure or backoff.
    /// </summary>
    public async Task<RestaurantConfigurationReceipt> RetryAsync(
        string org,
        string store,
        string expectedOrigin,
        string operationId,
        CancellationToken ct
    )
    {
        RestaurantConfigurationOperation original;
        RestaurantConfigurationOperation op;
        if (!RestaurantConfigurationContract.Uuid(operationId))
        {
            throw new RestaurantConfigurationException(
                "invalid_original_operation",
                400
            );
        }
        // Awaited outside the try, so the finally only releases a slot that was actually acquired;
        // cancellation while waiting escapes without a release.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        // op stays null until the fetch succeeds, which is how the catch block decides whether
        // failure bookkeeping applies.
        op = null;
        try
        {
            try
            {
                RestaurantConfigurationOperation fetched;
                fetched = await storage.OperationAsync(
                    org!,
                    store!,
                    operationId!,
                    ct
                );
                // A missing operation throws 404 with op still null, so the catch rethrows it
                // untouched.
                op = fetched ?? throw new RestaurantConfigurationException(
                    "restaurant_operation_not_found",
                    404
                );
                // The caller's expected origin must equal the stored OriginHash before the live
                // origin is read; on the retry route this is the origin request header.
                if (expectedOrigin != op.OriginHash)
                {
                    throw Review("restaurant_origin_changed");
                }
                await RequireOrigin(org, store, op, ct);
                // Already published with the logged revision matching and a positive log server
                // id: the receipt is returned without a second delivery, so repeated retries are
                // idempotent.
                if (op.PublishState == "published" &&
                    op.LoggedRevision == op.Revision &&
                    op.LogServerId > 0)
                {
                    return Receipt(op);
                }
                // Only pending operations, or review operations that already have a log server id,
                // go on to delivery; every other state, including review with LogServerId 0,
                // throws 409.
                if (!(op.PublishState == "pending" ||
                    op.PublishState == "review") ||
                    (op.PublishState == "review" && op.LogServerId == 0))
                {
                    throw Review("restaurant_publication_requires_review");
                }
                RestaurantConfigurationOperation delivered;
                delivered = await delivery.DeliverAsync(org, store, op, ct);
                // The delivered copy is checked against the live origin again, so an origin change
                // during delivery fails before anything is marked published.
                await RequireOrigin(org, store, delivered, ct);
                RestaurantConfigurationOperation done;
                done = await publications.PublishedAsync(
                    org,
                    store,
                    delivered,
                    ct
                );
                original = done;
                retry.Remove(operationId);
                return Receipt(original);
            }
            catch (Exception error)
            {
                if (op is not null)
                {
                    RestaurantConfigurationException domain;
                    bool review;
                    string code;
                    domain = error as RestaurantConfigurationException;
                    // Only a domain exception with status 409 counts as review; other domain
                    // statuses are errors, and non-domain exceptions are errors under
                    // restaurant_logserver_unconfirmed.
                    review = domain?.Status == 409;
                    code = domain?.Code ?? "restaurant_logserver_unconfirmed";
                    // The state tested is the one as fetched, not the delivered copy.
                    if (op.PublishState == "pending" || op.PublishState == "review")
                    {
                        // CancellationToken.None lets the failure be stored even when the
                        // request's own token caused it.
                        await publications.FailureAsync(
                            org,
                            store,
                            op,
                            code,
                            review,
                            CancellationToken.None
                        );
                    }
                    int failures;
                    // A missing entry yields Count 0. The delay is 30 s doubled per earlier
                    // failure, exponent capped at 5 and the base capped at 900 s, then scaled by a
                    // random 0.8 to 1.2. First failure: 30 s, so 24 to 36 s. Third: 120 s, so 96
                    // to 144 s. Sixth onward: 960 capped to 900, so 720 to 1080 s.
                    failures = retry.GetValueOrDefault(operationId).Count + 1;
                    retry[operationId] = (
                        failures,
                        DateTimeOffset.UtcNow.AddSeconds(
                            Math.Min(900, 30 * Math.Pow(
                                2,
                                Math.Min(failures - 1, 5)
                            )) * (0.8 + Random.Shared.NextDouble() * 0.4)
                        )
                    );
                    // Warning for review cases and Error otherwise; only the exception type name
                    // is passed, not its message.
                    await diagnostics.RecordAsync(
                        review ? "Warning" : "Error",
                        code,
                        error.GetType().Name,
                        operationId
                    );
                    // Flags the exception as already recorded for later handlers; the bare throw
                    // rethrows it with its original stack.
                    error.Data["RestaurantPublicationRecorded"] = true;
                }
                throw;
            }
        }
        finally
        {
            // Runs on every path after acquisition, including the early already-published return.
            gate.Release();
        }
    }

    /// <summary>
    /// Copies the original operation id, revision, payload hash, log server id, publish state and
    /// error code, with the three boolean slots fixed at true, true and false.
    /// </summary>
    private static RestaurantConfigurationReceipt Receipt(
        RestaurantConfigurationOperation op
    )
    {
        RestaurantConfigurationReceipt value;
        value = new RestaurantConfigurationReceipt(
            op.Original.OperationId,
            op.Revision,
            op.Original.PayloadHash,
            true,
            true,
            op.LogServerId,
            op.PublishState,
            op.ErrorCode,
            false
        );
        return value;
    }

    /// <summary>
    /// Handles at most one pending operation per call. It returns quietly when nothing is pending,
    /// the id is blank after trimming, its backoff window is still open or the operation no longer
    /// exists.
    /// </summary>
    public async Task PumpAsync(
        string org,
        string store,
        CancellationToken ct
    )
    {
        string next;
        string id;
        (int Count, DateTimeOffset NextAttempt) state;
        RestaurantConfigurationOperation op;
        next = await publications.NextPendingAsync(org!, store!, ct);
        id = next?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        // No entry means no backoff; an entry whose NextAttempt lies in the future defers this id
        // to a later call.
        if (retry.TryGetValue(id, out state) &&
            state.NextAttempt > DateTimeOffset.UtcNow)
        {
            return;
        }
        RestaurantConfigurationOperation fetched;
        fetched = await storage.OperationAsync(
            org!,
            store!,
            id,
            ct
        );
        op = fetched;
        if (op is null)
        {
            return;
        }
        // Passing the stored OriginHash as the expected origin makes that first check pass,
        // leaving only the live origin comparison to reject; exceptions from RetryAsync propagate
        // to the caller.
        await RetryAsync(org, store, op.OriginHash, id, ct);
    }
}
