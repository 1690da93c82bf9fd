/*
 * Keeps one ambient import scope per async flow, which hands out up to eight shared Firebird
 * connections keyed by their normalized connection string and caches configuration values and
 * schema probe results for that import. Callers begin a scope, build settings through Configure,
 * and take a Lease from OpenAsync. A lease marks its connection in use until it is disposed, so a
 * scoped connection has one holder at a time. Outside an active scope the helpers run loads
 * uncached, and OpenAsync opens an independent connection that its lease disposes. Disposing the
 * outermost scope clears the ambient value and disposes its connections.
 */
using System.Collections.Concurrent;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>Scopes one server-owned catalog import to one bounded set of Firebird sessions.</summary>
public sealed class SpreadsheetImportConnections : IDisposable
{
    /// <summary>
    /// The scope flows with the async execution context, so awaits and tasks started inside an
    /// import see it without it being passed along.
    /// </summary>
    private static readonly AsyncLocal<SpreadsheetImportConnections?> Current = new();
    /// <summary>
    /// True when an open scope already existed at construction; the static helpers then keep using
    /// the outer scope, and this instance's Dispose does nothing.
    /// </summary>
    private readonly bool nested;
    private readonly int commandTimeout;
    private bool closed;
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the first value loaded for each owner/key pair, up to eight, so later loads in the
    /// same import can be compared against it.
    /// </summary>
    private readonly Dictionary<(object Owner, string Key), object?> configuration = new();
    /// <summary>
    /// Holds probe results per connection and key, up to sixteen, and is cleared by
    /// BeginCatalogBatch.
    /// </summary>
    private readonly Dictionary<(FbConnection Connection, string Key), object?> schemaFlags = new();

    private sealed class Entry
    {
        public FbConnection Connection = null!;
        /// <summary>
        /// Set while a Lease holds the connection; it is read and written only under the entries
        /// lock.
        /// </summary>
        public bool InUse;

        public Entry(FbConnection connection)
        {
            Connection = connection;
        }
    }

    private SpreadsheetImportConnections(int timeout)
    {
        // For example, a timeout of 0 becomes 5 seconds and 3600 becomes 600.
        commandTimeout = Math.Clamp(timeout, 5, 600);
        // Only the outermost open scope becomes Current; a closed scope left in the same flow is
        // replaced.
        nested = Current.Value is { closed: false };
        if (!nested)
        {
            Current.Value = this;
        }
    }

    /// <summary>Starts one transaction-scoped connection set and command timeout.</summary>
    public static SpreadsheetImportConnections Begin(int timeout = 30) => new(timeout);
    internal static bool IsActive => Current.Value is { closed: false };

    /// <summary>Clears per-batch schema capabilities while keeping one connection set.</summary>
    internal static void BeginCatalogBatch() => Current.Value?.schemaFlags.Clear();

    /// <summary>Caches one boolean schema capability for the active connection and batch.</summary>
    internal static Task<bool> SchemaFlagAsync(FbConnection connection, string key, Func<Task<bool>> load)
        => SchemaValueAsync(connection, key, load);

    internal static async Task<T> SchemaValueAsync<T>(FbConnection connection, string key, Func<Task<T>> load)
    {
        var scope = Current.Value;
        if (scope is null || scope.closed)
        {
            return await load();
        }
        // A cache hit is cast to T, so the cast relies on each key being probed with the same
        // type.
        if (scope.schemaFlags.TryGetValue((connection, key), out var cached))
        {
            return (T)cached!;
        }
        var value = await load();
        // At most sixteen connection/key pairs are cached per batch, and the next new pair throws.
        if (scope.schemaFlags.Count >= 16)
        {
            throw new InvalidOperationException("Import schema probe limit reached.");
        }
        scope.schemaFlags.Add((connection, key), value);
        return value;
    }

    /// <summary>Caches one configuration value per import and rejects changes to it during the import.</summary>
    internal static async Task<T> ConfigurationAsync<T>(object owner, string key, Func<Task<T>> load,
        bool verifyFresh = false) where T : class
    {
        var scope = Current.Value;
        if (scope is null || scope.closed)
        {
            return await load();
        }
        // previous stays null when the pair has not yet been loaded in this scope.
        scope.configuration.TryGetValue((owner, key), out var previous);
        // Without verifyFresh the first value is returned. With it, load runs again so that a
        // change can be detected.
        if (previous is T previousValue && !verifyFresh)
        {
            return previousValue;
        }
        var current = await load();
        // A reloaded value that differs from the first one under T's default equality throws.
        if (previous is T previousTyped && !EqualityComparer<T>.Default.Equals(previousTyped, current))
        {
            throw new InvalidOperationException("The Firebird or LOGSERVER configuration changed during the import. Original progress is preserved; no destination was changed.");
        }
        // Only the first load of a pair is stored; later verified loads leave the stored value as
        // it was.
        if (previous is null)
        {
            if (scope.configuration.Count >= 8)
            {
                throw new InvalidOperationException("Import configuration identity limit reached.");
            }
            scope.configuration.Add((owner, key), current);
        }
        return current;
    }

    /// <summary>Normalizes the active import builder to deterministic no-pooling settings.</summary>
    public static FbConnectionStringBuilder Configure(FbConnectionStringBuilder builder)
    {
        var scope = Current.Value;
        if (scope is null || scope.closed)
        {
            return builder;
        }
        // Pooling is forced off and both timeouts are fixed, while the other listed properties are
        // copied from the source builder.
        var configured = new FbConnectionStringBuilder(builder.ConnectionString)
        {
            Pooling = false,
            NoGarbageCollect = true,
            ConnectionTimeout = 15,
            CommandTimeout = scope.commandTimeout,
            ServerType = builder.ServerType,
            Dialect = builder.Dialect,
            Charset = builder.Charset,
            NoDatabaseTriggers = builder.NoDatabaseTriggers,
            Port = builder.Port
        };
        // Keys are re-added in ordinal order before OpenAsync reads the resulting string as the
        // entry key.
        var ordered = new FbConnectionStringBuilder();
        foreach (var key in configured.Keys.Cast<string>().OrderBy(k => k, StringComparer.Ordinal))
        {
            ordered[key] = configured[key];
        }
        return ordered;
    }

    /// <summary>Opens or reuses the scope's connection for the given settings.</summary>
    public static async Task<Lease> OpenAsync(FbConnectionStringBuilder builder, CancellationToken ct)
    {
        var scope = Current.Value;
        if (scope is null || scope.closed)
        {
            // With no scope, the connection belongs to the lease, which disposes it. A failed open
            // disposes it here before rethrowing.
            var independent = new FbConnection(builder.ConnectionString);
            try
            {
                await independent.OpenAsync(ct);
                return new Lease(independent, null);
            }
            catch
            {
                await independent.DisposeAsync();
                throw;
            }
        }
        // The normalized string is both the entry key and the string that a new FbConnection is
        // built from.
        var configured = Configure(builder);
        var key = configured.ConnectionString;
        var opened = false;
        Entry entry;
        // Lookup, creation and the InUse flag change under one lock, while the open itself happens
        // outside it.
        lock (scope.entries)
        {
            if (!scope.entries.TryGetValue(key, out entry!))
            {
                // For example, with eight distinct connection strings already present, a ninth
                // throws even if the others are idle.
                if (scope.entries.Count >= 8)
                {
                    throw new InvalidOperationException("Import connection identity limit reached. No automatic write retry was started.");
                }
                scope.entries.Add(key, entry = new(new FbConnection(key)));
                opened = true;
            }
            // A second lease on the same key while the first is still undisposed throws instead of
            // waiting.
            if (entry.InUse)
            {
                throw new InvalidOperationException("Concurrent use of the import connection is not permitted.");
            }
            entry.InUse = true;
        }
        try
        {
            if (opened)
            {
                // Only a newly created entry is opened. A reused connection that is no longer open
                // is not reopened, and the request throws.
                await entry.Connection.OpenAsync(ct);
            }
            else if (entry.Connection.State != System.Data.ConnectionState.Open)
            {
                throw new InvalidOperationException("The original import connection was lost. Reconcile its original progress before continuing.");
            }
            // The release callback only clears InUse, and the connection stays open in the scope
            // until Dispose.
            return new Lease(entry.Connection, () => { lock (scope.entries) { entry.InUse = false; } }, key);
        }
        catch
        {
            // After a failed open the entry stays in the dictionary with its unopened connection,
            // so later requests for that key throw the lost-connection error.
            lock (scope.entries) { entry.InUse = false; }
            throw;
        }
    }

    /// <summary>Opens or reuses the connection for a store's Firebird profile, with the edge's command timeout.</summary>
    internal static Task<Lease> OpenAsync(EdgeOptions options, ProtectedFirebirdConnectionProfile profile, CancellationToken ct) =>
        OpenAsync(FirebirdCustomerSql.BuildConnection(profile, options), ct);

    /// <summary>Checks a scoped connection back in, or disposes an independent one.</summary>
    public sealed class Lease : IAsyncDisposable
    {
        /// <summary>
        /// Null for an independent connection, which DisposeAsync then disposes itself.
        /// </summary>
        private readonly Action? release;
        private bool disposed;
        public FbConnection Connection { get; }
        /// <summary>The scope's key of a scoped connection; null for an independent one.</summary>
        public string? LegacyQuarantineKey { get; }
        internal Lease(FbConnection connection, Action? release, string? legacyQuarantineKey = null) { Connection = connection; this.release = release; LegacyQuarantineKey = legacyQuarantineKey; }
        public async ValueTask DisposeAsync()
        {
            // Repeated disposal does nothing, so the release action runs at most once.
            if (disposed) { return; }
            disposed = true;
            if (release is null)
            {
                await Connection.DisposeAsync();
            }
            else
            {
                release();
            }
        }
    }

    /// <summary>Closes and disposes every connection opened in this scope.</summary>
    public void Dispose()
    {
        // A nested scope or a second call leaves the shared connections untouched.
        if (nested || closed) { return; }
        closed = true;
        Current.Value = null;
        foreach (var set in entries.Values)
        {
            // This also disposes connections whose leases have not yet been returned.
            set.Connection.Dispose();
        }
        entries.Clear();
        configuration.Clear();
        schemaFlags.Clear();
    }
}
