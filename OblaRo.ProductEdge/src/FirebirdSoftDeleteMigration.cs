/*
 * Prepares a Firebird schema for soft deletion inside the caller's transaction. First every table
 * in FirebirdSoftDelete.Entities must have an ID column with field type code 8, and all of them
 * are checked before any change is made. Each table then either gets a new DELETED flag column, or
 * has its existing one checked for type, scale, default and stored values. Finally the
 * GP_SOFT_DELETE table is created if absent; otherwise its three columns are checked against the
 * shape it would be created with. Any mismatch throws InvalidOperationException.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

static class FirebirdSoftDeleteMigration
{
    /// <summary>
    /// Every command is bound to tx, so the schema changes take effect only when the caller commits
    /// it.
    /// </summary>
    internal static async Task ApplyAsync(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        // This is a separate loop so that one bad table throws before any table is altered.
        foreach (var table in FirebirdSoftDelete.Entities.Values)
        {
            await using var pkType=new FbCommand("SELECT f.RDB$FIELD_TYPE FROM RDB$RELATION_FIELDS r\nJOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE\nWHERE r.RDB$RELATION_NAME=@table AND r.RDB$FIELD_NAME='ID'",db,tx);
            pkType.Parameters.AddWithValue("@table",table);
            var typeValue=await pkType.ExecuteScalarAsync(ct);
            // A null result means no ID column was found under that relation name. Code 8 is also
            // what RECORD_ID INTEGER must match further down.
            if(typeValue is null || Convert.ToInt32(typeValue)!=8)throw new InvalidOperationException("Archive migration requires the verified integer master identity: "+table);
        }
        foreach (var table in FirebirdSoftDelete.Entities.Values)
        {
            if(await FirebirdSoftDelete.HasColumnAsync(db,tx,table,ct))
            {
                await using var field=new FbCommand("SELECT f.RDB$FIELD_TYPE, f.RDB$FIELD_SCALE, f.RDB$COMPUTED_BLR, r.RDB$DEFAULT_SOURCE\nFROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE\nWHERE r.RDB$RELATION_NAME=@table AND r.RDB$FIELD_NAME='DELETED'",db,tx);
                field.Parameters.AddWithValue("@table",table);
                await using (var reader=await field.ExecuteReaderAsync(ct))
                {
                    // Code 7 with scale 0 is the SMALLINT type that LOGGED is checked against
                    // later. A computed column is rejected.
                    if(!await reader.ReadAsync(ct) || reader.GetInt16(0)!=7 || Convert.ToInt32(reader.GetValue(1))!=0 || !reader.IsDBNull(2))throw new InvalidOperationException("An incompatible existing archive field was preserved: "+table);
                    // Only an absent default or text such as "default 0" passes. "DEFAULT 1"
                    // throws.
                    if(!reader.IsDBNull(3) && !Regex.IsMatch(reader.GetString(3),@"^\s*DEFAULT\s+0\s*$",RegexOptions.IgnoreCase))throw new InvalidOperationException("The existing archive default requires review: "+table);
                }
                // Rows where DELETED is NULL are not counted, because NOT IN gives unknown for
                // them.
                await using var values=new FbCommand("SELECT COUNT(*) FROM \""+table+"\" WHERE \"DELETED\" NOT IN (0,1)",db,tx);
                if(Convert.ToInt32(await values.ExecuteScalarAsync(ct))!=0)throw new InvalidOperationException("Existing archive values require review: "+table);
                continue;
            }
            await using var command=new FbCommand("ALTER TABLE \""+table+"\" ADD \"DELETED\" SMALLINT DEFAULT 0 NOT NULL CHECK (\"DELETED\" IN (0,1))",db,tx);
            await command.ExecuteNonQueryAsync(ct);
        }
        await using var table2=new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='GP_SOFT_DELETE'",db,tx);
        if(Convert.ToInt32(await table2.ExecuteScalarAsync(ct))==0)
        {
            await using var create=new FbCommand("CREATE TABLE GP_SOFT_DELETE (\n  SOURCE VARCHAR(20) NOT NULL,\n  RECORD_ID INTEGER NOT NULL,\n  LOGGED SMALLINT DEFAULT 0 NOT NULL CHECK (LOGGED IN (0,1)),\n  PRIMARY KEY (SOURCE, RECORD_ID)\n)",db,tx);
            await create.ExecuteNonQueryAsync(ct);
            // A freshly created table matches the expected shape, so the checks below are skipped.
            return;
        }
        // Counts matching NOT NULL, non-computed columns. Exactly 3 are required, and extra
        // columns do not change the count.
        await using var contract=new FbCommand("SELECT COUNT(*) FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE\nWHERE r.RDB$RELATION_NAME='GP_SOFT_DELETE' AND r.RDB$NULL_FLAG=1 AND f.RDB$COMPUTED_BLR IS NULL\n  AND ((r.RDB$FIELD_NAME='SOURCE' AND f.RDB$FIELD_TYPE=37 AND f.RDB$CHARACTER_LENGTH=20)\n    OR (r.RDB$FIELD_NAME='RECORD_ID' AND f.RDB$FIELD_TYPE=8 AND f.RDB$FIELD_SCALE=0)\n    OR (r.RDB$FIELD_NAME='LOGGED' AND f.RDB$FIELD_TYPE=7 AND f.RDB$FIELD_SCALE=0))",db,tx);
        if(Convert.ToInt32(await contract.ExecuteScalarAsync(ct))!=3)throw new InvalidOperationException("The existing archive notification table requires review.");
        await using var verify=new FbCommand("SELECT SOURCE,RECORD_ID,LOGGED FROM GP_SOFT_DELETE WHERE 1=0",db,tx);
        // Opening the reader fails if any of the three columns cannot be selected. No rows are
        // returned.
        await using var _=await verify.ExecuteReaderAsync(ct);
    }
}
