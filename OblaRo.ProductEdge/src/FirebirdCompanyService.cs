/*
 * Reads and saves COMPANY rows in a store's Firebird database, opening a connection from the
 * store's saved profile for each call. Each row is read into a record whose checksum is computed
 * while the checksum field is empty, and SaveAsync compares that checksum before it writes. A save
 * validates and trims each text field and chooses insert or update. It writes exactly one row and
 * reads it back in the same transaction, so the caller receives the stored row with a fresh
 * checksum to send on its next save.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using static OblaRo.ProductEdge.FirebirdCustomerSql;

namespace OblaRo.ProductEdge;

/// <summary>
/// Reads the COMPANY rows whose name, address, telephone and fax head the reports and labels.
/// </summary>
public sealed class FirebirdCompanyService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    private readonly EdgeOptions _options = options.Value;

    public async Task<IReadOnlyList<FirebirdCompanyRecord>> ReadAsync(string organizationId, string storeId,
        CancellationToken cancellationToken = default)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile, _options).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Even the read opens a transaction and commits it after the loop, so all rows are read
        // within one transaction.
        await using var transaction = await ReadTransactionAsync(connection, cancellationToken);
        var rows = new List<FirebirdCompanyRecord>();
        // ENABLED is read as a number, and any nonzero value counts as enabled.
        await using (var command = new FbCommand("""
            SELECT ID,DESCRIP,STREET,CITY,STATE,ZIP,COUNTRY,TELEPHONE,FAX,STATEID,FEDERALID,CORPORATEID,
              STORETYPE,ENABLED
            FROM COMPANY ORDER BY ID
            """, connection, transaction))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                // The checksum covers the row as read (with an empty checksum field), so a later save
                // can tell whether the row changed since.
                var row = new FirebirdCompanyRecord(Integer(reader, "ID"), Text(reader, "DESCRIP"), Text(reader, "STREET"),
                    Text(reader, "CITY"), Text(reader, "STATE"), Text(reader, "ZIP"), Text(reader, "COUNTRY"),
                    Text(reader, "TELEPHONE"), Text(reader, "FAX"), Text(reader, "STATEID"), Text(reader, "FEDERALID"),
                    Text(reader, "CORPORATEID"), Integer(reader, "STORETYPE"), Integer(reader, "ENABLED") != 0, "");
                rows.Add(row with { Checksum = Checksum(row) });
            }
        }
        await transaction.CommitAsync(cancellationToken);
        return rows;
    }

    /// <summary>
    /// Inserts a COMPANY row under the next AUTOSEQ id (a null or non-positive Id), or updates the
    /// row whose Id is given while it still matches ExpectedChecksum, and returns the row as stored.
    /// </summary>
    public async Task<FirebirdCompanyRecord> SaveAsync(string organizationId, string storeId, FirebirdCompanySaveRequest input,
        CancellationToken cancellationToken = default)
    {
        // Null becomes empty, and the text is trimmed before its length is checked: "  Main St  "
        // is stored as "Main St", seven characters long. A value still over the limit is refused
        // with its label and is never cut short.
        string Field(string value, int length, string label) => (value ?? "").Trim() is { } text && text.Length <= length
            ? text : throw new InvalidOperationException($"{label} is too long.");
        var description = Field(input.Description, 100, "Company name");
        // The company name is checked before any connection opens, while the other fields are
        // checked only as the parameters are filled, inside the transaction.
        if (description.Length == 0) throw new InvalidOperationException("Company name is required.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile, _options).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await WriteTransactionAsync(connection, cancellationToken);
        // A positive Id means an update; otherwise NextIdAsync supplies the id for the new row
        // within this write transaction.
        var id = input.Id is > 0 ? input.Id.Value : await NextIdAsync(connection, transaction, "COMPANY", cancellationToken);
        // Reading the chosen id separates the two cases: an update needs the row to exist, and an
        // insert needs the new id to be free.
        var current = await ReadOneAsync(connection, transaction, id, cancellationToken);
        if (input.Id is > 0 && current is null) throw new InvalidOperationException("The selected COMPANY record no longer exists in Firebird.");
        if (input.Id is not > 0 && current is not null) throw new InvalidOperationException("The assigned COMPANY id already exists. Refresh and try again.");
        // For a new row the current checksum is passed as empty, and a null ExpectedChecksum is
        // passed as empty too; EnsureNotChanged decides from these two values and the table name.
        EnsureNotChanged(current?.Checksum ?? "", input.ExpectedChecksum ?? "", "COMPANY");
        // An insert always stores ENABLED as 1 and an update never writes it, so a save cannot
        // change whether a company is enabled.
        await using (var command = new FbCommand(current is null
            ? "INSERT INTO COMPANY (ID,DESCRIP,STREET,CITY,STATE,ZIP,COUNTRY,TELEPHONE,FAX,STATEID,FEDERALID,CORPORATEID,STORETYPE,ENABLED) VALUES (@id,@description,@street,@city,@state,@zip,@country,@telephone,@fax,@stateId,@federalId,@corporateId,@storeType,1)"
            : "UPDATE COMPANY SET DESCRIP=@description,STREET=@street,CITY=@city,STATE=@state,ZIP=@zip,COUNTRY=@country,TELEPHONE=@telephone,FAX=@fax,STATEID=@stateId,FEDERALID=@federalId,CORPORATEID=@corporateId,STORETYPE=@storeType WHERE ID=@id",
            connection, transaction))
        {
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@description", description);
            // A field that is too long throws here, after the id is chosen but before the
            // statement runs, so nothing is committed.
            command.Parameters.AddWithValue("@street", Field(input.Street, 100, "Street"));
            command.Parameters.AddWithValue("@city", Field(input.City, 40, "City"));
            command.Parameters.AddWithValue("@state", Field(input.State, 20, "State"));
            command.Parameters.AddWithValue("@zip", Field(input.Zip, 20, "Zip"));
            command.Parameters.AddWithValue("@country", Field(input.Country, 40, "Country"));
            command.Parameters.AddWithValue("@telephone", Field(input.Telephone, 30, "Telephone"));
            command.Parameters.AddWithValue("@fax", Field(input.Fax, 30, "Fax"));
            command.Parameters.AddWithValue("@stateId", Field(input.StateId, 30, "State id"));
            command.Parameters.AddWithValue("@federalId", Field(input.FederalId, 30, "Federal id"));
            command.Parameters.AddWithValue("@corporateId", Field(input.CorporateId, 30, "Corporate id"));
            command.Parameters.AddWithValue("@storeType", input.StoreType);
            // Any row count other than one aborts the save before the commit.
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new InvalidOperationException("Firebird did not save exactly one COMPANY record.");
        }
        // The row is read back inside the same transaction, so the returned checksum is that of
        // the row just written.
        var saved = await ReadOneAsync(connection, transaction, id, cancellationToken)
            ?? throw new InvalidOperationException("The saved COMPANY record could not be verified.");
        await transaction.CommitAsync(cancellationToken);
        return saved;
    }

    /// <summary>
    /// Builds the record exactly as ReadAsync does, with an empty checksum first, so the checksum
    /// SaveAsync compares is computed the same way as the one the caller read.
    /// </summary>
    private static async Task<FirebirdCompanyRecord?> ReadOneAsync(FbConnection connection, FbTransaction transaction, int id,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("""
            SELECT ID,DESCRIP,STREET,CITY,STATE,ZIP,COUNTRY,TELEPHONE,FAX,STATEID,FEDERALID,CORPORATEID,
              STORETYPE,ENABLED
            FROM COMPANY WHERE ID=@id
            """, connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var row = new FirebirdCompanyRecord(Integer(reader, "ID"), Text(reader, "DESCRIP"), Text(reader, "STREET"),
            Text(reader, "CITY"), Text(reader, "STATE"), Text(reader, "ZIP"), Text(reader, "COUNTRY"),
            Text(reader, "TELEPHONE"), Text(reader, "FAX"), Text(reader, "STATEID"), Text(reader, "FEDERALID"),
            Text(reader, "CORPORATEID"), Integer(reader, "STORETYPE"), Integer(reader, "ENABLED") != 0, "");
        return row with { Checksum = Checksum(row) };
    }
}
