/*
 * Writes a configuration operation's notification into the Firebird LOGSQL table once and then
 * checks that the written row is still there. When the operation has no log id yet, a write
 * transaction that locks LOGSQL reloads the stored operation. If that stored copy already carries
 * an id, it is adopted. Otherwise a row is inserted, its id is checked, the id is recorded through
 * the publication storage, and the insert is committed. In every case a separate read transaction
 * then confirms the row and the origin hash before the operation is returned.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed class FirebirdRestaurantConfigurationDelivery(IRestaurantConfigurationStorage storage,
 IRestaurantConfigurationPublicationStorage publications, IRestaurantConfigurationOrigin origin,
 IRestaurantConfigurationConnections connections, string sourceTable = "SETUP",
 Func<RestaurantConfigurationOperation, string>? notification = null) : IRestaurantConfigurationDelivery
{
 /// <summary>
 /// Every rejection is raised as a 409 that carries only the code.
 /// </summary>
 static RestaurantConfigurationException Review(string code) => new(code, 409);

 /// <summary>
 /// Both modes use read-committed record versions and take a protected lock on LOGSQL, waiting up
 /// to five seconds for it, so inserts and checks are serialized against other lockers of the
 /// table.
 /// </summary>
 static FbTransaction Reserve(FbConnection c,bool write) => c.BeginTransaction(new FbTransactionOptions{
  TransactionBehavior=(write?FbTransactionBehavior.Write:FbTransactionBehavior.Read)|
   FbTransactionBehavior.ReadCommitted|FbTransactionBehavior.RecVersion|FbTransactionBehavior.Wait,
  WaitTimeout=TimeSpan.FromSeconds(5),
  LockTables=new Dictionary<string,FbTransactionBehavior>{["LOGSQL"]=(write?FbTransactionBehavior.LockWrite:FbTransactionBehavior.LockRead)|FbTransactionBehavior.Protected}});

 async Task RequireOrigin(string org,string store,RestaurantConfigurationOperation op,CancellationToken ct)
 {
  // The origin hash is recomputed and compared on each call, so a change at any point between
  // steps aborts the operation.
  if(await origin.ReadAsync(org,store,ct)!=op.OriginHash)throw Review("restaurant_origin_changed");
 }

 async Task<FbConnection> OpenLog(string org,string store,RestaurantConfigurationOperation op,CancellationToken ct)
 {
  await RequireOrigin(org,store,op,ct);
  return await connections.OpenLogAsync(org,store,op.OriginHash,ct);
 }

 async Task Confirm(FbConnection c,FbTransaction tx,long id,string xml,CancellationToken ct)
 {
  await using var query=new FbCommand("SELECT SOURCE,SQL,XML FROM LOGSQL WHERE ID=@id",c,tx);
  query.Parameters.Add("@id",FbDbType.BigInt).Value=id;
  await using var r=await query.ExecuteReaderAsync(ct);
  // A match needs exactly one row whose three columns are non-null and whose trimmed values equal
  // the source table, "UPDATE" and the expected XML; a second row with the same id also fails.
  if(!await r.ReadAsync(ct) || r.IsDBNull(0)||r.IsDBNull(1)||r.IsDBNull(2)||r.GetString(0).TrimEnd()!=sourceTable||
   r.GetString(1).TrimEnd()!="UPDATE"||r.GetString(2).TrimEnd()!=xml||await r.ReadAsync(ct))
   throw Review("restaurant_prepared_logserver_missing_or_changed");
 }

 public async Task<RestaurantConfigurationOperation> DeliverAsync(string org,string store,RestaurantConfigurationOperation op,CancellationToken ct)
 {
  if(sourceTable is not("SETUP" or "STATION"))throw Review("restaurant_notification_invalid");
  string xml=notification?.Invoke(op)??RestaurantConfigurationPublisher.Notification(op);
  // A log id of zero means nothing has been written yet; a nonzero id goes straight to
  // verification.
  if(op.LogServerId==0)
  {
   if(op.PublishState!="pending")throw Review("restaurant_publication_requires_review");
   await using var c=await OpenLog(org,store,op,ct);
   await using var tx=Reserve(c,true);
   var recovered=await storage.OperationAsync(org,store,op.Original.OperationId,ct);
   var current=recovered??throw Review("restaurant_original_operation_missing");
   if(current.Original!=op.Original||current.OriginHash!=op.OriginHash)throw Review("restaurant_original_operation_conflict");
   // If the stored copy already has a log id, an earlier attempt got as far as recording it, so
   // that copy is reused instead of inserting a second row.
   if(current.LogServerId>0)op=current;
   else
   {
    await using var maximum=new FbCommand("SELECT COALESCE(MAX(ID),0) FROM LOGSQL",c,tx);
    long watermark=Convert.ToInt64(await maximum.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
    await using var insert=new FbCommand("INSERT INTO LOGSQL(DATETIME,SOURCE,SQL,XML) VALUES(CURRENT_TIMESTAMP,@source,@action,@xml) RETURNING ID",c,tx);
    insert.Parameters.Add("@source",FbDbType.VarChar,20).Value=sourceTable;
    insert.Parameters.Add("@action",FbDbType.VarChar,6).Value="UPDATE";
    insert.Parameters.Add("@xml",FbDbType.VarChar,5000).Value=xml;
    object? identifier=await insert.ExecuteScalarAsync(ct);
    long id=identifier is null or DBNull?0:Convert.ToInt64(identifier,CultureInfo.InvariantCulture);
    // The new id must exceed the prior maximum, e.g. with a maximum of 41 an id of 41 or lower is
    // rejected.
    if(id<=0||id<=watermark)throw Review("restaurant_logserver_sequence_requires_review");
    await using var count=new FbCommand("SELECT COUNT(*) FROM LOGSQL WHERE ID=@id",c,tx);
    count.Parameters.Add("@id",FbDbType.BigInt).Value=id;
    if(Convert.ToInt64(await count.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)!=1)throw Review("restaurant_logserver_identity_ambiguous");
    // Once the row exists, recording the id and committing ignore the token, but a cancellation
    // before the commit still leaves the insert uncommitted.
    op=await publications.PreparedLogIdAsync(org,store,op,id,CancellationToken.None);
    await RequireOrigin(org,store,op,ct);
    ct.ThrowIfCancellationRequested();
    await tx.CommitAsync(CancellationToken.None);
   }
  }
  // Verification uses a new connection and a read transaction, so it sees only committed data.
  await using var verifyConnection=await OpenLog(org,store,op,ct);
  await using var verify=Reserve(verifyConnection,false);
  await Confirm(verifyConnection,verify,op.LogServerId,xml,ct);await RequireOrigin(org,store,op,ct);await verify.CommitAsync(ct);return op;
 }
}
