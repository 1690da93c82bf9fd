/*
 * Reads and writes a per-item photo URL on the ITEMS table of a store's Firebird database, which
 * it reaches through the connection profile for an org and store. The kitchenHub flag decides
 * whether reads, clears and saves use the ITEMS_URL or the IMAGE_URL column. Each public method
 * opens its own unpooled connection and a NoWait concurrency transaction, and checks the column's
 * system-table definition before touching it. Writes are fenced by WHERE clauses on the item id
 * plus either the stored file name or the expected old URL, so a row that changed since it was
 * read is left alone. FbException is rethrown as an IOException with a fixed code.
 */
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;

namespace OblaRo.ProductEdge;

public sealed class FirebirdItemPhotoUrlStore : IItemPhotoUrlStore
{
  /// <summary>
  /// kitchenHub is fixed at construction: the public constructor sets it false, and the internal
  /// one lets a wrapper select the IMAGE_URL column.
  /// </summary>
  readonly FirebirdConnectionProfileStore profiles; readonly bool kitchenHub;
  internal const string AddColumnSql="ALTER TABLE ITEMS ADD ITEMS_URL VARCHAR(512) CHARACTER SET ASCII";
  internal const string SaveSql="UPDATE ITEMS SET ITEMS_URL=@url WHERE ID=@id AND IMAGE_PATH=@name",ClearSql="UPDATE ITEMS SET ITEMS_URL='' WHERE ID=@id AND TRIM(ITEMS_URL)=@expected";
  public FirebirdItemPhotoUrlStore(FirebirdConnectionProfileStore profiles):this(profiles,false){}
  internal FirebirdItemPhotoUrlStore(FirebirdConnectionProfileStore profiles,bool kitchenHub){this.profiles=profiles;this.kitchenHub=kitchenHub;}
  string Column=>kitchenHub?"IMAGE_URL":"ITEMS_URL";
  internal static string DestinationSaveSql(bool kitchenHub)=>kitchenHub
    ?"UPDATE ITEMS SET IMAGE_URL=@url WHERE ID=@id AND IMAGE_PATH=@name"
    :SaveSql;
  internal static string DestinationClearSql(bool kitchenHub)=>kitchenHub
    ?"UPDATE ITEMS SET IMAGE_URL='' WHERE ID=@id AND TRIM(IMAGE_URL)=@expected"
    :ClearSql;
  /// <summary>
  /// Adds ITEMS_URL only when it is absent, and only if ITEMS.ID reports field type code 8;
  /// otherwise it throws before any DDL runs. If the column already exists, HasColumnAsync still
  /// validates its definition and may throw.
  /// </summary>
  internal static async Task AddColumnAsync(FbConnection db,CancellationToken ct){
    using var tx=db.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency});
    if(!await HasColumnAsync(db,tx,ct)){
      using(var key=new FbCommand("SELECT f.RDB$FIELD_TYPE FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE WHERE r.RDB$RELATION_NAME='ITEMS' AND r.RDB$FIELD_NAME='ID'",db,tx))
        if(Convert.ToInt32(await key.ExecuteScalarAsync(ct))!=8)throw new InvalidDataException("photo_item_identity_incompatible");
      using(var add=new FbCommand(AddColumnSql,db,tx))await add.ExecuteNonQueryAsync(ct);
    }
    // Commits even when nothing was added, which ends the write transaction before the
    // confirmation read.
    await tx.CommitAsync(ct);
    // The check runs in a new transaction started after the commit, so it reads the committed
    // schema rather than the write transaction's snapshot.
    using var check=db.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency});
    if(!await HasColumnAsync(db,check,ct))throw new InvalidDataException("photo_url_schema_unconfirmed");
  }
  /// <summary>
  /// Always returns a faulted task, so any caller that awaits it gets InvalidOperationException and
  /// no URLs are copied.
  /// </summary>
  internal static Task<int> PreservePreviousUrlsAsync(FbConnection db,CancellationToken ct)=>
    Task.FromException<int>(new InvalidOperationException("photo_destination_copy_not_allowed"));
  /// <summary>
  /// The caller owns the returned open connection and must dispose it. If opening fails, the
  /// connection is disposed here before the exception propagates.
  /// </summary>
  internal async Task<FbConnection> Connect(string org,string store,CancellationToken ct){
    var p=await profiles.RequireAsync(org,store,ct);
    var db=new FbConnection(new FbConnectionStringBuilder{Database=p.Database,DataSource=p.Host,Port=p.Port,UserID=p.User,Password=p.Password,Charset=p.Charset,Dialect=3,Pooling=false,NoDatabaseTriggers=true,ConnectionTimeout=15,CommandTimeout=20}.ConnectionString);
    try{await db.OpenAsync(ct);return db;}catch{db.Dispose();throw;}
  }
  /// <summary>
  /// Returns null for a nonpositive id, a missing or soft-deleted item, or a blank IMAGE_PATH. The
  /// image root comes from the first SETUP row by ID and is empty when that row or value is
  /// missing.
  /// </summary>
  public async Task<MenuPhotoReference?> ReadPhotoAsync(string org,string store,int itemId,CancellationToken ct){
    if(itemId<=0)return null;
    try{using var db=await Connect(org,store,ct);using var tx=db.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency});
      // The DELETED filter is appended only when ITEMS has that column, so the same query also
      // runs on databases without soft delete.
      string active=await FirebirdSoftDelete.HasColumnAsync(db,tx,"ITEMS",ct)?" AND COALESCE(DELETED,0)=0":"";
      using var item=new FbCommand("SELECT IMAGE_PATH FROM ITEMS WHERE ID=@id"+active,db,tx);item.Parameters.AddWithValue("@id",itemId);
      var name=Convert.ToString(await item.ExecuteScalarAsync(ct))?.Trim();if(string.IsNullOrWhiteSpace(name))return null;
      using var setup=new FbCommand("SELECT FIRST 1 IMAGE_PATH FROM SETUP ORDER BY ID",db,tx);
      var root=Convert.ToString(await setup.ExecuteScalarAsync(ct))?.Trim()??"";
      return new MenuPhotoReference(itemId,root,name);
    }catch(FbException){throw new IOException("photo_source_read_unavailable");}
  }
  /// <summary>
  /// Available is false when the destination column does not exist. A missing item or a NULL value
  /// yields an empty string rather than null, because Convert.ToString maps null and DBNull to
  /// empty.
  /// </summary>
  public async Task<(bool Available,string? Url)> ReadAsync(string org,string store,int itemId,CancellationToken ct){
    try{using var db=await Connect(org,store,ct);using var tx=db.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency});
      if(!await HasDestinationColumnAsync(db,tx,kitchenHub,ct))return(false,null);
      using var command=new FbCommand("SELECT "+Column+" FROM ITEMS WHERE ID=@id",db,tx);command.Parameters.AddWithValue("@id",itemId);
      var value=await command.ExecuteScalarAsync(ct);return(true,Convert.ToString(value)?.Trim());
    }catch(FbException){throw new IOException("photo_url_read_unavailable");}
  }
  /// <summary>
  /// Always checks ITEMS_URL, whatever the instance's kitchenHub flag.
  /// </summary>
  internal static async Task<bool> HasColumnAsync(FbConnection db,FbTransaction tx,CancellationToken ct)=>
    await HasDestinationColumnAsync(db,tx,false,ct);
  /// <summary>
  /// Returns false when the column is absent. It returns true when the column has field type code
  /// 37, a declared length of at least 512 and no computed source. Any other definition throws, for
  /// example a column only 255 characters long, so writes never target a column that cannot hold
  /// the URL.
  /// </summary>
  internal static async Task<bool> HasDestinationColumnAsync(
    FbConnection db,FbTransaction tx,bool kitchenHub,CancellationToken ct){
    using var command=new FbCommand(@"SELECT f.RDB$FIELD_TYPE,f.RDB$CHARACTER_LENGTH,f.RDB$COMPUTED_BLR
FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE
WHERE r.RDB$RELATION_NAME='ITEMS' AND r.RDB$FIELD_NAME=@column",db,tx);
    command.Parameters.AddWithValue("@column",kitchenHub?"IMAGE_URL":"ITEMS_URL");
    using var reader=await command.ExecuteReaderAsync(ct);
    if(!await reader.ReadAsync(ct))return false;
    if(Convert.ToInt32(reader.GetValue(0))!=37||Convert.ToInt32(reader.GetValue(1))<512||!reader.IsDBNull(2))
      throw new InvalidDataException("photo_url_schema_incompatible");
    return true;
  }
  /// <summary>
  /// A nonpositive id or a blank expectedUrl throws before any connection is opened.
  /// </summary>
  public async Task ClearAsync(string org,string store,int itemId,string expectedUrl,CancellationToken ct){
    if(itemId<=0||string.IsNullOrWhiteSpace(expectedUrl))throw new InvalidDataException("photo_url_changed");
    try{using var db=await Connect(org,store,ct);
      using var tx=db.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency});
    if(!await HasDestinationColumnAsync(db,tx,kitchenHub,ct))throw new InvalidDataException("photo_url_schema_required");
    string active=await FirebirdSoftDelete.HasColumnAsync(db,tx,"ITEMS",ct)?" AND COALESCE(DELETED,0)=0":"";
    using var update=new FbCommand(DestinationClearSql(kitchenHub)+active,db,tx);
      update.Parameters.AddWithValue("@id",itemId);update.Parameters.AddWithValue("@expected",expectedUrl.Trim());
      var changed=await update.ExecuteNonQueryAsync(ct);
    // When no row was updated, a blank or NULL current value counts as already cleared and the
    // transaction commits. A missing or soft-deleted item, where the scalar is null, or a
    // different nonblank URL throws.
    if(changed!=1)
    {using var current=new FbCommand("SELECT "+Column+" FROM ITEMS WHERE ID=@id"+active,db,tx);current.Parameters.AddWithValue("@id",itemId);var value=await current.ExecuteScalarAsync(ct);if(value==null||!string.IsNullOrWhiteSpace(Convert.ToString(value)))throw new InvalidDataException("photo_url_changed");}
    await tx.CommitAsync(ct);
    }catch(FbException){throw new IOException("photo_url_clear_unconfirmed");}
  }
  public async Task SaveAsync(string org,string store,MenuPhotoReference source,string sha256,string url,CancellationToken ct){
    try{await SaveCoreAsync(org,store,source,sha256,url,ct);}
    catch(FbException){throw new IOException("photo_url_save_unconfirmed");}
  }
  /// <summary>
  /// Rereads the source file and checks both its hash and the URL. The URL must equal
  /// PhotoHostUrl/p/namespace/hash plus png for image/png and jpg otherwise; for example, a PNG
  /// with hash abc must end in /abc.png. The buffer is zeroed whether or not the check passes.
  /// </summary>
  async Task SaveCoreAsync(string org,string store,MenuPhotoReference source,string sha256,string url,CancellationToken ct){
    // Verify the source again immediately before mutating.
    var bytes=await MenuPhotoFiles.ReadAsync(source,ct);
    try{if(bytes.Sha256!=sha256||url!=$"{profiles.PhotoHostUrl}/p/{CloudflareProductPhotos.NamespaceFor(org,store)}/{sha256}.{(bytes.ContentType=="image/png"?"png":"jpg")}")throw new InvalidDataException("photo_source_changed");}
    finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes.Bytes);}
    var p=await profiles.RequireAsync(org,store,ct);
    using var db=new FbConnection(new FbConnectionStringBuilder{Database=p.Database,DataSource=p.Host,Port=p.Port,UserID=p.User,Password=p.Password,Charset=p.Charset,Dialect=3,Pooling=false,NoDatabaseTriggers=true,ConnectionTimeout=15,CommandTimeout=20}.ConnectionString);
    await db.OpenAsync(ct);
    using var tx=db.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency});
    if(!await HasDestinationColumnAsync(db,tx,kitchenHub,ct))throw new InvalidDataException("photo_url_schema_required");
    string active=await FirebirdSoftDelete.HasColumnAsync(db,tx,"ITEMS",ct)?" AND COALESCE(DELETED,0)=0":"";
    using var update=new FbCommand(DestinationSaveSql(kitchenHub)+active,db,tx);
    update.Parameters.AddWithValue("@id",source.ProductId);
    update.Parameters.AddWithValue("@name",source.FileName);
    update.Parameters.AddWithValue("@url",url);
    var changed=await update.ExecuteNonQueryAsync(ct);
    // Zero rows means the item is gone, deleted, or no longer points at the verified file name.
    // The throw skips the commit, so disposal discards the transaction.
    if(changed!=1)throw new InvalidDataException("photo_source_changed");
    await tx.CommitAsync(ct);
  }
}
