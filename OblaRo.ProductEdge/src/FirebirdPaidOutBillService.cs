/*
 * Reads, creates, updates and deletes rows of a Firebird PAIDOUT table for one organization and
 * store, and loads the department and vendor lookup lists. Each public method resolves a
 * connection profile, opens its own connection and works inside one snapshot transaction.
 * ReadRecord turns rows into FirebirdPaidOutBillDocument records and stamps each with a SHA-256
 * checksum. SaveAsync and DeleteAsync compare the caller's ExpectedChecksum with a fresh read and
 * refuse to touch a row that changed since it was loaded. Writes pass through Normalize first and
 * are serialized by a shared semaphore; reads are not.
 */
namespace OblaRo.ProductEdge;

using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

public sealed class FirebirdPaidOutBillService(FirebirdConnectionProfileStore profiles,IOptions<EdgeOptions> options)
{
    private static readonly string[] Columns=["ID","DESCRIP","INVOICE","IDDPTO","DPTO","IDVENDOR","VENDOR","AMOUNT","XDATE","XTIME","CASH","VCHECK"];
    private readonly FirebirdConnectionProfileStore _profiles=profiles;
    private readonly EdgeOptions _options=options.Value;
    /// <summary>
    /// Allows one save or delete at a time through this instance; reads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);
    /// <summary>
    /// Returns the rows for one day ordered by ID, after confirming that every expected column
    /// exists. The read-only concurrency transaction gives a consistent snapshot, and NoWait makes
    /// a lock conflict fail at once instead of blocking.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdPaidOutBillDocument>> ReadAsync(string organizationId,string storeId,DateOnly date,CancellationToken cancellationToken=default)
    {
        var profile=await _profiles.RequireAsync(organizationId,storeId,cancellationToken);
        await using var connection=new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.Concurrency|FbTransactionBehavior.NoWait},cancellationToken);
        await EnsureSchemaAsync(connection,transaction,cancellationToken);
        await using var command=new FbCommand("SELECT "+string.Join(',',Columns.Select(Quote))+" FROM PAIDOUT WHERE XDATE=@date ORDER BY ID",connection,transaction);
        // The DateOnly is sent as midnight of that day to match a DATE column.
        command.Parameters.Add(new FbParameter("@date",FbDbType.Date){Value=date.ToDateTime(TimeOnly.MinValue)});
        var records=new List<FirebirdPaidOutBillDocument>();
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))
            records.Add(ReadRecord(reader));
        await transaction.CommitAsync(cancellationToken);
        return records;
    }
    /// <summary>
    /// Loads both lookup lists inside one snapshot, so departments and vendors reflect the same
    /// point in time. No schema check is done on this path.
    /// </summary>
    public async Task<FirebirdPaidOutReferences> ReadReferencesAsync(string organizationId,string storeId,CancellationToken cancellationToken=default)
    {
        var profile=await _profiles.RequireAsync(organizationId,storeId,cancellationToken);
        await using var connection=new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.Concurrency|FbTransactionBehavior.NoWait},cancellationToken);
        var departments=await ReadReferencesAsync(connection,transaction,"DPTO",cancellationToken);
        var vendors=await ReadReferencesAsync(connection,transaction,"VENDOR",cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new(departments,vendors);
    }
    /// <summary>
    /// Validation in Normalize runs before waiting on the gate, so bad input fails without
    /// queueing. An Id above zero means update that existing row; zero or null means insert under a
    /// new generator value.
    /// </summary>
    public async Task<FirebirdPaidOutBillDocument> SaveAsync(string organizationId,string storeId,FirebirdPaidOutBillDocument input,CancellationToken cancellationToken=default)
    {
        var normalized=Normalize(input);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile=await _profiles.RequireAsync(organizationId,storeId,cancellationToken);
            await using var connection=new FbConnection(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            // Write, snapshot and no-wait: a row locked by another transaction raises an error
            // instead of waiting.
            await using var transaction=await connection.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.Concurrency|FbTransactionBehavior.NoWait},cancellationToken);
            try
            {
                await EnsureSchemaAsync(connection,transaction,cancellationToken);
                var id=normalized.Id is > 0?normalized.Id.Value:await NextIdAsync(connection,transaction,cancellationToken);
                // Read even for a new ID, so a generated ID that is already taken is rejected
                // instead of overwriting that row.
                var old=await ReadOneAsync(connection,transaction,id,cancellationToken);
                // An update target that has vanished is an error rather than a silent re-insert.
                if(normalized.Id is > 0 && old is null)
                    throw new InvalidOperationException("The selected PAIDOUT record no longer exists in Firebird.");
                if(normalized.Id is not > 0 && old is not null)
                    throw new InvalidOperationException("GEN_PAIDOUT returned a PAIDOUT ID that is already in use.");
                // The check runs only when a row exists and a checksum was sent; a blank
                // ExpectedChecksum skips the conflict check.
                EnsureNotChanged(old,normalized.ExpectedChecksum);
                if(old is null)
                    await InsertAsync(connection,transaction,id,normalized,cancellationToken);
                else
                    await UpdateAsync(connection,transaction,id,normalized,cancellationToken);
                // Reading the row back returns it as stored, with padding trimmed and a fresh
                // checksum that the caller can send with its next edit.
                var saved=await ReadOneAsync(connection,transaction,id,cancellationToken)
                    ?? throw new InvalidOperationException("Firebird did not return the PAIDOUT record after saving.");
                await transaction.CommitAsync(cancellationToken);
                return saved;
            }
            catch
            {
                // Rollback uses CancellationToken.None so a cancelled request still ends the
                // transaction. A rollback failure is swallowed so the original exception is the
                // one rethrown.
                try{await transaction.RollbackAsync(CancellationToken.None);}catch{}
                throw;
            }
        }
        finally{_gate.Release();}
    }
    /// <summary>
    /// Requires that the row still exists and, when a checksum is given, that it still matches what
    /// the caller last read. An id of zero or less is rejected before the gate is taken.
    /// </summary>
    public async Task DeleteAsync(string organizationId,string storeId,int id,FirebirdPaidOutBillDeleteRequest input,CancellationToken cancellationToken=default)
    {
        if(id<=0)throw new InvalidOperationException("Select a valid paid-out bill.");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile=await _profiles.RequireAsync(organizationId,storeId,cancellationToken);
            await using var connection=new FbConnection(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var transaction=await connection.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.Concurrency|FbTransactionBehavior.NoWait},cancellationToken);
            try
            {
                await EnsureSchemaAsync(connection,transaction,cancellationToken);
                var old=await ReadOneAsync(connection,transaction,id,cancellationToken)
                    ?? throw new InvalidOperationException("The selected PAIDOUT record no longer exists in Firebird.");
                EnsureNotChanged(old,input.ExpectedChecksum);
                await using var command=new FbCommand("DELETE FROM PAIDOUT WHERE ID=@id",connection,transaction);
                command.Parameters.AddWithValue("@id",id);
                var affected=await command.ExecuteNonQueryAsync(cancellationToken);
                // Deleting by ID is expected to hit exactly one row; any other count aborts and
                // rolls back.
                if(affected!=1)throw new InvalidOperationException("Firebird did not delete exactly one PAIDOUT record.");
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                try{await transaction.RollbackAsync(CancellationToken.None);}catch{}
                throw;
            }
        }
        finally{_gate.Release();}
    }
    /// <summary>
    /// Produces the form that gets written. Text is trimmed and upper-cased within length limits,
    /// the time gets a default, money is rounded, and Amount is recomputed as Cash plus Check, so
    /// any incoming Amount is ignored. For example, Cash 10.005 and Check 5 give 10.01, 5.00 and
    /// Amount 15.01. Checksum is cleared because only rows read back from Firebird carry one.
    /// </summary>
    internal static FirebirdPaidOutBillDocument Normalize(FirebirdPaidOutBillDocument input)
    {
        var cash=Money(input.Cash,"Cash");
        var check=Money(input.Check,"Check");
        return input with
        {
            ExpectedChecksum=input.ExpectedChecksum?.Trim()??"",
            Note=Upper(input.Note,100,"Note"),
            Invoice=Upper(input.Invoice,20,"Invoice"),
            Department=Upper(input.Department,30,"Department"),
            Vendor=Upper(input.Vendor,40,"Pay To"),
            Time=NormalizeTime(input.Time),
            Cash=cash,
            Check=check,
            Amount=cash+check,
            Checksum=""
        };
    }
    /// <summary>
    /// Hashes the JSON form of every record property except the two checksum fields, so a change in
    /// any stored value yields a different lowercase hex string. Both fields are blanked first so
    /// the hash depends neither on itself nor on the caller's input.
    /// </summary>
    internal static string ComputeChecksum(FirebirdPaidOutBillDocument value)
    {
        var fields=value with{Checksum="",ExpectedChecksum=""};
        var bytes=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields));
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
    private static decimal Money(decimal value,string label)
    {
        // AwayFromZero sends halves outward: 2.345 becomes 2.35 and -2.345 becomes -2.35. The
        // limit allows 14 digits before the decimal point.
        var rounded=decimal.Round(value,2,MidpointRounding.AwayFromZero);
        if(rounded<-99999999999999.99m||rounded>99999999999999.99m)throw new InvalidOperationException(label+" is outside the PAIDOUT range.");
        return rounded;
    }
    private static string NormalizeTime(string value)
    {
        var time=value?.Trim()??"";
        // An empty time takes the server's local clock in 24-hour form, for example 14:05:09.
        if(time.Length==0)return DateTime.Now.ToString("HH:mm:ss",CultureInfo.InvariantCulture);
        if(time.Length>8)throw new InvalidOperationException("Time cannot exceed 8 characters.");
        return time;
    }
    private static string Upper(string value,int maximumLength,string label)
    {
        // Null becomes empty text. The limit is checked after trimming, so surrounding spaces do
        // not count.
        var result=value?.Trim().ToUpperInvariant()??"";
        if(result.Length>maximumLength)throw new InvalidOperationException(label+" is too long.");
        return result;
    }
    private static void EnsureNotChanged(FirebirdPaidOutBillDocument? current,string expectedChecksum)
    {
        if(current is not null && !string.IsNullOrWhiteSpace(expectedChecksum) && !string.Equals(current.Checksum,expectedChecksum.Trim(),StringComparison.Ordinal))
            throw new InvalidOperationException("The PAIDOUT record changed in Firebird. Reopen it before continuing.");
    }
    private static async Task EnsureSchemaAsync(FbConnection connection,FbTransaction transaction,CancellationToken cancellationToken)
    {
        // The RDB$ name columns are fixed-width and padded with spaces, hence TRIM in the
        // comparison and on the names read.
        await using var command=new FbCommand("SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE TRIM(RDB$RELATION_NAME)='PAIDOUT'",connection,transaction);
        var available=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))
            available.Add(reader.GetString(0).Trim());
        // Only a missing column fails; extra columns in PAIDOUT are ignored.
        string[] missing=Columns.Where(column=>!available.Contains(column)).ToArray();
        if(missing.Length>0)throw new InvalidOperationException("The Firebird PAIDOUT table is missing: "+string.Join(", ",missing)+".");
    }
    private static async Task<int> NextIdAsync(FbConnection connection,FbTransaction transaction,CancellationToken cancellationToken)
    {
        // GEN_ID advances the generator by one. In Firebird this increment is not undone by a
        // rollback, so a failed save still uses up the number.
        await using var command=new FbCommand("SELECT GEN_ID(GEN_PAIDOUT, 1) FROM RDB$DATABASE",connection,transaction);
        var value=Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken),CultureInfo.InvariantCulture);
        // Values outside 1 to int.MaxValue are refused because IDs are handled as int.
        if(value<1||value>int.MaxValue)throw new InvalidOperationException("GEN_PAIDOUT returned an unsupported PAIDOUT ID.");
        return checked((int)value);
    }
    private static async Task<FirebirdPaidOutBillDocument?> ReadOneAsync(FbConnection connection,FbTransaction transaction,int id,CancellationToken cancellationToken)
    {
        // Returns null when no row has that ID; FIRST 1 limits the result to one row.
        await using var command=new FbCommand("SELECT FIRST 1 "+string.Join(',',Columns.Select(Quote))+" FROM PAIDOUT WHERE ID=@id",connection,transaction);
        command.Parameters.AddWithValue("@id",id);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadRecord(reader) : null;
    }
    private static async Task InsertAsync(FbConnection connection,FbTransaction transaction,int id,FirebirdPaidOutBillDocument value,CancellationToken cancellationToken)
    {
        // Builds one parameter per column in Columns order, for example the column "IDDPTO" paired
        // with @iddpto.
        await using var command=new FbCommand($"INSERT INTO PAIDOUT ({string.Join(',',Columns.Select(Quote))}) VALUES ({string.Join(',',Columns.Select(column=>"@"+column.ToLowerInvariant()))})",connection,transaction);
        AddParameters(command,id,value);
        var affected=await command.ExecuteNonQueryAsync(cancellationToken);
        if(affected!=1)throw new InvalidOperationException("Firebird did not create exactly one PAIDOUT record.");
    }
    private static async Task UpdateAsync(FbConnection connection,FbTransaction transaction,int id,FirebirdPaidOutBillDocument value,CancellationToken cancellationToken)
    {
        // ID is left out of SET and used only in the WHERE clause, through the same @id parameter
        // that AddParameters adds.
        var updateColumns=Columns.Where(column=>column!="ID").ToArray();
        await using var command=new FbCommand("UPDATE PAIDOUT SET "+string.Join(',',updateColumns.Select(column=>Quote(column)+"=@"+column.ToLowerInvariant()))+" WHERE ID=@id",connection,transaction);
        AddParameters(command,id,value);
        var affected=await command.ExecuteNonQueryAsync(cancellationToken);
        if(affected!=1)throw new InvalidOperationException("Firebird did not update exactly one PAIDOUT record.");
    }
    private static void AddParameters(FbCommand command,int id,FirebirdPaidOutBillDocument value)
    {
        command.Parameters.AddWithValue("@id",id);
        command.Parameters.AddWithValue("@descrip",value.Note);
        command.Parameters.AddWithValue("@invoice",value.Invoice);
        command.Parameters.AddWithValue("@iddpto",value.DepartmentId);
        command.Parameters.AddWithValue("@dpto",value.Department);
        command.Parameters.AddWithValue("@idvendor",value.VendorId);
        command.Parameters.AddWithValue("@vendor",value.Vendor);
        command.Parameters.AddWithValue("@amount",value.Amount);
        command.Parameters.Add(new FbParameter("@xdate",FbDbType.Date){Value=value.Date.HasValue?value.Date.Value.ToDateTime(TimeOnly.MinValue):DBNull.Value});
        command.Parameters.AddWithValue("@xtime",value.Time);
        command.Parameters.AddWithValue("@cash",value.Cash);
        command.Parameters.AddWithValue("@vcheck",value.Check);
    }
    /// <summary>
    /// NULL columns map to empty text or zero, except XDATE, which stays null. Text is
    /// right-trimmed to drop CHAR padding. The checksum is computed over these values, so an
    /// unchanged row gives the same checksum on every read, which EnsureNotChanged relies on.
    /// </summary>
    private static FirebirdPaidOutBillDocument ReadRecord(DbDataReader reader)
    {
        var value=new FirebirdPaidOutBillDocument
        {
            Id=Integer(reader,"ID"),
            Note=FieldText(reader,"DESCRIP"),
            Invoice=FieldText(reader,"INVOICE"),
            DepartmentId=Integer(reader,"IDDPTO"),
            Department=FieldText(reader,"DPTO"),
            VendorId=Integer(reader,"IDVENDOR"),
            Vendor=FieldText(reader,"VENDOR"),
            Amount=Decimal(reader,"AMOUNT"),
            Date=reader.IsDBNull(reader.GetOrdinal("XDATE"))?null:DateOnly.FromDateTime(Convert.ToDateTime(reader["XDATE"],CultureInfo.InvariantCulture)),
            Time=FieldText(reader,"XTIME"),
            Cash=Decimal(reader,"CASH"),
            Check=Decimal(reader,"VCHECK")
        };
        return value with{Checksum=ComputeChecksum(value)};
    }
    private static async Task<IReadOnlyList<FirebirdPaidOutReference>> ReadReferencesAsync(FbConnection connection,FbTransaction transaction,string table,CancellationToken cancellationToken)
    {
        // The table name is quoted as an identifier. Rows are sorted by description, with ID
        // breaking ties.
        await using var command=new FbCommand("SELECT ID,DESCRIP FROM "+Quote(table)+" ORDER BY DESCRIP,ID",connection,transaction);
        var values=new List<FirebirdPaidOutReference>();
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))
            values.Add(new(Integer(reader,"ID"),FieldText(reader,"DESCRIP")));
        return values;
    }
    /// <summary>
    /// Pooling is off, so each call opens and closes its own physical connection.
    /// NoDatabaseTriggers stops database-level triggers from firing on connect. The configured
    /// command timeout is clamped to 5 through 600 seconds, so 0 becomes 5 and 900 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile)=>new()
    {
        Database=profile.Database,
        DataSource=profile.Host,
        Port=profile.Port,
        UserID=profile.User,
        Password=profile.Password,
        Charset=profile.Charset,
        Dialect=3,
        Pooling=false,
        NoDatabaseTriggers=true,
        ConnectionTimeout=15,
        CommandTimeout=Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds,5,600),
        ServerType=FbServerType.Default
    };
    /// <summary>
    /// Wraps an identifier in double quotes and doubles any quote inside it, so DPTO becomes "DPTO"
    /// and keeps its exact case.
    /// </summary>
    private static string Quote(string value)=>"\""+value.Replace("\"","\"\"",StringComparison.Ordinal)+"\"";
    private static string FieldText(DbDataReader reader,string name)=>reader.IsDBNull(reader.GetOrdinal(name))?"":Convert.ToString(reader[name],CultureInfo.InvariantCulture)?.TrimEnd()??"";
    /// <summary>
    /// A NULL column reads as 0, so a missing department or vendor ID appears as 0.
    /// </summary>
    private static int Integer(DbDataReader reader,string name)=>reader.IsDBNull(reader.GetOrdinal(name))?0:Convert.ToInt32(reader[name],CultureInfo.InvariantCulture);
    private static decimal Decimal(DbDataReader reader,string name)=>reader.IsDBNull(reader.GetOrdinal(name))?0:Convert.ToDecimal(reader[name],CultureInfo.InvariantCulture);
}
