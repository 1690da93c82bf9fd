namespace OblaRo.ProductEdge;

/// <summary>DatabasePath and Table are the connect and table steps' choices; empty keeps the saved one.</summary>
public sealed record EdgeSetupRequest(string SourceId, string? DatabasePath = null, string? Table = null);

public sealed record EdgeSetupResult(string SourceId, bool Ready, string Message, string? DatabasePath);

/// <summary>
/// The product API's setup wizard over the local store: its one data source is the legacy POS
/// database ("firebird", the node's PELRAVEL .FDB selection). Test and check report whether the
/// selected database file is there; apply saves the database and table choice; the background
/// step records the environment the background sync is to run in and reports the sync status.
/// </summary>
public sealed class EdgeSetupService(EdgeDatabase database)
{
    public const string FirebirdSource = "firebird";

    public async Task<object> ReadAsync() => new
    {
        sources = new[] { FirebirdSource },
        setupCompleted = await database.IsInitialSystemSetupCompletedAsync(),
        databasePath = (await database.GetSystemNodeConfigurationAsync()).LegacyDatabasePath,
        table = await database.ReadSetupValueAsync("table"),
        background = await database.ReadSetupValueAsync("background")
    };

    public async Task<EdgeSetupResult?> TestAsync(string sourceId, CancellationToken cancellationToken)
        => sourceId == FirebirdSource ? Result((await database.GetSystemNodeConfigurationAsync()).LegacyDatabasePath) : null;

    /// <summary>Null unless the request names this source and its database file is there.</summary>
    public async Task<EdgeSetupResult?> CheckAsync(string sourceId, EdgeSetupRequest request, CancellationToken cancellationToken)
        => sourceId == FirebirdSource && request.SourceId == sourceId
            && Result(string.IsNullOrWhiteSpace(request.DatabasePath) ? (await database.GetSystemNodeConfigurationAsync()).LegacyDatabasePath : request.DatabasePath) is { Ready: true } result
            ? result
            : null;

    public async Task<object?> ApplyAsync(string sourceId, EdgeSetupRequest request, CancellationToken cancellationToken)
    {
        if (await CheckAsync(sourceId, request, cancellationToken) is null) return null;
        if (!string.IsNullOrWhiteSpace(request.DatabasePath)) await database.SaveLegacyDatabaseSelectionAsync(request.DatabasePath);
        if (!string.IsNullOrWhiteSpace(request.Table)) await database.SaveSetupValueAsync("table", request.Table.Trim().ToUpperInvariant());
        return await ReadAsync();
    }

    public async Task<object?> ReportAsync(CancellationToken cancellationToken)
        => new { environment = await database.ReadSetupValueAsync("background"), status = await database.GetStatusAsync() };

    /// <summary>The environments a Product Edge runs its background sync in; LocalOnly queues nothing for the cloud.</summary>
    public async Task<object?> ApplyBackgroundAsync(string environment, CancellationToken cancellationToken)
    {
        if (environment is not ("Production" or "LocalOnly")) return null;
        await database.SaveSetupValueAsync("background", environment);
        return await ReportAsync(cancellationToken);
    }

    private static EdgeSetupResult Result(string? path) => string.IsNullOrWhiteSpace(path)
        ? new(FirebirdSource, false, "Select the legacy POS database first.", null)
        : File.Exists(path)
            ? new(FirebirdSource, true, "The legacy POS database is ready.", path)
            : new(FirebirdSource, false, "The legacy POS database file was not found.", path);
}

public sealed partial class EdgeDatabase
{
    internal Task<string?> ReadSetupValueAsync(string key) => GetStateAsync("edge_setup_" + key);

    internal Task SaveSetupValueAsync(string key, string value) => SetStateAsync("edge_setup_" + key, value);
}
