/*
 * Drives setup of restaurant QR stations: it reads each station's verified request, plans or
 * resumes an operation that delivers a configuration identity to that station, confirms it with a
 * registry and commits it to station storage. SaveAsync and ReconcileAsync both end in Complete,
 * which finishes a prepared operation and returns a receipt plus a fresh ReadAsync view. An origin
 * hash read from the configuration origin is rechecked between steps, so a change to it during a
 * call aborts with a 409 conflict. A private job is saved before its operation is prepared, so
 * ReconcileAsync or a repeated SaveAsync can resume from it.
 */
namespace OblaRo.ProductEdge
{
    public sealed class RestaurantQrService(IRestaurantQrStorage storage, IRestaurantConfigurationOrigin origin, IRestaurantQrRegistry registry, RestaurantQrPrivateJobs jobs)
    {
        IRestaurantQrStorage stationStorage = storage;
        IRestaurantConfigurationOrigin configOrigin = origin;
        IRestaurantQrRegistry qrRegistry = registry;
        RestaurantQrPrivateJobs qrJobs = jobs;
        /// <summary>
        /// Held for the whole of SaveAsync and ReconcileAsync, so within this instance only one
        /// save or reconcile runs at a time; ReadAsync never waits on it.
        /// </summary>
        readonly SemaphoreSlim gate = new(1);
        static RestaurantConfigurationException Conflict(string code) => new(code, 409);

        /// <summary>
        /// Re-reads the origin hash and throws restaurant_origin_changed if it no longer equals the
        /// value the caller started with; calls sit before and after external steps so that a
        /// change made midway is caught.
        /// </summary>
        async Task Source(string org, string store, string expected, CancellationToken ct)
        {
            var actual = await configOrigin.ReadAsync(org, store, ct);
            if (actual != expected) throw Conflict("restaurant_origin_changed");
        }

        internal static RestaurantConfigurationReceipt Receipt(RestaurantQrOperation op, bool unchanged = false)
        {
            var p = op.Publication;
            var o = p.Original;
            // Pending covers three states, published included, while the published-and-logged flag
            // built next also needs a positive LogServerId and LoggedRevision equal to Revision;
            // for example, published with LogServerId 7 but an older LoggedRevision is pending yet
            // not logged.
            var pending = p.PublishState is "pending" or "review" or "published";
            return new(o.OperationId, p.Revision, o.PayloadHash, pending, p.PublishState == "published" && p.LogServerId > 0 && p.LoggedRevision == p.Revision, p.LogServerId, p.PublishState, p.ErrorCode, unchanged);
        }

        public async Task<RestaurantQrView> ReadAsync(string org, string store, CancellationToken ct)
        {
            var source = await configOrigin.ReadAsync(org, store, ct);
            var snapshot = await stationStorage.StatusAsync(org, store, ct);
            if (!snapshot.Ready) return new(false, source, []);
            var privateJobs = await qrJobs.ListAsync(org, store, ct);
            var stations = new List<RestaurantQrStationView>();
            foreach (var station in snapshot.Stations)
            {
                string requestId = "", requestHash = "", fingerprint = "", mode = "", error = "";
                // An empty RequestHex leaves the request fields blank; a request that fails to
                // decode, or that names another station, is recorded as
                // qr_verified_request_invalid instead of failing the whole read.
                if (station.RequestHex.Length > 0)
                {
                    try
                    {
                        var req = RestaurantQrContract.Request(station.RequestHex);
                        if (req.Station != station.Station) throw Conflict("qr_verified_station_changed");
                        requestId = req.RequestId; requestHash = RestaurantQrContract.Hash(Convert.FromHexString(station.RequestHex));
                        fingerprint = req.KeyFingerprint; mode = req.Receiver is null ? "retainLocal" : "sealed";
                    }
                    catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or RestaurantConfigurationException or FormatException) { error = "qr_verified_request_invalid"; }
                }
                var latest = snapshot.Operations.FirstOrDefault(o => o.OperationId == station.OperationId);
                // Any operation for this station still in the prepared state, taking whichever
                // comes first in the snapshot's order.
                var preparedOther = snapshot.Operations.FirstOrDefault(o => o.Station == station.Station && o.State == "prepared");
                // A private job for this station that targets a different operation and has no
                // operation in storage yet, so it has been saved but not prepared.
                var privateJob = privateJobs.Where(j => j.Selection.Station == station.Station && j.Selection.OperationId != station.OperationId)
                    .FirstOrDefault(candidate => !snapshot.Operations.Any(o => o.OperationId == candidate.Selection.OperationId));
                // Stale when the latest, prepared or private-job work was planned against an
                // origin hash other than the one just read.
                bool stale = (latest is not null && latest.OriginHash != source) || (preparedOther is not null && preparedOther.OriginHash != source) || (privateJob is not null && privateJob.OriginHash != source);
                // Runs after decoding, so it replaces any decode error whenever the station's
                // revision or payload hash disagrees with its recorded operation.
                if (station.Revision.Length > 0 && (latest is null || latest.Revision != station.Revision || latest.PayloadHash != station.PayloadHash)) error = "qr_original_operation_mismatch";
                // State prefers a prepared operation, then private_prepared, then the latest
                // operation's state, then not_configured; the error prefers the local error, then
                // the prepared and latest operation errors. Applied holds only for an enabled
                // station whose applied revision and hash equal its configured ones.
                stations.Add(new(station.Station, requestId, requestHash, fingerprint, mode, station.Revision, station.OperationId, station.PayloadHash, station.Enabled,
                    station.Enabled && station.Revision.Length > 0 && station.AppliedRevision == station.Revision && station.AppliedHash == station.PayloadHash,
                    preparedOther?.State ?? (privateJob is null ? (latest?.State ?? "not_configured") : "private_prepared"), error.Length > 0 ? error : (preparedOther?.ErrorCode ?? latest?.ErrorCode ?? ""), stale, preparedOther?.OperationId ?? privateJob?.Selection.OperationId ?? ""));
            }
            // Confirms the origin did not change while stations were read, so the view never mixes
            // two origin states.
            await Source(org, store, source, ct);
            return new(true, source, [.. stations]);
        }

        async Task<RestaurantQrStation> Station(string org, string store, int number, CancellationToken ct)
        {
            var (ready, stations) = await stationStorage.StationsAsync(org, store, ct);
            if (!ready) throw new RestaurantConfigurationException("qr_schema_not_prepared", 503);
            return stations.SingleOrDefault(s => s.Station == number) ?? throw Conflict("qr_station_missing");
        }

        /// <summary>
        /// Catches a station request replaced after the caller chose it: the station number,
        /// request id and hash of the stored request bytes must all equal the selection.
        /// </summary>
        static OblaRo.Core.RestaurantQrStationRequest Match(RestaurantQrStation station, RestaurantQrSelection selected)
        {
            var request = RestaurantQrContract.Request(station.RequestHex);
            if (station.Station != selected.Station || request.Station != selected.Station || request.RequestId != selected.RequestId ||
                RestaurantQrContract.Hash(Convert.FromHexString(station.RequestHex)) != selected.RequestHash)
                throw Conflict("qr_verified_station_changed");
            return request;
        }

        static void Scope(RestaurantQrOperation op, string org, string store, string source)
        {
            var identity = op.Delivery.Identity;
            OblaRo.Core.RestaurantQrConfiguration.ValidateIdentity(identity);
            if (identity.OrganizationId != org || identity.StoreId != store || op.Publication.OriginHash != source) throw Conflict("qr_original_scope_changed");
        }

        async Task<RestaurantQrResult> Complete(string org, string store, string source, RestaurantQrOperation op, CancellationToken ct, bool unchanged = false)
        {
            Scope(op, org, store, source);
            await Source(org, store, source, ct);
            // Only a prepared operation is finished here: the station must still hold the revision
            // the operation expected, then the registry confirms, the origin is rechecked, and
            // CommitAsync returns the updated operation used for the receipt.
            if (op.Publication.PublishState == "prepared")
            {
                var station = await Station(org, store, op.Publication.SetupId, ct);
                OblaRo.Core.RestaurantQrStationProvisioning.Match(RestaurantQrContract.Request(station.RequestHex), op.Delivery);
                if (station.Revision != op.Publication.Original.ExpectedRevision) throw Conflict("qr_revision_conflict");
                await qrRegistry.ConfirmAsync(org, store, op.Delivery, op.RegisterHex, op.RegisterHash, ct);
                await Source(org, store, source, ct);
                op = await stationStorage.CommitAsync(org, store, op, ct);
            }
            var receipt = Receipt(op, unchanged);
            // An operation that is not yet both published and logged is reported as needing review
            // rather than returned as saved.
            if (!receipt.Saved) throw Conflict("qr_original_operation_requires_review");
            await Source(org, store, source, ct);
            // ReadAsync does not wait on gate, so calling it here while SaveAsync or
            // ReconcileAsync holds gate does not block.
            return new(receipt, await ReadAsync(org, store, ct));
        }

        public async Task<RestaurantQrResult> SaveAsync(string org, string store, string source, RestaurantQrSelection selected, CancellationToken ct)
        {
            RestaurantQrContract.Selection(selected);
            await gate.WaitAsync(ct);
            try
            {
                await Source(org, store, source, ct);
                var station = await Station(org, store, selected.Station, ct);
                var request = Match(station, selected);
                // Repeat path: an operation already exists under this id, so it is resumed only if
                // station, request id, expected revision and any registered store name all match
                // the new selection.
                if (await stationStorage.OperationAsync(org, store, selected.OperationId, ct) is { } existing)
                {
                    if (existing.Publication.SetupId != selected.Station || existing.RequestId != selected.RequestId ||
                        existing.Publication.Original.ExpectedRevision != selected.ExpectedRevision ||
                        (existing.RegisterHex.Length > 0 && RestaurantQrContract.Decode<RestaurantQrRegistration>(existing.RegisterHex, existing.RegisterHash).StoreName != selected.StoreName))
                        throw Conflict("qr_original_operation_conflict");
                    OblaRo.Core.RestaurantQrStationProvisioning.Match(request, existing.Delivery);
                    return await Complete(org, store, source, existing, ct);
                }
                // An enabled, configured station is re-confirmed with its current operation once
                // the registry grant still names the same association, revision and market store,
                // and the result is flagged unchanged.
                if (station.Enabled && station.Revision.Length > 0)
                {
                    if (await stationStorage.OperationAsync(org, store, station.OperationId, ct) is not { } current) throw Conflict("qr_original_operation_missing");
                    Scope(current, org, store, source);
                    OblaRo.Core.RestaurantQrStationProvisioning.Match(request, current.Delivery);
                    var grant = await qrRegistry.GrantAsync(org, store, ct);
                    var id = current.Delivery.Identity;
                    if (grant.AssociationId != id.AssociationId || grant.AssociationRevision != id.AssociationRevision || grant.MarketStoreId != id.MarketStoreId)
                        throw Conflict("qr_original_association_changed");
                    await qrRegistry.ConfirmAsync(org, store, current.Delivery, current.RegisterHex, current.RegisterHash, ct);
                    return await Complete(org, store, source, current, ct, true);
                }
                if (await qrJobs.ReadAsync(org, store, selected.OperationId, ct) is { } job)
                {
                    if (job.Selection != selected || job.OriginHash != source) throw Conflict("qr_original_operation_conflict");
                    OblaRo.Core.RestaurantQrStationProvisioning.Match(request, job.Delivery);
                }
                else
                {
                    // A new operation needs the station at the expected revision, no pending
                    // operation, and no earlier job for this station that never reached storage.
                    if (station.Revision != selected.ExpectedRevision || await stationStorage.PendingAsync(org, store, station.Station, ct) is not null)
                        throw Conflict("qr_original_pending_operation_required");
                    foreach (var prior in (await qrJobs.ListAsync(org, store, ct)).Where(j => j.Selection.Station == selected.Station))
                        if (await stationStorage.OperationAsync(org, store, prior.Selection.OperationId, ct) is null)
                            throw Conflict("qr_original_pending_operation_required");
                    var grant = await qrRegistry.GrantAsync(org, store, ct);
                    await Source(org, store, source, ct);
                    if (grant.Origin.BackOfficeOrganizationId != org || grant.Origin.BackOfficeStoreId != store || grant.State != "active")
                        throw Conflict("qr_original_association_changed");
                    var id = new OblaRo.Core.RestaurantQrConfigurationIdentity(1, grant.Origin.BackOfficeOrganizationId, grant.Origin.BackOfficeStoreId, grant.MarketStoreId, grant.AssociationId, grant.AssociationRevision,
                        request.ClientId, request.TargetId, request.ServerTargetId, request.Station, request.RequestId, request.KeyFingerprint, request.ExistingDeviceId ?? Guid.NewGuid().ToString("D"), selected.OperationId, Guid.NewGuid().ToString("D"), "SANDBOX");
                    string registerHex = "", registerHash = "";
                    OblaRo.Core.RestaurantQrStationDelivery delivery;
                    if (request.Receiver is null)
                        delivery = new(1, "retainLocal", id, null);
                    else
                    {
                        // 32 random bytes give a connection id of "rpt_" plus 64 lowercase hex
                        // characters; the registration keeps only the hash of its UTF-8 bytes.
                        var connectionId = "rpt_" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                        var connection = new OblaRo.Core.RestaurantQrConnection(connectionId, id.MarketStoreId, id.DeviceId, selected.StoreName, id.Revision);
                        delivery = new(1, "sealed", id, OblaRo.Core.RestaurantQrConfiguration.Seal(request.Receiver, id, connection));
                        var register = new RestaurantQrRegistration(id, RestaurantQrContract.Hash(System.Text.Encoding.UTF8.GetBytes(connectionId)), selected.StoreName);
                        RestaurantQrContract.ValidateRegistration(register);
                        (registerHex, registerHash) = RestaurantQrContract.Encode(register);
                    }
                    OblaRo.Core.RestaurantQrStationProvisioning.Match(request, delivery);
                    var (deliveryHex, deliveryHash) = RestaurantQrContract.Encode(delivery);
                    job = new(source, selected, deliveryHex, deliveryHash, registerHex, registerHash);
                    // The job is saved before PrepareAsync, so if preparing or completing fails,
                    // ReconcileAsync or a repeated save with the same operation id finds the job
                    // and carries on.
                    await qrJobs.SaveAsync(org, store, job, ct);
                }
                var prepared = await stationStorage.PrepareAsync(org, store, job, ct);
                return await Complete(org, store, source, prepared, ct);
            }
            finally { gate.Release(); }
        }

        public async Task<RestaurantQrResult> ReconcileAsync(string org, string store, string source, string id, CancellationToken ct)
        {
            if (!RestaurantConfigurationContract.Uuid(id)) throw new RestaurantConfigurationException("qr_original_operation_invalid", 400);
            await gate.WaitAsync(ct);
            try
            {
                await Source(org, store, source, ct);
                var op = await stationStorage.OperationAsync(org, store, id, ct);
                // With no stored operation, the saved job for this id is prepared now, provided it
                // was planned against the same origin hash; no job gives 404.
                if (op is null)
                {
                    var pending = await qrJobs.ReadAsync(org, store, id, ct) ?? throw new RestaurantConfigurationException("qr_original_operation_missing", 404);
                    if (pending.OriginHash != source) throw Conflict("qr_original_scope_changed");
                    op = await stationStorage.PrepareAsync(org, store, pending, ct);
                }
                return await Complete(org, store, source, op, ct);
            }
            finally { gate.Release(); }
        }
    }
}
