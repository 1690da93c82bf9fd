/*
 * Wraps a FirebirdItemPhotoUrlStore bound to the IMAGE_URL column and passes the plain read, save
 * and clear calls straight through. It adds a prepared save for items selected for KitchenHub
 * publishing. Preparation reads a snapshot of the item's path, image root, current URL and
 * selection flag. SavePreparedUrlAsync later rechecks the source file, rereads the row WITH LOCK,
 * and updates only if the row still matches that snapshot. After committing, it reads the row
 * again in a new transaction and throws if the saved URL is not observed.
 */
using System.IO;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;

namespace OblaRo.ProductEdge;

/// <summary>Locked KitchenHub return-URL destination.</summary>
public sealed class FirebirdKitchenHubPhotoUrlStore(FirebirdConnectionProfileStore profiles)
  : IKitchenHubItemPhotoPreparationStore, IKitchenHubItemPhotoUrlStore, IItemPhotoUrlStore
{
  /// <summary>
  /// The flag true makes every delegated operation, and the shared Connect helper's callers, use
  /// IMAGE_URL.
  /// </summary>
  readonly FirebirdItemPhotoUrlStore destination=new(profiles,true);

  // The caller already holds the destination row lock. Compare values prepared
  // from this exact source immediately before the single-row, selection-fenced
  // update; the return URL never becomes an arbitrary client-provided string.
  internal const string SavePreparedSql="""
  UPDATE ITEMS SET IMAGE_URL=@url WHERE ID=@id AND IMAGE_PATH=@name
    AND COALESCE(TRIM(IMAGE_URL),'')=@previous AND PUBLISH_KITCHENHUB=1
  """;

  public Task<MenuPhotoReference?> ReadPhotoAsync(
    string org,string store,int itemId,CancellationToken ct)=>destination
      .ReadPhotoAsync(org,store,itemId,ct);

  public Task<(bool Available,string? Url)> ReadAsync(
    string org,string store,int itemId,CancellationToken ct)=>destination
      .ReadAsync(org,store,itemId,ct);

  public Task SaveAsync(string org,string store,MenuPhotoReference source,
    string sha256,string url,CancellationToken ct)=>destination.SaveAsync(
      org,store,source,sha256,url,ct);

  public Task ClearAsync(string org,string store,int itemId,string expectedUrl,
    CancellationToken ct)=>destination.ClearAsync(org,store,itemId,expectedUrl,ct);

  /// <summary>
  /// Reads without a lock in a read-only transaction; the result is the snapshot a caller later
  /// passes back as expected.
  /// </summary>
  public async Task<KitchenHubItemPhotoSource?> ReadPreparationSourceAsync(
    string org,string store,int itemId,CancellationToken ct){
    using var db=await destination.Connect(org,store,ct);
    using var tx=db.BeginTransaction(new FbTransactionOptions{
      TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency});
    return await ReadPreparationSource(db,tx,itemId,false,ct);
  }

  /// <summary>
  /// Missing columns are replaced by constants, a NULL URL and a selection of 0, so the row still
  /// reads, with SchemaAvailable true only when both columns exist. withLock appends WITH LOCK,
  /// which locks the row within the caller's write transaction. Returns null for a missing or
  /// soft-deleted item.
  /// </summary>
  static async Task<KitchenHubItemPhotoSource?> ReadPreparationSource(
    FbConnection db,FbTransaction tx,int itemId,bool withLock,CancellationToken ct){
    bool url=await FirebirdItemPhotoUrlStore.HasDestinationColumnAsync(db,tx,true,ct);
    bool selection=await FirebirdItemPublication.HasColumnAsync(db,tx,"PUBLISH_KITCHENHUB",ct);
    string active=await FirebirdSoftDelete.HasColumnAsync(db,tx,"ITEMS",ct)?" AND COALESCE(DELETED,0)=0":"";
    using var query=new FbCommand(
      "SELECT IMAGE_PATH,"+(url?"IMAGE_URL":"CAST(NULL AS VARCHAR(512))")+","
      +(selection?"PUBLISH_KITCHENHUB":"CAST(0 AS SMALLINT)")
      +" FROM ITEMS WHERE ID=@id"+active+(withLock?" WITH LOCK":""),db,tx);
    query.Parameters.AddWithValue("@id",itemId);
    string imagePath;string? imageUrl;bool enabled;
    using(var reader=await query.ExecuteReaderAsync(ct)){
      if(!await reader.ReadAsync(ct))return null;
      imagePath=reader.IsDBNull(0)?"":reader.GetString(0).Trim();
      imageUrl=reader.IsDBNull(1)?null:reader.GetString(1).Trim();
      // Only an exact 1 enables publishing; NULL or any other value reads as off.
      enabled=!reader.IsDBNull(2)&&Convert.ToInt32(reader.GetValue(2))==1;
    }
    using var setup=new FbCommand("SELECT FIRST 1 IMAGE_PATH FROM SETUP ORDER BY ID",db,tx);
    string imageRoot=Convert.ToString(await setup.ExecuteScalarAsync(ct))?.Trim()??"";
    return new KitchenHubItemPhotoSource(itemId,imageRoot,imagePath,imageUrl,url&&selection,enabled);
  }

  /// <summary>
  /// URLs are compared after trimming, with null treated as empty, so null and "" match. The
  /// current row must still have the schema and selection on; the expected flags themselves are not
  /// compared.
  /// </summary>
  internal static bool MatchesPreparation(KitchenHubItemPhotoSource? current,
    KitchenHubItemPhotoSource expected,string url)=>current!=null
      &&current.ItemId==expected.ItemId&&current.SchemaAvailable
      &&current.PublishKitchenHub
      &&current.ImagePath==expected.ImagePath&&current.ImageRoot==expected.ImageRoot
      &&(current.Url?.Trim()??"")==(url?.Trim()??"");

  public async Task SavePreparedUrlAsync(string org,string store,
    KitchenHubItemPhotoSource expected,string sha256,string url,CancellationToken ct){
    if(!expected.SchemaAvailable||!expected.PublishKitchenHub)
      throw new InvalidDataException("photo_selection_off");
    // A different existing URL is never replaced here; a blank one, or one already equal to url,
    // may proceed.
    if(!string.IsNullOrWhiteSpace(expected.Url)&&expected.Url!=url)
      throw new InvalidDataException("photo_url_requires_review");
    var bytes=await MenuPhotoFiles.ReadAsync(new(
      expected.ItemId,expected.ImageRoot!,expected.ImagePath!),ct);
    try{
      if(bytes.Sha256!=sha256||url!=$"{profiles.PhotoHostUrl}/p/{CloudflareProductPhotos.NamespaceFor(org,store)}/{sha256}.{(bytes.ContentType=="image/png"?"png":"jpg")}")
        throw new InvalidDataException("photo_source_changed");
    }finally{CryptographicOperations.ZeroMemory(bytes.Bytes);}
    using var db=await destination.Connect(org,store,ct);
    using(var tx=db.BeginTransaction(new FbTransactionOptions{
      TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.NoWait
        |FbTransactionBehavior.Concurrency})){
      // If the row already holds the new URL, the method returns without writing or verifying,
      // which makes retries harmless. Selection turned off is reported separately; otherwise the
      // row must still equal the snapshot with its old URL. For example, expected.Url null with a
      // current URL of "" and an unchanged path passes the second match.
      var current=await ReadPreparationSource(db,tx,expected.ItemId,true,ct);
      if(MatchesPreparation(current,expected,url))return;
      if(current!=null&&!current.PublishKitchenHub)
        throw new InvalidDataException("photo_selection_off");
      if(!MatchesPreparation(current,expected,expected.Url))
        throw new InvalidDataException("photo_source_changed");
      string active=await FirebirdSoftDelete.HasColumnAsync(db,tx,"ITEMS",ct)
        ?" AND COALESCE(DELETED,0)=0":"";
      using var update=new FbCommand(SavePreparedSql+active,db,tx);
      update.Parameters.AddWithValue("@id",expected.ItemId);
      update.Parameters.AddWithValue("@name",expected.ImagePath);
      // The trimmed old URL, or empty, matches COALESCE(TRIM(IMAGE_URL),'') in SavePreparedSql.
      update.Parameters.AddWithValue("@previous",expected.Url?.Trim()??"");
      update.Parameters.AddWithValue("@url",url);
      if(await update.ExecuteNonQueryAsync(ct)!=1)throw new InvalidDataException("photo_source_changed");
      await tx.CommitAsync(ct);
    }
    // Verification uses a new read transaction started after the commit, so it sees the committed
    // row.
    using var verify=db.BeginTransaction(new FbTransactionOptions{
      TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.NoWait
        |FbTransactionBehavior.Concurrency});
    var row=await ReadPreparationSource(db,verify,expected.ItemId,false,ct);
    if(!MatchesPreparation(row,expected,url))
      throw new InvalidDataException("photo_url_save_unconfirmed");
  }
}
