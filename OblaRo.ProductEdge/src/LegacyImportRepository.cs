/*
 * Keeps the local SQLite state for importing a legacy Firebird database and for capturing its
 * sales, in the file product-edge.db under the configured data directory. SavePlanAsync writes a
 * source row, an optional maintenance watermark, the import run and its per-table rows in one
 * transaction. ReadPlanAsync rebuilds that plan, and RecordBatchAsync folds each batch result into
 * its table row and then recomputes the run status from every table row. The run and table rows
 * must therefore be saved before batches are recorded, or RecordBatchAsync throws. The sales
 * methods keep one activation with its table baselines per organization and store, and each public
 * method opens and disposes its own connection.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed class LegacyImportRepository
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively; the same
    /// instance is used for every write and read here, so cursor_json written by
    /// SaveSalesActivationAsync deserializes back in ReadSalesActivationAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Read once at construction; only DataDirectory is used, to place the database file.
    /// </summary>
    private readonly EdgeOptions _options;

    public LegacyImportRepository(IOptions<EdgeOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// Built anew on each use; ReadWriteCreate creates the file when it is missing, and with
    /// pooling off, disposing a connection closes the underlying SQLite handle.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
        Mode = SqliteOpenMode.ReadWriteCreate,
        Pooling = false
    }.ToString();

    /// <summary>
    /// Saves a plan and its manifest atomically: if any insert throws, the transaction is disposed
    /// uncommitted and rolls back, so no partial plan is left behind.
    /// </summary>
    public async Task SavePlanAsync(LegacyFirebirdManifest manifest, LegacyImportPlan plan, CancellationToken cancellationToken = default)
    {
        // Both identifiers must parse as GUIDs; this is checked before any database work.
        ValidateScope(plan.OrganizationId, plan.StoreId);
        // The path is compared ignoring case and the checksum exactly, so a plan built from a
        // manifest whose checksum has since changed is refused.
        if (!string.Equals(plan.DatabasePath, manifest.DatabasePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(plan.ManifestChecksum, manifest.Checksum, StringComparison.Ordinal))
            throw new InvalidOperationException("The import plan does not match the inspected Firebird manifest.");

        // One timestamp serves as both created and updated time of the source row and as the
        // updated time of every table that is not pending.
        var now = DateTimeOffset.UtcNow.ToString("O");
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Disposal without a commit rolls back, which is how every thrown exception below undoes
        // earlier inserts.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await using (var command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
            // transaction unless the command carries that transaction, hence the cast from
            // DbTransaction and the assignment on every command.
            command.Transaction = (SqliteTransaction)transaction;
            // Upserts by source_id: re-saving the same source overwrites every column, resets
            // status to 'inspected' and moves updated_utc, while created_utc keeps its first
            // value.
            command.CommandText = """
INSERT INTO legacy_sources(
  source_id, organization_id, store_id, database_path, pelravel_dat_path,
  configuration_json, manifest_json, manifest_checksum, provider_version,
  firebird_version, logsql_table, logsql_column, logsql_watermark,
  status, created_utc, updated_utc)
VALUES(
  $source, $organization, $store, $database, $pelravel,
  $configuration, $manifest, $manifest_checksum, $provider,
  $firebird, $log_table, $log_column, $watermark,
  'inspected', $now, $now)
ON CONFLICT(source_id) DO UPDATE SET
  organization_id=excluded.organization_id, store_id=excluded.store_id,
  database_path=excluded.database_path, pelravel_dat_path=excluded.pelravel_dat_path,
  configuration_json=excluded.configuration_json, manifest_json=excluded.manifest_json,
  manifest_checksum=excluded.manifest_checksum, provider_version=excluded.provider_version,
  firebird_version=excluded.firebird_version, logsql_table=excluded.logsql_table,
  logsql_column=excluded.logsql_column, logsql_watermark=excluded.logsql_watermark,
  status=excluded.status, updated_utc=excluded.updated_utc;
""";
            command.Parameters.AddWithValue("$source", plan.SourceId);
            command.Parameters.AddWithValue("$organization", plan.OrganizationId);
            command.Parameters.AddWithValue("$store", plan.StoreId);
            command.Parameters.AddWithValue("$database", manifest.DatabasePath);
            // Db maps null to DBNull so the column gets SQL NULL rather than failing parameter
            // binding.
            command.Parameters.AddWithValue("$pelravel", Db(manifest.PelravelDatPath));
            command.Parameters.AddWithValue("$configuration", JsonSerializer.Serialize(manifest.Configuration, JsonOptions));
            // The whole manifest is stored as JSON, including the Configuration already written
            // separately above.
            command.Parameters.AddWithValue("$manifest", JsonSerializer.Serialize(manifest, JsonOptions));
            command.Parameters.AddWithValue("$manifest_checksum", manifest.Checksum);
            command.Parameters.AddWithValue("$provider", manifest.ProviderVersion);
            command.Parameters.AddWithValue("$firebird", manifest.FirebirdVersion);
            // When the manifest has no initial watermark, all three logsql columns are NULL.
            command.Parameters.AddWithValue("$log_table", Db(manifest.InitialLogSqlWatermark?.Table));
            command.Parameters.AddWithValue("$log_column", Db(manifest.InitialLogSqlWatermark?.Column));
            command.Parameters.AddWithValue("$watermark", Db(manifest.InitialLogSqlWatermark?.Value));
            command.Parameters.AddWithValue("$now", now);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        var watermark = manifest.InitialLogSqlWatermark;
        // A maintenance watermark row is written only when the watermark has a non-empty value; a
        // null watermark, a null value or an empty string all skip this block.
        if (watermark?.Value is { Length: > 0 })
        {
            // The watermark's own database path wins; the manifest path is the fallback.
            var sourcePath = watermark.DatabasePath ?? manifest.DatabasePath;
            // The checksum covers exactly these eight values serialized with camelCase names in
            // this order, so changing a field, its name or the order changes the stored checksum.
            var watermarkJson = JsonSerializer.Serialize(new
            {
                plan.OrganizationId,
                plan.StoreId,
                DatabasePath = sourcePath,
                watermark.Table,
                watermark.Column,
                watermark.Value,
                watermark.RowCount,
                watermark.CapturedUtc
            }, JsonOptions);
            // SHA-256 of the UTF-8 JSON, as 64 lowercase hex characters.
            var watermarkChecksum = Sha256(watermarkJson);
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            // DO NOTHING keeps the first watermark for an organization, store, path and table; a
            // later save with a different cursor value leaves the stored one untouched and raises
            // no error.
            command.CommandText = """
INSERT INTO legacy_maintenance_watermarks(
  organization_id, store_id, database_path, source_table, cursor_column,
  cursor_value, source_row_count, captured_utc, checksum)
VALUES($organization, $store, $database, $table, $column,
  $value, $rows, $captured, $checksum)
ON CONFLICT(organization_id, store_id, database_path, source_table) DO NOTHING;
""";
            command.Parameters.AddWithValue("$organization", plan.OrganizationId);
            command.Parameters.AddWithValue("$store", plan.StoreId);
            command.Parameters.AddWithValue("$database", sourcePath);
            command.Parameters.AddWithValue("$table", watermark.Table);
            command.Parameters.AddWithValue("$column", watermark.Column);
            command.Parameters.AddWithValue("$value", watermark.Value);
            command.Parameters.AddWithValue("$rows", watermark.RowCount);
            command.Parameters.AddWithValue("$captured", watermark.CapturedUtc.ToString("O"));
            command.Parameters.AddWithValue("$checksum", watermarkChecksum);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // No conflict clause: saving the same ImportId twice fails here and rolls back the
            // whole save, including the source upsert.
            command.CommandText = """
INSERT INTO legacy_import_runs(
  import_id, source_id, organization_id, store_id, initial_watermark,
  batch_size, status, checksum, created_utc, updated_utc)
VALUES($import, $source, $organization, $store, $watermark,
  $batch, $status, $checksum, $created, $updated);
""";
            command.Parameters.AddWithValue("$import", plan.ImportId);
            command.Parameters.AddWithValue("$source", plan.SourceId);
            command.Parameters.AddWithValue("$organization", plan.OrganizationId);
            command.Parameters.AddWithValue("$store", plan.StoreId);
            // The run stores the plan's own watermark text, which is separate from the manifest
            // watermark object written above.
            command.Parameters.AddWithValue("$watermark", Db(plan.InitialLogSqlWatermark));
            command.Parameters.AddWithValue("$batch", plan.BatchSize);
            command.Parameters.AddWithValue("$status", plan.Status);
            command.Parameters.AddWithValue("$checksum", plan.Checksum);
            command.Parameters.AddWithValue("$created", plan.CreatedUtc.ToString("O"));
            command.Parameters.AddWithValue("$updated", plan.UpdatedUtc.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // One row per planned table; with an empty Tables list none are written and every later
        // RecordBatchAsync call for this import throws.
        foreach (var table in plan.Tables)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
INSERT INTO legacy_import_tables(
  import_id, source_table, target_entity, row_count, processed_rows,
  batch_size, cursor_json, checksum, status, last_error, updated_utc)
VALUES($import, $source_table, $target, $rows, $processed,
  $batch, $cursor, $checksum, $status, $error, $updated);
""";
            command.Parameters.AddWithValue("$import", plan.ImportId);
            command.Parameters.AddWithValue("$source_table", table.SourceTable);
            command.Parameters.AddWithValue("$target", Db(table.TargetEntity));
            command.Parameters.AddWithValue("$rows", table.RowCount);
            command.Parameters.AddWithValue("$processed", table.ProcessedRows);
            command.Parameters.AddWithValue("$batch", table.BatchSize);
            command.Parameters.AddWithValue("$cursor", table.CursorJson);
            command.Parameters.AddWithValue("$checksum", table.Checksum);
            command.Parameters.AddWithValue("$status", table.Status);
            command.Parameters.AddWithValue("$error", Db(table.LastError));
            // Pending tables keep the plan's UpdatedUtc; any other status is stamped with the save
            // time.
            command.Parameters.AddWithValue("$updated", table.Status == "pending" ? plan.UpdatedUtc.ToString("O") : now);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Commits only after every write above has succeeded.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no run matches all three of import, organization and store, so a valid
    /// import id under another store is not returned.
    /// </summary>
    public async Task<LegacyImportPlan?> ReadPlanAsync(
        string importId,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(organizationId, storeId);
        // A malformed id throws instead of returning null, and no connection is opened.
        if (!Guid.TryParse(importId, out _))
            throw new InvalidOperationException("The import identifier is invalid.");

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The inner join drops a run whose source row is missing; DatabasePath and
        // ManifestChecksum come from the current source row, which a later SavePlanAsync for the
        // same source_id may have overwritten.
        command.CommandText = """
SELECT r.import_id, r.source_id, r.organization_id, r.store_id, s.database_path,
       s.manifest_checksum, r.initial_watermark, r.batch_size, r.status, r.checksum,
       r.created_utc, r.updated_utc
FROM legacy_import_runs r
JOIN legacy_sources s ON s.source_id=r.source_id
WHERE r.import_id=$import AND r.organization_id=$organization AND r.store_id=$store;
""";
        command.Parameters.AddWithValue("$import", importId);
        command.Parameters.AddWithValue("$organization", organizationId);
        command.Parameters.AddWithValue("$store", storeId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;

        // Values are copied out of the first row so its reader can be closed before the table
        // query runs; stored "O" timestamps are parsed back to DateTimeOffset.
        var fields = (
            ImportId: reader.GetString(0),
            SourceId: reader.GetString(1),
            OrganizationId: reader.GetString(2),
            StoreId: reader.GetString(3),
            DatabasePath: reader.GetString(4),
            ManifestChecksum: reader.GetString(5),
            Watermark: reader.IsDBNull(6) ? null : reader.GetString(6),
            BatchSize: reader.GetInt32(7),
            Status: reader.GetString(8),
            Checksum: reader.GetString(9),
            Created: DateTimeOffset.Parse(reader.GetString(10)),
            Updated: DateTimeOffset.Parse(reader.GetString(11)));
        await reader.DisposeAsync();

        // Tables come back sorted by source_table, not in the order they were saved.
        var tables = new List<LegacyImportTablePlan>();
        await using var tableCommand = connection.CreateCommand();
        tableCommand.CommandText = """
SELECT source_table, target_entity, row_count, processed_rows, batch_size,
       cursor_json, checksum, status, last_error
FROM legacy_import_tables WHERE import_id=$import ORDER BY source_table;
""";
        tableCommand.Parameters.AddWithValue("$import", importId);
        await using var tableReader = await tableCommand.ExecuteReaderAsync(cancellationToken);
        // Only target_entity and last_error are read as nullable; cursor_json, checksum and status
        // are read as non-null strings.
        while (await tableReader.ReadAsync(cancellationToken))
            tables.Add(new LegacyImportTablePlan(
                tableReader.GetString(0),
                tableReader.IsDBNull(1) ? null : tableReader.GetString(1),
                tableReader.GetInt64(2),
                tableReader.GetInt64(3),
                tableReader.GetInt32(4),
                tableReader.GetString(5),
                tableReader.GetString(6),
                tableReader.GetString(7),
                tableReader.IsDBNull(8) ? null : tableReader.GetString(8)));

        return new LegacyImportPlan(
            fields.ImportId,
            fields.SourceId,
            fields.OrganizationId,
            fields.StoreId,
            fields.DatabasePath,
            fields.ManifestChecksum,
            fields.Watermark,
            fields.BatchSize,
            fields.Status,
            fields.Checksum,
            fields.Created,
            fields.Updated,
            tables);
    }

    /// <summary>
    /// Records one batch idempotently per import, table and batch number, then updates the table
    /// and run rows in the same transaction, so the batch row and the counters change together or
    /// not at all.
    /// </summary>
    public async Task RecordBatchAsync(LegacyImportBatchProgress progress, CancellationToken cancellationToken = default)
    {
        // Zero is accepted for both; only negative values are rejected.
        if (progress.BatchNumber < 0 || progress.RowCount < 0)
            throw new InvalidOperationException("The import batch progress is invalid.");

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
SELECT checksum, status FROM legacy_import_batches
WHERE import_id=$import AND source_table=$table AND batch_number=$number;
""";
            command.Parameters.AddWithValue("$import", progress.ImportId);
            command.Parameters.AddWithValue("$table", progress.SourceTable);
            command.Parameters.AddWithValue("$number", progress.BatchNumber);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                var existingChecksum = reader.GetString(0);
                var existingStatus = reader.GetString(1);
                // Reusing a batch number with a different checksum throws, and the transaction
                // rolls back untouched.
                if (!string.Equals(existingChecksum, progress.Checksum, StringComparison.Ordinal))
                    throw new InvalidOperationException("The same import batch has a different checksum.");
                // Replaying a completed batch returns before the counters are touched, so its rows
                // are counted once: a 200-row batch sent twice adds 200 to processed_rows, not
                // 400.
                if (string.Equals(existingStatus, "completed", StringComparison.Ordinal))
                {
                    await transaction.CommitAsync(cancellationToken);
                    return;
                }
            }
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // A batch recorded earlier as failed or pending is overwritten here by the retry's
            // values.
            command.CommandText = """
INSERT INTO legacy_import_batches(
  import_id, source_table, batch_number, cursor_start, cursor_end,
  row_count, checksum, status, last_error, updated_utc)
VALUES($import, $table, $number, $start, $end, $rows, $checksum, $status, $error, $updated)
ON CONFLICT(import_id, source_table, batch_number) DO UPDATE SET
  cursor_start=excluded.cursor_start, cursor_end=excluded.cursor_end,
  row_count=excluded.row_count, checksum=excluded.checksum, status=excluded.status,
  last_error=excluded.last_error, updated_utc=excluded.updated_utc;
""";
            command.Parameters.AddWithValue("$import", progress.ImportId);
            command.Parameters.AddWithValue("$table", progress.SourceTable);
            command.Parameters.AddWithValue("$number", progress.BatchNumber);
            command.Parameters.AddWithValue("$start", Db(progress.CursorStart));
            command.Parameters.AddWithValue("$end", Db(progress.CursorEnd));
            command.Parameters.AddWithValue("$rows", progress.RowCount);
            command.Parameters.AddWithValue("$checksum", progress.Checksum);
            command.Parameters.AddWithValue("$status", progress.Status);
            command.Parameters.AddWithValue("$error", Db(progress.LastError));
            command.Parameters.AddWithValue("$updated", progress.UpdatedUtc.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // SQLite evaluates every SET expression against the old row, so the CASE sees
            // processed_rows before the addition; with row_count 1000, processed 900 and a
            // completed 150-row batch, processed_rows becomes MIN(1000, 1050) = 1000 and status
            // 'completed'. last_error is replaced by this batch's error, so a null clears an
            // earlier message.
            command.CommandText = """
UPDATE legacy_import_tables
SET processed_rows=MIN(row_count, processed_rows+$rows),
    cursor_json=COALESCE($cursor, cursor_json),
    status=CASE
      WHEN $batch_status='failed' THEN 'failed'
      WHEN processed_rows+$rows>=row_count THEN 'completed'
      ELSE 'in_progress'
    END,
    last_error=$error, updated_utc=$updated
WHERE import_id=$import AND source_table=$table;
""";
            // Only completed batches add rows; a failed batch adds 0 and its rows count when a
            // retry of the same number completes.
            command.Parameters.AddWithValue("$rows", progress.Status == "completed" ? progress.RowCount : 0);
            // A cursor end is stored wrapped as {"cursorEnd": ...}; with no cursor end, COALESCE
            // keeps the previous cursor_json.
            command.Parameters.AddWithValue("$cursor", Db(progress.CursorEnd is null
                ? null
                : JsonSerializer.Serialize(new { progress.CursorEnd }, JsonOptions)));
            command.Parameters.AddWithValue("$batch_status", progress.Status);
            command.Parameters.AddWithValue("$error", Db(progress.LastError));
            command.Parameters.AddWithValue("$updated", progress.UpdatedUtc.ToString("O"));
            command.Parameters.AddWithValue("$import", progress.ImportId);
            command.Parameters.AddWithValue("$table", progress.SourceTable);
            var updated = await command.ExecuteNonQueryAsync(cancellationToken);
            // Exactly one table row must match; an unknown import or table throws here and also
            // rolls back the batch upsert above.
            if (updated != 1) throw new InvalidOperationException("The import table progress was not found.");
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // Status is derived from all table rows of the import: any 'failed' gives failed,
            // otherwise any 'pending' or 'in_progress' gives in_progress, otherwise completed, so
            // tables with any other status count as done.
            command.CommandText = """
UPDATE legacy_import_runs
SET status=CASE
      WHEN EXISTS(SELECT 1 FROM legacy_import_tables t WHERE t.import_id=$import AND t.status='failed') THEN 'failed'
      WHEN EXISTS(SELECT 1 FROM legacy_import_tables t WHERE t.import_id=$import AND t.status IN ('pending','in_progress')) THEN 'in_progress'
      ELSE 'completed'
    END,
    updated_utc=$updated
WHERE import_id=$import;
""";
            command.Parameters.AddWithValue("$import", progress.ImportId);
            command.Parameters.AddWithValue("$updated", progress.UpdatedUtc.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Keeps one activation per organization and store. A second call with the same sales database
    /// path, compared ignoring case, returns the stored activation and ignores every other field of
    /// the argument; a different path throws.
    /// </summary>
    public async Task<LegacySalesActivation> SaveSalesActivationAsync(
        LegacySalesActivation activation,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(activation.OrganizationId, activation.StoreId);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // The check runs on the open transaction, as the command must carry it, and its result
        // decides between returning early and inserting.
        var existing = await ReadSalesActivationAsync(connection, (SqliteTransaction)transaction, activation.OrganizationId, activation.StoreId, cancellationToken);
        if (existing is not null)
        {
            if (!string.Equals(existing.SalesDatabasePath, activation.SalesDatabasePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sales capture is already activated for this store with a different DATASALE.FDB source.");

            // The commit ends a transaction that only read.
            await transaction.CommitAsync(cancellationToken);
            return existing;
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = (SqliteTransaction)transaction;
            // Plain insert with no conflict clause; the existence check above is what normally
            // prevents a duplicate.
            command.CommandText = """
INSERT INTO legacy_sales_activations(
  organization_id, store_id, sales_database_path, sales_activation_utc,
  manifest_checksum, baseline_checksum, status, created_utc, updated_utc)
VALUES($organization, $store, $database, $activation,
  $manifest, $baseline, $status, $created, $updated);
""";
            command.Parameters.AddWithValue("$organization", activation.OrganizationId);
            command.Parameters.AddWithValue("$store", activation.StoreId);
            command.Parameters.AddWithValue("$database", activation.SalesDatabasePath);
            command.Parameters.AddWithValue("$activation", activation.SalesActivationUtc.ToString("O"));
            command.Parameters.AddWithValue("$manifest", activation.ManifestChecksum);
            command.Parameters.AddWithValue("$baseline", activation.BaselineChecksum);
            command.Parameters.AddWithValue("$status", activation.Status);
            command.Parameters.AddWithValue("$created", activation.CreatedUtc.ToString("O"));
            command.Parameters.AddWithValue("$updated", activation.UpdatedUtc.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // One baseline row per table; baselines are written only with a new activation, never
        // added to an existing one.
        foreach (var table in activation.Tables)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
INSERT INTO legacy_sales_baselines(
  organization_id, store_id, source_database_path, source_table, row_count, cursor_json,
  timestamp_column, timestamp_value, checksum, status, reason, updated_utc)
VALUES($organization, $store, $source_database, $table, $rows, $cursor,
  $timestamp_column, $timestamp_value, $checksum, $status, $reason, $updated);
""";
            command.Parameters.AddWithValue("$organization", activation.OrganizationId);
            command.Parameters.AddWithValue("$store", activation.StoreId);
            command.Parameters.AddWithValue("$source_database", table.SourceDatabasePath);
            command.Parameters.AddWithValue("$table", table.SourceTable);
            command.Parameters.AddWithValue("$rows", table.RowCount);
            // The cursor columns are stored as a JSON array and read back as
            // LegacySalesBaselineColumn[].
            command.Parameters.AddWithValue("$cursor", JsonSerializer.Serialize(table.Cursor, JsonOptions));
            command.Parameters.AddWithValue("$timestamp_column", Db(table.TimestampColumn));
            command.Parameters.AddWithValue("$timestamp_value", Db(table.TimestampValue));
            command.Parameters.AddWithValue("$checksum", table.Checksum);
            command.Parameters.AddWithValue("$status", table.Status);
            command.Parameters.AddWithValue("$reason", Db(table.Reason));
            // Every baseline takes the activation's UpdatedUtc, not a per-table time.
            command.Parameters.AddWithValue("$updated", activation.UpdatedUtc.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        // Returns the argument as passed, not a row read back from the database.
        return activation;
    }

    /// <summary>
    /// Reads outside any transaction by passing null to the shared helper.
    /// </summary>
    public async Task<LegacySalesActivation?> ReadSalesActivationAsync(
        string organizationId,
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(organizationId, storeId);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return await ReadSalesActivationAsync(connection, null, organizationId, storeId, cancellationToken);
    }

    /// <summary>
    /// Returns the watermark row that sorts first by the stored captured_utc text among all paths
    /// and tables of the store, or null when the store has none.
    /// </summary>
    public async Task<LegacyMaintenanceWatermark?> ReadMaintenanceWatermarkAsync(
        string organizationId,
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(organizationId, storeId);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT organization_id, store_id, database_path, source_table, cursor_column,
       cursor_value, source_row_count, captured_utc, checksum
FROM legacy_maintenance_watermarks
WHERE organization_id=$organization AND store_id=$store
ORDER BY captured_utc LIMIT 1;
""";
        command.Parameters.AddWithValue("$organization", organizationId);
        command.Parameters.AddWithValue("$store", storeId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Every column is read as non-null here, matching the values SavePlanAsync writes.
        return await reader.ReadAsync(cancellationToken)
            ? new LegacyMaintenanceWatermark(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetInt64(6), DateTimeOffset.Parse(reader.GetString(7)),
                reader.GetString(8))
            : null;
    }

    /// <summary>
    /// Shared by SaveSalesActivationAsync, inside its transaction, and by the public read, with a
    /// null transaction; returns null when the store has no activation.
    /// </summary>
    private static async Task<LegacySalesActivation?> ReadSalesActivationAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT sales_database_path, sales_activation_utc, manifest_checksum,
       baseline_checksum, status, created_utc, updated_utc
FROM legacy_sales_activations
WHERE organization_id=$organization AND store_id=$store;
""";
        command.Parameters.AddWithValue("$organization", organizationId);
        command.Parameters.AddWithValue("$store", storeId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;

        // Values are buffered so the first reader can be closed before the baseline query runs.
        var fields = (
            Database: reader.GetString(0),
            Activation: DateTimeOffset.Parse(reader.GetString(1)),
            Manifest: reader.GetString(2),
            Baseline: reader.GetString(3),
            Status: reader.GetString(4),
            Created: DateTimeOffset.Parse(reader.GetString(5)),
            Updated: DateTimeOffset.Parse(reader.GetString(6)));
        await reader.DisposeAsync();

        var tables = new List<LegacySalesTableBaseline>();
        await using var tableCommand = connection.CreateCommand();
        tableCommand.Transaction = transaction;
        // Baselines sorted by source path then table, matched by organization and store rather
        // than by the activation row.
        tableCommand.CommandText = """
SELECT source_database_path, source_table, row_count, cursor_json, timestamp_column,
       timestamp_value, checksum, status, reason
FROM legacy_sales_baselines
WHERE organization_id=$organization AND store_id=$store
ORDER BY source_database_path, source_table;
""";
        tableCommand.Parameters.AddWithValue("$organization", organizationId);
        tableCommand.Parameters.AddWithValue("$store", storeId);
        await using var tableReader = await tableCommand.ExecuteReaderAsync(cancellationToken);
        while (await tableReader.ReadAsync(cancellationToken))
            tables.Add(new LegacySalesTableBaseline(
                tableReader.GetString(0),
                tableReader.GetString(1),
                tableReader.GetInt64(2),
                JsonSerializer.Deserialize<LegacySalesBaselineColumn[]>(tableReader.GetString(3), JsonOptions) ?? [],
                tableReader.IsDBNull(4) ? null : tableReader.GetString(4),
                tableReader.IsDBNull(5) ? null : tableReader.GetString(5),
                tableReader.GetString(6),
                tableReader.GetString(7),
                tableReader.IsDBNull(8) ? null : tableReader.GetString(8)));

        // Organization and store come from the arguments, which the WHERE clause guarantees equal
        // the row's values.
        return new LegacySalesActivation(
            organizationId,
            storeId,
            fields.Database,
            fields.Activation,
            fields.Manifest,
            fields.Baseline,
            fields.Status,
            fields.Created,
            fields.Updated,
            tables);
    }

    /// <summary>
    /// Turns null into DBNull.Value; empty strings are kept as empty strings, not NULL.
    /// </summary>
    private static object Db(string? value) => value is null ? DBNull.Value : value;

    /// <summary>
    /// Lowercase hex of SHA-256 over UTF-8 bytes; used only for the maintenance watermark checksum.
    /// </summary>
    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Checks only that both identifiers parse as GUIDs, not that the organization or store exists;
    /// callers call it before opening a connection.
    /// </summary>
    private static void ValidateScope(string organizationId, string storeId)
    {
        if (!Guid.TryParse(organizationId, out _) || !Guid.TryParse(storeId, out _))
            throw new InvalidOperationException("The organization and store identifiers are invalid.");
    }
}
