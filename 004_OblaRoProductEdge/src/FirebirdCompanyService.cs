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
        await using var transaction = await ReadTransactionAsync(connection, cancellationToken);
        var rows = new List<FirebirdCompanyRecord>();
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
}
