using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

/// <summary>
/// Creates the tables of product-edge.db, the local store shared by EdgeDatabase and the other
/// local services, and audits them against the columns their SQL uses. Each table is listed once
/// with its columns; the first word of a column is its name.
/// </summary>
public sealed class SchemaCompatibilityCore
{
    /// <summary>
    /// Each entry holds the table name, its column definitions exactly as they go into CREATE
    /// TABLE, and an optional comma-separated key that becomes a PRIMARY KEY clause, composite when
    /// it names several columns, as with entity,record_id. A null key adds no clause: sync_log
    /// declares its key inline on id, and relay_acknowledgements gets no primary key at all. Every
    /// definition must start with the bare column name followed by a space, because AuditAsync
    /// takes the text before the first space as the name.
    /// </summary>
    private static readonly (string Table, string[] Columns, string? Key)[] Tables =
    [
        ("edge_state", ["key TEXT NOT NULL", "value TEXT NOT NULL"], "key"),
        ("local_records", ["entity TEXT NOT NULL", "record_id TEXT NOT NULL", "store_id TEXT NOT NULL", "payload_json TEXT NOT NULL", "updated_utc TEXT NOT NULL"], "entity,record_id"),
        ("replica_versions", ["entity TEXT NOT NULL", "record_id TEXT NOT NULL", "store_id TEXT NOT NULL", "schema_version INTEGER NOT NULL", "record_version INTEGER NOT NULL", "source_updated_utc TEXT", "cloud_message_id TEXT"], "entity,record_id"),
        ("outbox", ["id TEXT NOT NULL", "entity TEXT NOT NULL", "action TEXT NOT NULL", "record_id TEXT NOT NULL", "payload_json TEXT NOT NULL", "checksum TEXT NOT NULL", "sequence INTEGER NOT NULL", "status TEXT NOT NULL", "attempts INTEGER NOT NULL DEFAULT 0", "created_utc TEXT NOT NULL", "leased_utc TEXT", "next_attempt_utc TEXT", "last_error TEXT"], "id"),
        ("replica_operations", ["outbox_id TEXT NOT NULL", "schema_version INTEGER NOT NULL", "record_version INTEGER NOT NULL", "source_updated_utc TEXT", "cloud_message_id TEXT"], "outbox_id"),
        ("inbox", ["revision INTEGER NOT NULL", "entity TEXT NOT NULL", "action TEXT NOT NULL", "record_id TEXT NOT NULL", "store_id TEXT", "payload_json TEXT NOT NULL", "checksum TEXT NOT NULL", "received_utc TEXT NOT NULL", "applied_utc TEXT", "last_error TEXT"], "revision"),
        ("cloud_command_receipts", ["message_id TEXT NOT NULL", "entity TEXT NOT NULL", "action TEXT NOT NULL", "record_id TEXT NOT NULL", "store_id TEXT NOT NULL", "schema_version INTEGER", "expected_record_version INTEGER", "checksum TEXT", "status TEXT NOT NULL", "operation_id TEXT", "received_utc TEXT", "applied_utc TEXT", "last_error TEXT"], "message_id"),
        ("sync_log", ["id INTEGER PRIMARY KEY AUTOINCREMENT", "timestamp_utc TEXT NOT NULL", "level TEXT NOT NULL", "phase TEXT NOT NULL", "message TEXT NOT NULL", "operation_id TEXT"], null),
        ("sync_nodes", ["node_id TEXT NOT NULL", "store_id TEXT NOT NULL", "node_kind TEXT NOT NULL", "node_key TEXT NOT NULL", "display_name TEXT NOT NULL", "pos_number INTEGER", "is_active INTEGER NOT NULL", "last_seen_utc TEXT", "metadata_json TEXT NOT NULL"], "node_id"),
        ("relay_outbox", ["id TEXT NOT NULL", "store_id TEXT NOT NULL", "target_node_id TEXT NOT NULL", "sequence INTEGER NOT NULL", "checksum TEXT NOT NULL", "status TEXT NOT NULL", "leased_utc TEXT", "acknowledged_utc TEXT", "last_error TEXT"], "id"),
        ("relay_acknowledgements", ["message_id TEXT NOT NULL", "store_id TEXT NOT NULL", "node_id TEXT NOT NULL", "sequence INTEGER NOT NULL", "checksum TEXT NOT NULL", "status TEXT NOT NULL", "acknowledged_utc TEXT NOT NULL", "error TEXT"], null),
        ("local_credentials", ["store_id TEXT NOT NULL", "employee_id TEXT NOT NULL", "username TEXT", "password_hash TEXT", "password_salt TEXT", "pin_hash TEXT", "pin_salt TEXT", "store_access_enabled INTEGER NOT NULL", "clock_time_enabled INTEGER NOT NULL", "point_of_sale_enabled INTEGER NOT NULL", "updated_utc TEXT NOT NULL"], "store_id,employee_id"),
        ("local_sessions", ["token_hash TEXT NOT NULL", "store_id TEXT NOT NULL", "employee_id TEXT NOT NULL", "created_utc TEXT NOT NULL", "expires_utc TEXT NOT NULL", "last_seen_utc TEXT"], "token_hash"),
        ("local_administrator_credentials", ["principal_id TEXT NOT NULL", "organization_id TEXT NOT NULL", "store_id TEXT NOT NULL", "username TEXT NOT NULL", "password_hash TEXT NOT NULL", "password_salt TEXT NOT NULL", "first_name TEXT NOT NULL", "last_name TEXT NOT NULL", "role TEXT NOT NULL", "updated_utc TEXT NOT NULL"], "principal_id"),
        ("local_administrator_sessions", ["token_hash TEXT NOT NULL", "principal_id TEXT NOT NULL", "created_utc TEXT NOT NULL", "expires_utc TEXT NOT NULL", "last_seen_utc TEXT"], "token_hash"),
        ("legacy_sources", ["source_id TEXT NOT NULL", "organization_id TEXT NOT NULL", "store_id TEXT NOT NULL", "database_path TEXT NOT NULL", "pelravel_dat_path TEXT", "configuration_json TEXT NOT NULL", "manifest_json TEXT NOT NULL", "manifest_checksum TEXT NOT NULL", "provider_version TEXT", "firebird_version TEXT", "logsql_table TEXT", "logsql_column TEXT", "logsql_watermark TEXT", "status TEXT NOT NULL", "created_utc TEXT NOT NULL", "updated_utc TEXT NOT NULL"], "source_id"),
        ("legacy_maintenance_watermarks", ["organization_id TEXT NOT NULL", "store_id TEXT NOT NULL", "database_path TEXT NOT NULL", "source_table TEXT NOT NULL", "cursor_column TEXT NOT NULL", "cursor_value TEXT NOT NULL", "source_row_count INTEGER NOT NULL", "captured_utc TEXT NOT NULL", "checksum TEXT NOT NULL"], "organization_id,store_id,database_path,source_table"),
        ("legacy_import_runs", ["import_id TEXT NOT NULL", "source_id TEXT NOT NULL", "organization_id TEXT NOT NULL", "store_id TEXT NOT NULL", "initial_watermark TEXT", "batch_size INTEGER NOT NULL", "status TEXT NOT NULL", "checksum TEXT NOT NULL", "created_utc TEXT NOT NULL", "updated_utc TEXT NOT NULL"], "import_id"),
        ("legacy_import_tables", ["import_id TEXT NOT NULL", "source_table TEXT NOT NULL", "target_entity TEXT", "row_count INTEGER NOT NULL", "processed_rows INTEGER NOT NULL", "batch_size INTEGER NOT NULL", "cursor_json TEXT", "checksum TEXT NOT NULL", "status TEXT NOT NULL", "last_error TEXT", "updated_utc TEXT NOT NULL"], "import_id,source_table"),
        ("legacy_import_batches", ["import_id TEXT NOT NULL", "source_table TEXT NOT NULL", "batch_number INTEGER NOT NULL", "cursor_start TEXT", "cursor_end TEXT", "row_count INTEGER NOT NULL", "checksum TEXT NOT NULL", "status TEXT NOT NULL", "last_error TEXT", "updated_utc TEXT NOT NULL"], "import_id,source_table,batch_number"),
        ("legacy_sales_activations", ["organization_id TEXT NOT NULL", "store_id TEXT NOT NULL", "sales_database_path TEXT NOT NULL", "sales_activation_utc TEXT NOT NULL", "manifest_checksum TEXT NOT NULL", "baseline_checksum TEXT NOT NULL", "status TEXT NOT NULL", "created_utc TEXT NOT NULL", "updated_utc TEXT NOT NULL"], "organization_id,store_id"),
        ("legacy_sales_baselines", ["organization_id TEXT NOT NULL", "store_id TEXT NOT NULL", "source_database_path TEXT NOT NULL", "source_table TEXT NOT NULL", "row_count INTEGER NOT NULL", "cursor_json TEXT NOT NULL", "timestamp_column TEXT", "timestamp_value TEXT", "checksum TEXT NOT NULL", "status TEXT NOT NULL", "reason TEXT", "updated_utc TEXT NOT NULL"], "organization_id,store_id,source_database_path,source_table"),
        ("market_print_jobs", ["id TEXT NOT NULL", "state TEXT NOT NULL", "reason TEXT", "retry_at TEXT", "updated_at TEXT"], "id"),
        ("catalog_drafts", ["draft_id TEXT NOT NULL", "source_kind TEXT NOT NULL", "source_reference TEXT", "operation_id TEXT", "target_category TEXT NOT NULL", "status TEXT NOT NULL", "document_json TEXT NOT NULL", "modified_utc TEXT NOT NULL"], "draft_id"),
        ("integrated_capture_samples", ["sample_id TEXT NOT NULL", "organization_id TEXT NOT NULL", "store_id TEXT NOT NULL", "device_id TEXT NOT NULL", "station_id INTEGER NOT NULL", "kind TEXT NOT NULL", "occurred_utc TEXT NOT NULL", "payload_json TEXT NOT NULL", "state TEXT NOT NULL", "lock_kind TEXT", "accepted INTEGER", "submission_status TEXT", "receipt_number TEXT", "total TEXT", "durable INTEGER NOT NULL DEFAULT 0", "decision_json TEXT", "journal_path TEXT", "updated_utc TEXT NOT NULL"], "sample_id"),
    ];

    /// <summary>
    /// Creates every missing table and stamps the local schema version. Existing tables and rows
    /// are left as they are; a table that lacks a column is reported by AuditAsync.
    /// </summary>
    public async Task ApplyMigrationsAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        // WAL lets the many short-lived connections of the edge services read while one writes.
        command.CommandText = "PRAGMA journal_mode=WAL;\n"
            + string.Concat(Tables.Select(table =>
                $"CREATE TABLE IF NOT EXISTS {table.Table} ({string.Join(", ", table.Columns)}{(table.Key is null ? "" : $", PRIMARY KEY({table.Key})")});\n"))
            + $"PRAGMA user_version={ProductEdgeSyncContract.LocalSchemaVersion};";
        // The statements run in order and the first failure throws, so later statements are not
        // run and user_version is set only when every table statement before it succeeded. Running
        // this again on a current database changes nothing: each CREATE is skipped for a table
        // that already exists, and the version is rewritten with the same value.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Compatible only when the stamped version is the local schema version and every listed
    /// column exists; each missing table, column or version mismatch is one issue.
    /// </summary>
    public async Task<SchemaCompatibilityReport> AuditAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        var issues = new List<string>();
        await using var version = connection.CreateCommand();
        version.CommandText = "PRAGMA user_version;";
        var localSchemaVersion = Convert.ToInt32(await version.ExecuteScalarAsync(cancellationToken));
        if (localSchemaVersion != ProductEdgeSyncContract.LocalSchemaVersion)
            issues.Add($"Local schema version {localSchemaVersion} is not the expected version {ProductEdgeSyncContract.LocalSchemaVersion}.");
        // Every table is checked even after a version mismatch, so one report lists all problems
        // at once instead of stopping at the first.
        foreach (var (table, columns, _) in Tables)
        {
            // Matching ignores case, as SQLite does: column names that differ only in case refer
            // to the same column.
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using var read = connection.CreateCommand();
            read.CommandText = "SELECT name FROM pragma_table_info($table);";
            read.Parameters.AddWithValue("$table", table);
            await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
                while (await reader.ReadAsync(cancellationToken))
                    present.Add(reader.GetString(0));
            // Reading no columns means the table is absent, since a SQLite table always has at
            // least one column. Its columns are then not listed one by one, so a missing table
            // counts as a single issue.
            if (present.Count == 0)
            {
                issues.Add($"Table {table} is missing.");
                continue;
            }
            // The name is the text before the first space, so attempts INTEGER NOT NULL DEFAULT 0
            // is checked as attempts. Only listed columns are looked for: extra columns in the
            // file are ignored, and types, constraints and keys are not compared.
            foreach (var column in columns.Select(column => column.Split(' ')[0]).Where(column => !present.Contains(column)))
                issues.Add($"Column {table}.{column} is missing.");
        }
        // Compatible is true only when no issue was added. The version read from the file is
        // reported even when it does not match.
        return new SchemaCompatibilityReport(ProductEdgeSyncContract.ContractVersion, localSchemaVersion, issues.Count == 0, issues);
    }
}
