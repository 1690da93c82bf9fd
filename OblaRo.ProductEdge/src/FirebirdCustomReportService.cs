/*
 * Builds and runs read-only ad hoc reports against one of three allowed tables in a store's
 * Firebird database, and keeps each organization and store's saved report definitions in a JSON
 * file. Column metadata is read from the system tables and reduced to a typed schema. BuildQuery
 * checks a definition against that schema and turns it into one SELECT in which every identifier
 * is re-checked and quoted and every criterion value is bound as a parameter. PreviewAsync and
 * SaveAsync both load the schema before building, so a definition is checked against the store's
 * current columns. Two semaphores limit concurrent previews and serialize the read-modify-write of
 * definition files.
 */
using System.Data;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdCustomReportService
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, so the definition files use
    /// the same shape as the web JSON, written indented.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
    FirebirdConnectionProfileStore _profiles;
    IOptions<EdgeOptions> _options;
    /// <summary>
    /// Held for every read and write of a definition file, so two saves cannot both read the old
    /// list and overwrite each other's change.
    /// </summary>
    readonly SemaphoreSlim _definitionsGate=new(1,1);
    /// <summary>
    /// Lets at most two previews per service instance hold a database connection at once; further
    /// callers wait until their timeout.
    /// </summary>
    readonly SemaphoreSlim _queryGate=new(2,2);
    public FirebirdCustomReportService(FirebirdConnectionProfileStore profiles,IOptions<EdgeOptions> options){_profiles=profiles;_options=options;}
    /// <summary>
    /// Accepts only these exact upper-case table names, and returns the input unchanged so it can
    /// be used inline.
    /// </summary>
    internal static string Source(string value)=>value is "ITEMS" or "CLOSE_OUT" or "HEADSALE"?value:throw new InvalidOperationException("Choose Items, Close Out or Head Sale.");
    /// <summary>
    /// Firebird upper-cases unquoted names, so only upper-case names of 1 to 31 characters pass.
    /// The double quotes then make the database read the value strictly as a column or table name.
    /// </summary>
    internal static string Identifier(string value){ if(!Regex.IsMatch(value,"^[A-Z][A-Z0-9_]{0,30}$"))throw new InvalidOperationException("Invalid report field.");return "\""+value+"\"";}
    async Task<FbConnection> OpenAsync(string organizationId,string storeId,CancellationToken ct){
        ProtectedFirebirdConnectionProfile profile=await _profiles.RequireAsync(organizationId,storeId,ct);
        var connection=new FbConnection(FirebirdCustomerSql.BuildConnection(profile,_options.Value).ConnectionString);
        // The connection is returned open to the caller, who owns it. If opening fails, it is
        // disposed here because no caller will ever receive it.
        try{await connection.OpenAsync(ct);return connection;}catch{await connection.DisposeAsync();throw;}
    }
    /// <summary>
    /// A read-only snapshot transaction (Concurrency) gives the schema lookup and the report query
    /// one consistent view. NoWait makes a lock conflict fail at once instead of blocking.
    /// </summary>
    static Task<FbTransaction> ReadTransaction(FbConnection connection,CancellationToken ct)=>connection.BeginTransactionAsync(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.Concurrency|FbTransactionBehavior.NoWait},ct);
    public async Task<CustomReportField[]> FieldsAsync(string org,string store,string source,CancellationToken ct){Source(source);await using var connection=await OpenAsync(org,store,ct);await using var transaction=await ReadTransaction(connection,ct);var fields=await Fields(connection,transaction,source,ct);await transaction.CommitAsync(ct);return fields;}
    /// <summary>
    /// Reads the source table's columns in table order, skipping array columns, and keeps only
    /// those with a plain identifier name, a non-sensitive name and a mapped type.
    /// </summary>
    static async Task<CustomReportField[]> Fields(FbConnection connection,FbTransaction transaction,string source,CancellationToken ct){
        await using var command=new FbCommand("""
            SELECT TRIM(rf.RDB$FIELD_NAME), f.RDB$FIELD_TYPE
            FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=rf.RDB$FIELD_SOURCE
            WHERE rf.RDB$RELATION_NAME=@source AND f.RDB$DIMENSIONS IS NULL
            ORDER BY rf.RDB$FIELD_POSITION
            """,connection,transaction){CommandTimeout=15};
        command.Parameters.AddWithValue("@source",Source(source));var result=new List<CustomReportField>();await using var reader=await command.ExecuteReaderAsync(ct);
        // The sensitive-name pattern matches anywhere in the name, so TOKEN_ID or CARD_CVV are
        // dropped. PAN and PIN are anchored and drop only exact matches. Type codes outside the
        // listed groups give an empty type and are skipped. Names without a fixed label are
        // title-cased: UNIT_PRICE becomes "Unit Price".
        while(await reader.ReadAsync(ct)){string name=reader.GetString(0).Trim();if(!Regex.IsMatch(name,"^[A-Z][A-Z0-9_]{0,30}$")||Regex.IsMatch(name,"PASSWORD|SECRET|TOKEN|TRACK[12]|CVV|CARDNUMBER|^PAN$|^PIN$"))continue;var type=Convert.ToInt32(reader.GetValue(1))switch{7 or 8 or 10 or 16 or 27=>"number",12 or 35=>"date",14 or 37=>"text",23=>"boolean",_=>""};if(type.Length==0)continue;string label=name switch{"DESCRIP"=>"Description","BARCODE"=>"UPC / Barcode","XDATE"=>"Date","DPTO"=>"Department","VENDOR"=>"Vendor","PRICE1"=>"Price 1","COST"=>"Cost","CASEQTY"=>"Units per case","QTY"=>"Items sold","CANT"=>"Quantity",_=>CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Replace('_',' ').ToLowerInvariant())};result.Add(new(name,label,type));}
        // Throws rather than returning an empty array, so callers never build a report with no
        // columns to choose from.
        if(result.Count==0)throw new InvalidOperationException("No reportable fields were found in "+source+" for this store.");return result.ToArray();
    }
    /// <summary>
    /// Validates the definition in full before any SQL text is built. The returned command has
    /// parameters and text but no connection, and the caller disposes it.
    /// </summary>
    internal static FbCommand BuildQuery(CustomReportDefinition definition,CustomReportField[] fields,DateOnly today){
        Source(definition.Source);
        if(string.IsNullOrWhiteSpace(definition.Name)||definition.Name.Length>100)throw new InvalidOperationException("Enter a report name of up to 100 characters.");
        if(definition.Columns is null||definition.Columns.Length is < 1 or > 30||definition.Filters is null||definition.Filters.Length>12)throw new InvalidOperationException("Choose 1–30 columns and no more than 12 criteria.");
        if(definition.Limit is < 1 or > 5000)throw new InvalidOperationException("Choose a row limit between 1 and 5,000.");
        if(definition.Orientation is not ("portrait"or"landscape"))throw new InvalidOperationException("Choose a valid page orientation.");
        var schema=fields.ToDictionary(field=>field.Name,StringComparer.Ordinal);
        // Every field name the definition uses goes through this lookup, so only columns that
        // passed the filtering in Fields can appear in the SQL.
        CustomReportField Field(string name){if(!schema.TryGetValue(name,out var value))throw new InvalidOperationException("Field "+name+" is not available in this source.");return value;}
        foreach(CustomReportColumn column in definition.Columns){CustomReportField field=Field(column.Field);if(string.IsNullOrWhiteSpace(column.Label)||column.Label.Length>80)throw new InvalidOperationException("Column titles must contain 1–80 characters.");if(column.Total&&field.Type!="number")throw new InvalidOperationException("Only numeric columns can have totals.");}
        // Totals are keyed by field name in PreviewAsync, so duplicate columns must be rejected
        // here.
        if(definition.Columns.Select(column=>column.Field).Distinct().Count()!=definition.Columns.Length)throw new InvalidOperationException("Choose each column only once.");
        // Any exception below disposes the half-built command before it is rethrown.
        var command=new FbCommand{CommandTimeout=30};
        try{
        var clauses=new List<string>();
        if(definition.Source!="ITEMS"&&definition.DateRange=="none")throw new InvalidOperationException("Choose a date range for sales and close-out reports.");
        // Whole days are turned into a half-open range from the start of "from" up to, but not
        // including, the start of the day after "until". With today as day D, "last7" gives D-6 to
        // D, and the upper bound is the start of D+1. A gap of at most 366 days means at most 367
        // calendar days inclusive.
        if(definition.DateRange!="none"){if(Field(definition.DateField).Type!="date")throw new InvalidOperationException("Choose a date field for the date range.");var(from,until)=definition.DateRange switch{"today"=>(today,today),"yesterday"=>(today.AddDays(-1),today.AddDays(-1)),"last7"=>(today.AddDays(-6),today),"last30"=>(today.AddDays(-29),today),"custom"=>(Date(definition.DateFrom),Date(definition.DateTo)),_=>throw new InvalidOperationException("Choose a valid date range.")};if(until<from||until.DayNumber-from.DayNumber>366)throw new InvalidOperationException("Date ranges must be in order and cover no more than 367 days.");clauses.Add(Identifier(definition.DateField)+">=@dateFrom AND "+Identifier(definition.DateField)+"<@dateUntil");command.Parameters.Add("@dateFrom",FbDbType.TimeStamp).Value=from.ToDateTime(TimeOnly.MinValue);command.Parameters.Add("@dateUntil",FbDbType.TimeStamp).Value=until.AddDays(1).ToDateTime(TimeOnly.MinValue);}
        // Each criterion gets its own parameter name from its position (@filter0, @filter1, …), so
        // names never collide. Empty and not-empty tests need no value and skip all value parsing.
        foreach(var(filter,index)in definition.Filters.Select((value,index)=>(value,index))){CustomReportField field=Field(filter.Field);string id=Identifier(field.Name),parameter="@filter"+index;if(filter.Operator is "empty" or "not-empty"){clauses.Add(id+" IS "+(filter.Operator=="not-empty"?"NOT ":"")+"NULL");continue;}if(field.Type=="boolean"&&filter.Operator is not ("eq"or"ne"))throw new InvalidOperationException("Boolean criteria support equals or does not equal.");
        // Date criteria compare whole days. "gt" means on or after the start of the next day, and
        // "lte" means before the start of the next day. For a single-day criterion "until" equals
        // "from", so "eq" matches any time within that day.
        if(field.Type=="date"){DateOnly from=Date(filter.Value),until=filter.Operator=="between"?Date(filter.ValueTo):from;if(until<from)throw new InvalidOperationException("Criterion ranges must be in order.");command.Parameters.Add(parameter,FbDbType.TimeStamp).Value=from.ToDateTime(TimeOnly.MinValue);command.Parameters.Add(parameter+"To",FbDbType.TimeStamp).Value=until.AddDays(1).ToDateTime(TimeOnly.MinValue);clauses.Add(filter.Operator switch{"eq"or"between"=>id+">="+parameter+" AND "+id+"<"+parameter+"To","ne"=>"("+id+"<"+parameter+" OR "+id+">="+parameter+"To)","gt"=>id+">="+parameter+"To","gte"=>id+">="+parameter,"lt"=>id+"<"+parameter,"lte"=>id+"<"+parameter+"To",_=>throw new InvalidOperationException("Choose a valid date operator.")});continue;}
        // CONTAINING and STARTING WITH are offered only for text columns. For BETWEEN, both bounds
        // are parsed by AddValue before the order check, so a malformed bound reports a format
        // error first.
        string op=filter.Operator switch{"eq"=>"=","ne"=>"<>","gt"=>">","gte"=>">=","lt"=>"<","lte"=>"<=","contains" when field.Type=="text"=>"CONTAINING","starts" when field.Type=="text"=>"STARTING WITH","between" when field.Type is "number" or "date"=>"BETWEEN",_=>throw new InvalidOperationException("Choose a valid criterion operator.")};AddValue(command,parameter,field.Type,filter.Value);if(op=="BETWEEN"){AddValue(command,parameter+"To",field.Type,filter.ValueTo);if(field.Type=="date"&&Date(filter.ValueTo)<Date(filter.Value)||field.Type=="number"&&Number(filter.ValueTo)<Number(filter.Value))throw new InvalidOperationException("Criterion ranges must be in order.");clauses.Add($"{id} BETWEEN {parameter} AND {parameter}To");}else clauses.Add($"{id} {op} {parameter}");}
        // One extra row beyond the limit is requested so PreviewAsync can tell that the result was
        // cut off. Each clause is wrapped in parentheses so the OR from a date "ne" stays inside
        // its own criterion when the clauses are joined with AND.
        string sort=definition.SortField.Length>0?Field(definition.SortField).Name:definition.Columns[0].Field;command.CommandText=$"SELECT FIRST {definition.Limit+1} {string.Join(',',definition.Columns.Select(column=>Identifier(column.Field)))} FROM {Identifier(definition.Source)}"+
            (clauses.Count>0?" WHERE "+string.Join(" AND ",clauses.Select(condition=>"("+condition+")")):"")+" ORDER BY "+Identifier(sort)+" "+(definition.Descending?"DESC":"ASC");
        return command;
        }catch{command.Dispose();throw;}
    }
    /// <summary>
    /// Requires exactly YYYY-MM-DD. Keeping the year at or below 9998 leaves room for the
    /// AddDays(1) used for exclusive upper bounds.
    /// </summary>
    static DateOnly Date(string value)=>DateOnly.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var result)&&result.Year>=1900&&result.Year<=9998?result:throw new InvalidOperationException("Enter dates as YYYY-MM-DD.");
    /// <summary>
    /// Allows only a sign and a decimal point, so "-12.5" parses while "1,000" and "1e3" are
    /// rejected.
    /// </summary>
    static decimal Number(string value)=>decimal.TryParse(value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var result)?result:throw new InvalidOperationException("Enter a valid number using a decimal point.");
    /// <summary>
    /// Null and over-long values are rejected before parsing. Boolean values must be exactly "true"
    /// or "false". Text is bound as VARCHAR(200), which matches the length check.
    /// </summary>
    static void AddValue(FbCommand command,string name,string type,string? value){if(value is null||value.Length>200)throw new InvalidOperationException("Criterion values must be 200 characters or fewer.");if(type=="number")command.Parameters.Add(name,FbDbType.Decimal).Value=Number(value);else if(type=="date")command.Parameters.Add(name,FbDbType.TimeStamp).Value=Date(value).ToDateTime(TimeOnly.MinValue);else if(type=="boolean")command.Parameters.Add(name,FbDbType.Boolean).Value=value is "true"?true:value is "false"?false:throw new InvalidOperationException("Choose true or false.");else command.Parameters.Add(name,FbDbType.VarChar,200).Value=value;}
    public async Task<CustomReportResult> PreviewAsync(string org,string store,CustomReportDefinition definition,CancellationToken ct){
        Source(definition.Source);
        // One 40-second budget, linked to the caller's token, covers the gate wait, the connect,
        // the schema read and the whole query.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(40));
        await _queryGate.WaitAsync(timeout.Token);
        try{
        await using var connection=await OpenAsync(org,store,timeout.Token);
        await using var transaction=await ReadTransaction(connection,timeout.Token);
        // The schema is read again inside the same snapshot as the query, so the definition is
        // validated against the columns the query will actually see.
        var fields=await Fields(connection,transaction,definition.Source,timeout.Token);
        await using FbCommand command=BuildQuery(definition,fields,DateOnly.FromDateTime(DateTime.Now));
        command.Connection=connection;command.Transaction=transaction;var rows=new List<string[]>();
        var totals=definition.Columns.Where(column=>column.Total).ToDictionary(column=>column.Field,_=>0M);var truncated=false;
        await using var reader=await command.ExecuteReaderAsync(timeout.Token);
        // Reading stops at the extra row requested by FIRST Limit+1 and marks the result as
        // truncated. NULLs stay null and are left out of totals. Other values are converted with
        // invariant formatting, and trailing spaces are trimmed from CHAR padding.
        while(await reader.ReadAsync(timeout.Token)){if(rows.Count==definition.Limit){truncated=true;break;}var row=new string[definition.Columns.Length];for(int i=0;i<row.Length;i++)if(!reader.IsDBNull(i)){object value=reader.GetValue(i);row[i]=value is DateTime time?time.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture):Convert.ToString(value,CultureInfo.InvariantCulture)?.TrimEnd();if(totals.ContainsKey(definition.Columns[i].Field))totals[definition.Columns[i].Field]+=Convert.ToDecimal(value,CultureInfo.InvariantCulture);}rows.Add(row);}
        await transaction.CommitAsync(timeout.Token);
        return new(definition.Columns,rows.ToArray(),totals,truncated,DateTimeOffset.Now.ToString("O"),definition.Source);
        }finally{_queryGate.Release();}
    }
    /// <summary>
    /// The file name is the lowercase hex SHA-256 of the JSON array [org, store]. JSON keeps the
    /// two values separate, so different pairs never combine into the same hashed text, and the
    /// result is always 64 characters that are safe in a path.
    /// </summary>
    internal static string ScopeFile(string directory,string org,string store)=>Path.Combine(directory,"custom-reports",Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[]{org,store})))).ToLowerInvariant()+".json");
    /// <summary>
    /// A missing file or a JSON null both yield an empty list, so a store with no saved reports
    /// needs no special case.
    /// </summary>
    async Task<List<CustomReportDefinition>> ReadDefinitions(string path,CancellationToken ct)=>File.Exists(path)?JsonSerializer.Deserialize<List<CustomReportDefinition>>(await File.ReadAllTextAsync(path,ct),Json)??[]:[];
    public async Task<CustomReportDefinition[]> ListAsync(string org,string store,CancellationToken ct){await _definitionsGate.WaitAsync(ct);try{var definitions=await ReadDefinitions(ScopeFile(_options.Value.DataDirectory,org,store),ct);return definitions.OrderBy(value=>value.Name).ToArray();}finally{_definitionsGate.Release();}}
    /// <summary>
    /// Builds the query once only to validate the definition against the live schema, then discards
    /// it. This runs outside the definitions gate, so a slow database does not block other saves.
    /// </summary>
    public async Task<CustomReportDefinition> SaveAsync(string org,string store,CustomReportDefinition definition,CancellationToken ct){CustomReportField[] fields=await FieldsAsync(org,store,definition.Source,ct);using FbCommand validation=BuildQuery(definition,fields,DateOnly.FromDateTime(DateTime.Now));return await SaveValidatedAsync(org,store,definition,ct);}
    internal async Task<CustomReportDefinition> SaveValidatedAsync(string org,string store,CustomReportDefinition definition,CancellationToken ct){
        await _definitionsGate.WaitAsync(ct);
        try{
        // A new report has an empty Id, which no stored report has, so "existing" is null for it.
        string path=ScopeFile(_options.Value.DataDirectory,org,store);var definitions=await ReadDefinitions(path,ct);var existing=definitions.Find(value=>value.Id==definition.Id);
        if(definition.Id.Length>0&&existing is null)throw new InvalidOperationException("This saved report no longer exists. Save it as a new report.");
        // Optimistic concurrency: if the stored revision is 3, a save carrying 3 succeeds and
        // stores 4, and another device still holding 3 is then rejected.
        if(existing is not null&&existing.Revision!=definition.Revision)throw new InvalidOperationException("This report was changed on another device. Reopen it before saving.");
        if(existing is null&&definitions.Count>=100)throw new InvalidOperationException("This store already has 100 saved reports.");
        // Names are compared after trimming and ignoring case, skipping the report being updated,
        // so renaming a report to its own name in a different case is allowed.
        if(definitions.Any(value=>value.Id!=definition.Id&&value.Name.Equals(definition.Name.Trim(),StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("A report already uses that name. Choose another name.");
        var saved=definition with{Id=existing?.Id??Guid.NewGuid().ToString("N"),Revision=(existing?.Revision??0)+1,Name=definition.Name.Trim()};
        definitions.RemoveAll(value=>value.Id==saved.Id);definitions.Add(saved);
        // The full list is written to a temporary file first, so a failed write leaves the current
        // file untouched.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temp=path+".tmp";await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(definitions,Json),ct);
        // The previous file is kept as .bak before the temporary file replaces it, so one earlier
        // version of the list remains on disk.
        if(File.Exists(path))File.Copy(path,path+".bak",true);File.Move(temp,path,true);return saved;
        }finally{_definitionsGate.Release();}
    }
}
