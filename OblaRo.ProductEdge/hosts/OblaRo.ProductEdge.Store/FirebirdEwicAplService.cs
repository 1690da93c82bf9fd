using System.Net;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Maintains the eWIC approved-product-list sources (EWICSETUP) and downloads a source's list
/// files from its FTP site into ewic-apl/&lt;id&gt; of the data folder. The FTP password is
/// stored as given and never returned.
/// </summary>
public sealed class FirebirdEwicAplService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    private static readonly string[] Columns = ["ID", "DESCRIP", "VENDORID", "BINCARD", "ENABLED", "FTPSITE", "USERNAME", "PASSWORD", "REMOTEDIR"];
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<FirebirdEwicAplDocument>> ReadAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        var records = await ReadRecordsAsync(connection, transaction, null, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return records.Select(record => record with { Password = "" }).ToArray();
    }

    public async Task<FirebirdEwicAplDocument> SaveAsync(string organizationId, string storeId, FirebirdEwicAplDocument input, CancellationToken cancellationToken = default)
    {
        var description = FirebirdCustomerSql.Description(input.Description, 100, true, "The eWIC list description");
        var ftpSite = (input.FtpSite ?? "").Trim();
        if (ftpSite.Length > 0 && !Uri.TryCreate(ftpSite.Contains("://") ? ftpSite : "ftp://" + ftpSite, UriKind.Absolute, out _))
            throw new InvalidOperationException("Enter a valid FTP site.");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
            var update = input.Id is > 0;
            var id = update ? input.Id!.Value : await FirebirdCustomerSql.NextIdAsync(connection, transaction, "EWICSETUP", cancellationToken);
            var current = (await ReadRecordsAsync(connection, transaction, id, cancellationToken)).SingleOrDefault();
            if (update)
                RequireCurrent(current, input.ExpectedChecksum);
            else if (current is not null)
                throw new InvalidOperationException("The assigned eWIC list ID already exists. Refresh and try again.");
            await using (var command = new FbCommand(update
                ? "UPDATE EWICSETUP SET DESCRIP=@description,VENDORID=@vendor,BINCARD=@bin,ENABLED=@enabled,FTPSITE=@site,USERNAME=@user,PASSWORD=@password,REMOTEDIR=@directory WHERE ID=@id"
                : "INSERT INTO EWICSETUP (ID,DESCRIP,VENDORID,BINCARD,ENABLED,FTPSITE,USERNAME,PASSWORD,REMOTEDIR) VALUES (@id,@description,@vendor,@bin,@enabled,@site,@user,@password,@directory)", connection, transaction))
            {
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@description", description);
                command.Parameters.AddWithValue("@vendor", (input.VendorId ?? "").Trim());
                command.Parameters.AddWithValue("@bin", (input.BinCard ?? "").Trim());
                command.Parameters.AddWithValue("@enabled", input.Enabled ? (short)1 : (short)0);
                command.Parameters.AddWithValue("@site", ftpSite);
                command.Parameters.AddWithValue("@user", (input.Username ?? "").Trim());
                // A blank password keeps the stored one, since reads never return it.
                command.Parameters.AddWithValue("@password", string.IsNullOrEmpty(input.Password) ? current?.Password ?? "" : input.Password);
                command.Parameters.AddWithValue("@directory", (input.RemoteDirectory ?? "").Trim());
                if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                    throw new InvalidOperationException("Firebird did not save exactly one eWIC list.");
            }
            var saved = (await ReadRecordsAsync(connection, transaction, id, cancellationToken)).Single();
            await transaction.CommitAsync(cancellationToken);
            return saved with { Password = "" };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string organizationId, string storeId, int id, FirebirdEwicAplDeleteRequest input, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
            RequireCurrent((await ReadRecordsAsync(connection, transaction, id, cancellationToken)).SingleOrDefault(), input.ExpectedChecksum);
            await FirebirdCustomerSql.DeleteAsync(connection, transaction, "EWICSETUP", id, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Every file of the remote directory is fetched; a file already downloaded is replaced.
    /// </summary>
    public async Task<FirebirdEwicAplDownloadResult> DownloadAsync(string organizationId, string storeId, int id, CancellationToken cancellationToken = default)
    {
        FirebirdEwicAplDocument source;
        await using (var connection = await OpenAsync(organizationId, storeId, cancellationToken))
        await using (var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken))
            source = (await ReadRecordsAsync(connection, transaction, id, cancellationToken)).SingleOrDefault()
                ?? throw new InvalidOperationException("The eWIC list no longer exists. Refresh the list.");
        if (!source.Enabled)
            throw new InvalidOperationException("Enable the eWIC list before downloading it.");
        if (string.IsNullOrWhiteSpace(source.FtpSite))
            throw new InvalidOperationException("Enter the eWIC list's FTP site before downloading it.");
        var site = source.FtpSite.Contains("://") ? source.FtpSite : "ftp://" + source.FtpSite;
        var directory = new Uri(site.TrimEnd('/') + "/" + source.RemoteDirectory.Trim('/') + (source.RemoteDirectory.Trim('/').Length > 0 ? "/" : ""));
        var credentials = new NetworkCredential(source.Username, source.Password);
        var destination = Path.Combine(options.Value.DataDirectory, "ewic-apl", id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(destination);
        List<string> files = [];
#pragma warning disable SYSLIB0014 // FtpWebRequest is the framework's only FTP client.
        var list = (FtpWebRequest)WebRequest.Create(directory);
        list.Method = WebRequestMethods.Ftp.ListDirectory;
        list.Credentials = credentials;
        List<string> names = [];
        using (var response = await list.GetResponseAsync())
        using (var reader = new StreamReader(response.GetResponseStream()))
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
                if (Path.GetFileName(line.Trim()) is { Length: > 0 } name)
                    names.Add(name);
        foreach (var name in names)
        {
            var request = (FtpWebRequest)WebRequest.Create(new Uri(directory, Uri.EscapeDataString(name)));
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = credentials;
            using var response = await request.GetResponseAsync();
            await using var content = response.GetResponseStream();
            await using var file = File.Create(Path.Combine(destination, name));
            await content.CopyToAsync(file, cancellationToken);
            files.Add(name);
        }
#pragma warning restore SYSLIB0014
        return new FirebirdEwicAplDownloadResult(id, source.Description, destination, files);
    }

    private async Task<FbConnection> OpenAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static void RequireCurrent(FirebirdEwicAplDocument? current, string? expectedChecksum)
    {
        if (current is null)
            throw new InvalidOperationException("The eWIC list no longer exists. Refresh the list.");
        if (string.IsNullOrWhiteSpace(expectedChecksum))
            throw new InvalidOperationException("Reopen the eWIC list before changing it.");
        FirebirdCustomerSql.EnsureNotChanged(current.Checksum, expectedChecksum, "EWICSETUP");
    }

    /// <summary>
    /// The checksum covers the stored password too, so a password changed elsewhere also counts as
    /// a change.
    /// </summary>
    private static async Task<List<FirebirdEwicAplDocument>> ReadRecordsAsync(FbConnection connection, FbTransaction transaction, int? id, CancellationToken cancellationToken)
    {
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "EWICSETUP", Columns, cancellationToken);
        await using var command = new FbCommand($"SELECT {string.Join(',', Columns)} FROM EWICSETUP" + (id is null ? "" : " WHERE ID=@id") + " ORDER BY ID", connection, transaction);
        if (id is not null)
            command.Parameters.AddWithValue("@id", id.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<FirebirdEwicAplDocument> records = [];
        while (await reader.ReadAsync(cancellationToken))
        {
            var record = new FirebirdEwicAplDocument
            {
                Id = FirebirdCustomerSql.Integer(reader, "ID"),
                Description = FirebirdCustomerSql.Text(reader, "DESCRIP"),
                VendorId = FirebirdCustomerSql.Text(reader, "VENDORID"),
                BinCard = FirebirdCustomerSql.Text(reader, "BINCARD"),
                Enabled = FirebirdCustomerSql.Short(reader, "ENABLED") == 1,
                FtpSite = FirebirdCustomerSql.Text(reader, "FTPSITE"),
                Username = FirebirdCustomerSql.Text(reader, "USERNAME"),
                Password = FirebirdCustomerSql.Text(reader, "PASSWORD"),
                RemoteDirectory = FirebirdCustomerSql.Text(reader, "REMOTEDIR")
            };
            records.Add(record with { Checksum = FirebirdCustomerSql.Checksum(record) });
        }
        return records;
    }
}
