/*
 * Adds a flag column XTRAADONS to the Firebird MODIFIER table and proves that nothing else
 * changed. InspectAsync fingerprints MODIFIER, TOMODIFIER and ITEMS_MODI by hashing their column,
 * constraint, index and trigger metadata and every row of their other columns. It also records the
 * XTRAADONS column and its check-constraint triggers separately. ApplyAsync takes a snapshot, runs
 * the DDL, snapshots again in the same write transaction and compares the table hashes before
 * committing. It then checks the result in a new read transaction. Every failed check throws
 * FirebirdModifierSchemaUpgradeException carrying a string code.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public static class FirebirdModifierSchemaUpgrade
{
    /// <summary>
    /// The catalog queries below repeat this name as a literal, so renaming it means editing them
    /// as well.
    /// </summary>
    public const string ConstraintName = "CK_MODIFIER_XTRAADONS";
    public const string ColumnDdl = "ALTER TABLE MODIFIER ADD XTRAADONS SMALLINT DEFAULT 0 NOT NULL CONSTRAINT CK_MODIFIER_XTRAADONS CHECK (XTRAADONS IN (0,1))";
    /// <summary>
    /// The order matters: ValidTableSet compares snapshot table names to this array position by
    /// position.
    /// </summary>
    private static readonly string[] Tables = ["MODIFIER", "TOMODIFIER", "ITEMS_MODI"];

    public static async Task<FirebirdModifierSchemaSnapshot> InspectAsync(FbConnection connection, CancellationToken ct = default)
    {
        // A read-only concurrency transaction gives every catalog and data query one consistent
        // snapshot, and NoWait makes a lock conflict fail at once instead of blocking.
        await using var transaction = connection.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait });
        return await InspectAsync(connection, transaction, ct);
    }

    public static async Task<FirebirdModifierSchemaUpgradeResult> ApplyAsync(FbConnection connection, bool verifiedBackup, CancellationToken ct = default)
    {
        Require(verifiedBackup, "modifier_schema_verified_backup_required");
        await using var transaction = connection.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait });
        // The before snapshot, the DDL and the after snapshot share this one transaction, so their
        // comparison sees no concurrent commits.
        var before = await InspectAsync(connection, transaction, ct);
        RequireCompatibleOrMissing(before);
        // If the column already exists and is Ready, nothing is executed and the result reports no
        // change, with before used as both snapshots.
        if (before.Ready) return new FirebirdModifierSchemaUpgradeResult(false, before, before);
        // This count has no relation filter, so a constraint with this name on any table stops the
        // upgrade before any DDL runs.
        var constraintCount = await ScalarAsync(
            connection,
            transaction,
            "SELECT COUNT(*) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$CONSTRAINT_NAME='CK_MODIFIER_XTRAADONS'",
            ct);
        Require(constraintCount == 0, "modifier_schema_constraint_name_exists");
        await using (var command = new FbCommand(ColumnDdl, connection, transaction) { CommandTimeout = 15 })
            await command.ExecuteNonQueryAsync(ct);
        // readNewValues is false, so the two row counts on the new column stay null here; they are
        // read only in the post-commit inspection.
        var after = await InspectAsync(connection, transaction, ct, false);
        Require(after.Column?.Valid == true, "modifier_schema_definition_unconfirmed");
        // The table hashes leave out XTRAADONS and its check, so any difference here means other
        // metadata or existing rows changed.
        RequireSameExistingData(before, after);
        await transaction.CommitAsync(ct);
        // The DDL is committed at this point; a failure below is reported as
        // activation_unconfirmed even though the column stays in place.
        try
        {
            var current = await InspectAsync(connection, ct);
            Require(current.Ready, "modifier_schema_activation_unconfirmed");
            return new(true, before, current);
        }
        catch (Exception ex)
        {
            throw new FirebirdModifierSchemaUpgradeException("modifier_schema_activation_unconfirmed", ex);
        }
    }

    public static void RequireCompatibleOrMissing(FirebirdModifierSchemaSnapshot snapshot)
    {
        Require(ValidTableSet(snapshot.Tables), "modifier_schema_source_tables_invalid");
        // An existing column that is not Ready is rejected rather than altered or reused.
        if (snapshot.Column is not null) Require(snapshot.Ready, "modifier_schema_existing_column_incompatible");
    }

    public static void RequireSameExistingData(FirebirdModifierSchemaSnapshot before, FirebirdModifierSchemaSnapshot after)
    {
        Require(ValidTableSet(before.Tables) && ValidTableSet(after.Tables) && before.Tables.SequenceEqual(after.Tables), "modifier_schema_existing_data_or_metadata_changed");
    }

    public static void RequireValidRehearsal(FirebirdModifierSchemaSnapshot before, FirebirdModifierSchemaSnapshot after)
    {
        RequireSameExistingData(before, after);
        Require(after.Ready, "modifier_schema_activation_unconfirmed");
        // A freshly added column gets default 0, so no row may hold 1 after a rehearsal that
        // started without it.
        if (before.Column is null) Require(after.EnabledValues == 0, "modifier_schema_default_mismatch");
    }

    /// <summary>
    /// The count and the names are both checked, so a missing, extra or reordered table fails.
    /// </summary>
    private static bool ValidTableSet(IReadOnlyList<FirebirdModifierTableSnapshot> tables)
        => tables.Count == Tables.Length && tables.Select(t => t.Name).SequenceEqual(Tables);

    private static async Task<FirebirdModifierSchemaSnapshot> InspectAsync(FbConnection connection, FbTransaction transaction, CancellationToken ct, bool readNewValues = true)
    {
        var tables = new List<FirebirdModifierTableSnapshot>();
        // This stays null when MODIFIER has no XTRAADONS column; the column's flags are captured
        // here instead of being hashed with the other columns.
        FirebirdModifierColumnSnapshot? modifierColumn = null;
        foreach (var table in Tables)
        {
            var columns = new List<string[]>();
            var names = new List<string>();
            await using var columnCommand = new FbCommand("""
                SELECT TRIM(r.RDB$FIELD_NAME),r.RDB$FIELD_POSITION,f.RDB$FIELD_TYPE,f.RDB$FIELD_SUB_TYPE,
                  f.RDB$FIELD_LENGTH,f.RDB$CHARACTER_LENGTH,f.RDB$FIELD_SCALE,
                  COALESCE(r.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0),
                  COALESCE(r.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE),f.RDB$COMPUTED_SOURCE,
                  f.RDB$CHARACTER_SET_ID,r.RDB$COLLATION_ID
                FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE
                WHERE r.RDB$RELATION_NAME=@table ORDER BY r.RDB$FIELD_POSITION,r.RDB$FIELD_NAME
                """, connection, transaction);
            columnCommand.Parameters.AddWithValue("@table", table);
            await using (var reader = await columnCommand.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    var name = reader.GetString(0).Trim();
                    // XTRAADONS is kept out of names and columns, so the table hashes match
                    // whether or not the column exists and can be compared across the upgrade.
                    if (table == "MODIFIER" && name == "XTRAADONS")
                        modifierColumn = new(Convert.ToInt32(reader.GetValue(2)), reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)), Convert.ToInt32(reader.GetValue(4)), reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6)), Convert.ToInt32(reader.GetValue(7)), reader.IsDBNull(8) ? "" : reader.GetString(8), reader.IsDBNull(9), []);
                    else
                    {
                        names.Add(name);
                        columns.Add(ReadRow(reader));
                    }
                }
            }
            // A table that is absent or has no other columns yields no rows and fails here.
            Require(names.Count > 0, "modifier_schema_source_tables_invalid");
            for (var i = 0; i < 3; i++)
            {
                var sql = i switch
                {
                    0 => "SELECT RDB$CONSTRAINT_NAME,RDB$CONSTRAINT_TYPE,RDB$INDEX_NAME FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME=@table AND RDB$CONSTRAINT_NAME<>'CK_MODIFIER_XTRAADONS' AND RDB$CONSTRAINT_TYPE<>'NOT NULL' ORDER BY RDB$CONSTRAINT_NAME",
                    1 => "SELECT i.RDB$INDEX_NAME,COALESCE(i.RDB$UNIQUE_FLAG,0),COALESCE(i.RDB$INDEX_INACTIVE,0),COALESCE(i.RDB$INDEX_TYPE,0),i.RDB$EXPRESSION_SOURCE,s.RDB$FIELD_POSITION,s.RDB$FIELD_NAME FROM RDB$INDICES i LEFT JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME=i.RDB$INDEX_NAME WHERE i.RDB$RELATION_NAME=@table ORDER BY i.RDB$INDEX_NAME,s.RDB$FIELD_POSITION",
                    _ => "SELECT t.RDB$TRIGGER_NAME,t.RDB$TRIGGER_TYPE,t.RDB$TRIGGER_SEQUENCE,t.RDB$TRIGGER_INACTIVE,t.RDB$TRIGGER_SOURCE FROM RDB$TRIGGERS t WHERE t.RDB$RELATION_NAME=@table AND NOT EXISTS(SELECT 1 FROM RDB$CHECK_CONSTRAINTS c WHERE c.RDB$TRIGGER_NAME=t.RDB$TRIGGER_NAME AND c.RDB$CONSTRAINT_NAME='CK_MODIFIER_XTRAADONS') ORDER BY t.RDB$TRIGGER_NAME",
                };
                // The SQL text goes in as a marker row, so rows from one query cannot blend with
                // those of the next into an identical sequence.
                columns.Add([sql]);
                await using var query = new FbCommand(sql, connection, transaction);
                query.Parameters.AddWithValue("@table", table);
                await using var reader = await query.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct)) columns.Add(ReadRow(reader));
            }
            var constraintNames = new List<string>();
            // Each row's other columns are hashed; despite its name, constraintNames holds these
            // row hashes.
            await using (var metadata = new FbCommand("SELECT " + string.Join(',', names.Select(QuoteIdentifier)) + " FROM " + QuoteIdentifier(table), connection, transaction))
            {
                await using var reader = await metadata.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct)) constraintNames.Add(Hash(ReadRow(reader)));
            }
            // Sorting the row hashes makes the data hash independent of the order in which rows
            // are returned.
            constraintNames.Sort(StringComparer.Ordinal);
            // Each table records its row count, a metadata hash and a data hash.
            tables.Add(new(table, constraintNames.Count, Hash(columns), Hash(constraintNames)));
        }
        if (modifierColumn is not null)
        {
            var checks = new List<FirebirdModifierCheckSnapshot>();
            await using var trigger = new FbCommand("""
                SELECT r.RDB$CONSTRAINT_TYPE,t.RDB$TRIGGER_INACTIVE,t.RDB$TRIGGER_SOURCE,
                  CASE WHEN t.RDB$TRIGGER_BLR IS NULL THEN 0 ELSE 1 END,t.RDB$TRIGGER_TYPE
                FROM RDB$RELATION_CONSTRAINTS r
                JOIN RDB$CHECK_CONSTRAINTS c ON c.RDB$CONSTRAINT_NAME=r.RDB$CONSTRAINT_NAME
                JOIN RDB$TRIGGERS t ON t.RDB$TRIGGER_NAME=c.RDB$TRIGGER_NAME
                WHERE r.RDB$RELATION_NAME='MODIFIER' AND r.RDB$CONSTRAINT_NAME='CK_MODIFIER_XTRAADONS'
                ORDER BY c.RDB$TRIGGER_NAME
                """, connection, transaction);
            await using var reader = await trigger.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) checks.Add(new(reader.GetString(0).Trim(), !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1)) != 0, reader.IsDBNull(2) ? "" : reader.GetString(2), Convert.ToInt32(reader.GetValue(3)) == 1, reader.IsDBNull(4) ? -1 : Convert.ToInt32(reader.GetValue(4))));
            modifierColumn = modifierColumn with { Checks = checks };
        }
        // Both counts are read only when the column is valid and readNewValues is set: the first
        // counts rows that are null or outside 0 and 1, the second counts rows equal to 1.
        return new(tables, modifierColumn, readNewValues && modifierColumn is not null && modifierColumn.Valid ? await ScalarAsync(connection, transaction, "SELECT COUNT(*) FROM MODIFIER WHERE XTRAADONS IS NULL OR XTRAADONS NOT IN (0,1)", ct) : null, readNewValues && modifierColumn is not null && modifierColumn.Valid ? await ScalarAsync(connection, transaction, "SELECT COUNT(*) FROM MODIFIER WHERE XTRAADONS=1", ct) : null);
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any inner quote, so AB"C becomes "AB""C" and the
    /// exact case is kept.
    /// </summary>
    internal static string QuoteIdentifier(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Each value is tagged by kind and formatted with the invariant culture, so string "1" (S:1)
    /// and integer 1 (V:1) hash differently and machine culture has no effect; nulls stay null.
    /// </summary>
    private static string[] ReadRow(FbDataReader reader) => Enumerable.Range(0, reader.FieldCount).Select(index => reader.IsDBNull(index) ? (string?)null : reader.GetValue(index) switch
    {
        byte[] bytes => "B:" + Convert.ToBase64String(bytes),
        DateTime date => "D:" + date.Ticks.ToString(CultureInfo.InvariantCulture),
        string text => "S:" + text,
        IFormattable formattable => "V:" + formattable.ToString(null, CultureInfo.InvariantCulture),
        var value => "V:" + Convert.ToString(value, CultureInfo.InvariantCulture),
    }).ToArray()!;
    /// <summary>
    /// Serializes the value to JSON and returns its SHA-256 as 64 uppercase hex characters.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    private static async Task<long> ScalarAsync(FbConnection connection, FbTransaction transaction, string sql, CancellationToken ct)
    {
        await using var query = new FbCommand(sql, connection, transaction);
        var value = await query.ExecuteScalarAsync(ct);
        // Used for COUNT(*) queries, so the scalar is converted to a long.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
    private static void Require(bool condition, string code) { if (!condition) throw new FirebirdModifierSchemaUpgradeException(code); }
}
