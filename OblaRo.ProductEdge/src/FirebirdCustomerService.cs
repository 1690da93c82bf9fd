/*
 * Lists, saves and deletes rows of a Firebird CUSTOMER table for an organization and store pair.
 * Each call builds a new connection from the stored profile and the edge options, opens a
 * transaction, and runs EnsureSchemaAsync with the fixed column list before its parameterized SQL.
 * Save and delete wait on one single-slot semaphore per instance, so writes through a shared
 * instance run one at a time while reads never wait. Every row read back carries a checksum of its
 * fields, and writes compare that checksum with the caller's ExpectedChecksum before changing
 * anything.
 */
using System.Data.Common;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdCustomerService
{
    /// <summary>
    /// This list drives the SELECT projection, the INSERT column and parameter lists, and the
    /// UPDATE SET clause. A column added here also needs a matching lowercased parameter in
    /// AddParameters and a field in ReadRecord, or the commands reference parameters that were
    /// never added.
    /// </summary>
    private static readonly string[] Columns =
    ["ID", "DESCRIP", "STREET", "CITY", "STATE", "ZIP", "COUNTRY", "TELEPHONE", "MOBILE", "FAX", "CONTACT",
        "PHONE_CONTACT", "BIRTHDAY", "DATECREATED", "TYPE_CUSTOMER", "STATUS", "LINECREDIT", "TERMS", "DAYCREDITPAY",
        "EMAIL", "TAX_TABLE", "PRICE_LEVEL", "TYPE", "LOYALTY"];
    private FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;
    /// <summary>
    /// Created with one slot in the constructor, so at most one save or delete through this
    /// instance holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    public FirebirdCustomerService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
    {
        _profiles = profiles;
        _options = options.Value;
        _gate = new SemaphoreSlim(1, 1);
    } 
    public async Task<IReadOnlyList<FirebirdCustomerDocument>> ReadAsync(string organizationId, string storeId, string? search, CancellationToken cancellationToken = default)
    {
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken); await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "CUSTOMER", Columns, cancellationToken);
        // A null or blank search becomes an empty term, which leaves out the WHERE clause and
        // returns the first 100 rows ordered by ID.
        var term = search?.Trim() ?? "";
        var searchSql = term.Length == 0 ? "" : "WHERE UPPER(DESCRIP) STARTING WITH @term";
        // NumberStyles.None accepts only plain digits. "42" searches ID 42 or names starting with
        // "42"; "ACME", "-5", "0" and digit strings too large for int stay name-prefix searches
        // only.
        if (int.TryParse(term, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedId) && parsedId > 0)
            searchSql = "WHERE ID=@id OR UPPER(DESCRIP) STARTING WITH @term";
        await using var command = new FbCommand($"SELECT FIRST 100 {FirebirdCustomerSql.Projection(Columns)} FROM CUSTOMER {searchSql} ORDER BY ID", connection, transaction);
        // The term is uppercased to match UPPER(DESCRIP), so the prefix match ignores case under
        // invariant casing.
        if (term.Length > 0) command.Parameters.AddWithValue("@term", term.ToUpperInvariant());
        // The @id parameter is added only when the SQL refers to it; otherwise parsedId is not
        // used.
        if (searchSql.Contains("@id", StringComparison.Ordinal)) command.Parameters.AddWithValue("@id", parsedId);
        var records = new List<FirebirdCustomerDocument>(); await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) records.Add(ReadRecord(reader));
        await transaction.CommitAsync(cancellationToken); return records;
    } 
    public async Task<FirebirdCustomerDocument> SaveAsync(string organizationId, string storeId, FirebirdCustomerDocument input, CancellationToken cancellationToken = default)
    {
        // Normalize runs before waiting on the gate, so invalid input throws without queueing
        // behind other writes or opening a connection.
        var normalized = Normalize(input); await _gate.WaitAsync(cancellationToken);
        // The gate is released in the finally block whatever happens inside, including failures to
        // load the profile or open the connection.
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken); await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options).ConnectionString);
            await connection.OpenAsync(cancellationToken); await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
            // Any failure rolls back with CancellationToken.None, so a cancelled request still
            // rolls back. A rollback error is swallowed so that the original exception is the one
            // rethrown.
            try
            {
                await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "CUSTOMER", Columns, cancellationToken);
                // A positive Id means an update of that row; a null, zero or negative Id means a
                // new row with an ID from NextIdAsync.
                var id = normalized.Id is > 0 ? normalized.Id.Value : await FirebirdCustomerSql.NextIdAsync(connection, transaction, "CUSTOMER", cancellationToken);
                var existing = await ReadOneAsync(connection, transaction, id, cancellationToken);
                // An update whose row has vanished and an insert whose new ID is already taken are
                // both refused before any write.
                if (normalized.Id is > 0 && existing is null) throw new InvalidOperationException("The selected CUSTOMER record no longer exists in Firebird.");
                if (normalized.Id is not > 0 && existing is not null) throw new InvalidOperationException("AUTOSEQ returned a CUSTOMER ID that is already in use.");
                // For a new row the stored checksum is null; for an existing row the stored
                // checksum is compared with the caller's trimmed expectation.
                FirebirdCustomerSql.EnsureNotChanged(existing?.Checksum, normalized.ExpectedChecksum, "CUSTOMER");
                if (existing is null) await InsertAsync(connection, transaction, id, normalized, cancellationToken);
                else await UpdateAsync(connection, transaction, id, normalized, cancellationToken);
                // Reading the row again inside the same transaction returns the stored values with
                // a fresh checksum, which the caller can send as ExpectedChecksum on its next
                // save.
                var verified = await ReadOneAsync(connection, transaction, id, cancellationToken) ?? throw new InvalidOperationException("Firebird did not return the CUSTOMER record after saving.");
                await transaction.CommitAsync(cancellationToken); return verified;
            }
            catch { try { await transaction.RollbackAsync(CancellationToken.None); } catch { } throw; }
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Only ExpectedChecksum from the request is used here; the row is chosen by id.
    /// </summary>
    public async Task DeleteAsync(string organizationId, string storeId, int id, FirebirdContactDeleteRequest input, CancellationToken cancellationToken = default)
    {
        // This check runs before the gate, so an id of zero or below fails without waiting or
        // connecting.
        if (id <= 0) throw new InvalidOperationException("Select a valid customer.");
        await _gate.WaitAsync(cancellationToken); try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken); await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, _options).ConnectionString); await connection.OpenAsync(cancellationToken);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
            try
            {
                await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "CUSTOMER", Columns, cancellationToken);
                var current = await ReadOneAsync(connection, transaction, id, cancellationToken) ?? throw new InvalidOperationException("The selected CUSTOMER record no longer exists in Firebird.");
                // The delete goes ahead only when the stored row still matches the checksum the
                // caller last saw.
                FirebirdCustomerSql.EnsureNotChanged(current.Checksum, input.ExpectedChecksum, "CUSTOMER");
                await FirebirdCustomerSql.DeleteAsync(connection, transaction, "CUSTOMER", id, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            catch { try { await transaction.RollbackAsync(CancellationToken.None); } catch { } throw; }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Line Credit is converted and checked first, and a value of zero or less throws before any
    /// other field is handled.
    /// </summary>
    internal static FirebirdCustomerDocument Normalize(FirebirdCustomerDocument input)
    {
        var credit = FirebirdCustomerSql.Money(input.LineCredit, "Line Credit");
        if (credit <= 0) throw new InvalidOperationException("Line Credit is required and must be greater than zero.");
        // The first with block cleans up the text and phone fields and trims ExpectedChecksum,
        // turning null into an empty string. Each helper gets the raw value, a size and a label
        // for its messages.
        var document = input with
        {
            ExpectedChecksum = input.ExpectedChecksum?.Trim() ?? "",
            Description = FirebirdCustomerSql.Description(input.Description, 40, true, "Customer"),
            Street = FirebirdCustomerSql.Upper(input.Street, 40, "Street"), City = FirebirdCustomerSql.Upper(input.City, 20, "City"),
            State = FirebirdCustomerSql.Upper(input.State, 3, "State"), Zip = FirebirdCustomerSql.Upper(input.Zip, 14, "ZIP code"), Country = FirebirdCustomerSql.Upper(input.Country, 20, "Country"),
            Telephone = FirebirdCustomerSql.Phone(input.Telephone, 10, false, "Telephone"), Mobile = FirebirdCustomerSql.Phone(input.Mobile, 10, false, "Mobile"), Fax = FirebirdCustomerSql.Phone(input.Fax, 20, false, "Fax"),
            Contact = FirebirdCustomerSql.Upper(input.Contact, 30, "Contact"), ContactPhone = FirebirdCustomerSql.Phone(input.ContactPhone, 10, false, "Phone Contact"),
            DateCreated = input.Id is > 0 ? input.DateCreated : input.DateCreated ?? DateOnly.FromDateTime(DateTime.Today)
        } with
        {
            // The second with block reads from input, not from the first result. It sets the coded
            // fields, puts in the already checked credit, and clears Checksum so the outgoing
            // document carries no stale value.
            CustomerType = FirebirdCustomerSql.Choice(input.CustomerType, 1, 2, "Type"),
            Status = FirebirdCustomerSql.Choice(input.Status, 1, 3, "Status"),
            LineCredit = credit,
            Terms = FirebirdCustomerSql.Choice(input.Terms, 1, 4, "Terms"),
            DiscountPercent = FirebirdCustomerSql.Small(input.DiscountPercent, 0, 100, "Discount Percent"),
            Email = FirebirdCustomerSql.Upper(input.Email, 45, "Email"),
            TaxTable = FirebirdCustomerSql.Small(input.TaxTable, 0, short.MaxValue, "Tax Table"),
            PriceLevel = FirebirdCustomerSql.Small(input.PriceLevel, 0, short.MaxValue, "Price Level"),
            Type = FirebirdCustomerSql.Small(input.Type, 0, short.MaxValue, "Type code"),
            Loyalty = FirebirdCustomerSql.Upper(input.Loyalty, 20, "UPC Loyalty"),
            Checksum = ""
        };
        return document;
    }
    /// <summary>
    /// Both checksum fields are blanked before hashing, so the result depends only on the record
    /// data and not on its own previous value or the caller's expectation.
    /// </summary>
    internal static string ComputeChecksum(FirebirdCustomerDocument value) => FirebirdCustomerSql.Checksum(value with { Checksum = "", ExpectedChecksum = "" });
    private static async Task<FirebirdCustomerDocument?> ReadOneAsync(FbConnection connection, FbTransaction transaction, int id, CancellationToken cancellationToken)
    {
        // Returns null when no row has this ID, which SaveAsync uses to choose between insert and
        // update.
        await using var command = new FbCommand($"SELECT FIRST 1 {FirebirdCustomerSql.Projection(Columns)} FROM CUSTOMER WHERE ID=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", id); await using var reader = await command.ExecuteReaderAsync(cancellationToken); return await reader.ReadAsync(cancellationToken) ? ReadRecord(reader) : null;
    }
    private static async Task InsertAsync(FbConnection connection, FbTransaction transaction, int id, FirebirdCustomerDocument value, CancellationToken cancellationToken)
    {
        // Parameter names are the column names lowercased with '@' in front, so PHONE_CONTACT
        // becomes @phone_contact, matching the names AddParameters adds.
        await using var command = new FbCommand($"INSERT INTO CUSTOMER ({FirebirdCustomerSql.Projection(Columns)}) VALUES ({string.Join(',', Columns.Select(column => '@' + column.ToLowerInvariant()))})", connection, transaction);
        // Any affected-row count other than one throws, and the caller's catch then rolls back the
        // transaction.
        AddParameters(command, id, value); if (await command.ExecuteNonQueryAsync(cancellationToken) != 1) throw new InvalidOperationException("Firebird did not create exactly one CUSTOMER record.");
    }
    private static async Task UpdateAsync(FbConnection connection, FbTransaction transaction, int id, FirebirdCustomerDocument value, CancellationToken cancellationToken)
    {
        // ID is left out of the SET list because it identifies the row through the WHERE clause.
        var columns = Columns.Where(column => column != "ID").ToArray();
        // Column names in SET go through Quote, while the WHERE clause uses ID unquoted.
        await using var command = new FbCommand("UPDATE CUSTOMER SET " + string.Join(',', columns.Select(column => FirebirdCustomerSql.Quote(column) + "=@" + column.ToLowerInvariant())) + " WHERE ID=@id", connection, transaction);
        AddParameters(command, id, value); if (await command.ExecuteNonQueryAsync(cancellationToken) != 1) throw new InvalidOperationException("Firebird did not update exactly one CUSTOMER record.");
    }
    private static void AddParameters(FbCommand command, int id, FirebirdCustomerDocument value)
    {
        command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@descrip", value.Description); command.Parameters.AddWithValue("@street", value.Street); command.Parameters.AddWithValue("@city", value.City);
        command.Parameters.AddWithValue("@state", value.State); command.Parameters.AddWithValue("@zip", value.Zip); command.Parameters.AddWithValue("@country", value.Country);
        command.Parameters.AddWithValue("@telephone", value.Telephone); command.Parameters.AddWithValue("@mobile", value.Mobile); command.Parameters.AddWithValue("@fax", value.Fax);
        // Birthday and DateCreated go through AddDate because they are nullable DateOnly values,
        // unlike the other fields added directly.
        command.Parameters.AddWithValue("@contact", value.Contact); command.Parameters.AddWithValue("@phone_contact", value.ContactPhone); FirebirdCustomerSql.AddDate(command, "@birthday", value.Birthday);
        FirebirdCustomerSql.AddDate(command, "@datecreated", value.DateCreated); command.Parameters.AddWithValue("@type_customer", value.CustomerType); command.Parameters.AddWithValue("@status", value.Status);
        command.Parameters.AddWithValue("@linecredit", value.LineCredit); command.Parameters.AddWithValue("@terms", value.Terms); command.Parameters.AddWithValue("@daycreditpay", value.DiscountPercent);
        command.Parameters.AddWithValue("@email", value.Email); command.Parameters.AddWithValue("@tax_table", value.TaxTable); command.Parameters.AddWithValue("@price_level", value.PriceLevel);
        command.Parameters.AddWithValue("@type", value.Type); command.Parameters.AddWithValue("@loyalty", value.Loyalty);
    }
    private static FirebirdCustomerDocument ReadRecord(DbDataReader reader)
    {
        // The checksum is computed over the row exactly as read, so an unchanged row gives the
        // same value on the next read and EnsureNotChanged passes.
        var value = new FirebirdCustomerDocument
        {
            Id = FirebirdCustomerSql.Integer(reader, "ID"), Description = FirebirdCustomerSql.Text(reader, "DESCRIP"), Street = FirebirdCustomerSql.Text(reader, "STREET"), City = FirebirdCustomerSql.Text(reader, "CITY"), State = FirebirdCustomerSql.Text(reader, "STATE"), Zip = FirebirdCustomerSql.Text(reader, "ZIP"), Country = FirebirdCustomerSql.Text(reader, "COUNTRY"),
            Telephone = FirebirdCustomerSql.Text(reader, "TELEPHONE"), Mobile = FirebirdCustomerSql.Text(reader, "MOBILE"), Fax = FirebirdCustomerSql.Text(reader, "FAX"), Contact = FirebirdCustomerSql.Text(reader, "CONTACT"), ContactPhone = FirebirdCustomerSql.Text(reader, "PHONE_CONTACT"), Birthday = FirebirdCustomerSql.Date(reader, "BIRTHDAY"), DateCreated = FirebirdCustomerSql.Date(reader, "DATECREATED"),
            CustomerType = FirebirdCustomerSql.Short(reader, "TYPE_CUSTOMER"), Status = FirebirdCustomerSql.Short(reader, "STATUS"), LineCredit = FirebirdCustomerSql.Decimal(reader, "LINECREDIT"), Terms = FirebirdCustomerSql.Short(reader, "TERMS"), DiscountPercent = FirebirdCustomerSql.Short(reader, "DAYCREDITPAY"), Email = FirebirdCustomerSql.Text(reader, "EMAIL"), TaxTable = FirebirdCustomerSql.Short(reader, "TAX_TABLE"), PriceLevel = FirebirdCustomerSql.Short(reader, "PRICE_LEVEL"), Type = FirebirdCustomerSql.Short(reader, "TYPE"), Loyalty = FirebirdCustomerSql.Text(reader, "LOYALTY")
        }; return value with { Checksum = ComputeChecksum(value) };
    }
}
