/*
 * Keeps one restaurant configuration per store in a Firebird database and drives each write
 * through a journal of operations. PrepareAsync records an operation as 'prepared'.
 * CommitPreparedAsync copies it into the single SETUP row and marks it 'pending'.
 * PreparedLogIdAsync attaches a log-server id, and PublishedAsync marks it 'published'.
 * PreparedConflictAsync and FailureAsync record diagnostics instead. Each public call opens its
 * own connection and snapshot transaction. It then re-reads the operation row by OP_ID and
 * compares it with what the caller holds, so repeating a call returns the stored row instead of
 * writing twice.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.ProductEdge;

public sealed class FirebirdRestaurantConfigurationStore : IRestaurantConfigurationStorage, IRestaurantConfigurationPublicationStorage
{
    private readonly IRestaurantConfigurationConnections connections;
    public FirebirdRestaurantConfigurationStore(IRestaurantConfigurationConnections connections) => this.connections = connections;
    /// <summary>
    /// Every table.column pair that must exist before the store will run, 33 in all, spelled in the
    /// uppercase form that Ready compares ordinally against the system catalog.
    /// </summary>
    private static readonly string[] Required = [
        "SETUP.RESTCFG_REV","SETUP.RESTCFG_DOC","SETUP.RESTCFG_HASH","SETUP.RESTCFG_OP","SETUP.RESTCFG_LOGREV",
        "STATION.RESTCFG_BASELINE_ID","STATION.RESTCFG_APPLIED_REV","STATION.RESTCFG_APPLIED_HASH","STATION.QR_APPLIED_REV","STATION.QR_APPLIED_HASH",
        "GP_REST_CONFIG_OPS.OP_ID","GP_REST_CONFIG_OPS.SETUP_ID","GP_REST_CONFIG_OPS.EXPECTED_REV","GP_REST_CONFIG_OPS.REVISION","GP_REST_CONFIG_OPS.PAYLOAD_HASH","GP_REST_CONFIG_OPS.PAYLOAD_HEX","GP_REST_CONFIG_OPS.LOG_REV","GP_REST_CONFIG_OPS.LOGSERVER_ID","GP_REST_CONFIG_OPS.CREATED_AT","GP_REST_CONFIG_OPS.PUBLISH_STATE","GP_REST_CONFIG_OPS.ERROR_CODE","GP_REST_CONFIG_OPS.BASELINE_ID","GP_REST_CONFIG_OPS.BASELINE_HASH","GP_REST_CONFIG_OPS.BASELINE_STATION","GP_REST_CONFIG_OPS.ORIGIN_HASH",
        "GP_REST_BASELINES.OBS_ID","GP_REST_BASELINES.STATION","GP_REST_BASELINES.CLIENT_ID","GP_REST_BASELINES.TARGET_ID","GP_REST_BASELINES.SERVER_TARGET_ID","GP_REST_BASELINES.LOCAL_REV","GP_REST_BASELINES.PAYLOAD_HASH","GP_REST_BASELINES.PAYLOAD_HEX"];
    /// <summary>
    /// Every business-rule rejection in this class goes through here with status 409; only a
    /// missing schema uses 503 instead.
    /// </summary>
    private static RestaurantConfigurationException Conflict(string code) => new(code, 409);
    /// <summary>
    /// originHash is passed on by the write paths that carry an origin, and reads and diagnostics
    /// pass null; what the connection factory does with it is up to that implementation.
    /// </summary>
    private Task<FbConnection> Open(string org, string store, string? originHash, CancellationToken ct) =>
        connections.OpenMainAsync(org, store, originHash, ct);
    /// <summary>
    /// Concurrency gives each call a single snapshot, so related SELECTs agree with each other.
    /// NoWait makes a lock conflict with another writer fail at once instead of blocking.
    /// </summary>
    private static FbTransaction Transaction(FbConnection c, bool write) => c.BeginTransaction(new FbTransactionOptions
    {
        TransactionBehavior = (write ? FbTransactionBehavior.Write : FbTransactionBehavior.Read) | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait
    });
    /// <summary>
    /// Binds each (name, value) pair with AddWithValue; callers that need an explicit blob type add
    /// that parameter themselves afterwards.
    /// </summary>
    private static FbCommand Command(FbConnection c, FbTransaction tx, string sql, params (string Name, object Value)[] values)
    {
        FbCommand result = new(sql, c, tx);
        foreach (var (name, value) in values) result.Parameters.AddWithValue(name, value);
        return result;
    }
    /// <summary>
    /// Reads column names from the catalog table RDB$RELATION_FIELDS; TRIM removes the padding of
    /// the fixed-width name columns. Extra columns are ignored, and one missing pair makes the
    /// result false.
    /// </summary>
    private static async Task<bool> Ready(FbConnection c, CancellationToken ct)
    {
        using FbCommand query = new("SELECT TRIM(RDB$RELATION_NAME),TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME IN ('SETUP','STATION','GP_REST_CONFIG_OPS','GP_REST_BASELINES')", c);
        await using var reader = await query.ExecuteReaderAsync(ct);
        HashSet<string> found = new(StringComparer.Ordinal);
        while (await reader.ReadAsync(ct)) found.Add(reader.GetString(0) + "." + reader.GetString(1));
        return Required.All(found.Contains);
    }
    /// <summary>
    /// The strict form of Ready, used by operations that cannot proceed at all without the schema.
    /// </summary>
    private static async Task RequireReady(FbConnection c, CancellationToken ct)
    {
        if (!await Ready(c, ct)) throw new RestaurantConfigurationException("restaurant_schema_not_prepared", 503);
    }
    /// <summary>
    /// NULL reads as "", and trailing padding is removed so that fixed-width values compare equal
    /// to the strings callers pass in; numbers are formatted with the invariant culture.
    /// </summary>
    private static string Text(FbDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)?.TrimEnd() ?? "";
    /// <summary>
    /// SETUP must hold exactly one row. Zero rows and a second row are both rejected, so later
    /// updates that filter by ID can rely on a single target.
    /// </summary>
    private static async Task<RestaurantConfigurationStored> Current(FbConnection c, FbTransaction tx, CancellationToken ct)
    {
        using FbCommand query = Command(c, tx, "SELECT ID,RESTCFG_REV,RESTCFG_DOC,RESTCFG_HASH,RESTCFG_OP,RESTCFG_LOGREV FROM SETUP ORDER BY ID");
        await using var r = await query.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw Conflict("restaurant_setup_record_required");
        RestaurantConfigurationStored row = new(Convert.ToInt32(r.GetValue(0)), Text(r,1),Text(r,2),Text(r,3),Text(r,4),Text(r,5));
        if (await r.ReadAsync(ct)) throw Conflict("restaurant_setup_identity_ambiguous");
        return row;
    }
    /// <summary>
    /// Returns null only when no row has this OP_ID. An empty BASELINE_ID maps back to a null
    /// baseline reference, which matches how PrepareAsync stores "no baseline" as '' with station
    /// 0.
    /// </summary>
    private static async Task<RestaurantConfigurationOperation?> Operation(FbConnection c, FbTransaction tx, string id, CancellationToken ct)
    {
        using FbCommand query = Command(c, tx, "SELECT SETUP_ID,ORIGIN_HASH,OP_ID,EXPECTED_REV,PAYLOAD_HEX,PAYLOAD_HASH,REVISION,PUBLISH_STATE,ERROR_CODE,LOGSERVER_ID,LOG_REV,BASELINE_ID,BASELINE_HASH,BASELINE_STATION FROM GP_REST_CONFIG_OPS WHERE OP_ID=@id",("@id", id));
        await using var r = await query.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        RestaurantBaselineReference? b = Text(r, 11).Length > 0 ? new(Text(r, 11), Text(r, 12), Convert.ToInt32(r.GetValue(13))) : null;
        return new(Convert.ToInt32(r.GetValue(0)), Text(r,1),
            new(Text(r,2),Text(r,3),Text(r,4),Text(r,5)),
            Text(r,6),Text(r,7),Text(r,8),Convert.ToInt64(r.GetValue(9)),Text(r,10),b);
    }
    /// <summary>
    /// Despite the nullable return type, an unknown baseline raises a conflict instead of returning
    /// null.
    /// </summary>
    private static async Task<RestaurantBaselineObservation?> Baseline(
        FbConnection c, FbTransaction tx, RestaurantBaselineReference selected, CancellationToken ct)
    {
        // The JOIN accepts an observation only while it is still the one
        // STATION.RESTCFG_BASELINE_ID points at, and only if its stored payload hash still equals
        // the selected hash.
        const string query = "SELECT b.OBS_ID,b.STATION,b.CLIENT_ID,b.TARGET_ID,b.SERVER_TARGET_ID,b.LOCAL_REV,b.PAYLOAD_HASH,b.PAYLOAD_HEX FROM GP_REST_BASELINES b JOIN STATION s ON s.ID=b.STATION AND s.RESTCFG_BASELINE_ID=b.OBS_ID WHERE b.OBS_ID=@id AND b.STATION=@station AND b.PAYLOAD_HASH=@hash";
        using FbCommand command = Command(c,tx,query,("@id",selected.ObservationId), ("@station",selected.Station), ("@hash",selected.PayloadHash));
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw Conflict("verified_restaurant_baseline_not_current");
        RestaurantBaselineObservation value = new(Text(reader,0),Convert.ToInt32(reader.GetValue(1)),Text(reader,2),
            Text(reader,3),Text(reader,4),Text(reader,5),Text(reader,6),Text(reader,7));
        // A second matching row, or any of the three ids that is not exactly 64 ASCII hex
        // characters, is rejected. For example, a 63-character CLIENT_ID fails even if every
        // character is hex.
        if (await reader.ReadAsync(ct) || (new[] {value.ClientId,value.TargetId,value.ServerTargetId}).
            Any(x=>x.Length!=64 || x.Any(a=>!char.IsAsciiHexDigit(a)))) throw Conflict("restaurant_baseline_identity_invalid");
        return value;
    }
    /// <summary>
    /// Unlike the other entry points, a missing schema is reported as a view with the flag false
    /// and empty lists rather than as an exception.
    /// </summary>
    public async Task<RestaurantConfigurationStorageView> ReadAsync(string org, string store, CancellationToken ct)
    {
        await using FbConnection c = await Open(org, store, null, ct);
        if (!await Ready(c, ct)) return new(false,null,[],[],null);
        // A read-only snapshot, so the setup row, baselines, stations and pending operation all
        // come from the same moment.
        await using FbTransaction tx = Transaction(c, false);
        RestaurantConfigurationStored current = await Current(c,tx,ct);
        List<RestaurantBaselineSummary> baselines=new();
        List<RestaurantStationConfigurationStatus> stations=new();
        // Lists only current baselines, in station order, capped at 100 rows; the payload hex is
        // left out of the summary.
        using (FbCommand query = Command(c,tx,"SELECT FIRST 100 b.OBS_ID,b.STATION,b.CLIENT_ID,b.TARGET_ID,b.SERVER_TARGET_ID,b.LOCAL_REV,b.PAYLOAD_HASH FROM GP_REST_BASELINES b JOIN STATION s ON s.ID=b.STATION AND s.RESTCFG_BASELINE_ID=b.OBS_ID ORDER BY b.STATION"))
        await using (FbDataReader r=await query.ExecuteReaderAsync(ct))
            while(await r.ReadAsync(ct)) baselines.Add(new(Text(r,0),Convert.ToInt32(r.GetValue(1)),Text(r,2),Text(r,3),Text(r,4),Text(r,5),Text(r,6)));
        using (FbCommand query = Command(c,tx,"SELECT FIRST 100 ID,RESTCFG_APPLIED_REV,RESTCFG_APPLIED_HASH,QR_APPLIED_REV,QR_APPLIED_HASH FROM STATION ORDER BY ID"))
        await using (FbDataReader r=await query.ExecuteReaderAsync(ct))
            while(await r.ReadAsync(ct)) stations.Add(new(Convert.ToInt32(r.GetValue(0)),Text(r,1),Text(r,2),Text(r,3),Text(r,4)));
        // The pending slot is filled from the oldest operation still in 'prepared' state, with
        // OP_ID breaking ties on CREATED_AT.
        RestaurantPendingOriginal? pending=null;
        using(FbCommand query=Command(c,tx,"SELECT FIRST 1 OP_ID,REVISION,PAYLOAD_HASH,PUBLISH_STATE,ERROR_CODE,ORIGIN_HASH FROM GP_REST_CONFIG_OPS WHERE PUBLISH_STATE='prepared' ORDER BY CREATED_AT,OP_ID"))
        await using(FbDataReader r=await query.ExecuteReaderAsync(ct)) if(await r.ReadAsync(ct)) pending=new(Text(r,0),Text(r,1),Text(r,2),Text(r,3),Text(r,4),Text(r,5));
        await tx.CommitAsync(ct);
        return new(true,current,baselines.ToArray(),stations.ToArray(),pending);
    }
    /// <summary>
    /// Returns null for an unknown id. A missing schema throws here, while ReadAsync reports it
    /// instead.
    /// </summary>
    public async Task<RestaurantConfigurationOperation?> OperationAsync(string org, string store, string id, CancellationToken ct)
    {
        await using FbConnection c = await Open(org,store,null,ct); await RequireReady(c,ct);
        await using FbTransaction tx = Transaction(c,false);
        return await Operation(c,tx,id,ct);
    }
    public async Task<RestaurantBaselineObservation?> BaselineAsync(string org, string store, RestaurantBaselineReference selected, CancellationToken ct)
    {
        await using FbConnection c = await Open(org, store, null, ct); await RequireReady(c, ct);
        await using FbTransaction tx = Transaction(c, false); return await Baseline(c,tx,selected,ct);
    }
    /// <summary>
    /// Any station whose current baseline row exists counts as an observed floor. A write with no
    /// baseline and no expected revision is then refused, so an existing floor is imported first.
    /// </summary>
    private static async Task RequireNoObservedLegacyFloor(FbConnection c, FbTransaction tx, CancellationToken ct)
    {
        using FbCommand q = Command(c, tx, "SELECT FIRST 1 1 FROM STATION s JOIN GP_REST_BASELINES b ON b.STATION=s.ID AND b.OBS_ID=s.RESTCFG_BASELINE_ID");
        if (await q.ExecuteScalarAsync(ct) != null) throw Conflict("restaurant_existing_floor_requires_import");
    }
    /// <summary>
    /// Validation order matters. A replayed OP_ID is answered first, then baseline or first-write
    /// checks run, then semantic equality with the stored document, and only then the revision
    /// match and insert.
    /// </summary>
    public async Task<RestaurantConfigurationOperation> PrepareAsync(string org, string store, string originHash, RestaurantDecodedConfiguration decoded, RestaurantBaselineReference? baseline, CancellationToken ct)
    {
        await using FbConnection c = await Open(org, store, originHash, ct); await RequireReady(c, ct);
        await using FbTransaction tx = Transaction(c,true);
        // Idempotency: the same OP_ID with the same write, origin and baseline returns the stored
        // row unchanged, whatever state it has reached since.
        RestaurantConfigurationWrite original=decoded.Original; var duplicate=await Operation(c,tx,original.OperationId,ct);
        if(duplicate!=null)
        {
            if(duplicate.Original!=original || duplicate.OriginHash!=originHash || duplicate.Baseline!=baseline) throw Conflict("restaurant_original_operation_conflict");
            return duplicate;
        }
        RestaurantConfigurationStored current=await Current(c,tx,ct);
        // With a baseline, Baseline throws unless the observation is still current. With no
        // baseline and an empty expected revision, this is a first write, and the checks below
        // must all pass.
        if(baseline!=null) await Baseline(c,tx,baseline,ct);
        else if(original.ExpectedRevision.Length==0)
        {
            if(current.Revision.Length!=0) throw Conflict("restaurant_revision_conflict");
            await RequireNoObservedLegacyFloor(c,tx,ct);
            // Only one first write may be in flight: any other operation still 'prepared' blocks a
            // new one.
            using(FbCommand q=Command(c,tx,"SELECT FIRST 1 1 FROM GP_REST_CONFIG_OPS WHERE PUBLISH_STATE='prepared'")) if(await q.ExecuteScalarAsync(ct)!=null) throw Conflict("restaurant_operation_requires_review");
        }
        // Rebuilds the stored document from SETUP's payload and checks that moving to the new
        // document is allowed.
        if(current.Revision.Length>0)
        {
            OblaRo.Core.RestaurantCentralDocument priorDocument=RestaurantConfigurationContract.Decode(new RestaurantConfigurationWrite(current.OperationId,"",current.PayloadHex,current.PayloadHash),org,store).Document;
            RestaurantConfigurationContract.ValidateTransition(priorDocument,decoded.Document);
            // Because this runs before the revision check, resubmitting a document equal to the
            // stored one returns the operation that wrote it, even when the expected revision is
            // stale. It is still rejected if the origin hash differs.
            if(RestaurantConfigurationContract.SemanticallyEqual(priorDocument,decoded.Document))
            {
                RestaurantConfigurationOperation prior=await Operation(c,tx,current.OperationId,ct) ?? throw Conflict("restaurant_original_operation_missing");
                if(prior.OriginHash!=originHash) throw Conflict("restaurant_origin_changed");
                return prior;
            }
        }
        // Case-insensitive comparison, so an expected revision of "ab12" matches a stored "AB12".
        if(!current.Revision.Equals(original.ExpectedRevision,StringComparison.OrdinalIgnoreCase)) throw Conflict("restaurant_revision_conflict");
        // New rows start with LOG_REV '', LOGSERVER_ID 0 and an empty error. Later stages test
        // exactly these values: LOGSERVER_ID=0 in PreparedLogIdAsync and '' for "no baseline".
        const string insert="INSERT INTO GP_REST_CONFIG_OPS(OP_ID,SETUP_ID,EXPECTED_REV,REVISION,PAYLOAD_HASH,PAYLOAD_HEX,LOG_REV,LOGSERVER_ID,CREATED_AT,PUBLISH_STATE,ERROR_CODE,BASELINE_ID,BASELINE_HASH,BASELINE_STATION,ORIGIN_HASH) VALUES(@op,@setup,@expected,@rev,@hash,@body,'',0,@created,'prepared','',@baseline,@baselineHash,@station,@origin)";
        using FbCommand command=Command(c,tx,insert,("@op",original.OperationId),("@setup",current.SetupId),("@expected",original.ExpectedRevision),("@rev",decoded.Document.Revision),("@hash",original.PayloadHash),("@created",DateTime.UtcNow),
            ("@baseline",baseline?.ObservationId ?? ""),("@baselineHash",baseline?.PayloadHash ?? ""),("@station",baseline?.Station ?? 0),("@origin",originHash));
        // The hex payload is bound explicitly as a text blob rather than through AddWithValue.
        command.Parameters.Add("@body",FbDbType.Text).Value=original.PayloadHex;
        if(await command.ExecuteNonQueryAsync(ct)!=1) throw Conflict("restaurant_preparation_not_confirmed");
        // The inserted row is read back through Operation so the caller gets the same shape that
        // replays return.
        var row=await Operation(c,tx,original.OperationId,ct) ?? throw Conflict("restaurant_preparation_not_confirmed");
        // Commit ignores the token, so a cancellation arriving after the insert succeeded cannot
        // abandon a verified write at the last step.
        await tx.CommitAsync(CancellationToken.None);
        return row;
    }
    public async Task<RestaurantConfigurationOperation> CommitPreparedAsync(string org, string store, RestaurantConfigurationOperation original, CancellationToken ct)
    {
        await using FbConnection c = await Open(org, store, original.OriginHash, ct); await RequireReady(c,ct);
        await using FbTransaction tx=Transaction(c,true); var row=await Operation(c,tx,original.Original.OperationId,ct)??throw Conflict("restaurant_original_operation_missing");
        if(row.Original!=original.Original||row.OriginHash!=original.OriginHash||row.Baseline!=original.Baseline) throw Conflict("restaurant_original_operation_conflict");
        // Operations that have already left 'prepared' are returned as they are, so a repeated
        // commit does not write SETUP again.
        if(row.PublishState!="prepared") return row;
        RestaurantConfigurationStored current=await Current(c,tx,ct);
        // Rechecked inside this transaction, because SETUP may have moved since PrepareAsync
        // recorded the expected revision.
        if(current.SetupId!=row.SetupId||!current.Revision.Equals(row.Original.ExpectedRevision,StringComparison.OrdinalIgnoreCase)) throw Conflict("restaurant_revision_conflict");
        if(row.Baseline!=null) await Baseline(c,tx,row.Baseline,ct);
        else if(row.Original.ExpectedRevision.Length==0)
        {
            await RequireNoObservedLegacyFloor(c,tx,ct);
        }
        // The WHERE on RESTCFG_REV makes this an optimistic update. It binds current.Revision, the
        // stored spelling, because the match above ignores case. RESTCFG_LOGREV is left for
        // PublishedAsync.
        const string update="UPDATE SETUP SET RESTCFG_REV=@rev,RESTCFG_DOC=@body,RESTCFG_HASH=@hash,RESTCFG_OP=@op WHERE ID=@id AND RESTCFG_REV=@expected";
        using FbCommand command=Command(c,tx,update,("@rev",row.Revision),("@hash",row.Original.PayloadHash),("@op",row.Original.OperationId),("@id",row.SetupId),("@expected",current.Revision));
        command.Parameters.Add("@body",FbDbType.Text).Value=row.Original.PayloadHex;
        if(await command.ExecuteNonQueryAsync(ct)!=1) throw Conflict("restaurant_save_not_confirmed");
        RestaurantConfigurationStored saved=await Current(c,tx,ct);
        // Reads SETUP back in the same transaction and requires all four written values to match
        // before the operation is released.
        if(saved.Revision!=row.Revision||saved.PayloadHex!=row.Original.PayloadHex||saved.PayloadHash!=row.Original.PayloadHash||saved.OperationId!=row.Original.OperationId) throw Conflict("restaurant_readback_not_confirmed");
        // Moving from 'prepared' to 'pending' is guarded by the old state, so only one committer
        // can release the operation.
        using(FbCommand ready=Command(c,tx,"UPDATE GP_REST_CONFIG_OPS SET PUBLISH_STATE='pending',ERROR_CODE='' WHERE OP_ID=@id AND PUBLISH_STATE='prepared'",("@id",row.Original.OperationId)))
            if(await ready.ExecuteNonQueryAsync(ct)!=1) throw Conflict("restaurant_operation_state_conflict");
        await tx.CommitAsync(CancellationToken.None);
        // Returns the in-memory row with the new state rather than re-reading it.
        return row with {PublishState="pending",ErrorCode=""};
    }
    /// <summary>
    /// Moves a still-prepared operation to 'conflict' with one of the diagnostics that Prepare or
    /// Commit raise. Rows in any other state are left alone.
    /// </summary>
    public async Task PreparedConflictAsync(string org, string store, RestaurantConfigurationOperation original, string code, CancellationToken ct)
    {
        // Only these three codes are accepted; any other code is rejected before the database is
        // touched.
        if(code is not ("restaurant_revision_conflict" or "verified_restaurant_baseline_not_current" or "restaurant_existing_floor_requires_import")) throw Conflict("invalid_configuration_diagnostic");
        await using FbConnection c=await Open(org,store,null,ct); await using FbTransaction tx=Transaction(c,true);
        RestaurantConfigurationOperation row=await Operation(c,tx,original.Original.OperationId,ct)??throw Conflict("restaurant_original_operation_missing");
        // SamePublication also compares revision and setup id, which the checks in PrepareAsync
        // and CommitPreparedAsync do not.
        SamePublication(row,original); if(row.PublishState!="prepared") return;
        using FbCommand command=Command(c,tx,"UPDATE GP_REST_CONFIG_OPS SET PUBLISH_STATE='conflict',ERROR_CODE=@code WHERE OP_ID=@op AND PUBLISH_STATE='prepared'",("@code",code),("@op",row.Original.OperationId));
        // The affected-row count is not checked here.
        await command.ExecuteNonQueryAsync(ct); await tx.CommitAsync(CancellationToken.None);
    }
    /// <summary>
    /// Returns null when the schema is absent or no operation is pending; otherwise returns the
    /// oldest pending OP_ID, with OP_ID breaking ties on CREATED_AT.
    /// </summary>
    public async Task<string?> NextPendingAsync(string org, string store, CancellationToken ct)
    {
        await using FbConnection c=await Open(org,store,null,ct); if(!await Ready(c,ct)) return null;
        await using FbTransaction tx=Transaction(c,false);
        using FbCommand cmd=Command(c,tx,"SELECT FIRST 1 OP_ID FROM GP_REST_CONFIG_OPS WHERE PUBLISH_STATE='pending' ORDER BY CREATED_AT,OP_ID");
        return await cmd.ExecuteScalarAsync(ct) as string;
    }
    private static void SamePublication(RestaurantConfigurationOperation a,RestaurantConfigurationOperation b)
    {
        if(a.Original!=b.Original||a.OriginHash!=b.OriginHash||a.Revision!=b.Revision||a.SetupId!=b.SetupId||a.Baseline!=b.Baseline) throw Conflict("restaurant_original_operation_conflict");
    }
    /// <summary>
    /// Attaches the log-server id at most once. Repeating the call with the same id returns the
    /// row, and a different id is a conflict.
    /// </summary>
    public async Task<RestaurantConfigurationOperation> PreparedLogIdAsync(string org,string store,RestaurantConfigurationOperation original,long id,CancellationToken ct)
    {
        if(id<=0) throw Conflict("restaurant_logserver_identity_invalid");
        await using FbConnection c=await Open(org,store,original.OriginHash,ct); await using FbTransaction tx=Transaction(c,true);
        RestaurantConfigurationOperation row=await Operation(c,tx,original.Original.OperationId,ct)??throw Conflict("restaurant_original_operation_missing");
        SamePublication(row,original); if(row.LogServerId>0){if(row.LogServerId!=id) throw Conflict("restaurant_logserver_identity_conflict");return row;}
        // Only 'pending' operations can receive an id; a row in 'review', 'conflict' or 'prepared'
        // is refused.
        if(row.PublishState!="pending") throw Conflict("restaurant_publication_requires_review");
        using FbCommand update=Command(c,tx,"UPDATE GP_REST_CONFIG_OPS SET LOGSERVER_ID=@log WHERE OP_ID=@op AND LOGSERVER_ID=0 AND PUBLISH_STATE='pending'",("@log",id),("@op",row.Original.OperationId));
        // The LOGSERVER_ID=0 guard means a concurrent writer that set an id first makes this
        // update touch zero rows.
        if(await update.ExecuteNonQueryAsync(ct)!=1) throw Conflict("restaurant_logserver_prepare_conflict");
        RestaurantConfigurationOperation verified=await Operation(c,tx,row.Original.OperationId,ct)??throw Conflict("restaurant_logserver_prepare_conflict");
        if(verified.LogServerId!=id) throw Conflict("restaurant_logserver_prepare_conflict");
        await tx.CommitAsync(CancellationToken.None); return verified;
    }
    /// <summary>
    /// The caller must already hold the log-server id recorded by PreparedLogIdAsync, and it must
    /// match the stored one.
    /// </summary>
    public async Task<RestaurantConfigurationOperation> PublishedAsync(string org,string store,RestaurantConfigurationOperation original,CancellationToken ct)
    {
        if(original.LogServerId<=0) throw Conflict("restaurant_logserver_identity_invalid");
        await using FbConnection c=await Open(org,store,original.OriginHash,ct); await using FbTransaction tx=Transaction(c,true);
        RestaurantConfigurationOperation row=await Operation(c,tx,original.Original.OperationId,ct)??throw Conflict("restaurant_original_operation_missing");
        SamePublication(row,original); if(row.LogServerId!=original.LogServerId) throw Conflict("restaurant_logserver_identity_conflict");
        // Already published for this revision means nothing is left to do, so repeated calls
        // return the stored row.
        if(row.PublishState=="published"&&row.LoggedRevision==row.Revision) return row;
        // Both 'pending' and 'review' may be published; a 'review' row is cleared of its error
        // code by the update below.
        if(row.PublishState is not ("pending" or "review")) throw Conflict("restaurant_publication_requires_review");
        using(FbCommand update=Command(c,tx,"UPDATE GP_REST_CONFIG_OPS SET PUBLISH_STATE='published',ERROR_CODE='',LOG_REV=@rev WHERE OP_ID=@op AND LOGSERVER_ID=@log",("@rev",row.Revision),("@op",row.Original.OperationId),("@log",row.LogServerId)))
            if(await update.ExecuteNonQueryAsync(ct)!=1) throw Conflict("restaurant_publication_state_conflict");
        // Stamps the logged revision on SETUP only while SETUP still holds this revision,
        // operation and hash. Its row count is not checked, so if SETUP has moved on, the
        // operation is still marked published.
        using(FbCommand apply=Command(c,tx,"UPDATE SETUP SET RESTCFG_LOGREV=@rev WHERE ID=@id AND RESTCFG_REV=@rev AND RESTCFG_OP=@op AND RESTCFG_HASH=@hash",("@rev",row.Revision),("@id",row.SetupId),("@op",row.Original.OperationId),("@hash",row.Original.PayloadHash)))
            await apply.ExecuteNonQueryAsync(ct);
        RestaurantConfigurationOperation verified=await Operation(c,tx,row.Original.OperationId,ct)??throw Conflict("restaurant_publication_state_conflict");
        if(verified.PublishState!="published"||verified.LoggedRevision!=row.Revision||verified.LogServerId!=row.LogServerId) throw Conflict("restaurant_publication_state_conflict");
        await tx.CommitAsync(CancellationToken.None); return verified;
    }
    /// <summary>
    /// Records a diagnostic on a pending or reviewed operation. With review true the row moves to
    /// 'review'; otherwise it keeps its current state.
    /// </summary>
    public async Task FailureAsync(string org,string store,RestaurantConfigurationOperation original,string code,bool review,CancellationToken ct)
    {
        // The code is limited to 64 ASCII letters, digits or underscores; an empty code passes.
        if(code.Length>64 || code.Any(d=>!char.IsAsciiLetterOrDigit(d) && d is not '_')) throw Conflict("invalid_publication_diagnostic");
        await using FbConnection c=await Open(org,store,null,ct);
        await using FbTransaction tx=Transaction(c,true); RestaurantConfigurationOperation row=await Operation(c,tx,original.Original.OperationId,ct)??throw Conflict("restaurant_original_operation_missing");
        SamePublication(row,original);
        if(row.PublishState is "pending" or "review")
        {
            // For example, a 'pending' row with review false and code "timeout" stays 'pending'
            // but gains the code, while a 'review' row never drops back to 'pending' here.
            string state=review ? "review" : row.PublishState;
            // When neither state nor code changes, nothing is written and no commit is made.
            if(row.PublishState!=state || row.ErrorCode!=code)
            {
                using FbCommand update=Command(c,tx,"UPDATE GP_REST_CONFIG_OPS SET PUBLISH_STATE=@state,ERROR_CODE=@code WHERE OP_ID=@op AND PUBLISH_STATE<>'published'",("@state",state),("@code",code),("@op",row.Original.OperationId));
                if(await update.ExecuteNonQueryAsync(ct)!=1) throw Conflict("restaurant_publication_state_conflict");
                await tx.CommitAsync(CancellationToken.None);
            }
        }
    }
}
