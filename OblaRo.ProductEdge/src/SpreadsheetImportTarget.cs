/*
 * Reads a store's Firebird catalog for a spreadsheet import and writes imported records back one
 * at a time. A read opens an unpooled connection from the store's saved profile and runs every
 * query in one read-only snapshot transaction. It gathers departments, sections, optional vendors,
 * existing items for the given barcodes, auxiliary barcodes, ITEMS column lengths and defaults,
 * and tax rates into an ImportCatalog. After the commit, existing items can be matched against
 * local record identities. A write validates the payload, saves it through the edge database,
 * confirms it with the direct writer, then records it with the log server, and fails if that last
 * step is unconfirmed.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed class SpreadsheetImportTarget : ISpreadsheetImportTarget
{
    private readonly FirebirdConnectionProfileStore profileStore;

    private readonly EdgeDatabase edgeDatabase;

    private readonly FirebirdDirectReplicaWriteService directWriter;

    private readonly LegacyLogServerWriter logServerWriter;

    /// <summary>
    /// Optional; when null, existing items keep their hashed record ids and are never flagged as
    /// pending or conflicting.
    /// </summary>
    private readonly FirebirdItemRepository? localItemRepository;

    public SpreadsheetImportTarget(FirebirdConnectionProfileStore profiles, EdgeDatabase database, FirebirdDirectReplicaWriteService direct, LegacyLogServerWriter logs, FirebirdItemRepository? itemRepository = null)
    {
        profileStore = profiles;
        edgeDatabase = database;
        directWriter = direct;
        logServerWriter = logs;
        localItemRepository = itemRepository;
    }

    /// <summary>
    /// Lets a caller stop before an import starts if the log server cannot take entries, since
    /// WriteAsync fails after saving when delivery is unconfirmed.
    /// </summary>
    public Task PreflightAsync(string org, string store, CancellationToken ct)
    {
        return logServerWriter.RequireAvailableAsync(org, store, ct);
    }

    public Task<ImportCatalog> ReadAsync(string org, string store, string[] barcodes, CancellationToken ct)
    {
        // Plain read: no vendors, no general-vendor lookup and no reserved-row check.
        return ReadForMappingAsync(org, store, barcodes, includeVendors: false, ct);
    }

    public Task<ImportCatalog> ReadForMappingAsync(string org, string store, string[] barcodes, bool includeVendors, CancellationToken ct)
    {
        return ReadForRelationshipsAsync(org, store, barcodes, includeVendors, false, ct, false);
    }

    /// <summary>
    /// Vendor rows are read only when one of the three flags is set. reservedOne also fills the
    /// reserved set, which otherwise stays null in the catalog.
    /// </summary>
    public async Task<ImportCatalog> ReadForRelationshipsAsync(string org, string store, string[] barcodes, bool includeVendors, bool includeGeneralVendor, CancellationToken ct, bool reservedOne = false)
    {
        ProtectedFirebirdConnectionProfile protectedFirebirdConnectionProfile = await profileStore.RequireAsync(org, store, ct);
        // Pooling is off, so each read gets its own physical connection. NoDatabaseTriggers skips
        // database-level triggers on connect, and the timeouts are 15 seconds to connect and 30
        // per command.
        FbConnectionStringBuilder connectionStringBuilder = new FbConnectionStringBuilder
        {
            Database = protectedFirebirdConnectionProfile.Database,
            DataSource = protectedFirebirdConnectionProfile.Host,
            Port = protectedFirebirdConnectionProfile.Port,
            UserID = protectedFirebirdConnectionProfile.User,
            Password = protectedFirebirdConnectionProfile.Password,
            Charset = protectedFirebirdConnectionProfile.Charset,
            Dialect = 3,
            Pooling = false,
            NoDatabaseTriggers = true,
            ConnectionTimeout = 15,
            CommandTimeout = 30
        };
        await using SpreadsheetImportConnections.Lease lease = await SpreadsheetImportConnections.OpenAsync(connectionStringBuilder, ct);
        FbConnection connection = lease.Connection;
        // Concurrency gives every query below the same snapshot, so counts, catalogs and items
        // agree with each other. NoWait makes a lock conflict fail at once instead of blocking,
        // and Read makes the transaction read-only.
        FbTransaction tx = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read
        }, ct);
        try
        {
            // Each table gets its own soft-delete predicate from the live schema; it is spliced
            // into the SQL text rather than passed as a parameter.
            string text = await FirebirdSoftDelete.PredicateAsync(connection, tx, "DPTO", "", ct);
            // FIRST 10001 is one more than ReadTargetsAsync accepts, so a table with over 10,000
            // live rows throws instead of being silently cut short.
            ImportTarget[] departments = await ReadTargetsAsync($"SELECT FIRST 10001 ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5 FROM DPTO WHERE {text} ORDER BY ID", departmentDefaults: true);
            text = await FirebirdSoftDelete.PredicateAsync(connection, tx, "SECTION", "", ct);
            ImportTarget[] sections = await ReadTargetsAsync($"SELECT FIRST 10001 ID,DESCRIP,DPTO FROM SECTION WHERE {text} ORDER BY ID");
            ImportTarget[] vendors = Array.Empty<ImportTarget>();
            bool complete = true;
            // The VENDOR table is optional. When any vendor flag is set but the table is missing,
            // vendors stays empty and complete becomes false, so the catalog can show that vendors
            // were not read.
            if (includeVendors || includeGeneralVendor || reservedOne)
            {
                await using FbCommand fbCommand = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='VENDOR' AND COALESCE(RDB$SYSTEM_FLAG,0)=0", connection, tx);
                if (Convert.ToInt32(await fbCommand.ExecuteScalarAsync(ct)) > 0)
                {
                    text = await FirebirdSoftDelete.PredicateAsync(connection, tx, "VENDOR", "", ct);
                    // includeVendors wins and reads all live vendors. Otherwise reservedOne reads
                    // only the live row with ID 1. Otherwise the query returns at most two live
                    // vendors with a positive ID whose trimmed, upper-cased name is GENERAL.
                    vendors = await ReadTargetsAsync(includeVendors ? ("SELECT FIRST 10001 ID,DESCRIP FROM VENDOR WHERE " + text + " ORDER BY ID") : (reservedOne ? ("SELECT ID,DESCRIP FROM VENDOR WHERE ID=1 AND " + text) : ("SELECT FIRST 2 ID,DESCRIP FROM VENDOR WHERE " + text + " AND ID>0 AND UPPER(TRIM(DESCRIP))='GENERAL' ORDER BY ID")));
                }
                else
                {
                    complete = false;
                }
            }
            HashSet<string>? reserved = null;
            if (reservedOne)
            {
                reserved = new HashSet<string>();
                (string, ImportTarget[])[] array = new(string, ImportTarget[])[3]
                {
                    ("DPTO", departments),
                    ("SECTION", sections),
                    ("VENDOR", vendors)
                };
                // A table is reserved when it has a row with ID 1 that the live read above did not
                // return, for example a soft-deleted row, or when the VENDOR table is missing.
                // Table names come only from this fixed array, so the concatenated SQL names just
                // these three tables.
                for (int i = 0; i < array.Length; i++)
                {
                    var (name, rows) = array[i];
                    if (name == "VENDOR" && !complete)
                    {
                        reserved.Add(name);
                    }
                    else if (!rows.Any((ImportTarget row) => row.Code == "1"))
                    {
                        await using FbCommand command2 = new FbCommand("SELECT FIRST 1 ID FROM " + name + " WHERE ID=1", connection, tx);
                        if (await command2.ExecuteScalarAsync(ct) != null)
                        {
                            reserved.Add(name);
                        }
                    }
                }
            }
            Dictionary<string, List<ImportExisting>> existing = new Dictionary<string, List<ImportExisting>>(StringComparer.OrdinalIgnoreCase);
            bool archiveCoverage = await FirebirdSoftDelete.HasColumnAsync(connection, tx, "ITEMS", ct);
            // Duplicates are removed case-insensitively and the barcodes are sent in chunks of 200
            // parameters (@b0..@b199), which keeps each IN list bounded. Example: 450 barcodes
            // give three queries of 200, 200 and 50.
            string[][] array2 = barcodes.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(200).ToArray();
            foreach (string[] barcodes2 in array2)
            {
                // IMPORT_ARCHIVED is the DELETED flag when the soft-delete check finds one on
                // ITEMS; otherwise it is a constant 0, so every item reads as not archived.
                await using FbCommand command = new FbCommand($"SELECT {FirebirdItemWriteBackService.SelectColumns},{(archiveCoverage ? "COALESCE(DELETED,0)" : "0")} AS IMPORT_ARCHIVED FROM ITEMS WHERE BARCODE IN ({string.Join(',', barcodes2.Select((string _, int i) => "@b" + i))})", connection, tx);
                for (int i = 0; i < barcodes2.Length; i++)
                {
                    command.Parameters.AddWithValue("@b" + i, barcodes2[i]);
                }
                await using FbDataReader reader = await command.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    JsonObject payload = FirebirdItemWriteBackService.ReadPayload(reader);
                    // Items are grouped by their upc value, and one barcode can map to several
                    // ITEMS rows, which is why each key holds a list.
                    string key = payload["upc"]!.ToString();
                    if (!existing.TryGetValue(key, out List<ImportExisting>? value))
                    {
                        existing[key] = value = new List<ImportExisting>();
                    }
                    // The record id is a hash of org, store, table and item code, so the same item
                    // gets the same id on every read.
                    value.Add(new ImportExisting(StableId(org + "|" + store + "|ITEMS|" + payload["code"]), payload, FirebirdItemWriteBackService.ComputeChecksum(payload), Convert.ToInt32(reader.GetValue(reader.GetOrdinal("IMPORT_ARCHIVED"))) != 0, PendingWrite: false, IdentityConflict: false));
                }
            }
            // This receives the original barcode list, not the deduplicated one, and does its own
            // trimming.
            HashSet<string> auxiliaryBarcodes = await ReadAuxiliaryBarcodesAsync(connection, tx, barcodes, ct);
            Dictionary<string, int> lengths = new Dictionary<string, int>();
            Dictionary<string, string?> sources = new Dictionary<string, string?>();
            // Collects, for each ITEMS column, its character length (only for columns whose domain
            // has one) and its default source. The column-level default is preferred over the
            // domain default.
            await using (FbCommand command3 = new FbCommand("SELECT TRIM(r.RDB$FIELD_NAME),f.RDB$CHARACTER_LENGTH,COALESCE(r.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE) FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE WHERE r.RDB$RELATION_NAME='ITEMS'", connection, tx))
            {
                await using FbDataReader reader = await command3.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    string @string = reader.GetString(0);
                    if (!reader.IsDBNull(1))
                    {
                        lengths[@string] = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
                    }
                    sources[@string] = (reader.IsDBNull(2) ? null : reader.GetString(2));
                }
            }
            // Stays null when the TAXTABLE table or its row with ID 1 is missing; otherwise it
            // holds the five rates in column order.
            decimal[]? taxRates = null;
            await using (FbCommand command4 = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='TAXTABLE'", connection, tx))
            {
                if (Convert.ToInt32(await command4.ExecuteScalarAsync(ct)) > 0)
                {
                    await using FbCommand command = new FbCommand("SELECT VALUETAX1,VALUETAX2,VALUETAX3,VALUETAX4,VALUETAX5 FROM TAXTABLE WHERE ID=1", connection, tx);
                    await using FbDataReader reader = await command.ExecuteReaderAsync(ct);
                    if (await reader.ReadAsync(ct))
                    {
                        taxRates = Enumerable.Range(0, 5).Select((int i) => Convert.ToDecimal(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray();
                    }
                }
            }
            // The transaction is committed here, before the local repository is consulted, so no
            // Firebird transaction stays open during that lookup; the finally block only disposes
            // it.
            await tx.CommitAsync(ct);
            if (localItemRepository is not null)
            {
                IReadOnlyDictionary<string, FirebirdItemLocalRecordState[]> identities = await localItemRepository.ReadImportIdentitiesAsync(store, existing.Values.SelectMany((List<ImportExisting> v) => v).Select((ImportExisting i) => i.Payload["code"]!.ToString()), ct);
                foreach (List<ImportExisting> value2 in existing.Values)
                {
                    for (int j = 0; j < value2.Count; j++)
                    {
                        if (identities.TryGetValue(value2[j].Payload["code"]!.ToString(), out FirebirdItemLocalRecordState[]? value3))
                        {
                            // Exactly one local record means that record's id replaces the hashed
                            // one. Zero or several records mark an identity conflict and keep the
                            // hashed id. Example: two local states give IdentityConflict true.
                            // PendingWrite is true if any state is pending.
                            value2[j] = value2[j] with
                            {
                                RecordId = ((value3.Length == 1) ? value3[0].RecordId : value2[j].RecordId),
                                IdentityConflict = (value3.Length != 1),
                                PendingWrite = value3.Any((FirebirdItemLocalRecordState state) => state.Pending)
                            };
                        }
                    }
                }
            }
            return new ImportCatalog(departments, sections, existing.ToDictionary((KeyValuePair<string, List<ImportExisting>> p) => p.Key, (KeyValuePair<string, List<ImportExisting>> p) => p.Value.ToArray(), StringComparer.OrdinalIgnoreCase), lengths, taxRates, sources, vendors, auxiliaryBarcodes, complete, reserved);
        }
        finally
        {
            if (tx is not null)
            {
                await tx.DisposeAsync();
            }
        }

        // Local helper sharing the outer connection, transaction and token. Column 0 becomes the
        // code and column 1 the trimmed name. Column 2 becomes the parent key only for
        // non-department rows that have it; others get an empty string.
        async Task<ImportTarget[]> ReadTargetsAsync(string sql, bool departmentDefaults = false)
        {
            List<ImportTarget> result = new List<ImportTarget>();
            using FbCommand command = new FbCommand(sql, connection, tx);
            await using FbDataReader reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Checked before adding, so the 10,001st row throws while 10,000 rows pass.
                if (result.Count == 10000)
                {
                    throw new InvalidOperationException("Catalog exceeds the 10,000-row review limit.");
                }
                JsonObject? defaults = null;
                if (departmentDefaults)
                {
                    // Department rows carry their flag and tax defaults: columns 2 and 3 become
                    // food_stamp and wic, column 4 the tax table number, and columns 5 to 9 become
                    // tax1 to tax5, where any nonzero value is true.
                    defaults = new JsonObject
                    {
                        ["food_stamp"] = Convert.ToInt32(reader.GetValue(2)) != 0,
                        ["wic"] = Convert.ToInt32(reader.GetValue(3)) != 0,
                        ["tax_table"] = Convert.ToInt32(reader.GetValue(4))
                    };
                    for (int f = 1; f <= 5; f++)
                    {
                        defaults["tax" + f] = Convert.ToInt32(reader.GetValue(f + 4)) != 0;
                    }
                }
                result.Add(new ImportTarget(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!, reader.GetString(1).Trim(), (!departmentDefaults && reader.FieldCount > 2) ? Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture)! : "", defaults));
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// Returns the trimmed auxiliary barcodes, matched case-insensitively, that appear in ITEMS_AUX
    /// for the given input. It returns an empty set when that table is absent.
    /// </summary>
    internal static async Task<HashSet<string>> ReadAuxiliaryBarcodesAsync(FbConnection connection, FbTransaction transaction, IEnumerable<string> barcodes, CancellationToken ct)
    {
        HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using FbCommand exists = new FbCommand("SELECT FIRST 1 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='ITEMS_AUX' AND COALESCE(RDB$SYSTEM_FLAG,0)=0", connection, transaction);
        if (await exists.ExecuteScalarAsync(ct) is null)
        {
            return result;
        }
        // Blank barcodes are dropped after trimming, and the rest are batched in groups of 200 as
        // in the main item read.
        string[][] array = barcodes.Select((string b) => b.Trim()).Where((string b) => b.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Chunk(200)
            .ToArray();
        foreach (string[] batch in array)
        {
            // Both sides are trimmed, so stored padding does not stop a match.
            await using FbCommand command = new FbCommand("SELECT DISTINCT TRIM(BARCODE) FROM ITEMS_AUX WHERE TRIM(BARCODE) IN (" + string.Join(',', batch.Select((string _, int i) => "@b" + i)) + ")", connection, transaction);
            for (int i = 0; i < batch.Length; i++)
            {
                command.Parameters.AddWithValue("@b" + i, batch[i]);
            }
            await using FbDataReader reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                if (!reader.IsDBNull(0))
                {
                    result.Add(reader.GetString(0));
                }
            }
        }
        return result;
    }

    public async Task<string> WriteAsync(string org, string store, string entity, string recordId, JsonObject payload, bool isNew, string checksum, CancellationToken ct)
    {
        if (entity == "items")
        {
            ValidateItemPayload(payload);
        }
        // This checksum value is a sentinel, not a real checksum: it asks for creation of the
        // reserved row with ID 1.
        bool flag = checksum == "import:require-reserved-one";
        if (flag)
        {
            // The sentinel is accepted only for a new record with code 1 and name GENERIC. For
            // sections the department_key must also be 1, so the default row points at the default
            // department.
            if (!isNew || payload["code"]?.ToString() != "1" || payload["name"]?.ToString() != "GENERIC" || (entity == "sections" && payload["department_key"]?.ToString() != "1"))
            {
                throw new InvalidOperationException("Invalid import default catalog key.");
            }
        }
        if (isNew && !flag)
        {
            // Every other new record swaps its checksum for the require-absent marker, whatever
            // checksum the caller passed.
            checksum = "import:require-absent";
        }
        ReplicaRecordSaveResult replicaRecordSaveResult = await edgeDatabase.SaveReplicaRecordAsync(new ReplicaRecordWrite(org, store, entity, "upsert", recordId, payload.ToJsonString(), isNew && !flag, isNew, checksum), true, flag);
        // Confirmation uses the record id from the save result, which can differ from the recordId
        // argument.
        await directWriter.ConfirmAsync(org, store, entity, replicaRecordSaveResult.Operation.RecordId, ct);
        if (!(await logServerWriter.TryRecordReplicaAsync(org, store, entity, "upsert", isNew, replicaRecordSaveResult.FirebirdPayloadJson)))
        {
            // At this point the row is already stored, so throwing does not undo it; the message
            // asks for manual review instead.
            throw new InvalidOperationException("Firebird saved the row, but LOGSERVER delivery is unconfirmed. Review the original import operation before continuing.");
        }
        // Returns the code from the payload as saved, not from the caller's input.
        return (JsonNode.Parse(replicaRecordSaveResult.FirebirdPayloadJson)!["code"])!.ToString();
    }

    internal static void ValidateItemPayload(JsonObject payload)
    {
        // Required fields are not enforced, so a partial item payload can pass as long as the
        // fields it does carry meet the contract.
        ReplicaPayloadContract.Validate("items", "upsert", JsonSerializer.SerializeToElement(payload), requireRequiredFields: false);
    }

    /// <summary>
    /// Gives a deterministic GUID string for a text. It takes the SHA-256 hash, sets the high
    /// nibble of byte 6 to 5 and the top two bits of byte 8 to binary 10, then uses the first 16
    /// bytes, so equal inputs always give equal ids.
    /// </summary>
    internal static string StableId(string text)
    {
        byte[] array = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        array[6] = (byte)((array[6] & 0xF) | 0x50);
        array[8] = (byte)((array[8] & 0x3F) | 0x80);
        return new Guid(array.AsSpan(0, 16)).ToString();
    }
}
