/*
 * Reads, creates, updates and deletes loyalty member rows in a Firebird LOYALTY_CUS table for one
 * organization and store. Each public call resolves a connection profile, opens its own connection
 * and transaction, and calls EnsureSchemaAsync with the fixed column list before touching data.
 * Rows come back through ReadRecord, which stamps each document with a checksum. SaveAsync and
 * DeleteAsync pass the caller's ExpectedChecksum and the stored row's checksum to
 * EnsureNotChanged, and they run one at a time through a shared semaphore while reads are not
 * gated.
 */
using FirebirdSql.Data.FirebirdClient;
namespace OblaRo.ProductEdge;

public sealed class FirebirdLoyaltyMemberService(FirebirdConnectionProfileStore profiles,
    Microsoft.Extensions.Options.IOptions<EdgeOptions> options)
{
    /// <summary>
    /// The order here drives the SELECT projection, the INSERT column list and the UPDATE SET list.
    /// Each name lowercased with an "@" prefix must match a parameter added in AddParameters, and
    /// ReadRecord reads the same names.
    /// </summary>
    private static readonly string[] Columns =
    ["ID", "DESCRIP", "STREET", "CITY", "STATE", "ZIP", "COUNTRY", "TELEPHONE", "MOBILE",
        "FAX", "EMAIL", "BIRTHDAY", "DATECREATED", "LOYALTY"];
    private readonly EdgeOptions _options=options.Value;
    /// <summary>
    /// Only one save or delete runs at a time on this service instance. It does not coordinate with
    /// other instances or processes.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);

    public async Task<IReadOnlyList<FirebirdLoyaltyMemberDocument>> ReadAsync(string organizationId,
        string storeId, string? search, CancellationToken cancellationToken = default)
    {
        var p=await profiles.RequireAsync(organizationId,storeId,cancellationToken);
        await using var c=new FbConnection(FirebirdCustomerSql.BuildConnection(p,_options).ConnectionString);
        await c.OpenAsync(cancellationToken);
        await using var t=await FirebirdCustomerSql.ReadTransactionAsync(c,cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(c,t,"LOYALTY_CUS",Columns,cancellationToken);
        // A blank or null search gives an unfiltered query. Otherwise the term is matched as an
        // uppercase prefix of DESCRIP.
        var term=search?.Trim()??"";var where=term.Length==0?"":"WHERE UPPER(DESCRIP) STARTING WITH @term";
        // NumberStyles.None accepts digits only, with no sign or spaces. "42" searches ID=42 or
        // names starting with "42". "0", "-5" and values too large for int fall back to the name
        // prefix alone.
        if(int.TryParse(term,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var id)&&id>0)where="WHERE ID=@id OR UPPER(DESCRIP) STARTING WITH @term";
        // FIRST 100 caps the result, so a broad search returns at most the lowest 100 IDs.
        await using var cmd=new FbCommand($"SELECT FIRST 100 {FirebirdCustomerSql.Projection(Columns)} FROM LOYALTY_CUS {where} ORDER BY ID",c,t);
        if(term.Length>0)cmd.Parameters.AddWithValue("@term",term.ToUpperInvariant());
        // @id is added only when the WHERE text uses it. A term that parsed to 0 or failed to
        // parse adds no unused parameter.
        if(where.Contains("@id",StringComparison.Ordinal))cmd.Parameters.AddWithValue("@id",id);
        List<FirebirdLoyaltyMemberDocument> records=[];
        await using var r=await cmd.ExecuteReaderAsync(cancellationToken);
        while(await r.ReadAsync(cancellationToken))records.Add(ReadRecord(r));
        await t.CommitAsync(cancellationToken);return records;
    }

    public async Task<FirebirdLoyaltyMemberDocument> SaveAsync(string organizationId,string storeId,
        FirebirdLoyaltyMemberDocument input,CancellationToken cancellationToken = default)
    {
        // Normalization runs before the gate is taken, so invalid input fails without waiting on
        // other writers.
        var value=Normalize(input);await _gate.WaitAsync(cancellationToken);
        try{var p=await profiles.RequireAsync(organizationId,storeId,cancellationToken);
            await using var c=new FbConnection(FirebirdCustomerSql.BuildConnection(p,_options).ConnectionString);
            await c.OpenAsync(cancellationToken);var t=await FirebirdCustomerSql.WriteTransactionAsync(c,cancellationToken);
            try{await FirebirdCustomerSql.EnsureSchemaAsync(c,t,"LOYALTY_CUS",Columns,cancellationToken);
                // A positive Id means update an existing row. Otherwise a new ID is taken from
                // NextIdAsync inside the same write transaction.
                var id=value.Id is > 0?value.Id.Value:
                    await FirebirdCustomerSql.NextIdAsync(c,t,"LOYALTY_CUS",cancellationToken);
                // The current row is read inside the write transaction, so the existence, checksum
                // and immutability checks all see the state the write will change.
                var current=await ReadOneAsync(c,t,id,cancellationToken);
                if(value.Id is > 0 && current==null)throw new InvalidOperationException(
                    "The selected LOYALTY_CUS record no longer exists in Firebird.");
                if(value.Id is not > 0 && current!=null)throw new InvalidOperationException(
                    "AUTOSEQ returned a LOYALTY_CUS ID that is already in use.");
                // On insert, current is null, so a null stored checksum is passed.
                FirebirdCustomerSql.EnsureNotChanged(current?.Checksum,value.ExpectedChecksum,"LOYALTY_CUS");
                // Ordinal comparison means a change only in letter case also counts as a change
                // and is rejected.
                if(current!=null && (!string.Equals(current.Telephone,value.Telephone,StringComparison.Ordinal)
                    || !string.Equals(current.Loyalty,value.Loyalty,StringComparison.Ordinal)))
                    throw new InvalidOperationException(
                        "Telephone and UPC Loyalty cannot be changed after the loyalty member is created.");
                if(current==null){
                    // Uniqueness is checked only on insert. Updates cannot change Telephone or
                    // Loyalty, so they cannot create new duplicates there.
                    await EnsureUniqueAsync(c,t,value,cancellationToken);
                    await InsertAsync(c,t,id,value,cancellationToken);
                }else{await UpdateAsync(c,t,id,value,cancellationToken);}
                // The row is reread after writing, so the returned document reflects the stored
                // values and carries a fresh checksum for the next save.
                var saved=await ReadOneAsync(c,t,id,cancellationToken)
                    ?? throw new InvalidOperationException("Firebird did not return the LOYALTY_CUS record after saving.");
                await t.CommitAsync(cancellationToken);return saved;
            }catch{try{await t.RollbackAsync(CancellationToken.None);}catch{}throw;}
            finally{await t.DisposeAsync();}}
        finally{_gate.Release();}
    }

    public async Task DeleteAsync(string organizationId,string storeId,int id,
        FirebirdContactDeleteRequest input,CancellationToken cancellationToken = default)
    {
        // Ids of zero or below are rejected before the gate or a connection is taken.
        if(id<=0)throw new InvalidOperationException("Select a valid loyalty member.");
        await _gate.WaitAsync(cancellationToken);
        try{var p=await profiles.RequireAsync(organizationId,storeId,cancellationToken);
            await using var c=new FbConnection(FirebirdCustomerSql.BuildConnection(p,_options).ConnectionString);
            await c.OpenAsync(cancellationToken);var t=await FirebirdCustomerSql.WriteTransactionAsync(c,cancellationToken);
            try{await FirebirdCustomerSql.EnsureSchemaAsync(c,t,"LOYALTY_CUS",Columns,cancellationToken);
                var current=await ReadOneAsync(c,t,id,cancellationToken)
                    ?? throw new InvalidOperationException("The selected LOYALTY_CUS record no longer exists in Firebird.");
                // A stale ExpectedChecksum stops the delete before any row is removed.
                FirebirdCustomerSql.EnsureNotChanged(current.Checksum,input.ExpectedChecksum,"LOYALTY_CUS");
                await FirebirdCustomerSql.DeleteAsync(c,t,"LOYALTY_CUS",id,cancellationToken);
                await t.CommitAsync(cancellationToken);}
            catch{try{await t.RollbackAsync(CancellationToken.None);}catch{}throw;}
            finally{await t.DisposeAsync();}}
        finally{_gate.Release();}
    }

    internal static FirebirdLoyaltyMemberDocument Normalize(FirebirdLoyaltyMemberDocument input)
    {var value=input with{ExpectedChecksum=input.ExpectedChecksum?.Trim()??"",
        Description=FirebirdCustomerSql.Description(input.Description,40,false,"Loyalty Member"),
        Street=FirebirdCustomerSql.Upper(input.Street,40,"Street"),City=FirebirdCustomerSql.Upper(input.City,20,"City"),
        State=FirebirdCustomerSql.Upper(input.State,3,"State"),Zip=FirebirdCustomerSql.Upper(input.Zip,14,"ZIP code"),
        Country=FirebirdCustomerSql.Upper(input.Country,20,"Country"),Telephone=FirebirdCustomerSql.Phone(input.Telephone,10,true,"Telephone"),
        Mobile=FirebirdCustomerSql.Phone(input.Mobile,10,false,"Mobile"),Fax=FirebirdCustomerSql.Phone(input.Fax,20,false,"Fax"),
        Email=FirebirdCustomerSql.Upper(input.Email,100,"Email")};
        // DateCreated defaults to today only when Id is missing or non-positive. An update keeps whatever the caller
        // sent, so the created date round-trips from the read.
        return value with{DateCreated=input.Id is not > 0?input.DateCreated??DateOnly.FromDateTime(DateTime.Today):input.DateCreated,
            Loyalty=FirebirdCustomerSql.Upper(input.Loyalty,20,"UPC Loyalty"),Checksum=""};
    }

    /// <summary>
    /// Checksum and ExpectedChecksum are blanked first, so the hash covers the data fields only. It
    /// does not depend on either checksum value the document carries.
    /// </summary>
    internal static string ComputeChecksum(FirebirdLoyaltyMemberDocument value) =>
        FirebirdCustomerSql.Checksum(value with{Checksum="",ExpectedChecksum=""});

    /// <summary>
    /// Called only for new rows, within the save transaction. It throws on the first duplicate it
    /// finds, checking telephone before loyalty.
    /// </summary>
    private static async Task EnsureUniqueAsync(FbConnection connection,FbTransaction transaction,
        FirebirdLoyaltyMemberDocument value,CancellationToken cancellationToken)
    {
        await using var telephone=new FbCommand("SELECT FIRST 1 ID FROM LOYALTY_CUS WHERE TELEPHONE=@telephone",connection,transaction);
        telephone.Parameters.AddWithValue("@telephone",value.Telephone);
        if(await telephone.ExecuteScalarAsync(cancellationToken)!=null)throw new InvalidOperationException("Duplicate telephone is not valid.");
        // An empty loyalty code skips the check, so many members may share an empty code.
        if(value.Loyalty.Length==0)return;await using var loyalty=new FbCommand("SELECT FIRST 1 ID FROM LOYALTY_CUS WHERE LOYALTY=@loyalty",connection,transaction);
        loyalty.Parameters.AddWithValue("@loyalty",value.Loyalty);
        if(await loyalty.ExecuteScalarAsync(cancellationToken)!=null)throw new InvalidOperationException("Duplicate UPC Loyalty is not valid.");
    }

    /// <summary>
    /// Returns null when no row has the ID. It reads through the caller's transaction, so it sees
    /// that transaction's uncommitted writes.
    /// </summary>
    private static async Task<FirebirdLoyaltyMemberDocument?> ReadOneAsync(FbConnection connection,
        FbTransaction transaction,int id,CancellationToken cancellationToken)
    {await using var cmd=new FbCommand("SELECT FIRST 1 "+FirebirdCustomerSql.Projection(Columns)+" FROM LOYALTY_CUS WHERE ID=@id",connection,transaction);
        cmd.Parameters.AddWithValue("@id",id);await using var r=await cmd.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken)?ReadRecord(r):null;
    }

    private static async Task InsertAsync(FbConnection connection,FbTransaction transaction,int id,
        FirebirdLoyaltyMemberDocument value,CancellationToken cancellationToken)
    {await using var cmd=new FbCommand($"INSERT INTO LOYALTY_CUS ({FirebirdCustomerSql.Projection(Columns)}) VALUES ({string.Join(',',Columns.Select(c=>"@"+c.ToLowerInvariant()))})",connection,transaction);
        AddParameters(cmd,id,value);var rows=await cmd.ExecuteNonQueryAsync(cancellationToken);
        // Any affected-row count other than exactly one throws, and the caller's catch then rolls
        // the transaction back.
        if(rows!=1)throw new InvalidOperationException("Firebird did not create exactly one LOYALTY_CUS record.");
    }

    private static async Task UpdateAsync(FbConnection connection,FbTransaction transaction,int id,
        FirebirdLoyaltyMemberDocument value,CancellationToken cancellationToken)
    {var updates=Columns.Where(c=>c!="ID").ToArray();await using var cmd=new FbCommand("UPDATE LOYALTY_CUS SET "+string.Join(',',updates.Select(c=>FirebirdCustomerSql.Quote(c)+"=@"+c.ToLowerInvariant()))+" WHERE ID=@id",connection,transaction);
        AddParameters(cmd,id,value);var rows=await cmd.ExecuteNonQueryAsync(cancellationToken);
        if(rows!=1)throw new InvalidOperationException("Firebird did not update exactly one LOYALTY_CUS record.");
    }

    private static void AddParameters(FbCommand command,int id,FirebirdLoyaltyMemberDocument value)
    {command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@descrip",value.Description);
        command.Parameters.AddWithValue("@street",value.Street);command.Parameters.AddWithValue("@city",value.City);
        command.Parameters.AddWithValue("@state",value.State);command.Parameters.AddWithValue("@zip",value.Zip);
        command.Parameters.AddWithValue("@country",value.Country);command.Parameters.AddWithValue("@telephone",value.Telephone);
        command.Parameters.AddWithValue("@mobile",value.Mobile);command.Parameters.AddWithValue("@fax",value.Fax);
        command.Parameters.AddWithValue("@email",value.Email);FirebirdCustomerSql.AddDate(command,"@birthday",value.Birthday);
        FirebirdCustomerSql.AddDate(command,"@datecreated",value.DateCreated);command.Parameters.AddWithValue("@loyalty",value.Loyalty);
    }

    /// <summary>
    /// Columns are read by name rather than position, so this does not depend on the projection
    /// order.
    /// </summary>
    private static FirebirdLoyaltyMemberDocument ReadRecord(System.Data.Common.DbDataReader reader)
    {var value=new FirebirdLoyaltyMemberDocument{Id=FirebirdCustomerSql.Integer(reader,"ID"),
        Description=FirebirdCustomerSql.Text(reader,"DESCRIP"),Street=FirebirdCustomerSql.Text(reader,"STREET"),
        City=FirebirdCustomerSql.Text(reader,"CITY"),State=FirebirdCustomerSql.Text(reader,"STATE"),
        Zip=FirebirdCustomerSql.Text(reader,"ZIP"),Country=FirebirdCustomerSql.Text(reader,"COUNTRY"),
        Telephone=FirebirdCustomerSql.Text(reader,"TELEPHONE"),Mobile=FirebirdCustomerSql.Text(reader,"MOBILE"),
        Fax=FirebirdCustomerSql.Text(reader,"FAX"),Email=FirebirdCustomerSql.Text(reader,"EMAIL"),
        Birthday=FirebirdCustomerSql.Date(reader,"BIRTHDAY"),DateCreated=FirebirdCustomerSql.Date(reader,"DATECREATED"),
        Loyalty=FirebirdCustomerSql.Text(reader,"LOYALTY")};
        // The checksum is computed from exactly the values just read, which lets a later save or
        // delete detect changes made since this read.
        return value with{Checksum=ComputeChecksum(value)};
    }
}
