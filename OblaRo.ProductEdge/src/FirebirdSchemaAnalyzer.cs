/*
 * Builds a schema manifest for a Firebird database by opening it inside a read-only snapshot
 * transaction, querying the system catalog tables, and returning tables, columns, keys, indexes,
 * row counts and a LOGSQL watermark. InspectAsync resolves paths and connection settings, then
 * runs the catalog readers one after another on the same transaction. Each reader groups its rows
 * by table name, case-insensitively. InspectAsync then joins those groups per table and tries to
 * capture a numeric high-water mark from LOGSQL, first in the inspected database and then in a
 * LOGSERVER.FDB file. The finished manifest is serialized and hashed with SHA-256, and the
 * transaction is always rolled back.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Stateless apart from the injected resolver and options, so one instance can serve many
/// inspections; each call opens and disposes its own connections.
/// </summary>
public sealed class FirebirdSchemaAnalyzer : IFirebirdSchemaAnalyzer
{
    /// <summary>
    /// Web defaults give camelCase property names; these options are used only to serialize the
    /// manifest for its checksum, so changing them changes every checksum.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Collects the rows of one foreign-key constraint; Columns and ReferencedColumns are filled in
    /// the same step, so index i of each list forms one column pair.
    /// </summary>
    private sealed class ForeignKeyBuilder(string name, string referencedTable, string? updateRule, string? deleteRule)
    {
        public List<string> Columns { get; } = [];
        public List<string> ReferencedColumns { get; } = [];

        public LegacyFirebirdForeignKey Build() => new(name, referencedTable, Columns, ReferencedColumns, updateRule, deleteRule);
    }

    /// <summary>
    /// Collects the segment columns of one index; an expression index can end with no columns and
    /// only its expression source.
    /// </summary>
    private sealed class IndexBuilder(string name, bool unique, bool descending, bool inactive, string? expressionSource)
    {
        public List<string> Columns { get; } = [];

        public LegacyFirebirdIndex Build() => new(name, unique, descending, inactive, Columns, expressionSource);
    }

    private readonly LegacyFirebirdPathResolver pathResolver;
    private readonly EdgeOptions _options;

    /// <summary>
    /// Options are read once here, so later option changes are not seen by this instance.
    /// </summary>
    public FirebirdSchemaAnalyzer(LegacyFirebirdPathResolver pathResolver, IOptions<EdgeOptions> options)
    {
        this.pathResolver = pathResolver;
        _options = options.Value;
    }

    /// <summary>
    /// Inspects either a local file, validated by the resolver, or a remote database identifier,
    /// and may read a separate snapshot path instead of the selected source. Throws
    /// InvalidOperationException when the database cannot be opened or an input fails validation.
    /// </summary>
    public async Task<LegacyFirebirdManifest> InspectAsync(
        LegacyFirebirdInspectionRequest request,
        CancellationToken cancellationToken = default)
    {
        var databasePath = request.RemoteConnection
            ? ValidateRemoteDatabase(request.DatabasePath)
            : pathResolver.ValidateDatabasePath(request.DatabasePath);
        // Remote mode skips file discovery and builds an empty discovery with no configuration and
        // no related paths. Later fallbacks that depend on discovery, such as IPSERVER and the
        // related LOGSERVER.FDB path, therefore contribute nothing in remote mode.
        var discovery = request.RemoteConnection
            ? new LegacyFirebirdDiscovery(
                databasePath,
                null,
                null,
                [],
                ["Remote Firebird analysis uses a read-only database transaction. A local diagnostic snapshot is available only in file mode."])
            : await pathResolver.DiscoverAsync(databasePath, cancellationToken);
        var warnings = discovery.Warnings.ToList();
        // A blank snapshot path means the source itself is opened; otherwise the snapshot path
        // goes through the same validation as the source, chosen by connection mode.
        var inspectionDatabasePath = string.IsNullOrWhiteSpace(request.InspectionDatabasePath)
            ? databasePath
            : request.RemoteConnection
                ? ValidateRemoteDatabase(request.InspectionDatabasePath)
                : pathResolver.ValidateDatabasePath(request.InspectionDatabasePath);
        if (!string.Equals(databasePath, inspectionDatabasePath, StringComparison.OrdinalIgnoreCase))
            warnings.Add("Inspection used a verified diagnostic snapshot; the selected Firebird source remained unopened by the database engine.");

        // Precedence is request, then the discovered IPSERVER setting, then options, then
        // "localhost"; the chosen value must be a host name or IP literal.
        var dataSource = ResolveDataSource(
            request.DataSource,
            discovery.Configuration?.IPSERVER,
            _options.LegacyFirebirdDataSource);
        // The user resolves from the request, then options, and falls back to "SYSDBA". The
        // password uses ?? only, so an empty password in the request is sent as-is rather than
        // replaced by the configured one.
        var user = FirstValue(
            request.User,
            _options.LegacyFirebirdUser,
            "SYSDBA");
        var password = request.Password ?? _options.LegacyFirebirdPassword;
        var charset = ResolveCharset(request.Charset);
        // A port outside 1..65535 (for example 0 or 70000) falls back to the configured port.
        // BuildConnectionString checks that value again and ends at 3050.
        var requestedPort = request.Port is > 0 and <= 65535
            ? request.Port.Value
            : _options.LegacyFirebirdPort;
        var connectionString = BuildConnectionString(
            inspectionDatabasePath,
            dataSource,
            user,
            password,
            requestedPort,
            charset);

        await using var connection = new FbConnection(connectionString);
        // Only driver, data-access and I/O failures are wrapped; cancellation and other exceptions
        // pass through unchanged.
        try
        {
            await connection.OpenAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is FbException or DbException or IOException)
        {
            throw new InvalidOperationException("Firebird could not open the selected database in read-only inspection mode.", exception);
        }

        // Concurrency gives a stable snapshot, so counts and catalog rows agree with each other.
        // Read makes the transaction read-only, and NoWait makes lock conflicts fail at once
        // instead of blocking.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency |
                FbTransactionBehavior.NoWait |
                FbTransactionBehavior.Read
        }, cancellationToken);
        try
        {
            // The catalog queries each return every user table in one pass. The per-table COUNT(*)
            // below is the only query issued once per table.
            await ValidateConnectionAsync(connection, transaction, cancellationToken);
            var tables = await ReadTablesAsync(connection, transaction, cancellationToken);
            var columns = await ReadColumnsAsync(connection, transaction, cancellationToken);
            var primaryKeys = await ReadPrimaryKeysAsync(connection, transaction, cancellationToken);
            var foreignKeys = await ReadForeignKeysAsync(connection, transaction, cancellationToken);
            var indexes = await ReadIndexesAsync(connection, transaction, cancellationToken);
            var tableManifests = new List<LegacyFirebirdTable>(tables.Count);

            foreach (var table in tables)
            {
                var rowCount = await ReadCountAsync(connection, transaction, table, cancellationToken);
                // Tables with no rows in a catalog result get empty lists and a null primary key,
                // so the manifest always has an entry for every listed table.
                tableManifests.Add(new LegacyFirebirdTable(
                    table,
                    rowCount,
                    columns.GetValueOrDefault(table) ?? [],
                    primaryKeys.GetValueOrDefault(table),
                    foreignKeys.GetValueOrDefault(table) ?? [],
                    indexes.GetValueOrDefault(table) ?? []));
            }

            var logSqlWatermark = await CaptureLogSqlWatermarkAsync(
                connection,
                transaction,
                tableManifests,
                warnings,
                cancellationToken);
            // The external LOGSERVER.FDB is consulted only when the inspected database has no
            // usable LOGSQL watermark.
            if (logSqlWatermark is null)
            {
                var externalLogSqlDatabasePath = ResolveLogServerPath(
                    request.LogServerDatabasePath,
                    discovery,
                    databasePath);
                // A separate snapshot of the log database may be given; without one, the log
                // database file itself is opened. The watermark still records the source path.
                var externalInspectionDatabasePath = string.IsNullOrWhiteSpace(request.InspectionLogServerDatabasePath)
                    ? externalLogSqlDatabasePath
                    : pathResolver.ValidateReadOnlyDatabasePath(request.InspectionLogServerDatabasePath, "LOGSERVER.FDB");
                if (externalLogSqlDatabasePath is not null && externalInspectionDatabasePath is not null)
                {
                    logSqlWatermark = await CaptureExternalLogSqlWatermarkAsync(
                        externalLogSqlDatabasePath,
                        externalInspectionDatabasePath,
                        dataSource,
                        user,
                        password,
                        warnings,
                        cancellationToken);
                }
            }

            var inspectedAt = DateTimeOffset.UtcNow;
            var driverVersion = typeof(FbConnection).Assembly.GetName().Version?.ToString() ?? "10.3.4";
            // The checksum slot starts as an empty placeholder. The hash therefore covers every
            // other field, including warnings, timestamps and server version, so two inspections
            // of the same data normally produce different checksums.
            var manifest = new LegacyFirebirdManifest(
                databasePath,
                discovery.PelravelDatPath,
                NormalizeConfiguration(discovery.Configuration),
                driverVersion,
                connection.ServerVersion,
                inspectedAt,
                tableManifests,
                logSqlWatermark,
                "",
                warnings,
                await ReadDialectAsync(connection, transaction, cancellationToken),
                charset);
            var checksum = Sha256(JsonSerializer.Serialize(manifest, JsonOptions));
            return manifest with { Checksum = checksum };
        }
        finally
        {
            // The rollback runs on success and on failure alike, ending the read-only snapshot
            // without committing anything.
            await transaction.RollbackAsync(cancellationToken);
        }
    }

    /// <summary>
    /// A trivial query proves the attachment and transaction actually answer before the heavier
    /// catalog reads begin.
    /// </summary>
    private async Task ValidateConnectionAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = CreateCommand(connection, transaction, "SELECT CURRENT_TIMESTAMP FROM RDB$DATABASE");
        if (await command.ExecuteScalarAsync(cancellationToken) is null)
            throw new InvalidOperationException("Firebird did not return a validation response.");
    }

    /// <summary>
    /// A system flag of 0 or NULL and no view BLR leave only user base tables. Names come back
    /// sorted, and this order becomes the order of tables in the manifest.
    /// </summary>
    private async Task<List<string>> ReadTablesAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT TRIM(r.RDB$RELATION_NAME)
            FROM RDB$RELATIONS r
            WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0
              AND r.RDB$VIEW_BLR IS NULL
            ORDER BY r.RDB$RELATION_NAME
            """;
        var tables = new List<string>();
        await using var reader = await CreateCommand(connection, transaction, sql).ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) tables.Add(Trim(reader, 0));
        return tables;
    }

    /// <summary>
    /// The filters match ReadTablesAsync, so every key here belongs to a listed table. Rows are
    /// ordered by field position, so each table's list is in declared column order.
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<LegacyFirebirdColumn>>> ReadColumnsAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT TRIM(rf.RDB$RELATION_NAME), TRIM(rf.RDB$FIELD_NAME), rf.RDB$FIELD_POSITION,
                   f.RDB$FIELD_TYPE, f.RDB$FIELD_SUB_TYPE, f.RDB$FIELD_LENGTH,
                   f.RDB$CHARACTER_LENGTH, f.RDB$FIELD_PRECISION, f.RDB$FIELD_SCALE,
                   rf.RDB$NULL_FLAG, rf.RDB$DEFAULT_SOURCE, f.RDB$COMPUTED_SOURCE
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME = rf.RDB$RELATION_NAME
            WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0 AND r.RDB$VIEW_BLR IS NULL
            ORDER BY rf.RDB$RELATION_NAME, rf.RDB$FIELD_POSITION
            """;
        var result = new Dictionary<string, List<LegacyFirebirdColumn>>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await CreateCommand(connection, transaction, sql).ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // The column ordinals follow the SELECT list: 5 is the byte length, 6 the character
            // length, 7 precision, 8 scale and 9 the null flag.
            var table = Trim(reader, 0);
            var fieldType = Int(reader, 3);
            // A NULL subtype or scale is treated as 0, so plain integer columns are not mistaken
            // for NUMERIC or DECIMAL.
            var subType = NullableInt(reader, 4) ?? 0;
            var scale = NullableInt(reader, 8) ?? 0;
            var precision = NullableInt(reader, 7);
            (result.GetValueOrDefault(table) ?? Add(result, table)).Add(new LegacyFirebirdColumn(
                Trim(reader, 1),
                Int(reader, 2),
                FormatDataType(fieldType, subType, precision, scale, NullableInt(reader, 6), NullableInt(reader, 5)),
                fieldType,
                NullableInt(reader, 5),
                NullableInt(reader, 6),
                precision,
                scale,
                NullableInt(reader, 9) != 1,
                NullableString(reader, 10),
                NullableString(reader, 11)));
        }
        // The lists are re-wrapped so callers get read-only views keyed with the same
        // case-insensitive comparer.
        return result.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<LegacyFirebirdColumn>)pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns at most one key per table; tables without a primary key are simply absent and become
    /// null through GetValueOrDefault.
    /// </summary>
    private async Task<Dictionary<string, LegacyFirebirdPrimaryKey?>> ReadPrimaryKeysAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT TRIM(rc.RDB$RELATION_NAME), TRIM(rc.RDB$CONSTRAINT_NAME),
                   TRIM(seg.RDB$FIELD_NAME), seg.RDB$FIELD_POSITION
            FROM RDB$RELATION_CONSTRAINTS rc
            JOIN RDB$INDEX_SEGMENTS seg ON seg.RDB$INDEX_NAME = rc.RDB$INDEX_NAME
            WHERE rc.RDB$CONSTRAINT_TYPE = 'PRIMARY KEY'
            ORDER BY rc.RDB$RELATION_NAME, rc.RDB$CONSTRAINT_NAME, seg.RDB$FIELD_POSITION
            """;
        var grouped = new Dictionary<string, (string Name, List<string> Columns)>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await CreateCommand(connection, transaction, sql).ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var table = Trim(reader, 0);
            // The tuple is a value type, but its List is shared by reference. Adding to
            // value.Columns therefore updates the stored entry, and the assignment below only
            // matters on a table's first row. The constraint name is taken from that first row.
            if (!grouped.TryGetValue(table, out var value)) value = (Trim(reader, 1), []);
            value.Columns.Add(Trim(reader, 2));
            grouped[table] = value;
        }
        return grouped.ToDictionary(
            pair => pair.Key,
            pair => (LegacyFirebirdPrimaryKey?)new LegacyFirebirdPrimaryKey(
                pair.Value.Name,
                pair.Value.Columns),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each foreign-key segment is paired with the referenced unique key's segment at the same
    /// position. For example, the rows (A,1)-&gt;(X,1) and (B,2)-&gt;(Y,2) yield Columns [A,B] and
    /// ReferencedColumns [X,Y].
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<LegacyFirebirdForeignKey>>> ReadForeignKeysAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT TRIM(fk.RDB$RELATION_NAME), TRIM(fk.RDB$CONSTRAINT_NAME),
                   TRIM(fks.RDB$FIELD_NAME), TRIM(uq.RDB$RELATION_NAME),
                   TRIM(uqs.RDB$FIELD_NAME), fks.RDB$FIELD_POSITION,
                   TRIM(refc.RDB$UPDATE_RULE), TRIM(refc.RDB$DELETE_RULE)
            FROM RDB$RELATION_CONSTRAINTS fk
            JOIN RDB$REF_CONSTRAINTS refc ON refc.RDB$CONSTRAINT_NAME = fk.RDB$CONSTRAINT_NAME
            JOIN RDB$RELATION_CONSTRAINTS uq ON uq.RDB$CONSTRAINT_NAME = refc.RDB$CONST_NAME_UQ
            JOIN RDB$INDEX_SEGMENTS fks ON fks.RDB$INDEX_NAME = fk.RDB$INDEX_NAME
            JOIN RDB$INDEX_SEGMENTS uqs ON uqs.RDB$INDEX_NAME = uq.RDB$INDEX_NAME
                                       AND uqs.RDB$FIELD_POSITION = fks.RDB$FIELD_POSITION
            WHERE fk.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'
            ORDER BY fk.RDB$RELATION_NAME, fk.RDB$CONSTRAINT_NAME, fks.RDB$FIELD_POSITION
            """;
        var grouped = new Dictionary<string, Dictionary<string, ForeignKeyBuilder>>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await CreateCommand(connection, transaction, sql).ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var table = Trim(reader, 0);
            var name = Trim(reader, 1);
            // The grouping is two levels deep, by table and then by constraint name. The
            // referenced table and the rules are taken from a constraint's first row only.
            if (!grouped.TryGetValue(table, out var tableConstraints))
                grouped[table] = tableConstraints = new Dictionary<string, ForeignKeyBuilder>(StringComparer.OrdinalIgnoreCase);
            if (!tableConstraints.TryGetValue(name, out var value))
                tableConstraints[name] = value = new ForeignKeyBuilder(name, Trim(reader, 3), NullableString(reader, 6), NullableString(reader, 7));
            value.Columns.Add(Trim(reader, 2));
            value.ReferencedColumns.Add(Trim(reader, 4));
        }
        // Constraints are sorted by name with ordinal comparison, so the output order, and thus
        // the checksum, does not depend on dictionary order.
        return grouped.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<LegacyFirebirdForeignKey>)pair.Value.Values
                .Select(value => value.Build())
                .OrderBy(value => value.Name, StringComparer.Ordinal)
                .ToArray(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The LEFT JOIN keeps indexes that have no segment rows, such as expression indexes; their
    /// column value comes back NULL.
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<LegacyFirebirdIndex>>> ReadIndexesAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT TRIM(i.RDB$RELATION_NAME), TRIM(i.RDB$INDEX_NAME),
                   COALESCE(i.RDB$UNIQUE_FLAG, 0), COALESCE(i.RDB$INDEX_TYPE, 0),
                   COALESCE(i.RDB$INDEX_INACTIVE, 0), TRIM(seg.RDB$FIELD_NAME), seg.RDB$FIELD_POSITION,
                   i.RDB$EXPRESSION_SOURCE
            FROM RDB$INDICES i
            LEFT JOIN RDB$INDEX_SEGMENTS seg ON seg.RDB$INDEX_NAME = i.RDB$INDEX_NAME
            JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME = i.RDB$RELATION_NAME
            WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0 AND r.RDB$VIEW_BLR IS NULL
            ORDER BY i.RDB$RELATION_NAME, i.RDB$INDEX_NAME, seg.RDB$FIELD_POSITION
            """;
        var grouped = new Dictionary<string, Dictionary<string, IndexBuilder>>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await CreateCommand(connection, transaction, sql).ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var table = Trim(reader, 0);
            var name = Trim(reader, 1);
            if (!grouped.TryGetValue(table, out var tableIndexes))
                grouped[table] = tableIndexes = new Dictionary<string, IndexBuilder>(StringComparer.OrdinalIgnoreCase);
            if (!tableIndexes.TryGetValue(name, out var value))
                tableIndexes[name] = value = new IndexBuilder(name, Int(reader, 2) == 1, Int(reader, 3) == 1, Int(reader, 4) == 1, NullableString(reader, 7));
            var column = NullableString(reader, 5);
            // A NULL or empty segment name is skipped, so an expression index ends with an empty
            // column list and its expression source kept.
            if (!string.IsNullOrEmpty(column)) value.Columns.Add(column);
        }
        return grouped.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<LegacyFirebirdIndex>)pair.Value.Values
                .Select(value => value.Build())
                .OrderBy(value => value.Name, StringComparer.Ordinal)
                .ToArray(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The identifier is quoted, so mixed-case names or names with special characters are counted
    /// as written in the catalog.
    /// </summary>
    private async Task<long> ReadCountAsync(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        CancellationToken cancellationToken)
    {
        var command = CreateCommand(connection, transaction, "SELECT COUNT(*) FROM " + QuoteIdentifier(table));
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes the manifest tables, adds a warning and returns null when LOGSQL is missing or has no
    /// suitable column. Otherwise it returns MAX of the chosen column as an invariant-culture
    /// string.
    /// </summary>
    private async Task<LegacyLogSqlWatermark?> CaptureLogSqlWatermarkAsync(
        FbConnection connection,
        FbTransaction transaction,
        IReadOnlyList<LegacyFirebirdTable> tables,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        var logSql = tables.FirstOrDefault(table =>
            string.Equals(table.Name, "LOGSQL", StringComparison.OrdinalIgnoreCase));
        if (logSql is null)
        {
            warnings.Add("LOGSQL was not found; incremental synchronization cannot be enabled yet.");
            return null;
        }

        // Field types 7, 8 and 16 are the ones FormatDataType names SMALLINT, INTEGER and BIGINT.
        // Only the type is checked, so NUMERIC or DECIMAL columns stored in those types also
        // qualify.
        var scalarColumns = logSql.Columns
            .Where(column => column.FieldType is 7 or 8 or 16)
            .ToArray();
        var primaryColumns = logSql.PrimaryKey?.Columns ?? [];
        // A primary-key column wins. Otherwise the name is normalized and compared with a fixed
        // list; for example "Log_Id" normalizes to "LOGID" and matches. Among several candidates,
        // the first in column-position order is taken.
        var watermarkColumn = scalarColumns.FirstOrDefault(column =>
                primaryColumns.Contains(column.Name, StringComparer.OrdinalIgnoreCase))
            ?? scalarColumns.FirstOrDefault(column => Normalize(column.Name) is "ID" or "LOGID" or "IDLOG" or "SEQUENCE" or "SEQ" or "CODE" or "NUMBER");
        if (watermarkColumn is null)
        {
            warnings.Add("LOGSQL has no supported numeric watermark column; incremental synchronization cannot be enabled yet.");
            return null;
        }

        var sql = "SELECT MAX(" + QuoteIdentifier(watermarkColumn.Name) + ") FROM " +
            QuoteIdentifier(logSql.Name);
        var result = await CreateCommand(connection, transaction, sql).ExecuteScalarAsync(cancellationToken);
        // A NULL MAX with zero rows becomes "0", so a sync can start from the beginning. A NULL
        // MAX with rows present means every value is NULL, and the watermark value stays null.
        var value = result is null or DBNull
            ? logSql.RowCount == 0 ? "0" : null
            : Convert.ToString(result, CultureInfo.InvariantCulture);
        return new LegacyLogSqlWatermark(
            logSql.Name,
            watermarkColumn.Name,
            value,
            DateTimeOffset.UtcNow,
            null,
            logSql.RowCount);
    }

    /// <summary>
    /// Opens the log database read-only with the same user, password and host as the main
    /// inspection. Only LOGSQL's columns, primary key and count are gathered, and the shared
    /// watermark logic is reused on them.
    /// </summary>
    private async Task<LegacyLogSqlWatermark?> CaptureExternalLogSqlWatermarkAsync(
        string sourceDatabasePath,
        string inspectionDatabasePath,
        string dataSource,
        string user,
        string password,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        // The source path is validated again here even though the caller resolved it, so this
        // method checks its own input.
        sourceDatabasePath = pathResolver.ValidateReadOnlyDatabasePath(sourceDatabasePath, "LOGSERVER.FDB");
        // No port or charset is passed, so this connection uses the configured port, or 3050, and
        // charset NONE.
        var logConnectionString = BuildConnectionString(inspectionDatabasePath, dataSource, user, password);
        await using var logConnection = new FbConnection(logConnectionString);
        await logConnection.OpenAsync(cancellationToken);
        await using var transaction = await logConnection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency |
                FbTransactionBehavior.NoWait |
                FbTransactionBehavior.Read
        }, cancellationToken);
        try
        {
            var tables = await ReadTablesAsync(logConnection, transaction, cancellationToken);
            if (!tables.Contains("LOGSQL", StringComparer.OrdinalIgnoreCase))
            {
                warnings.Add("LOGSQL was not found in LOGSERVER.FDB; incremental synchronization cannot be enabled yet.");
                return null;
            }

            var columns = await ReadColumnsAsync(logConnection, transaction, cancellationToken);
            var primaryKeys = await ReadPrimaryKeysAsync(logConnection, transaction, cancellationToken);
            var rowCount = await ReadCountAsync(logConnection, transaction, "LOGSQL", cancellationToken);
            var logTable = new LegacyFirebirdTable(
                "LOGSQL",
                rowCount,
                columns.GetValueOrDefault("LOGSQL") ?? [],
                primaryKeys.GetValueOrDefault("LOGSQL"),
                [],
                []);
            var watermark = await CaptureLogSqlWatermarkAsync(
                logConnection,
                transaction,
                [logTable],
                warnings,
                cancellationToken);
            if (watermark is null) return null;
            // The first capture pass added this exact warning text when the main database lacked
            // LOGSQL. Removing it here works only while both strings stay identical.
            warnings.Remove("LOGSQL was not found; incremental synchronization cannot be enabled yet.");
            warnings.Add("The initial LOGSQL watermark was captured from a verified LOGSERVER.FDB diagnostic snapshot.");
            // The watermark reports the log source path rather than the snapshot that was actually
            // read.
            return watermark with { DatabasePath = sourceDatabasePath };
        }
        finally
        {
            await transaction.RollbackAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Builds one connection string for both the main and the log connection. Pooling is off, so
    /// every inspection makes a fresh attachment. Garbage collection and database triggers are
    /// suppressed so that opening the database does not start extra work inside it.
    /// </summary>
    private string BuildConnectionString(
        string databasePath,
        string dataSource,
        string user,
        string password,
        int? requestedPort = null,
        string? requestedCharset = null)
    {
        return new FbConnectionStringBuilder
        {
            Database = databasePath,
            DataSource = dataSource,
            Port = requestedPort is > 0 and <= 65535
                ? requestedPort.Value
                : _options.LegacyFirebirdPort is > 0 and <= 65535
                    ? _options.LegacyFirebirdPort
                    : 3050,
            UserID = user,
            Password = password,
            Charset = ResolveCharset(requestedCharset),
            Dialect = 3,
            Pooling = false,
            NoGarbageCollect = true,
            NoDatabaseTriggers = true,
            ConnectionTimeout = 15,
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
            ServerType = FbServerType.Default
        }.ConnectionString;
    }

    /// <summary>
    /// Remote identifiers are not file-checked. They are trimmed, must be 1 to 1024 characters, and
    /// must not contain CR, LF or NUL, so a null or blank value throws.
    /// </summary>
    private static string ValidateRemoteDatabase(string? value)
    {
        value = value?.Trim() ?? "";
        if (value.Length is < 1 or > 1024 || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new InvalidOperationException("The Firebird database identifier is invalid.");
        return value;
    }

    /// <summary>
    /// A blank charset becomes NONE; anything else is trimmed, upper-cased, limited to 31
    /// characters and restricted to letters, digits and underscores. For example, " utf8 " becomes
    /// "UTF8", and "WIN-1252" throws because of the hyphen.
    /// </summary>
    private static string ResolveCharset(string? value)
    {
        value = string.IsNullOrWhiteSpace(value) ? "NONE" : value.Trim().ToUpperInvariant();
        if (value.Length > 31 || !value.All(character => char.IsLetterOrDigit(character) || character == '_'))
            throw new InvalidOperationException("The Firebird character set is invalid.");
        return value;
    }

    /// <summary>
    /// Reads the attachment's SQL dialect through RDB$GET_CONTEXT. A Firebird error or a NULL
    /// result is reported as "3", which matches the dialect set in the connection string.
    /// </summary>
    private async Task<string> ReadDialectAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        try
        {
            const string attachmentSql = "SELECT RDB$GET_CONTEXT('SYSTEM', 'DB_SQL_DIALECT') FROM RDB$DATABASE";
            var command = CreateCommand(connection, transaction, attachmentSql);
            return Convert.ToString(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture)?.Trim() ?? "3";
        }
        catch (FbException)
        {
            return "3";
        }
    }

    /// <summary>
    /// Tries the requested path, then a discovered related database named LOGSERVER.FDB, then
    /// LOGSERVER.FDB next to the main database. The first one that exists as a local file is
    /// returned, or null when none does.
    /// </summary>
    private static string? ResolveLogServerPath(
        string? requestedPath,
        LegacyFirebirdDiscovery discovery,
        string databasePath)
    {
        var candidates = new[]
        {
            requestedPath,
            discovery.RelatedDatabasePaths.FirstOrDefault(path =>
                string.Equals(Path.GetFileName(path), "LOGSERVER.FDB", StringComparison.OrdinalIgnoreCase)),
            Path.Combine(Path.GetDirectoryName(databasePath)!, "LOGSERVER.FDB")
        };
        return candidates.FirstOrDefault(path =>
            !string.IsNullOrWhiteSpace(path) && File.Exists(path));
    }

    /// <summary>
    /// Every catalog query goes through this helper, so each one is bound to the shared read-only
    /// transaction and uses the same clamped timeout.
    /// </summary>
    private FbCommand CreateCommand(FbConnection connection, FbTransaction transaction, string sql)
    {
        return new FbCommand(sql, connection, transaction)
        {
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600)
        };
    }

    /// <summary>
    /// Takes the first non-blank candidate, trimmed, or "localhost" when all are blank. Only
    /// localhost, an IP literal, or a name that Uri.CheckHostName classifies as DNS is accepted; a
    /// value with a port or a path appended throws.
    /// </summary>
    private static string ResolveDataSource(params string?[] candidates)
    {
        var source = candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate))?.Trim() ?? "localhost";
        if (string.Equals(source, "localhost", StringComparison.OrdinalIgnoreCase)
            || System.Net.IPAddress.TryParse(source, out _)
            || Uri.CheckHostName(source) is UriHostNameType.Dns)
            return source;
        throw new InvalidOperationException("The Firebird server address is invalid.");
    }

    /// <summary>
    /// Returns an empty string when every candidate is blank; InspectAsync always passes a
    /// non-blank last value.
    /// </summary>
    private static string FirstValue(params string?[] candidates)
        => candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate))?.Trim() ?? "";

    /// <summary>
    /// Tags are re-inserted in ordinal key order so serialization sees them in a fixed order. Keys
    /// that differ only in case would collide under the case-insensitive comparer and make
    /// ToDictionary throw.
    /// </summary>
    private static LegacyPelravelConfiguration? NormalizeConfiguration(LegacyPelravelConfiguration? configuration)
        => configuration is null
            ? null
            : configuration with { Tags = configuration.Tags.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase) };

    /// <summary>
    /// Creates and registers the list on a table's first column row, so the caller can chain Add in
    /// a single expression.
    /// </summary>
    private static List<LegacyFirebirdColumn> Add(IDictionary<string, List<LegacyFirebirdColumn>> dictionary, string key)
    {
        var value = new List<LegacyFirebirdColumn>();
        dictionary[key] = value;
        return value;
    }

    /// <summary>
    /// Subtypes 1 and 2 on integer storage become NUMERIC and DECIMAL, with the scale made
    /// positive. For example, type 8, subtype 1, no precision and scale -2 gives "NUMERIC(9,2)".
    /// Character types prefer the character length over the byte length, and unknown types come out
    /// as "FIELD_TYPE_n".
    /// </summary>
    private static string FormatDataType(int type, int subType, int? precision, int scale, int? characterLength, int? byteLength)
    {
        if (subType is 1 or 2 && type is 7 or 8 or 16) return (subType == 1 ? "NUMERIC" : "DECIMAL") + "(" + (precision ?? IntegerPrecision(type)) + "," + Math.Abs(scale) + ")";
        return type switch
        {
            7 => "SMALLINT",
            8 => "INTEGER",
            10 => "FLOAT",
            12 => "DATE",
            13 => "TIME",
            14 => "CHAR(" + (characterLength ?? byteLength ?? 0) + ")",
            16 => "BIGINT",
            27 => "DOUBLE PRECISION",
            35 => "TIMESTAMP",
            37 => "VARCHAR(" + (characterLength ?? byteLength ?? 0) + ")",
            40 => "CSTRING(" + (characterLength ?? byteLength ?? 0) + ")",
            261 => subType == 1 ? "BLOB SUB_TYPE TEXT" : "BLOB SUB_TYPE " + subType,
            _ => "FIELD_TYPE_" + type
        };
    }

    /// <summary>
    /// Fallback precision when the catalog stores none: 4 for type 7, 9 for type 8, and 18 for
    /// anything else.
    /// </summary>
    private static int IntegerPrecision(int type) => type == 7 ? 4 : type == 8 ? 9 : 18;

    /// <summary>
    /// Doubles any embedded double quote and wraps the name in quotes, so a name such as A"B
    /// becomes "A""B".
    /// </summary>
    private static string QuoteIdentifier(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so separators and case do not affect
    /// watermark name matching.
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Catalog names are padded CHAR values, so trimming is needed before names are compared or
    /// used as keys.
    /// </summary>
    private static string Trim(DbDataReader reader, int ordinal) => reader.GetString(ordinal).Trim();

    /// <summary>
    /// Converts through Convert so catalog values of any integer width, such as SMALLINT, read the
    /// same way.
    /// </summary>
    private static int Int(DbDataReader reader, int ordinal) => Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static int? NullableInt(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : Int(reader, ordinal);

    /// <summary>
    /// Returns null for NULL and otherwise a trimmed invariant-culture string, which is used for
    /// rules, sources and expressions.
    /// </summary>
    private static string? NullableString(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim();
}
