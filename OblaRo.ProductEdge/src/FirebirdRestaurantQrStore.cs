/*
 * Keeps restaurant station QR configuration in a Firebird database, moving each operation through
 * the STATION table and the GP_QR_CONFIG_OPS operation table. Most public methods first check that
 * every required column exists. Each public method then works inside one Concurrency NoWait
 * transaction. An operation is inserted as 'prepared' by PrepareAsync, applied to its station and
 * set to 'pending' by CommitAsync, given a log server id by PreparedLogIdAsync, and set to
 * 'published' by PublishedAsync. FailureAsync records an error code or moves the operation to
 * 'review'. Each write re-reads the rows it changed and throws a 409 conflict unless they match,
 * so the transaction is committed only after that check passes.
 */
using System.Data;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
namespace OblaRo.ProductEdge;
public sealed class FirebirdRestaurantQrStore(IRestaurantConfigurationConnections connections)
    : IRestaurantQrStorage,IRestaurantConfigurationPublicationStorage
{
    /// <summary>
    /// Selects the eight columns that Station(FbDataReader) maps by position, so their order must
    /// match that mapping. Callers append WHERE or ORDER BY, so the string must end without a
    /// clause. FIRST 100 caps any station list at 100 rows.
    /// </summary>
    private const string StationSql="SELECT FIRST 100 ID,QR_REQUEST_HEX,QR_REV,QR_OPERATION,QR_PAYLOAD_HASH,QR_APPLIED_REV,QR_APPLIED_HASH,QR_ENABLED FROM STATION";
    /// <summary>
    /// Every business-rule failure in this class is a RestaurantConfigurationException carrying a
    /// short code and HTTP 409.
    /// </summary>
    private static RestaurantConfigurationException Conflict(string code)=>
        new(code,StatusCodes.Status409Conflict);
    /// <summary>
    /// Concurrency gives the transaction a snapshot, so repeated reads within it see the same data.
    /// NoWait makes a lock conflict with another transaction fail at once instead of blocking.
    /// Lookups use read transactions and state changes use write transactions.
    /// </summary>
    private static FbTransaction Tx(FbConnection c,bool write)=>
        c.BeginTransaction(new FbTransactionOptions{TransactionBehavior=
            (write?FbTransactionBehavior.Write:FbTransactionBehavior.Read)|FbTransactionBehavior.Concurrency|
            FbTransactionBehavior.NoWait});
    /// <summary>
    /// Binds each name/value pair with AddWithValue, which lets the provider infer the type. The
    /// long hex bodies are added by their callers as FbDbType.Text instead.
    /// </summary>
    private static FbCommand Cmd(FbConnection c,FbTransaction tx,string sql,
        params (string Name,object Value)[] values){
        FbCommand q=new(sql,c,tx);
        foreach((string name,object value)in values)q.Parameters.AddWithValue(name,value);
        return q;
    }
    /// <summary>
    /// Turns NULL into "" and trims trailing spaces, as padded CHAR columns return them. Checks
    /// such as Revision.Length&gt;0 and PublishState=="prepared" rely on this. For example, a
    /// padded "prepared  " becomes "prepared".
    /// </summary>
    private static string Text(FbDataReader r,int i)=>
        r.IsDBNull(i)?"":Convert.ToString(r.GetValue(i),CultureInfo.InvariantCulture)?.TrimEnd()??"";
    /// <summary>
    /// Reads the system catalogue for both tables and builds a set of "TABLE.FIELD" names. It
    /// returns true only when every required name is present; extra columns are ignored. If
    /// GP_QR_CONFIG_OPS does not exist at all, its names are absent and the result is false.
    /// </summary>
    private static async Task<bool> Ready(FbConnection c,CancellationToken ct){
        string[] required=
        [
            "STATION.ID",
            "STATION.QR_ENABLED",
            "STATION.QR_STORE",
            "STATION.QR_DEVICE",
            "STATION.QR_REV",
            "STATION.QR_OPERATION",
            "STATION.QR_ENV",
            "STATION.QR_REQUEST_HEX",
            "STATION.QR_ENVELOPE_HEX",
            "STATION.QR_PAYLOAD_HASH",
            "STATION.QR_LOGREV",
            "STATION.QR_APPLIED_REV",
            "STATION.QR_APPLIED_HASH",
            "GP_QR_CONFIG_OPS.OP_ID",
            "GP_QR_CONFIG_OPS.EXPECTED_REV",
            "GP_QR_CONFIG_OPS.REVISION",
            "GP_QR_CONFIG_OPS.PAYLOAD_HASH",
            "GP_QR_CONFIG_OPS.PAYLOAD_HEX",
            "GP_QR_CONFIG_OPS.LOG_REV",
            "GP_QR_CONFIG_OPS.LOGSERVER_ID",
            "GP_QR_CONFIG_OPS.CREATED_AT",
            "GP_QR_CONFIG_OPS.PUBLISH_STATE",
            "GP_QR_CONFIG_OPS.ERROR_CODE",
            "GP_QR_CONFIG_OPS.ORIGIN_HASH",
            "GP_QR_CONFIG_OPS.STATION",
            "GP_QR_CONFIG_OPS.REQUEST_ID",
            "GP_QR_CONFIG_OPS.REGISTER_HASH",
            "GP_QR_CONFIG_OPS.REGISTER_HEX",
        ];
        // TRIM is needed because catalogue names are padded CHAR values and would otherwise never
        // equal the required strings.
        FbCommand q=new("SELECT TRIM(RDB$RELATION_NAME),TRIM(RDB$FIELD_NAME) "+
            "FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME IN ('STATION','GP_QR_CONFIG_OPS')",c);
        await using(q){
        await using FbDataReader r=await q.ExecuteReaderAsync(ct);
        HashSet<string> found=[];
        while(await r.ReadAsync(ct))found.Add(r.GetString(0)+"."+r.GetString(1));
        return required.All(found.Contains);}
    }
    /// <summary>
    /// Reports a missing schema as 503 qr_schema_not_prepared, whereas StationsAsync, StatusAsync
    /// and NextPendingAsync report it as offline or empty.
    /// </summary>
    private static async Task RequireReady(FbConnection c,CancellationToken ct){
        if(!await Ready(c,ct))throw new RestaurantConfigurationException(
            "qr_schema_not_prepared",StatusCodes.Status503ServiceUnavailable);
    }
    /// <summary>
    /// Maps a StationSql row by position. Any nonzero QR_ENABLED value counts as enabled.
    /// </summary>
    private static RestaurantQrStation Station(FbDataReader r)=>new(
        Convert.ToInt32(r.GetValue(0)),Text(r,1),Text(r,2),Text(r,3),Text(r,4),Text(r,5),
        Text(r,6),Convert.ToInt32(r.GetValue(7))!=0);
    /// <summary>
    /// Requires exactly one row for the ID. No row throws qr_station_missing and a second row
    /// throws qr_station_ambiguous.
    /// </summary>
    private static async Task<RestaurantQrStation> Station(FbConnection c,FbTransaction tx,
        int station,CancellationToken ct){
        FbCommand q=Cmd(c,tx,StationSql+" WHERE ID=@id",("@id",station));
        await using(q){
        await using FbDataReader r=await q.ExecuteReaderAsync(ct);
        if(!await r.ReadAsync(ct))throw Conflict("qr_station_missing");
        RestaurantQrStation row=Station(r);
        if(await r.ReadAsync(ct))throw Conflict("qr_station_ambiguous");
        return row;}
    }
    /// <summary>
    /// Returns null only when no row has this OP_ID. Otherwise it builds the publication from the
    /// columns in query order and wraps it with REQUEST_ID and the register hex and hash.
    /// </summary>
    private static async Task<RestaurantQrOperation?> Operation(FbConnection c,FbTransaction tx,
        string id,CancellationToken ct){
        FbCommand q=Cmd(c,tx,"SELECT STATION,ORIGIN_HASH,OP_ID,EXPECTED_REV,PAYLOAD_HEX,PAYLOAD_HASH,"+
            "REVISION,PUBLISH_STATE,ERROR_CODE,LOGSERVER_ID,LOG_REV,REQUEST_ID,REGISTER_HEX,REGISTER_HASH "+
            "FROM GP_QR_CONFIG_OPS WHERE OP_ID=@id",("@id",id));
        await using(q){
        await using FbDataReader r=await q.ExecuteReaderAsync(ct);
        if(!await r.ReadAsync(ct))return null;
        // The positional order here must follow the SELECT list: STATION, ORIGIN_HASH, then OP_ID,
        // EXPECTED_REV, PAYLOAD_HEX and PAYLOAD_HASH for the original write, then REVISION,
        // PUBLISH_STATE, ERROR_CODE, LOGSERVER_ID and LOG_REV.
        RestaurantConfigurationOperation publication=new(Convert.ToInt32(r.GetValue(0)),Text(r,1),
            new RestaurantConfigurationWrite(Text(r,2),Text(r,3),Text(r,4),Text(r,5)),
            Text(r,6),Text(r,7),Text(r,8),Convert.ToInt64(r.GetValue(9)),Text(r,10),null);
        RestaurantQrOperation operation=new(publication,Text(r,11),Text(r,12),Text(r,13));
        // Besides validating the delivery identity on its own, the row must agree with it. The
        // operation id, station, revision and request id must all match the stored columns.
        // Otherwise every caller, including the re-reads after writes, gets
        // qr_original_operation_invalid.
        RestaurantQrConfiguration.ValidateIdentity(operation.Delivery.Identity);
        if(operation.Delivery.Identity.OperationId!=publication.Original.OperationId||
            operation.Delivery.Identity.Station!=publication.SetupId||
            operation.Delivery.Identity.Revision!=publication.Revision||
            operation.Delivery.Identity.RequestId!=operation.RequestId)
            throw Conflict("qr_original_operation_invalid");
        return operation;}
    }
    /// <summary>
    /// When the schema is not ready, returns (false, []) instead of throwing. Otherwise returns
    /// stations ordered by ID, at most 100 because of StationSql.
    /// </summary>
    public async Task<(bool Online,RestaurantQrStation[] Stations)> StationsAsync(
        string org,string store,CancellationToken ct){
        await using FbConnection c=await connections.OpenMainAsync(org,store,null,ct);
        if(!await Ready(c,ct))return(false,[]);
        await using FbTransaction tx=Tx(c,false);
        FbCommand q=Cmd(c,tx,StationSql+" ORDER BY ID");
        await using(q){
        await using FbDataReader r=await q.ExecuteReaderAsync(ct);
        List<RestaurantQrStation> rows=[];
        while(await r.ReadAsync(ct))rows.Add(Station(r));
        return(true,[..rows]);}
    }
    /// <summary>
    /// Reads stations and operation history in one read transaction, so both lists come from the
    /// same snapshot.
    /// </summary>
    public async Task<RestaurantQrSnapshot> StatusAsync(string org,string store,CancellationToken ct){
        await using FbConnection c=await connections.OpenMainAsync(org,store,null,ct);
        if(!await Ready(c,ct))return new(false,[],[]);
        await using FbTransaction tx=Tx(c,false);List<RestaurantQrStation> stations=[];
        FbCommand q=Cmd(c,tx,StationSql+" ORDER BY ID");
        await using(q){
        await using(FbDataReader r=await q.ExecuteReaderAsync(ct))
        while(await r.ReadAsync(ct))stations.Add(Station(r));
        }
        List<RestaurantQrOperationStatus> ops=[];
        // Asks for 201 rows so that more than 200 can be detected without counting the whole
        // table.
        q=Cmd(c,tx,"SELECT FIRST 201 OP_ID,STATION,REVISION,PAYLOAD_HASH,PUBLISH_STATE,ERROR_CODE,ORIGIN_HASH "+
            "FROM GP_QR_CONFIG_OPS ORDER BY CREATED_AT,OP_ID");
        await using(q){
        await using(FbDataReader r=await q.ExecuteReaderAsync(ct))
        while(await r.ReadAsync(ct))ops.Add(new(Text(r,0),Convert.ToInt32(r.GetValue(1)),Text(r,2),
            Text(r,3),Text(r,4),Text(r,5),Text(r,6)));
        }
        // With 201 rows the history is rejected rather than returned truncated. With exactly 200
        // it is returned in full.
        if(ops.Count>200)throw Conflict("qr_operation_history_review_required");
        await tx.CommitAsync(ct);
        return new(true,[..stations],[..ops]);
    }
    public async Task<RestaurantQrOperation?> OperationAsync(string org,string store,
        string id,CancellationToken ct){
        await using FbConnection c=await connections.OpenMainAsync(org,store,null,ct);
        await RequireReady(c,ct);
        await using FbTransaction tx=Tx(c,false);
        return await Operation(c,tx,id,ct);
    }
    /// <summary>
    /// Finds the oldest prepared operation for the station, ordered by CREATED_AT with OP_ID as
    /// tie-breaker. It then loads that operation within the same snapshot.
    /// </summary>
    public async Task<RestaurantQrOperation?> PendingAsync(string org,string store,
        int station,CancellationToken ct){
        await using FbConnection c=await connections.OpenMainAsync(org,store,null,ct);
        await RequireReady(c,ct);
        await using FbTransaction tx=Tx(c,false);
        FbCommand q=Cmd(c,tx,"SELECT FIRST 1 OP_ID FROM GP_QR_CONFIG_OPS WHERE STATION=@station AND "+
            "PUBLISH_STATE='prepared' ORDER BY CREATED_AT,OP_ID",("@station",station));
        await using(q){
        // ExecuteScalarAsync gives null when there is no row, and the type pattern treats that as
        // no pending operation.
        if(await q.ExecuteScalarAsync(ct) is not string id)return null;
        return await Operation(c,tx,id,ct);}
    }
    /// <summary>
    /// Parses the request the station stored and checks the delivery against it. It then requires
    /// the request's station number to equal the row's ID.
    /// </summary>
    private static void Match(RestaurantQrStation station,RestaurantQrStationDelivery delivery){
        RestaurantQrStationRequest request=RestaurantQrContract.Request(station.RequestHex);
        RestaurantQrStationProvisioning.Match(request,delivery);
        if(request.Station!=station.Station)throw Conflict("qr_verified_station_changed");
    }
    /// <summary>
    /// Repeating a call with the same operation id is harmless. If the stored row has the same
    /// origin hash, payload, register data and expected revision, it is returned unchanged. Any
    /// difference throws qr_original_operation_conflict.
    /// </summary>
    public async Task<RestaurantQrOperation> PrepareAsync(string org,string store,
        RestaurantQrJob job,CancellationToken ct){
        RestaurantQrSelection selection=job.Selection;
        await using FbConnection c=await connections.OpenMainAsync(org,store,job.OriginHash,ct);
        await RequireReady(c,ct);
        await using FbTransaction tx=Tx(c,true);
        RestaurantQrOperation? existing=await Operation(c,tx,selection.OperationId,ct);
        if(existing is not null){
            if(existing.Publication.OriginHash!=job.OriginHash||
                existing.Publication.Original.PayloadHex!=job.PayloadHex||
                existing.Publication.Original.PayloadHash!=job.PayloadHash||
                existing.RegisterHex!=job.RegisterHex||existing.RegisterHash!=job.RegisterHash||
                existing.Publication.Original.ExpectedRevision!=selection.ExpectedRevision)
                throw Conflict("qr_original_operation_conflict");
            return existing;
        }
        // For a new operation, the station must still match the delivery. The station must also
        // still carry the request hash and revision that the selection was made against.
        RestaurantQrStation station=await Station(c,tx,selection.Station,ct);
        Match(station,job.Delivery);
        if(RestaurantQrContract.Hash(Convert.FromHexString(station.RequestHex))
            !=selection.RequestHash||station.Revision!=selection.ExpectedRevision)
            throw Conflict("qr_verified_station_changed");
        FbCommand pending=Cmd(c,tx,"SELECT FIRST 1 OP_ID FROM GP_QR_CONFIG_OPS "+
            "WHERE STATION=@station AND PUBLISH_STATE='prepared'",("@station",selection.Station));
        object? active;
        // This command is not in an await using block, so finally disposes it even when the query
        // throws.
        try{active=await pending.ExecuteScalarAsync(ct);}
        finally{await pending.DisposeAsync();}
        // Only one prepared operation may exist per station; a second must wait until the first
        // leaves 'prepared'.
        if(active is string)throw Conflict("qr_original_pending_operation_required");
        // Only a never-configured station may be prepared: it must be disabled and have an empty
        // revision after trimming.
        if(station.Enabled||station.Revision.Length>0)
            throw Conflict("qr_existing_configuration_requires_review");
        // A new row starts as 'prepared' with an empty LOG_REV and ERROR_CODE, and LOGSERVER_ID 0.
        // PreparedLogIdAsync later treats 0 as "not yet assigned".
        FbCommand q=Cmd(c,tx,"INSERT INTO GP_QR_CONFIG_OPS(OP_ID,EXPECTED_REV,REVISION,PAYLOAD_HASH,"+
            "PAYLOAD_HEX,LOG_REV,LOGSERVER_ID,CREATED_AT,PUBLISH_STATE,ERROR_CODE,ORIGIN_HASH,STATION,"+
            "REQUEST_ID,REGISTER_HASH,REGISTER_HEX) VALUES(@op,@expected,@rev,@hash,@body,'',0,@created,"+
            "'prepared','',@origin,@station,@request,@registerHash,@registerBody)",
            ("@op",selection.OperationId),("@expected",selection.ExpectedRevision),
            ("@rev",job.Delivery.Identity.Revision),("@hash",job.PayloadHash),
            ("@created",DateTime.UtcNow),("@origin",job.OriginHash),("@station",selection.Station),
            ("@request",selection.RequestId),("@registerHash",job.RegisterHash));
        await using(q){
        // Both hex bodies are bound explicitly as Text rather than left to type inference.
        q.Parameters.Add("@body",FbDbType.Text).Value=job.PayloadHex;
        q.Parameters.Add("@registerBody",FbDbType.Text).Value=job.RegisterHex;
        if(await q.ExecuteNonQueryAsync(ct)!=1)throw Conflict("qr_preparation_unconfirmed");}
        // Re-reading through Operation applies the same identity checks to the inserted row before
        // anything is committed.
        RestaurantQrOperation? row=await Operation(c,tx,selection.OperationId,ct)??
            throw Conflict("qr_preparation_unconfirmed");
        // Cancellation is checked one last time. The commit itself then gets
        // CancellationToken.None, so a late cancellation cannot interrupt it halfway.
        ct.ThrowIfCancellationRequested();
        await tx.CommitAsync(CancellationToken.None);return row;
    }
    /// <summary>
    /// Applies a prepared operation to its station. The stored operation must still equal the
    /// caller's copy. Once the state is past 'prepared', the stored row is returned without
    /// changes, so a repeated call only reads.
    /// </summary>
    public async Task<RestaurantQrOperation> CommitAsync(
        string org,string store,RestaurantQrOperation original,
        CancellationToken ct){
        RestaurantConfigurationOperation originalPublication=original.Publication;
        await using FbConnection c=await connections.OpenMainAsync(org,store,
            originalPublication.OriginHash,ct);
        await RequireReady(c,ct);
        await using FbTransaction tx=Tx(c,true);
        RestaurantQrOperation operation=await Operation(c,tx,originalPublication.Original.OperationId,ct)??
            throw Conflict("qr_original_operation_missing");
        if(operation!=original)throw Conflict("qr_original_operation_conflict");
        if(originalPublication.PublishState!="prepared")return operation;
        RestaurantQrStation station=await Station(c,tx,originalPublication.SetupId,ct);
        Match(station,operation.Delivery);
        RestaurantQrConfigurationIdentity identity=operation.Delivery.Identity;
        // The identity's organization and store must be the ones this connection was opened for.
        if(identity.OrganizationId!=org||identity.StoreId!=store)
            throw Conflict("qr_scope_changed");
        if(station.Revision!=originalPublication.Original.ExpectedRevision)
            throw Conflict("qr_revision_conflict");
        // The QR_REV=@expected guard means a station whose revision changed since the earlier read
        // updates zero rows, which throws qr_revision_conflict. QR_ENV is always written as
        // 'SANDBOX'.
        FbCommand q=Cmd(c,tx,"UPDATE STATION SET QR_ENABLED=1,QR_STORE=@store,QR_DEVICE=@device,"+
            "QR_REV=@rev,QR_OPERATION=@op,QR_ENV='SANDBOX',QR_ENVELOPE_HEX=@body,"+
            "QR_PAYLOAD_HASH=@hash WHERE ID=@id AND QR_REV=@expected",("@store",identity.MarketStoreId),
            ("@device",identity.DeviceId),("@rev",identity.Revision),("@op",identity.OperationId),
            ("@hash",originalPublication.Original.PayloadHash),("@id",identity.Station),
            ("@expected",originalPublication.Original.ExpectedRevision));
        await using(q){
        q.Parameters.Add("@body",FbDbType.Text).Value=originalPublication.Original.PayloadHex;
        if(await q.ExecuteNonQueryAsync(ct)!=1)throw Conflict("qr_revision_conflict");}
        // The prepared-to-pending step is guarded in the WHERE clause, so only one transaction can
        // make it.
        q=Cmd(c,tx,"UPDATE GP_QR_CONFIG_OPS SET PUBLISH_STATE='pending',ERROR_CODE='' "+
            "WHERE OP_ID=@op AND PUBLISH_STATE='prepared'",("@op",identity.OperationId));
        await using(q){
        var updated=await q.ExecuteNonQueryAsync(ct);
        if(updated!=1)throw Conflict("qr_commit_unconfirmed");}
        // Reads back both rows and requires the station to carry the new operation, revision and
        // payload hash, and the operation to be 'pending'.
        RestaurantQrStation saved=await Station(c,tx,identity.Station,ct);
        RestaurantQrOperation row=await Operation(c,tx,identity.OperationId,ct)??
            throw Conflict("qr_commit_unconfirmed");
        if(saved.OperationId!=identity.OperationId||saved.Revision!=identity.Revision||
            saved.PayloadHash!=originalPublication.Original.PayloadHash||
            row.Publication.PublishState!="pending")throw Conflict("qr_commit_unconfirmed");
        ct.ThrowIfCancellationRequested();
        await tx.CommitAsync(CancellationToken.None);return row;
    }
    /// <summary>
    /// Compares only the parts that no later step changes: the original write, origin hash, station
    /// and revision. State, error code and log fields are left out because the following methods
    /// update them.
    /// </summary>
    private static void Same(RestaurantConfigurationOperation a,RestaurantConfigurationOperation b){
        if(a.Original!=b.Original||a.OriginHash!=b.OriginHash||a.SetupId!=b.SetupId||
            a.Revision!=b.Revision)throw Conflict("qr_original_operation_conflict");
    }
    /// <summary>
    /// Returns the oldest pending operation id. It returns null when there is none or the schema is
    /// missing.
    /// </summary>
    public async Task<string?> NextPendingAsync(string org,string store,CancellationToken ct){
        await using FbConnection c=await connections.OpenMainAsync(org,store,null,ct);
        if(!await Ready(c,ct))return null;
        await using FbTransaction tx=Tx(c,false);
        FbCommand q=Cmd(c,tx,"SELECT FIRST 1 OP_ID FROM GP_QR_CONFIG_OPS WHERE "+
            "PUBLISH_STATE='pending' ORDER BY CREATED_AT,OP_ID");
        await using(q)return await q.ExecuteScalarAsync(ct) as string;
    }
    /// <summary>
    /// Records the log server id once. Positive ids only, because 0 marks "unassigned" in both the
    /// insert and the WHERE clause.
    /// </summary>
    public async Task<RestaurantConfigurationOperation> PreparedLogIdAsync(
        string org,string store,RestaurantConfigurationOperation original,
        long id,CancellationToken ct){
        if(id<=0)throw Conflict("qr_logserver_identity_invalid");
        await using FbConnection c=await connections.OpenMainAsync(org,store,original.OriginHash,ct);
        await using FbTransaction tx=Tx(c,true);
        RestaurantConfigurationOperation row=(await Operation(c,tx,original.Original.OperationId,ct)??
            throw Conflict("qr_original_operation_missing")).Publication;
        Same(row,original);
        // An id already stored makes the call idempotent. The same id returns the row, and a
        // different id is a conflict.
        if(row.LogServerId>0){
            if(row.LogServerId!=id)throw Conflict("qr_logserver_identity_conflict");
            return row;
        }
        if(row.PublishState!="pending")throw Conflict("qr_publication_requires_review");
        FbCommand q=Cmd(c,tx,"UPDATE GP_QR_CONFIG_OPS SET LOGSERVER_ID=@log WHERE OP_ID=@op "+
            "AND LOGSERVER_ID=0 AND PUBLISH_STATE='pending'",("@log",id),("@op",row.Original.OperationId));
        await using(q){
        if(await q.ExecuteNonQueryAsync(ct)!=1)throw Conflict("qr_logserver_prepare_conflict");}
        RestaurantConfigurationOperation? saved=(await Operation(c,tx,row.Original.OperationId,ct))?.Publication;
        // When the re-read returns null, saved?.LogServerId is null, which differs from id and so
        // also throws.
        if(saved?.LogServerId!=id)throw Conflict("qr_logserver_prepare_conflict");
        await tx.CommitAsync(CancellationToken.None);return saved;
    }
    /// <summary>
    /// Marks a pending or review operation as published and sets LOG_REV to its REVISION. It needs
    /// the stored log server id to equal the caller's.
    /// </summary>
    public async Task<RestaurantConfigurationOperation> PublishedAsync(
        string org,string store,RestaurantConfigurationOperation original,CancellationToken ct){
        if(original.LogServerId<=0)throw Conflict("qr_logserver_identity_invalid");
        await using FbConnection c=await connections.OpenMainAsync(org,store,original.OriginHash,ct);
        await using FbTransaction tx=Tx(c,true);
        RestaurantConfigurationOperation row=(await Operation(c,tx,original.Original.OperationId,ct)??
            throw Conflict("qr_original_operation_missing")).Publication;
        Same(row,original);
        if(row.LogServerId!=original.LogServerId)throw Conflict("qr_logserver_identity_conflict");
        // Already published at its own revision counts as success, so a repeated call changes
        // nothing.
        if(row.PublishState=="published"&&row.LoggedRevision==row.Revision)return row;
        if(row.PublishState is not("pending"or"review"))throw Conflict("qr_publication_requires_review");
        FbCommand q=Cmd(c,tx,"UPDATE GP_QR_CONFIG_OPS SET PUBLISH_STATE='published',ERROR_CODE='',"+
            "LOG_REV=@rev WHERE OP_ID=@op AND LOGSERVER_ID=@log",("@rev",row.Revision),
            ("@op",row.Original.OperationId),("@log",row.LogServerId));
        await using(q){
        if(await q.ExecuteNonQueryAsync(ct)!=1)throw Conflict("qr_publication_state_conflict");}
        // Sets the station's QR_LOGREV only while the station still holds this operation's
        // revision, operation id and payload hash. The affected count is not checked, so the
        // operation is still marked published even when the station has changed since.
        q=Cmd(c,tx,"UPDATE STATION SET QR_LOGREV=@rev WHERE ID=@id "+
            "AND QR_REV=@rev AND QR_OPERATION=@op AND QR_PAYLOAD_HASH=@hash",
            ("@rev",row.Revision),("@id",row.SetupId),("@op",row.Original.OperationId),
            ("@hash",row.Original.PayloadHash));
        await using(q){await q.ExecuteNonQueryAsync(ct);}
        RestaurantConfigurationOperation? saved=(await Operation(c,tx,row.Original.OperationId,ct))?.Publication;
        // Confirms the state, LOG_REV and log server id before committing. Any mismatch leaves
        // nothing committed.
        if(saved?.PublishState!="published"||saved.LoggedRevision!=row.Revision||
            saved.LogServerId!=row.LogServerId)throw Conflict("qr_publication_state_conflict");
        await tx.CommitAsync(CancellationToken.None);return saved;
    }
    /// <summary>
    /// The code may be at most 64 ASCII letters, digits or underscores; an empty code passes.
    /// Operations that are not pending or in review are left alone without error.
    /// </summary>
    public async Task FailureAsync(string org,string store,RestaurantConfigurationOperation original,
        string code,bool review,CancellationToken ct){
        if(code.Length>64||code.Any(character=>!char.IsAsciiLetterOrDigit(character)&&character!='_'))
            throw Conflict("qr_diagnostic_invalid");
        await using FbConnection c=await connections.OpenMainAsync(org,store,null,ct);
        await using FbTransaction tx=Tx(c,true);
        RestaurantConfigurationOperation row=(await Operation(c,tx,original.Original.OperationId,ct)??
            throw Conflict("qr_original_operation_missing")).Publication;
        Same(row,original);
        if(row.PublishState is not("pending"or"review"))return;
        // With review false the state stays as it is and only ERROR_CODE changes. For example, a
        // pending operation given code "timeout" stays 'pending' with that code.
        string state=review?"review":row.PublishState;
        // Skips the write when nothing would change, so repeating the same failure is a no-op.
        if(row.PublishState==state&&row.ErrorCode==code)return;
        // The state guard in the WHERE clause makes a concurrent move out of pending or review
        // update zero rows, which throws qr_publication_state_conflict.
        FbCommand q=Cmd(c,tx,"UPDATE GP_QR_CONFIG_OPS SET PUBLISH_STATE=@state,ERROR_CODE=@code "+
            "WHERE OP_ID=@op AND PUBLISH_STATE IN ('pending','review')",("@state",state),
            ("@code",code),("@op",row.Original.OperationId));
        await using(q){
        if(await q.ExecuteNonQueryAsync(ct)!=1)throw Conflict("qr_publication_state_conflict");}
        await tx.CommitAsync(CancellationToken.None);
    }
}
