/*
 * Captures a read-only baseline of every user table, or only the transactional ones, in a legacy
 * Firebird sales database. It records each table's row count, the highest value of a chosen cursor
 * key and the latest timestamp, then hashes the results so later captures can be compared.
 * CaptureAsync validates both paths, opens an unpooled connection to the inspection copy and
 * starts one snapshot read transaction. It reads tables, columns and primary keys from the system
 * tables, picks the cursor and timestamp columns for each table from that metadata, and queries
 * each table inside the same transaction. The transaction is rolled back at the end.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge
{
    /// <summary>
    /// Both dependencies are captured once in fields. The analyzer keeps no per-call state, so each
    /// capture uses only its own connection and transaction.
    /// </summary>
    public sealed class FirebirdSalesBaselineAnalyzer(
        LegacyFirebirdPathResolver pathResolver,
        Microsoft.Extensions.Options.IOptions<EdgeOptions> options
    ) : IFirebirdSalesBaselineAnalyzer
    {
        /// <summary>
        /// Web defaults give camelCase property names, so the checksums depend on that serialized
        /// shape as well as on the values.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Used only when no usable primary key exists. Names are compared after Normalize, and the
        /// first entry that matches an integer column wins. For example, a column named Id_Sale
        /// becomes IDSALE and matches before SALEID would be tried.
        /// </summary>
        private static readonly string[] CursorNamePriority =
        [
            "RECNO",
            "ID",
            "IDSALE",
            "SALEID",
            "SEQUENCE",
            "SEQ",
            "TRANSNO",
            "TRANSACTIONNO",
            "INVOICE"
        ];

        /// <summary>
        /// Checked in order against DATE and TIMESTAMP columns after Normalize. UPDATEDUTC beats
        /// CREATEDAT when a table has both.
        /// </summary>
        private static readonly string[] TimestampNamePriority =
        [
            "UPDATEDUTC",
            "UPDATEDAT",
            "CONFIRMEDUTC",
            "CONFIRMEDAT",
            "CREATEDUTC",
            "CREATEDAT",
            "DATETIME",
            "TIMESTAMP",
            "DATE"
        ];

        private readonly LegacyFirebirdPathResolver _pathResolver = pathResolver;
        private readonly EdgeOptions _options = options.Value;

        /// <summary>
        /// Returns baselines sorted by table name, plus a hash of the schema metadata and a hash of
        /// the per-table baselines. The connection reads inspectionDatabasePath, but each baseline
        /// records sourceDatabasePath.
        /// </summary>
        public async Task<LegacySalesBaselineCapture> CaptureAsync(
            string sourceDatabasePath,
            string inspectionDatabasePath,
            string expectedDatabaseFileName,
            bool transactionalTablesOnly,
            string? user = null,
            string? password = null,
            string? dataSource = null,
            CancellationToken cancellationToken = default
        )
        {
            // Both paths must pass the resolver's read-only check against the same expected file
            // name before any connection is made.
            sourceDatabasePath = _pathResolver.ValidateReadOnlyDatabasePath(
                sourceDatabasePath,
                expectedDatabaseFileName
            );
            inspectionDatabasePath = _pathResolver.ValidateReadOnlyDatabasePath(
                inspectionDatabasePath,
                expectedDatabaseFileName
            );
            // Out-of-range ports fall back to 3050, and a blank user falls back to SYSDBA. The
            // timeout is clamped, so 2 becomes 5 and 1000 becomes 600. Charset NONE returns text
            // without transliteration. Disabling pooling, garbage collection and database triggers
            // keeps the attach from doing extra work on the copy.
            var builder = new FbConnectionStringBuilder
            {
                Database = inspectionDatabasePath,
                DataSource = ResolveDataSource(dataSource, _options.LegacyFirebirdDataSource),
                Port =
                    _options.LegacyFirebirdPort is > 0 and <= 65535
                        ? _options.LegacyFirebirdPort
                        : 3050,
                UserID = FirstValue(user, _options.LegacyFirebirdUser, "SYSDBA"),
                Password = password ?? _options.LegacyFirebirdPassword,
                Charset = "NONE",
                Dialect = 3,
                Pooling = false,
                NoGarbageCollect = true,
                NoDatabaseTriggers = true,
                ConnectionTimeout = 15,
                CommandTimeout = Math.Clamp(
                    _options.LegacyFirebirdCommandTimeoutSeconds,
                    5,
                    600
                ),
                ServerType = FbServerType.Default
            };

            await using var connection = new FbConnection(builder.ConnectionString);
            // Connection failures of these three kinds are wrapped in one
            // InvalidOperationException with the original as the inner exception. Other exception
            // types propagate unchanged.
            try
            {
                await connection.OpenAsync(cancellationToken);
            }
            catch (Exception ex)
                when (ex is FbException or DbException or IOException)
            {
                throw new InvalidOperationException(
                    "Firebird could not open the verified DATASALE.FDB diagnostic copy in read-only mode.",
                    ex
                );
            }
            // Concurrency gives a snapshot, so every count, MAX and FIRST 1 query below sees the
            // same committed state. NoWait makes a lock conflict fail at once instead of blocking.
            await using var transaction = await connection.BeginTransactionAsync(
                new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Concurrency
                        | FbTransactionBehavior.NoWait
                        | FbTransactionBehavior.Read
                },
                cancellationToken
            );

            try
            {
                // Metadata is read once for the whole database, and the per-table loop only looks
                // it up.
                var allTables = await ReadTablesAsync(connection, transaction, cancellationToken);
                var columns = await ReadColumnsAsync(connection, transaction, cancellationToken);
                var primaryKeys = await ReadPrimaryKeysAsync(connection, transaction, cancellationToken);
                // When the flag is set, only tables accepted by
                // FirebirdImportPlanner.IsHistoricalOperation are captured. The full list still
                // goes into the tables hash.
                var tables = transactionalTablesOnly
                    ? allTables.Where(FirebirdImportPlanner.IsHistoricalOperation).ToList()
                    : allTables;
                var baselines = new List<LegacySalesTableBaseline>(tables.Count);
                foreach (var table in tables)
                {
                    // A table with no rows in the column query gets an empty list, which leads to
                    // no cursor and no timestamp.
                    var tableColumns = columns.GetValueOrDefault(table)
                        ?? Array.Empty<LegacyFirebirdColumn>();
                    var cursorColumns = SelectCursor(
                        tableColumns,
                        primaryKeys.GetValueOrDefault(table)
                    );
                    var timestampColumn = SelectTimestamp(tableColumns, cursorColumns);
                    // COUNT(*) is converted to long. The table name is quoted so mixed-case or
                    // special names resolve exactly.
                    var rowCount = await ScalarInt64Async(
                        connection,
                        transaction,
                        $"SELECT COUNT(*) FROM {Quote(table)}",
                        cancellationToken
                    );
                    // Skips the query entirely when no cursor could be chosen.
                    IReadOnlyList<LegacySalesBaselineColumn> cursor =
                        cursorColumns.Count == 0
                        ? Array.Empty<LegacySalesBaselineColumn>()
                        : await ReadHighestCursorAsync(
                            connection,
                            transaction,
                            table,
                            cursorColumns,
                            cancellationToken
                        );
                    // A MAX over an empty table or an all-null column yields DBNull, which Format
                    // turns into null.
                    var maxTimestamp = timestampColumn is null
                        ? null
                        : Format(
                            await ScalarAsync(
                                connection,
                                transaction,
                                $"SELECT MAX({Quote(timestampColumn.Name)}) FROM {Quote(table)}",
                                cancellationToken
                            )
                        );
                    // Tables without a cursor are still captured but marked as needing a manual
                    // cursor. The reason text states that a timestamp alone is not accepted as a
                    // cursor.
                    var status = cursorColumns.Count == 0
                        ? "manual_cursor_required"
                        : "ready";
                    var baseline = new LegacySalesTableBaseline(
                        sourceDatabasePath,
                        table,
                        rowCount,
                        cursor,
                        timestampColumn?.Name,
                        maxTimestamp,
                        "",
                        status,
                        cursorColumns.Count == 0
                            ? "No deterministic PK, sequence, RECNO or numeric identifier is available; date-only capture is forbidden."
                            : null
                    );
                    // The checksum is computed over the record as serialized before Checksum is
                    // set, so it covers every other field. Anyone recomputing it must blank
                    // Checksum first.
                    baselines.Add(baseline with
                    {
                        Checksum = Sha256(JsonSerializer.Serialize(baseline, JsonOptions))
                    });
                }

                // The capture time is not included in either hash, so two identical captures taken
                // at different times hash the same.
                var capturedAt = DateTimeOffset.UtcNow;
                // Hashes the raw metadata (all tables, the captured subset, the columns and the
                // primary keys) together with the source path. Any schema change alters this value
                // even if no row data changed.
                var tablesHash = Sha256(
                    JsonSerializer.Serialize(
                        new
                        {
                            source = sourceDatabasePath,
                            allTables,
                            capturedTables = tables,
                            rawColumns = columns,
                            primaryKeys
                        },
                        JsonOptions
                    )
                );
                // Hashed in loop order, which follows the RDB$RELATION_NAME ordering from
                // ReadTablesAsync, not the ordinal sort applied to the returned array.
                var baselinesHash = Sha256(JsonSerializer.Serialize(baselines, JsonOptions));
                return new LegacySalesBaselineCapture(
                    sourceDatabasePath,
                    typeof(FbConnection).Assembly.GetName().Version?.ToString() ?? "unknown",
                    connection.ServerVersion,
                    capturedAt,
                    tablesHash,
                    baselinesHash,
                    baselines.OrderBy(
                            value => value.SourceTable,
                            StringComparer.Ordinal
                        )
                        .ToArray()
                );
            }
            finally
            {
                // Runs even when a query throws. Because nothing is written, rollback only
                // releases the snapshot.
                await transaction.RollbackAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Lists user tables by name, excluding system relations (flag other than 0) and views
        /// (those with view BLR). Names are trimmed because the system table stores them padded.
        /// </summary>
        private async Task<List<string>> ReadTablesAsync(
            FbConnection connection,
            FbTransaction transaction,
            CancellationToken token
        )
        {
            var result = new List<string>();
            await using var reader = await Command(
                connection,
                transaction,
                """
                SELECT TRIM(r.RDB$RELATION_NAME)
                FROM RDB$RELATIONS r
                WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0 AND r.RDB$VIEW_BLR IS NULL
                ORDER BY r.RDB$RELATION_NAME
                """
            ).ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                result.Add(reader.GetString(0).Trim());
            }

            return result;
        }

        /// <summary>
        /// Groups column metadata by table name, ignoring case. Columns arrive in field-position
        /// order, so each list keeps declaration order.
        /// </summary>
        private async Task<Dictionary<string, IReadOnlyList<LegacyFirebirdColumn>>> ReadColumnsAsync(
            FbConnection connection,
            FbTransaction transaction,
            CancellationToken token
        )
        {
            var result = new Dictionary<string, List<LegacyFirebirdColumn>>(StringComparer.OrdinalIgnoreCase);
            await using var reader = await Command(
                connection,
                transaction,
                """
                SELECT TRIM(rf.RDB$RELATION_NAME), TRIM(rf.RDB$FIELD_NAME), rf.RDB$FIELD_POSITION,
                       f.RDB$FIELD_TYPE, f.RDB$FIELD_LENGTH, f.RDB$CHARACTER_LENGTH,
                       f.RDB$FIELD_PRECISION, f.RDB$FIELD_SCALE, rf.RDB$NULL_FLAG
                FROM RDB$RELATION_FIELDS rf
                JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=rf.RDB$FIELD_SOURCE
                JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME=rf.RDB$RELATION_NAME
                WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0)=0 AND r.RDB$VIEW_BLR IS NULL
                ORDER BY rf.RDB$RELATION_NAME, rf.RDB$FIELD_POSITION
                """
            ).ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                var table = reader.GetString(0).Trim();
                if (!result.TryGetValue(table, out var columns))
                {
                    result[table] = columns = [];
                }
                // Field type, length and similar values come back as various integer types, so
                // they are converted explicitly. Null lengths, precision and scale stay null,
                // except scale, which becomes 0.
                var type = Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture);
                // The column is nullable unless RDB$NULL_FLAG is exactly 1; a missing flag means
                // nullable.
                columns.Add(new LegacyFirebirdColumn(
                    reader.GetString(1).Trim(),
                    Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture),
                    TypeName(type),
                    type,
                    NullableInt(reader, 4),
                    NullableInt(reader, 5),
                    NullableInt(reader, 6),
                    NullableInt(reader, 7) ?? 0,
                    NullableInt(reader, 8) != 1,
                    null,
                    null
                ));
            }

            // Copies into read-only list values while keeping the case-insensitive lookup.
            return result.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<LegacyFirebirdColumn>)pair.Value,
                StringComparer.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// Maps each table to its primary key constraint name and key columns, ordered by index
        /// segment position. A two-column key therefore keeps its segment order.
        /// </summary>
        private async Task<Dictionary<string, LegacyFirebirdPrimaryKey>> ReadPrimaryKeysAsync(
            FbConnection connection,
            FbTransaction transaction,
            CancellationToken token
        )
        {
            var grouped = new Dictionary<string, (string Name, List<string> Columns)>(StringComparer.OrdinalIgnoreCase);
            await using var reader = await Command(
                connection,
                transaction,
                """
                SELECT TRIM(rc.RDB$RELATION_NAME), TRIM(rc.RDB$CONSTRAINT_NAME),
                       TRIM(seg.RDB$FIELD_NAME), seg.RDB$FIELD_POSITION
                FROM RDB$RELATION_CONSTRAINTS rc
                JOIN RDB$INDEX_SEGMENTS seg ON seg.RDB$INDEX_NAME=rc.RDB$INDEX_NAME
                WHERE rc.RDB$CONSTRAINT_TYPE='PRIMARY KEY'
                ORDER BY rc.RDB$RELATION_NAME, seg.RDB$FIELD_POSITION
                """
            ).ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                var table = reader.GetString(0).Trim();
                if (!grouped.TryGetValue(table, out var value))
                {
                    // The constraint name is taken from the first row seen for the table.
                    value = (reader.GetString(1).Trim(), []);
                }
                value.Columns.Add(reader.GetString(2).Trim());
                // The tuple is a value copy, so writing it back is what stores a newly created
                // entry. Later rows reach the same list by reference through Add.
                grouped[table] = value;
            }

            return grouped.ToDictionary(
                pair => pair.Key,
                pair => new LegacyFirebirdPrimaryKey(pair.Value.Name, pair.Value.Columns),
                StringComparer.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// Reads the greatest key by sorting every cursor column descending and taking the first
        /// row, which is a lexicographic maximum. For example, key (A, B) rows (2, 1) and (1, 9)
        /// give (2, 1).
        /// </summary>
        private async Task<IReadOnlyList<LegacySalesBaselineColumn>> ReadHighestCursorAsync(
            FbConnection connection,
            FbTransaction transaction,
            string table,
            IReadOnlyList<LegacyFirebirdColumn> columns,
            CancellationToken token
        )
        {
            var selected = string.Join(", ", columns.Select(column => Quote(column.Name)));
            var order = string.Join(", ", columns.Select(column => Quote(column.Name) + " DESC"));
            await using var reader = await Command(
                connection,
                transaction,
                $"SELECT FIRST 1 {selected} FROM {Quote(table)} ORDER BY {order}"
            ).ExecuteReaderAsync(token);
            // An empty table yields one entry per cursor column with a null value, so the cursor
            // shape stays stable.
            if (!await reader.ReadAsync(token))
            {
                return columns.Select(column =>
                    new LegacySalesBaselineColumn(column.Name, column.DataType, null)
                ).ToArray();
            }
            // The reader ordinal matches the column index because the SELECT list was built from
            // the same sequence.
            return columns.Select((column, index) =>
                new LegacySalesBaselineColumn(column.Name, column.DataType, Format(reader.GetValue(index)))
            ).ToArray();
        }

        /// <summary>
        /// Prefers the primary key. Failing that, it uses one integer column whose name matches
        /// CursorNamePriority. An empty result means no deterministic cursor.
        /// </summary>
        private static IReadOnlyList<LegacyFirebirdColumn> SelectCursor(
            IReadOnlyList<LegacyFirebirdColumn> columns,
            LegacyFirebirdPrimaryKey? primaryKey
        )
        {
            // Only keys of one to four columns are considered. Every key column must exist in the
            // metadata and must not be a BLOB (type 261), otherwise the key is dropped as a whole.
            if (primaryKey?.Columns is { Count: > 0 and <= 4 } keyNames)
            {
                var key = keyNames.Select(name =>
                        columns.FirstOrDefault(column =>
                            string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase)))
                    .Where(column => column is not null && column.FieldType != 261)
                    .Cast<LegacyFirebirdColumn>()
                    .ToArray();
                if (key.Length == primaryKey.Columns.Count)
                {
                    return key;
                }
            }

            // Fallback candidates are limited to the SMALLINT, INTEGER and BIGINT codes from
            // TypeName.
            var integers = columns.Where(column =>
                column.FieldType is 7 or 8 or 16
            ).ToArray();
            foreach (var preferred in CursorNamePriority)
            {
                var match = integers.FirstOrDefault(column => Normalize(column.Name) == preferred);
                if (match is not null)
                {
                    return [match];
                }
            }

            return Array.Empty<LegacyFirebirdColumn>();
        }

        /// <summary>
        /// Picks a DATE or TIMESTAMP column, preferring TimestampNamePriority order, then the first
        /// temporal column in declaration order. Columns already used as the cursor are never
        /// chosen. Returns null when no such column remains.
        /// </summary>
        private static LegacyFirebirdColumn? SelectTimestamp(
            IReadOnlyList<LegacyFirebirdColumn> columns,
            IReadOnlyList<LegacyFirebirdColumn> cursor
        )
        {
            var temporal = columns.Where(column =>
                column.FieldType is 12 or 35
            ).ToArray();
            foreach (var preferred in TimestampNamePriority)
            {
                var match = temporal.FirstOrDefault(
                    column => Normalize(column.Name) == preferred
                );
                if (match is not null && !cursor.Contains(match))
                {
                    return match;
                }
            }

            return temporal.FirstOrDefault(column => !cursor.Contains(column));
        }

        private async Task<object?> ScalarAsync(
            FbConnection connection,
            FbTransaction transaction,
            string sql,
            CancellationToken token
        ) => await Command(connection, transaction, sql).ExecuteScalarAsync(token);

        /// <summary>
        /// Convert.ToInt64 throws if the scalar comes back as DBNull. Conversion uses the invariant
        /// culture.
        /// </summary>
        private async Task<long> ScalarInt64Async(
            FbConnection connection,
            FbTransaction transaction,
            string sql,
            CancellationToken token
        )
        {
            var value = await ScalarAsync(connection, transaction, sql, token);
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every command is bound to the snapshot transaction and uses the same clamped timeout as
        /// the connection string.
        /// </summary>
        private FbCommand Command(
            FbConnection connection,
            FbTransaction transaction,
            string sql
        ) => new(sql, connection, transaction)
        {
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600)
        };

        /// <summary>
        /// Uses the first non-blank candidate, trimmed, or localhost. Only localhost, an IP literal
        /// or a valid DNS host name is accepted, so a value such as "db server" with a space
        /// throws.
        /// </summary>
        private static string ResolveDataSource(params string?[] candidates)
        {
            var value = candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate))
                ?.Trim() ?? "localhost";
            if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase)
                || IPAddress.TryParse(value, out _)
                || Uri.CheckHostName(value) == UriHostNameType.Dns)
            {
                return value;
            }

            throw new InvalidOperationException("The Firebird server address is invalid.");
        }

        /// <summary>
        /// Returns an empty string when every candidate is blank.
        /// </summary>
        private static string FirstValue(params string?[] candidates) =>
            candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate))
                ?.Trim()
            ?? "";

        private static int? NullableInt(DbDataReader reader, int index) =>
            reader.IsDBNull(index)
            ? null
            : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the codes listed here get a name; any other code is shown as FIELD_TYPE_ followed
        /// by the number.
        /// </summary>
        private static string TypeName(int type) => type switch
        {
            7 => "SMALLINT",
            8 => "INTEGER",
            12 => "DATE",
            13 => "TIME",
            14 => "CHAR",
            16 => "BIGINT",
            35 => "TIMESTAMP",
            37 => "VARCHAR",
            261 => "BLOB",
            _ => $"FIELD_TYPE_{type}"
        };

        /// <summary>
        /// Turns values into culture-invariant strings. DateTime and DateTimeOffset become UTC
        /// round-trip ("O") text; a DateTime of unspecified kind is converted as if it were local
        /// time.
        /// </summary>
        private static string? Format(object? value) => value switch
        {
            null or DBNull => null,
            DateTime dateTime =>
                dateTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset offset =>
                offset.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        /// <summary>
        /// Wraps the name in double quotes and doubles any embedded quote, so A"B becomes "A""B".
        /// Quoted names are case-sensitive, which is why the trimmed names from the system tables
        /// are used as stored.
        /// </summary>
        private static string Quote(string value) =>
            "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

        /// <summary>
        /// Drops everything except letters and digits and upper-cases the rest, so Created_At
        /// becomes CREATEDAT.
        /// </summary>
        private static string Normalize(string value) => new(value
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());

        /// <summary>
        /// Returns 64 lowercase hex characters of the UTF-8 SHA-256 digest.
        /// </summary>
        private static string Sha256(string value)
        {
            var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
