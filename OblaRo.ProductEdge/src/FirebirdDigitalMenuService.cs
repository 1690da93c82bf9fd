/*
 * Reads, searches and saves digital menus kept in a store's Firebird database, and finds the
 * entertainment file for the store's screens. Each public call opens its own unpooled connection
 * from the org/store profile and works inside a snapshot transaction. Read loads every menu with
 * its non-deleted details joined to item, section and department data, then stamps each menu with
 * a SHA-256 checksum. SaveOnConnection validates through Normalize, compares the submitted
 * checksum with the stored menu's to detect concurrent edits, writes the header and details, and
 * re-reads in the same transaction before committing.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Linq;

namespace OblaRo.ProductEdge;

public sealed class FirebirdDigitalMenuService
{
    FirebirdConnectionProfileStore profiles; public FirebirdDigitalMenuService(FirebirdConnectionProfileStore profiles){this.profiles=profiles;}
    /// <summary>
    /// Pooling is off and database triggers are skipped; connect waits up to 10 seconds and
    /// commands up to 30. If opening fails the connection is disposed before rethrowing, so the
    /// caller only ever gets an open connection and must dispose it.
    /// </summary>
    async Task<FbConnection> Open(string org, string store, CancellationToken ct){var p=await profiles.RequireAsync(org,store,ct);var db=new FbConnection(new FbConnectionStringBuilder{Database=p.Database,DataSource=p.Host,Port=p.Port,UserID=p.User,Password=p.Password,Charset=p.Charset,Pooling=false,NoDatabaseTriggers=true,ConnectionTimeout=10,CommandTimeout=30}.ToString());try{await db.OpenAsync(ct);return db;}catch{await db.DisposeAsync();throw;}}
    /// <summary>
    /// S turns NULL into "" and trims trailing blanks left by padded CHAR columns; N and D turn
    /// NULL into 0.
    /// </summary>
    static string S(DbDataReader r,string name){return r[name] is DBNull?"":Convert.ToString(r[name])!.TrimEnd();}static int N(DbDataReader r,string name){return r[name] is DBNull?0:Convert.ToInt32(r[name]);}static decimal D(DbDataReader r,string name){return r[name] is DBNull?0M:Convert.ToDecimal(r[name]);}
    /// <summary>
    /// Both the detail join in Read and the query in SearchAsync alias their columns to these
    /// names, so both must keep producing them.
    /// </summary>
    static DigitalMenuItem Item(DbDataReader r,decimal feeRate)=>new(N(r,"ITEM_ID"),S(r,"BARCODE"),S(r,"DESCRIP"),D(r,"PRICE1"),S(r,"SECTION_NAME"),N(r,"DEPARTMENT_ID"),S(r,"DEPARTMENT_NAME"),feeRate);
    /// <summary>
    /// A 16-byte GUID in Base64 is always 24 characters ending in "==" and may hold "/" or "+".
    /// ValidId also requires that re-encoding the decoded bytes gives the same text, which rejects
    /// non-canonical forms; malformed Base64 gives false.
    /// </summary>
    internal static string NewId()=>Convert.ToBase64String(Guid.NewGuid().ToByteArray());internal static bool ValidId(string id){try{return id.Length==24&&Convert.FromBase64String(id).Length==16&&Convert.ToBase64String(Convert.FromBase64String(id))==id;}catch(FormatException){return false;}}
    /// <summary>
    /// The hash covers the serialized menu with Checksum cleared, the joined Item data dropped and
    /// details ordered by Id. Item price or name changes therefore leave it unchanged, while any
    /// stored menu or detail field changes it.
    /// </summary>
    internal static string Hash(DigitalMenu m)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(m with{Checksum="",Details=m.Details.Select(d=>d with{Item=null}).OrderBy(d=>d.Id,StringComparer.Ordinal).ToArray()}))));
    internal static DigitalMenu Normalize(DigitalMenu m)
    {
        // The layout is checked first, so its errors surface before the other rules.
        m.Layout?.Validate(root: true);
        // An empty Id marks a new menu; any other Id must be a canonical generated id.
        if(m.Id!=""&&!ValidId(m.Id))throw new InvalidOperationException("Invalid menu ID.");
        if(string.IsNullOrWhiteSpace(m.Description)||m.Description.Trim().Length>100)throw new InvalidOperationException("Enter a menu name (maximum 100 characters).");
        // Allowed ranges: MenuType 1 to 5, Orientation 0 or 1, PageSeconds 1 to 3600, TextScale
        // 0.25 to 4.
        if(m.MenuType is<1 or>5||m.Orientation is<0 or>1||m.PageSeconds is<1 or>3600||m.TextScale is<.25M or>4M)throw new InvalidOperationException("Invalid menu display settings.");
        if(m.Template is not("quick-gold" or "quick-sale" or "deli-fresh" or "deli-lunch" or "quick-red" or "quick-purple" or "burger-sides" or "meat-counter" or "sections" or "featured" or "cards" or "market-grid" or "market-spotlight" or "photo-price-list" or "butcher-combos" or "family-combos" or "meat-offer-sign"))throw new InvalidOperationException("Select a supported template.");
        // Accepts #RRGGBB or #RRGGBBAA; a null color is tested as "" and rejected.
        foreach(var color in new[]{m.BackgroundColor,m.TextColor,m.PriceColor}) if(!Regex.IsMatch(color??"","^#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?$"))throw new InvalidOperationException("Invalid color.");
        // Duplicates are found by comparing counts: two details with ItemId 7 give one distinct
        // value against a length of two, so the menu is rejected.
        if(m.Details==null||m.Details.Length>500||m.Details.Select(d=>d.ItemId).Distinct().Count()!=m.Details.Length)throw new InvalidOperationException("A menu supports up to 500 unique items. An item cannot appear twice.");
        if(m.BackgroundImagePath.Length>500||m.Details.Any(d=>d.ItemId<=0||d.SortOrder<0||d.HdImagePath.Length>500||d.Id!=""&&!ValidId(d.Id)))throw new InvalidOperationException("Invalid menu item or image reference.");
        // Only non-empty detail ids are compared, since new details arrive with "".
        var ids=m.Details.Where(d=>d.Id!="").Select(d=>d.Id).ToArray();if(ids.Distinct(StringComparer.Ordinal).Count()!=ids.Length)throw new InvalidOperationException("Duplicate detail ID.");
        // Only Description is rewritten; every other field passes through as given.
        return m with{Description=m.Description.Trim()};
    }
    public async Task<DigitalMenu[]> ReadAsync(string org, string store, CancellationToken ct)
    {
        // A read-only NoWait snapshot gives ReadAsync a consistent view of menus and details.
        using var db=await Open(org,store,ct);await using var tx=await db.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency},ct);return await Read(db,tx,ct);
    }
    /// <summary>
    /// The menu as the player shows it: only an active, not deleted menu. An id taken from a route
    /// keeps its "/" escaped (%2F), so it is unescaped here; a menu id holds no "%" of its own.
    /// </summary>
    public async Task<DigitalMenu?> ReadPublishedAsync(string org, string store, string id, CancellationToken ct)=>(await ReadAsync(org,store,ct)).FirstOrDefault(m=>m.Id==Uri.UnescapeDataString(id)&&m.Active&&!m.Deleted);
    /// <summary>The menu as the back office edits it, active or not, for a preview before publishing.</summary>
    public async Task<DigitalMenu?> ReadDraftAsync(string org, string store, string id, CancellationToken ct)=>(await ReadAsync(org,store,ct)).FirstOrDefault(m=>m.Id==Uri.UnescapeDataString(id)&&!m.Deleted);
    /// <summary>
    /// Runs in the caller's transaction, so SaveOnConnection can read and re-read within its own
    /// write transaction.
    /// </summary>
    internal static async Task<DigitalMenu[]> Read(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        // The display fee rate is read once and applied to every item. Deleted menus are still
        // returned with their Deleted flag, and an empty DESIGN_JSON yields a null Layout.
        var feeRate=await DisplayPriceFee.ReadAsync(db,tx,ct);var menus=new List<DigitalMenu>();using(var cmd=new FbCommand("SELECT * FROM MENUDIGITAL ORDER BY DESCRIPTION,ID",db,tx))using(var r=await cmd.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))menus.Add(new(){Id=S(r,"ID"),Description=S(r,"DESCRIPTION"),MenuType=N(r,"MENU_TYPE"),Template=S(r,"TEMPLATE"),Orientation=N(r,"ORIENTATION"),BackgroundColor=S(r,"BACKGROUND_COLOR"),TextColor=S(r,"TEXT_COLOR"),PriceColor=S(r,"PRICE_COLOR"),BackgroundImagePath=S(r,"BACKGROUND_IMAGE_PATH"),TextScale=D(r,"TEXT_SCALE"),ShowImage=N(r,"SHOW_IMAGE")==1,ShowPrice=N(r,"SHOW_PRICE")==1,PageSeconds=N(r,"PAGE_SECONDS"),Active=N(r,"ACTIVE")==1,Deleted=N(r,"DELETED")==1,Layout=string.IsNullOrEmpty(S(r,"DESIGN_JSON"))?null:JsonSerializer.Deserialize<DigitalMenuLayout>(S(r,"DESIGN_JSON"))});
        // Deleted details are excluded and rows are grouped by MENU_ID in SORT_ORDER, then ID
        // order. The LEFT JOINs keep a detail whose item is missing, with empty or zero item
        // fields.
        var details=new Dictionary<string,List<DigitalMenuDetail>>(StringComparer.Ordinal);using(var cmd=new FbCommand("SELECT d.*,i.BARCODE,i.DESCRIP,i.PRICE1,s.DESCRIP AS SECTION_NAME,i.DPTO AS DEPARTMENT_ID,p.DESCRIP AS DEPARTMENT_NAME FROM MENUDIGITAL_DET d LEFT JOIN ITEMS i ON i.ID=d.ITEM_ID LEFT JOIN SECTION s ON s.ID=i.SECTION LEFT JOIN DPTO p ON p.ID=i.DPTO WHERE d.DELETED=0 ORDER BY d.SORT_ORDER,d.ID",db,tx))using(var r=await cmd.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct)){var id=S(r,"MENU_ID");if(!details.TryGetValue(id,out var list))details[id]=list=[];list.Add(new(){Id=S(r,"ID"),ItemId=N(r,"ITEM_ID"),SortOrder=N(r,"SORT_ORDER"),Featured=N(r,"FEATURED")==1,Active=N(r,"ACTIVE")==1,HdImagePath=S(r,"HD_IMAGE_PATH"),Item=Item(r,feeRate)});}
        // A menu without details gets an empty array, and the checksum is taken only after details
        // are attached so it covers them.
        return menus.Select(m=>m with{Details=details.GetValueOrDefault(m.Id)?.ToArray()??[]}).Select(m=>m with{Checksum=Hash(m)}).ToArray();
    }
    /// <summary>
    /// The entertainment a store's menu screens play: the file named "entertainment" beside the store's
    /// menu photos, a video by its extension (.mp4, .webm) or a picture; none gives a null Attachment.
    /// </summary>
    public Task<DigitalMenuEntertainmentResult> EntertainmentAsync(string org, string store, CancellationToken ct)
    {
        var folder=Path.Combine(profiles.DataDirectory,"digital-menu-images",DigitalMenuPhotos.StoreFolderName(org,store));
        // A missing folder gives no attachment; otherwise the first file matching entertainment.*
        // is used.
        var path=Directory.Exists(folder)?Directory.EnumerateFiles(folder,"entertainment.*").FirstOrDefault():null;
        // The extension is lower-cased first, so "entertainment.MP4" counts as video; every other
        // extension is treated as an image.
        return Task.FromResult(new DigitalMenuEntertainmentResult(path is null?null:new(path,Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".webm"?"video":"image")));
    }
    public async Task<DigitalMenuItem[]> SearchAsync(string org, string store, string term, CancellationToken ct)
    {
        // A blank term returns an empty array without opening a connection.
        if(string.IsNullOrWhiteSpace(term))return [];using var db=await Open(org,store,ct);await using var tx=await db.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency},ct);
        // Returns at most 50 non-deleted items (a NULL DELETED counts as 0) whose barcode or
        // description contains the term. The term is trimmed and cut to 100 characters to fit the
        // parameter size.
        var feeRate=await DisplayPriceFee.ReadAsync(db,tx,ct);using var cmd=new FbCommand("SELECT FIRST 50 i.ID AS ITEM_ID,i.BARCODE,i.DESCRIP,i.PRICE1,s.DESCRIP AS SECTION_NAME,i.DPTO AS DEPARTMENT_ID,p.DESCRIP AS DEPARTMENT_NAME FROM ITEMS i LEFT JOIN SECTION s ON s.ID=i.SECTION LEFT JOIN DPTO p ON p.ID=i.DPTO WHERE COALESCE(i.DELETED,0)=0 AND (i.BARCODE CONTAINING @q OR i.DESCRIP CONTAINING @q) ORDER BY i.DESCRIP,i.ID",db,tx);cmd.Parameters.Add("@q",FbDbType.VarChar,100).Value=term.Trim()[..Math.Min(term.Trim().Length,100)];using var r=await cmd.ExecuteReaderAsync(ct);var list=new List<DigitalMenuItem>();while(await r.ReadAsync(ct))list.Add(Item(r,feeRate));return list.ToArray();
    }
    public async Task<DigitalMenu> SaveAsync(string org, string store, DigitalMenu input, CancellationToken ct)
    {
        using var db=await Open(org,store,ct);
        // A MENUDIGITAL primary-key clash is retried twice on the same connection, each try in a
        // fresh transaction; a third clash, or any other error, propagates.
        for(int retry=0;;retry++)try{return await SaveOnConnection(db,input,ct);}catch(FbException ex) when(retry<2&&ex.Message.Contains("PK_MENUDIGITAL",StringComparison.OrdinalIgnoreCase)){}
    }
    internal static async Task<DigitalMenu> SaveOnConnection(FbConnection db, DigitalMenu input, CancellationToken ct)
    {
        var m=Normalize(input);
        // NoWait makes a write conflict with another transaction fail at once instead of blocking.
        await using var tx=await db.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.NoWait|FbTransactionBehavior.Concurrency},ct);
        try
        {
            var existing=(await Read(db,tx,ct)).SingleOrDefault(x=>x.Id==m.Id);
            // An existing menu can only be saved when its submitted checksum equals the current
            // one; a missing menu, an empty checksum or any change since loading rejects the save.
            if(m.Id!=""&&(existing==null||m.Checksum==""||m.Checksum!=existing.Checksum))throw new InvalidOperationException("The menu changed. Reload before saving.");
            var id=existing?.Id??NewId();
            var args=new Dictionary<string,object?>{["DESCRIPTION"]=m.Description,["MENU_TYPE"]=m.MenuType,["TEMPLATE"]=m.Template,["ORIENTATION"]=m.Orientation,["BACKGROUND_COLOR"]=m.BackgroundColor,["TEXT_COLOR"]=m.TextColor,["PRICE_COLOR"]=m.PriceColor,["BACKGROUND_IMAGE_PATH"]=m.BackgroundImagePath,["TEXT_SCALE"]=m.TextScale,["SHOW_IMAGE"]=m.ShowImage?1:0,["SHOW_PRICE"]=m.ShowPrice?1:0,["PAGE_SECONDS"]=m.PageSeconds,["ACTIVE"]=m.Active?1:0,["DELETED"]=m.Deleted?1:0};
            // The args keys supply both the column list and the parameter names, so a new header
            // column needs only one dictionary entry.
            var sql=existing is null?$"INSERT INTO MENUDIGITAL(ID,{string.Join(',',args.Keys)}) VALUES(@ID,{string.Join(',',args.Keys.Select(k=>"@"+k))})":"UPDATE MENUDIGITAL SET "+string.Join(',',args.Keys.Select(k=>k+"=@"+k))+",UPDATED_AT=CURRENT_TIMESTAMP WHERE ID=@ID";
            args["ID"]=id;await Exec(sql,args);
            // The layout is written in a separate statement as a text blob, and a null layout
            // clears the stored design.
            using(var cmd=new FbCommand("UPDATE MENUDIGITAL SET DESIGN_JSON=@design WHERE ID=@id",db,tx))
            {
                cmd.Parameters.Add("@design",FbDbType.Text).Value=m.Layout is null?DBNull.Value:JsonSerializer.Serialize(m.Layout);
                cmd.Parameters.AddWithValue("@id",id);await cmd.ExecuteNonQueryAsync(ct);
            }
            // Every detail of the menu is soft-deleted first; only those in the input are revived
            // or inserted below, so omitted details stay deleted.
            await Exec("UPDATE MENUDIGITAL_DET SET DELETED=1,UPDATED_AT=CURRENT_TIMESTAMP WHERE MENU_ID=@M",new(){["M"]=id});
            foreach(var d in m.Details)
            {
                // The lookup also finds soft-deleted rows for this menu and item. A detail that
                // carries an Id must match that row, so ids cannot be moved between menus or
                // items.
                using var cmd=new FbCommand("SELECT ID FROM MENUDIGITAL_DET WHERE MENU_ID=@m AND ITEM_ID=@i",db,tx);cmd.Parameters.AddWithValue("@m",id);cmd.Parameters.AddWithValue("@i",d.ItemId);var found=Convert.ToString(await cmd.ExecuteScalarAsync(ct))?.Trim();if(d.Id!=""&&d.Id!=found)throw new InvalidOperationException("Detail does not belong to this menu/item.");
                // An existing row keeps its id; only a new menu/item pair gets a generated one.
                var detailArgs=new Dictionary<string,object?>{["ID"]=string.IsNullOrEmpty(found)?NewId():found,["M"]=id,["I"]=d.ItemId,["O"]=d.SortOrder,["F"]=d.Featured?1:0,["A"]=d.Active?1:0,["H"]=d.HdImagePath};
                await Exec(string.IsNullOrEmpty(found)?"INSERT INTO MENUDIGITAL_DET(ID,MENU_ID,ITEM_ID,SORT_ORDER,FEATURED,ACTIVE,HD_IMAGE_PATH) VALUES(@ID,@M,@I,@O,@F,@A,@H)":"UPDATE MENUDIGITAL_DET SET SORT_ORDER=@O,FEATURED=@F,ACTIVE=@A,HD_IMAGE_PATH=@H,DELETED=0,UPDATED_AT=CURRENT_TIMESTAMP WHERE ID=@ID AND MENU_ID=@M AND ITEM_ID=@I",detailArgs);
            }
            // Re-reading before commit returns the menu with its new checksum, ready for the next
            // save.
            var saved=(await Read(db,tx,ct)).Single(x=>x.Id==id);await tx.CommitAsync(ct);return saved;
        }
        catch{await tx.RollbackAsync(CancellationToken.None);throw;}
        // Parameters are named "@" plus each key and run on the same connection and transaction as
        // the rest of the save.
        async Task Exec(string sql, Dictionary<string,object?> args){using var cmd=new FbCommand(sql,db,tx);foreach(var a in args)cmd.Parameters.AddWithValue("@"+a.Key,a.Value);await cmd.ExecuteNonQueryAsync(ct);}
    }
}
