/*
 * Reads and writes a store's restaurant floor configuration using two dependencies: an origin that
 * reports the store's current 64-character value, and a storage that holds prepared and committed
 * operations plus station baselines. Each write entry point first validates its input. Under a
 * single-slot semaphore it then checks the caller's expected origin value, replays an operation
 * already stored under the same id or prepares a new one, and hands the result to Complete.
 * Complete commits prepared operations and returns a receipt together with a fresh read. The
 * origin is checked again around each commit, so a change in the middle of a call ends in a 409
 * conflict. Baseline paths turn a station's hex-encoded, hash-checked payload into a central
 * document, and the trailing records carry QR provisioning data.
 */
using System.Security.Cryptography;
using OblaRo.Core;

namespace OblaRo.ProductEdge;

public sealed class RestaurantConfigurationService
{
    private IRestaurantConfigurationStorage storage;
    private IRestaurantConfigurationOrigin origin;
    /// <summary>
    /// Held for the whole of every write path, so operations through this instance commit one at a
    /// time. Reads and previews don't take it. Complete calls ReadAsync while holding it, which
    /// works because ReadAsync never waits on it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);

    public RestaurantConfigurationService(IRestaurantConfigurationStorage storage, IRestaurantConfigurationOrigin origin)
    {
        this.storage = storage; this.origin = origin;
    }
    /// <summary>
    /// Every consistency failure here uses status 409. Input shape errors use 400, and an unknown
    /// operation in ReconcileAsync uses 404.
    /// </summary>
    static RestaurantConfigurationException Conflict(string code) => new(code, 409);
    /// <summary>
    /// The first flag is true for the pending, published or review states. The second flag needs a
    /// published state, a positive log server id and a logged revision equal to the revision
    /// ignoring case, so "ABC" logged for revision "abc" counts.
    /// </summary>
    static RestaurantConfigurationReceipt Receipt(RestaurantConfigurationOperation operation)
        => new(operation.Original.OperationId, operation.Revision, operation.Original.PayloadHash,
            operation.PublishState is "pending" or "published" or "review", operation.PublishState == "published" &&
            operation.LogServerId > 0 && operation.LoggedRevision.Equals(operation.Revision,
            StringComparison.OrdinalIgnoreCase), operation.LogServerId, operation.PublishState, operation.ErrorCode, false);
    /// <summary>
    /// An expected value that is not exactly 64 characters is rejected without reading. Otherwise
    /// it is compared ordinally with the origin's current value. Callers run this before and after
    /// storage work so that a change in between is caught.
    /// </summary>
    async Task RequireOrigin(string org, string store, string expected, CancellationToken ct)
    {
        if (expected.Length != 64 || !string.Equals(await origin.ReadAsync(org, store, ct), expected, StringComparison.Ordinal))
            throw Conflict("restaurant_origin_changed");
    }
    public async Task<RestaurantConfigurationReadView> ReadAsync(string org, string store, CancellationToken ct)
    {
        var source = await origin.ReadAsync(org, store, ct);
        var storageValue = await storage.ReadAsync(org, store, ct);
        RestaurantCentralDocument? document = null;
        RestaurantConfigurationReceipt? receipt = null;
        bool changedSource = false;
        // Only a current entry with a non-empty revision is decoded. Otherwise the document and
        // receipt stay null and changedSource stays false.
        if (storageValue.Current is { Revision.Length: > 0 } current)
        {
            // Decodes the stored payload with an empty expected revision. The decoded document's
            // revision must then match the stored revision, ignoring case.
            document = RestaurantConfigurationContract.Decode(new(current.OperationId, "", current.PayloadHex,
                current.PayloadHash), org, store).Document;
            if (!document.Revision.Equals(current.Revision, StringComparison.OrdinalIgnoreCase))
                throw Conflict("restaurant_stored_revision_mismatch");
            // The operation that produced the current entry must still exist and carry the same
            // payload hex and hash, so the receipt describes exactly what is stored.
            var original = await storage.OperationAsync(org, store, current.OperationId, ct)
                ?? throw Conflict("restaurant_original_operation_missing");
            if (original.Original.PayloadHex != current.PayloadHex || original.Original.PayloadHash != current.PayloadHash)
                throw Conflict("restaurant_original_operation_mismatch");
            // True when the floor was written under an origin value other than the one just read.
            changedSource = original.OriginHash != source;
            receipt = Receipt(original);
        }
        // Checked after both reads, so an origin change during them fails the read instead of
        // returning a mixed view. It also rejects a current origin value that is not 64 characters
        // long.
        await RequireOrigin(org, store, source, ct);
        return new(storageValue.SchemaReady, source, document, receipt, storageValue.Baselines, storageValue.Stations,
            changedSource, storageValue.PendingOriginal);
    }
    static RestaurantCentralDocument BaselineDocument(RestaurantBaselineObservation observed,
        string org, string store, string revision)
    {
        // Hex is checked against the hash before parsing. The 2,000,000 limit passed to ReadExact
        // equals the byte count of the longest hex, 4,000,000 characters, that DecodeBaselineBytes
        // accepts.
        var bytes = DecodeBaselineBytes(observed.PayloadHex, observed.PayloadHash);
        var payload = RestaurantConfigurationContract.ReadExact<RestaurantBaselinePayload>(bytes, 2_000_000);
        // The payload must be format 1 and name the same station and local revision as the
        // observation. The local revision must be non-blank, at most 36 characters and free of
        // control characters.
        if (payload.Format != 1 || payload.Station != observed.Station ||
            payload.LocalRevision != observed.LocalRevision || string.IsNullOrWhiteSpace(payload.LocalRevision) ||
            payload.LocalRevision.Length > 36 || payload.LocalRevision.Any(char.IsControl))
            throw Conflict("restaurant_baseline_identity_mismatch");
        // The caller chooses the revision: the observation id for previews, the new operation id
        // for bootstrap.
        var document = new RestaurantCentralDocument(1, org, store, revision, payload.TaxMask, payload.Areas,
            payload.Tables, payload.Layout);
        RestaurantConfigurationContract.Validate(document, org, store);
        return document;
    }
    public async Task<RestaurantBaselinePreview> PreviewBaselineAsync(string org, string store,
        RestaurantBaselineReference selected, CancellationToken ct)
    {
        // Checks only the shape of the selection, and only the hash's length. BootstrapAsync
        // additionally requires the hash to be lowercase hex.
        if (!RestaurantConfigurationContract.Uuid(selected.ObservationId) || selected.Station is < 1 or > 99 ||
            selected.PayloadHash.Length != 64)
            throw new RestaurantConfigurationException("invalid_baseline_selection", 400);
        // Takes no semaphore and writes nothing. The origin value read here is checked again after
        // the document is built.
        var source = await origin.ReadAsync(org, store, ct);
        var observed = await storage.BaselineAsync(org, store, selected, ct);
        var document = BaselineDocument(observed, org, store, observed.ObservationId);
        await RequireOrigin(org, store, source, ct);
        return new(source, new(observed.ObservationId, observed.Station, observed.ClientId,
            observed.TargetId, observed.ServerTargetId, observed.LocalRevision, observed.PayloadHash),
            document, true, false);
    }
    /// <summary>
    /// Accepts a retry of an existing operation id only when its origin value, original write (by
    /// record equality) and baseline all match, and its state is one a receipt can be built from.
    /// </summary>
    static void SameOriginal(RestaurantConfigurationOperation old, string source, RestaurantConfigurationWrite request,
        RestaurantBaselineReference? baseline)
    {
        if (old.OriginHash != source || old.Original != request || old.Baseline != baseline)
            throw Conflict("restaurant_original_operation_conflict");
        if (old.PublishState is not ("prepared" or "pending" or "published" or "review"))
            throw Conflict("restaurant_operation_requires_review");
    }
    async Task<RestaurantConfigurationSaveResult> Complete(string org, string store, string source,
        RestaurantConfigurationOperation prepared, CancellationToken ct, bool noChanges = false)
    {
        await RequireOrigin(org, store, source, ct);
        RestaurantConfigurationOperation saved;
        try
        {
            // Only prepared operations are committed. Pending, published or review operations
            // reached through a replay go straight to the receipt.
            saved = prepared.PublishState == "prepared"
                ? await storage.CommitPreparedAsync(org, store, prepared, ct)
                : prepared;
        }
        catch (RestaurantConfigurationException error) when (error.Code is "restaurant_revision_conflict" or
            "verified_restaurant_baseline_not_current" or "restaurant_existing_floor_requires_import")
        {
            // For the three listed codes, the conflict is recorded on the prepared operation
            // before rethrowing. CancellationToken.None keeps that record from being skipped if
            // the caller has already cancelled. Other exceptions propagate with nothing recorded.
            await storage.PreparedConflictAsync(org, store, prepared, error.Code, CancellationToken.None);
            throw;
        }
        // Checked again after the commit, so an origin change during it is reported as a conflict
        // even though the commit has already happened.
        await RequireOrigin(org, store, source, ct);
        var receipt = Receipt(saved) with { NoChanges = noChanges };
        // A commit that leaves the operation outside the pending, published or review states is
        // reported as unconfirmed.
        if (!receipt.Saved) throw Conflict("restaurant_save_not_confirmed");
        return new(receipt, await ReadAsync(org, store, ct));
    }
    public async Task<RestaurantConfigurationSaveResult> ReconcileAsync(string org, string store,
        string expectedOrigin, string operationId, CancellationToken ct)
    {
        if (!RestaurantConfigurationContract.Uuid(operationId))
            throw new RestaurantConfigurationException("invalid_original_operation", 400);
        await gate.WaitAsync(ct);
        try
        {
            await RequireOrigin(org, store, expectedOrigin, ct);
            var original = await storage.OperationAsync(org, store, operationId, ct)
                ?? throw new RestaurantConfigurationException("restaurant_operation_not_found", 404);
            // The stored operation must have been prepared under the same origin value the caller
            // now expects.
            if (original.OriginHash != expectedOrigin)
                throw Conflict("restaurant_origin_changed");
            // Run only for its checks on the stored write; the decoded result is discarded.
            RestaurantConfigurationContract.Decode(original.Original, org, store);
            if (original.PublishState is not ("prepared" or "pending" or "published" or "review"))
                throw Conflict("restaurant_operation_requires_review");
            return await Complete(org, store, expectedOrigin, original, ct);
        }
        finally { gate.Release(); }
    }
    public async Task<RestaurantConfigurationSaveResult> SaveAsync(string org, string store,
        string expectedOrigin, RestaurantConfigurationWrite request, CancellationToken ct)
    {
        // Decoded before taking the semaphore, so malformed input fails without waiting.
        var decoded = RestaurantConfigurationContract.Decode(request, org, store);
        // An empty expected revision is accepted only by CreateAsync and BootstrapAsync.
        if (request.ExpectedRevision.Length == 0)
            throw Conflict("verified_restaurant_baseline_required");
        await gate.WaitAsync(ct);
        try
        {
            await RequireOrigin(org, store, expectedOrigin, ct);
            // An operation id seen before is treated as a retry and must match exactly.
            var original = await storage.OperationAsync(org, store, request.OperationId, ct);
            if (original is not null)
                SameOriginal(original, expectedOrigin, request, null);
            else
                original = await storage.PrepareAsync(org, store, expectedOrigin, decoded, null, ct);
            // NoChanges is true only when storage hands back an operation under a different id
            // than the one requested. A replay keeps the requested id and so reports false.
            return await Complete(org, store, expectedOrigin, original, ct,
                original.Original.OperationId != request.OperationId);
        }
        finally { gate.Release(); }
    }
    public async Task<RestaurantConfigurationSaveResult> CreateAsync(string org, string store,
        string expectedOrigin, RestaurantConfigurationWrite request, CancellationToken ct)
    {
        var decoded = RestaurantConfigurationContract.Decode(request, org, store);
        var document = decoded.Document;
        // A first floor has no expected revision and uses its operation id as the document
        // revision. It needs at least one area, and every area and table must be live with a UUID
        // id.
        if (request.ExpectedRevision.Length != 0 || document.Revision != request.OperationId ||
            document.Areas.Length == 0 || document.Areas.Any(a => a.Deleted || !RestaurantConfigurationContract.Uuid(a.Id)) ||
            document.Tables.Any(t => t.Deleted || !RestaurantConfigurationContract.Uuid(t.Id)))
            throw new RestaurantConfigurationException("invalid_first_restaurant_floor", 400);
        await gate.WaitAsync(ct);
        try
        {
            await RequireOrigin(org, store, expectedOrigin, ct);
            var original = await storage.OperationAsync(org, store, request.OperationId, ct);
            if (original is not null) SameOriginal(original, expectedOrigin, request, null);
            else original = await storage.PrepareAsync(org, store, expectedOrigin, decoded, null, ct);
            // Unlike SaveAsync and BootstrapAsync, no NoChanges flag is derived here.
            return await Complete(org, store, expectedOrigin, original, ct);
        }
        finally { gate.Release(); }
    }
    public async Task<RestaurantConfigurationSaveResult> BootstrapAsync(string org, string store,
        string expectedOrigin, RestaurantBootstrapWrite request, CancellationToken ct)
    {
        // The payload hash must be exactly 64 lowercase hex characters, the same form as the
        // hashes computed in this class.
        if (!RestaurantConfigurationContract.Uuid(request.OperationId) ||
            !RestaurantConfigurationContract.Uuid(request.ObservationId) || request.Station is < 1 or > 99 ||
            request.PayloadHash is null || !System.Text.RegularExpressions.Regex.IsMatch(request.PayloadHash,
            "^[a-f0-9]{64}$"))
            throw new RestaurantConfigurationException("invalid_baseline_selection", 400);
        await gate.WaitAsync(ct);
        try
        {
            await RequireOrigin(org, store, expectedOrigin, ct);
            var selected = new RestaurantBaselineReference(request.ObservationId,
                request.PayloadHash, request.Station);
            var original = await storage.OperationAsync(org, store, request.OperationId, ct);
            if (original is not null)
            {
                // The stored write is passed as the request, so that comparison always matches.
                // The checking is done by the origin value, the baseline selection and the state.
                SameOriginal(original, expectedOrigin, original.Original, selected);
                // A bootstrap operation never carries an expected revision, so an id reused from
                // an ordinary save is refused.
                if (original.Original.ExpectedRevision.Length != 0)
                    throw Conflict("restaurant_original_operation_conflict");
            }
            else
            {
                // The observation storage returns must still match the selection's id, station and
                // hash.
                var observed = await storage.BaselineAsync(org, store, selected, ct);
                if (observed.ObservationId != selected.ObservationId ||
                    observed.Station != selected.Station || observed.PayloadHash != selected.PayloadHash)
                    throw Conflict("restaurant_baseline_changed");
                // The new operation id becomes the document revision, the same rule CreateAsync
                // enforces for a first floor.
                var document = BaselineDocument(observed, org, store, request.OperationId);
                var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(document,
                    RestaurantConfigurationContract.Json);
                // Convert.ToHexString produces uppercase hex and the hash is lowered, which are
                // the same forms DecodeBaselineBytes expects.
                var original2 = new RestaurantConfigurationWrite(request.OperationId, "",
                    Convert.ToHexString(bytes), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
                original = await storage.PrepareAsync(org, store, expectedOrigin,
                    RestaurantConfigurationContract.Decode(original2, org, store), selected, ct);
            }
            return await Complete(org, store, expectedOrigin, original, ct,
                original.Original.OperationId != request.OperationId);
        }
        finally { gate.Release(); }
    }
    static byte[] DecodeBaselineBytes(string hex, string hash)
    {
        // Hex must be 2 to 4,000,000 uppercase hex digits of even length, giving at most 2,000,000
        // bytes. Lowercase digits are rejected.
        if (hex.Length is < 2 or > 4_000_000 || hex.Length % 2 != 0 ||
            hex.Any(c => !"0123456789ABCDEF".Contains(c)))
            throw Conflict("restaurant_baseline_invalid");
        var bytes = Convert.FromHexString(hex);
        // The SHA-256 of the decoded bytes, written as lowercase hex, must equal the given hash
        // exactly.
        if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != hash)
            throw Conflict("restaurant_baseline_hash_mismatch");
        return bytes;
    }
}
public sealed record RestaurantQrSelection(string OperationId, int Station, string RequestId,
    string RequestHash, string ExpectedRevision, string StoreName);
public sealed record RestaurantQrRegistration(RestaurantQrConfigurationIdentity Identity,
    string CredentialHash, string StoreName);
public sealed record RestaurantQrJob(string OriginHash, RestaurantQrSelection Selection, string PayloadHex,
    string PayloadHash, string RegisterHex, string RegisterHash)
{
    /// <summary>
    /// Replaces the synthesized record ToString, which would list every member including payloads
    /// and hashes, with a fixed label.
    /// </summary>
    public override string ToString() => "Protected original QR provisioning job";
    /// <summary>
    /// Excluded from JSON and decoded afresh from PayloadHex and PayloadHash on each access, so
    /// only the hex form is serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public RestaurantQrStationDelivery Delivery
        => RestaurantQrContract.Decode<RestaurantQrStationDelivery>(PayloadHex, PayloadHash);
}
