/*
 * Records changes made to point-of-sale tables as rows in the LOGSQL table of a separate
 * log-server Firebird database. Each public TryRecord method builds a list of
 * LegacyLogServerMutation values and passes it to TryRecordRowsAsync, which adds a timeout,
 * diagnostic logging and exception handling around RecordRowsAsync. RecordRowsAsync first resolves
 * where the log database is, from the cached import route or from the parsed configuration file.
 * It then reads any required current rows from the source database in one read-only transaction,
 * and turns each mutation into uppercase XML fragments with a WHERE clause. Finally it inserts
 * every fragment into LOGSQL in a single write transaction, so a batch is either written whole or
 * rolled back. RequireAvailableAsync is a separate preflight that opens the log database and runs
 * a query that returns no rows.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed partial class LegacyLogServerWriter
{
    /// <summary>
    /// Supplies the configuration file path, the saved profile used to locate the log server
    /// (RequireSavedAsync), and the source-database profile that rows are read from (RequireAsync).
    /// </summary>
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly LegacyPelravelDatParser _pelravelDatParser;
    private readonly EdgeDatabase _database;
    private const int MaximumXmlLength = 5000;
    private readonly EdgeOptions _options;

    public LegacyLogServerWriter(
        FirebirdConnectionProfileStore profiles,
        LegacyPelravelDatParser pelravelDatParser,
        EdgeDatabase database,
        IOptions<EdgeOptions> options)
    {
        _profiles = profiles;
        _pelravelDatParser = pelravelDatParser;
        _database = database;
        _options = options.Value;
    }
    /// <summary>
    /// Sends only the ITEMS price updates and passes no diagnostic context, so nothing is logged on
    /// success; a document with no price changes yields an empty list and returns false at once.
    /// </summary>
    public Task<bool> TryRecordReceivingPricesAsync(string organizationId, string storeId, FirebirdStockDocument saved)
        => TryRecordRowsAsync(organizationId, storeId, BuildReceivingPriceMutations(saved));

    /// <summary>
    /// The diagnostic text is logged whether or not the batch is confirmed, and the operation id
    /// ties the log line to the document number and checksum.
    /// </summary>
    public Task<bool> TryRecordReceivingChangesAsync(string organizationId, string storeId, FirebirdStockDocument saved)
        => TryRecordRowsAsync(organizationId, storeId, BuildReceivingMutations(saved),
            $"Receiving {saved.DocumentNumber}: item prices and vendor history. Local receiving and vendor history committed",
            $"receiving:{saved.DocumentNumber}:{saved.Checksum}");

    /// <summary>
    /// Price updates come first. Then, for each item with vendor history, a DELETE of every
    /// ITEMS_IVENDOR row keyed by IDITEM is followed by one INSERT per vendor, so the receiving
    /// side replaces the vendor list. None of these mutations read rows; their XML comes only from
    /// the fields given here.
    /// </summary>
    internal static IReadOnlyList<LegacyLogServerMutation> BuildReceivingMutations(FirebirdStockDocument saved)
    {
        var mutations = new List<LegacyLogServerMutation>(BuildReceivingPriceMutations(saved));
        foreach (var history in saved.VendorHistoryChanges)
        {
            // A DELETE with no fields produces only the WHERE part, for example "<WHERE>WHERE
            // IDITEM=5</WHERE>".
            mutations.Add(new(
                "ITEMS_IVENDOR",
                "DELETE",
                [new LegacyLogServerKey("IDITEM", history.ItemId)],
                false));
            foreach (var vendor in history.Vendors)
            {
                // The IDITEM key is still required because ValidateMutation rejects keyless
                // mutations outside SETUP. BuildLogEntries leaves the WHERE out of INSERT entries,
                // so only the listed columns are sent.
                mutations.Add(new(
                    "ITEMS_IVENDOR",
                    "INSERT",
                    [new LegacyLogServerKey("IDITEM", history.ItemId)],
                    false,
                    false,
                    [
                        new KeyValuePair<string, object?>("IDITEM", history.ItemId),
                        new KeyValuePair<string, object?>("IDVENDOR", vendor.VendorId),
                        new KeyValuePair<string, object?>("NAMEVENDOR", vendor.VendorName),
                        new KeyValuePair<string, object?>(
                            "XDATE",
                            string.IsNullOrEmpty(vendor.Date)
                                ? null
                                : DateOnly.ParseExact(vendor.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)),
                        new KeyValuePair<string, object?>("COSTVENDOR", vendor.CaseCost),
                        new KeyValuePair<string, object?>("NOINVOICE", vendor.Invoice),
                        new KeyValuePair<string, object?>("BALANCE", vendor.Balance)
                    ]));
            }
        }
        return mutations;
    }

    /// <summary>
    /// A null ItemPriceChanges is treated as empty. Each change becomes an ITEMS UPDATE by ID that
    /// carries explicit cost, price and case columns plus DATEUP from the document date. No row is
    /// read, so the XML holds only these six columns.
    /// </summary>
    internal static IReadOnlyList<LegacyLogServerMutation> BuildReceivingPriceMutations(FirebirdStockDocument saved)
        => (saved.ItemPriceChanges ?? Array.Empty<ReceivingItemPriceChange>())
        .Select(change => new LegacyLogServerMutation(
            "ITEMS",
            "UPDATE",
            [new LegacyLogServerKey("ID", change.ItemId)],
            false,
            false,
            [
                new KeyValuePair<string, object?>("CASECOST", change.CaseCost),
                new KeyValuePair<string, object?>("COST", change.CostEach),
                new KeyValuePair<string, object?>("PRICE1", change.Price),
                new KeyValuePair<string, object?>("VPRICE1", change.PriceEach),
                new KeyValuePair<string, object?>("CASEQTY", change.CaseQuantity),
                new KeyValuePair<string, object?>("DATEUP", saved.Date)
            ]))
        .ToArray();

    // RESTy POST 15 §11: LOGSERVER connectivity (host + payload) checks run
    // BEFORE the local commit so an unreachable target aborts the save.
    public async Task RequireAvailableAsync(string organizationId, string storeId, CancellationToken ct)
    {
        // Import mode uses the route re-resolved with verifyFresh and a lease with triggers
        // enabled. Otherwise the configuration is parsed on every call and a fresh connection with
        // triggers disabled is used. Both paths run a WHERE 1=0 query that returns nothing, but it
        // fails if the server cannot be reached or LOGSQL lacks SOURCE, SQL or XML. A disabled
        // configuration throws here, whereas RecordRowsAsync quietly returns false.
        if (SpreadsheetImportConnections.IsActive)
        {
            await _profiles.VerifyImportProfilesAsync(organizationId, storeId, ct);
            var route = await GetImportLogRouteAsync(organizationId, storeId, ct, verifyFresh: true);
            await using var lease = await SpreadsheetImportConnections.OpenAsync(
                BuildConnection(route.Profile, enableTriggers: true),
                ct);
            // This read-only no-wait transaction exists only for the probe; nothing is written,
            // and it ends when disposed without a commit.
            await using var importTransaction = lease.Connection.BeginTransaction(
                new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Concurrency
                        | FbTransactionBehavior.NoWait
                        | FbTransactionBehavior.Read
                });
            await using var importCommand = new FbCommand(
                "SELECT FIRST 1 SOURCE,SQL,XML FROM LOGSQL WHERE 1=0",
                lease.Connection,
                importTransaction);
            // The reader is opened only to force the statement to execute; the method returns
            // without reading, and the using declarations dispose the reader, command, transaction
            // and lease in reverse order.
            await using var importReader = await importCommand.ExecuteReaderAsync(ct);
            return;
        }

        // When no path has been stored, the fixed default path is parsed instead.
        var pelravelDatPath = await _profiles.ReadPelravelDatPathAsync(ct)
            ?? @"C:\OblaRo\PELRAVEL.DAT";
        var configuration = await _pelravelDatParser.ParseAsync(pelravelDatPath, ct);
        if (!IsEnabled(configuration))
        {
            throw new InvalidOperationException("LOGSERVER must be connected before this change can be saved.");
        }

        var savedProfile = await _profiles.RequireSavedAsync(organizationId, storeId, ct);
        var logServer = ResolveLogServer(configuration, savedProfile);
        // The saved profile's credentials are kept, but the database, host and port are switched
        // to the log server in server mode.
        var logProfile = savedProfile with
        {
            Mode = "server",
            Database = logServer.Database,
            Host = logServer.Host,
            Port = logServer.Port
        };
        // BuildConnection turns pooling off, so this opens a new physical connection that is
        // closed when the method ends.
        await using var connection = new FbConnection(
            BuildConnection(logProfile, enableTriggers: false).ConnectionString);
        await connection.OpenAsync(ct);
        await using var transaction = connection.BeginTransaction(
            new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Concurrency
                    | FbTransactionBehavior.NoWait
                    | FbTransactionBehavior.Read
            });
        await using var command = new FbCommand(
            "SELECT FIRST 1 SOURCE,SQL,XML FROM LOGSQL WHERE 1=0",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(ct);
    }

    /// <summary>
    /// The cache key is "log:" plus organization and store, for example "log:7:2". The factory
    /// repeats the non-import resolution and also returns the configuration checksum. The key, the
    /// factory and verifyFresh are all handed to SpreadsheetImportConnections.ConfigurationAsync.
    /// </summary>
    private Task<ImportLogRoute> GetImportLogRouteAsync(
        string org, string store, CancellationToken ct, bool verifyFresh = false)
        => SpreadsheetImportConnections.ConfigurationAsync(this, "log:" + org + ":" + store, async () =>
        {
            var pelravelDatPath = await _profiles.ReadPelravelDatPathAsync(ct)
                ?? @"C:\OblaRo\PELRAVEL.DAT";
            var config = await _pelravelDatParser.ParseAsync(pelravelDatPath, ct);
            if (!IsEnabled(config))
            {
                throw new InvalidOperationException("LOGSERVER must be connected before this change can be saved.");
            }

            var saved = await _profiles.RequireSavedAsync(org, store, ct);
            var logServer = ResolveLogServer(config, saved);
            // The route pairs the redirected log profile with the checksum of the configuration it
            // came from.
            return new ImportLogRoute(
                saved with
                {
                    Mode = "server",
                    Database = logServer.Database,
                    Host = logServer.Host,
                    Port = logServer.Port
                },
                config.Checksum);
        }, verifyFresh);

    internal Task<bool> TryRecordSoftDeleteAsync(
        string organizationId,
        string storeId,
        string table,
        int id)
    {
        // The table check runs before TryRecordRowsAsync's try block, so a rejected table name is
        // thrown to the caller rather than logged.
        FirebirdSoftDelete.ValidateTable(table);
        // A soft delete is sent as an UPDATE that sets DELETED=1 for the given ID, with no row
        // read.
        return TryRecordRowsAsync(
            organizationId,
            storeId,
            [new LegacyLogServerMutation(
                table,
                "UPDATE",
                [new LegacyLogServerKey("ID", id)],
                false,
                false,
                [new KeyValuePair<string, object?>("DELETED", 1)])]);
    }

    /// <summary>
    /// This is the only keyless mutation ValidateMutation admits: a SETUP UPDATE that reads rows.
    /// ReadRowsAsync selects with WHERE 1=1, and BuildLogEntries keeps only INVOICE_CLOUD_KEY and
    /// builds the WHERE from each row's ID.
    /// </summary>
    public Task<bool> TryRecordInvoiceSetupAsync(string organizationId, string storeId)
        => TryRecordRowsAsync(
            organizationId,
            storeId,
            [new LegacyLogServerMutation("SETUP", "UPDATE", [], true)]);

    /// <summary>
    /// The revision serves as part of the diagnostic text and as the operation id of the log line.
    /// </summary>
    public Task<bool> TryRecordNmiSetupAsync(string org, string store, NmiStored value)
        => TryRecordRowsAsync(
            org,
            store,
            BuildNmiSetupMutations(value),
            "NMI setup revision " + value.Revision,
            value.Revision);

    /// <summary>
    /// The columns are given explicitly and no row is read, so the XML holds exactly these five
    /// SETUP values plus WHERE ID.
    /// </summary>
    internal static IReadOnlyList<LegacyLogServerMutation> BuildNmiSetupMutations(NmiStored value)
        => [new(
            "SETUP",
            "UPDATE",
            [new LegacyLogServerKey("ID", value.Id)],
            false,
            false,
            [
                new KeyValuePair<string, object?>("NMI_ENV", value.Environment),
                new KeyValuePair<string, object?>("NMI_GATEWAY", value.Gateway),
                new KeyValuePair<string, object?>("NMI_TOKEN_KEY", value.PublicCipher),
                new KeyValuePair<string, object?>("NMI_API_KEY", value.PrivateCipher),
                new KeyValuePair<string, object?>("NMI_REV", value.Revision)
            ])];

    /// <summary>
    /// Unless the operation is DELETE, the current row is read by the single key, so INSERT and
    /// UPDATE send the full stored row. The comparison is ordinal, and ValidateMutation accepts
    /// only uppercase INSERT, UPDATE or DELETE.
    /// </summary>
    public Task<bool> TryRecordRowAsync(
        string organizationId,
        string storeId,
        string source,
        string operation,
        string keyColumn,
        object keyValue)
        => TryRecordRowsAsync(
            organizationId,
            storeId,
            [new LegacyLogServerMutation(
                source,
                operation,
                [new LegacyLogServerKey(keyColumn, keyValue)],
                operation != "DELETE")]);

    /// <summary>
    /// This overload takes composite keys; every key becomes one AND term in both the SELECT and
    /// the WHERE.
    /// </summary>
    public Task<bool> TryRecordRowAsync(
        string organizationId,
        string storeId,
        string source,
        string operation,
        IReadOnlyList<LegacyLogServerKey> keys)
        => TryRecordRowsAsync(
            organizationId,
            storeId,
            [new LegacyLogServerMutation(source, operation, keys, operation != "DELETE")]);

    /// <summary>
    /// Returns false without touching either database when the payload is not JSON, the entity is
    /// not mapped, or a key property is missing or unreadable.
    /// </summary>
    public Task<bool> TryRecordReplicaAsync(
        string organizationId,
        string storeId,
        string entity,
        string action,
        bool inserted,
        string payloadJson)
        => TryResolveReplicaMutation(entity, action, inserted, payloadJson, out var mutation)
            ? TryRecordRowsAsync(organizationId, storeId, [mutation])
            : Task.FromResult(false);

    public Task<bool> TryRecordItemRelationsAsync(
        string organizationId,
        string storeId,
        int itemId,
        string relationKind,
        FirebirdItemRelationsSnapshot result)
        => TryRecordItemRelationsAsync(organizationId, storeId, itemId, [relationKind], result);

    /// <summary>
    /// A diagnostic line is written only when barcodes were reclaimed from other items; it records
    /// the target item and the serialized previous and saved ITEMS_AUX rows under the recovery
    /// operation id.
    /// </summary>
    public Task<bool> TryRecordItemRelationsAsync(
        string organizationId,
        string storeId,
        int itemId,
        IReadOnlyList<string> relationKinds,
        FirebirdItemRelationsSnapshot result)
        => TryRecordRowsAsync(
            organizationId,
            storeId,
            BuildItemRelationMutations(itemId, relationKinds, result),
            result.ReclaimedAuxCodes.Count == 0
                ? null
                : $"Auxiliary barcode recovery: target ITEMS.ID={itemId}; previous ITEMS_AUX rows={System.Text.Json.JsonSerializer.Serialize(result.ReclaimedAuxCodes)}; saved rows={System.Text.Json.JsonSerializer.Serialize(result.AuxCodes)}",
            result.AuxRecoveryOperationId);

    internal static IReadOnlyList<LegacyLogServerMutation> BuildItemRelationMutations(
        int itemId,
        string relationKind,
        FirebirdItemRelationsSnapshot result)
        => BuildItemRelationMutations(itemId, [relationKind], result);

    /// <summary>
    /// Relation kinds are de-duplicated, and mutations follow their order. An unknown kind throws
    /// before TryRecordRowsAsync is entered, so the exception reaches the caller.
    /// </summary>
    internal static IReadOnlyList<LegacyLogServerMutation> BuildItemRelationMutations(
        int itemId,
        IReadOnlyList<string> relationKinds,
        FirebirdItemRelationsSnapshot result)
    {
        var mutations = new List<LegacyLogServerMutation>();
        foreach (var relationKind in relationKinds.Distinct(StringComparer.Ordinal))
        {
        switch (relationKind)
        {
            case "promotions":
                // Promotions are replaced as a whole: the rows keyed by item ID are deleted, then
                // reinserted from the source if any exist.
                AddReplacement(
                    mutations,
                    result.PromotionsAvailable,
                    result.Promotions.Count,
                    "ITEMS_SPECIAL",
                    "ID",
                    itemId);
                break;
            case "vendors":
                AddReplacement(
                    mutations,
                    result.VendorsAvailable,
                    result.Vendors.Count,
                    "ITEMS_IVENDOR",
                    "IDITEM",
                    itemId);
                break;
            case "auxCodes":
                // When aux codes were not available in the snapshot, no ITEMS_AUX mutations are
                // produced for this kind.
                if (result.AuxCodesAvailable)
                {
                    // Each distinct previous owner of a reclaimed barcode gets one DELETE of all
                    // its ITEMS_AUX rows by ID. A null owner or the target item itself throws and
                    // aborts the whole list.
                    foreach (var previousItemId in result.ReclaimedAuxCodes
                                 .Select(orphan => orphan.ItemId)
                                 .Distinct())
                    {
                        if (previousItemId is null)
                        {
                            throw new InvalidOperationException(
                                "Cannot recover auxiliary barcodes without a previous product ID.");
                        }
                        if (previousItemId == itemId)
                        {
                            throw new InvalidOperationException(
                                "Cannot reclaim an auxiliary barcode from its current item.");
                        }

                        mutations.Add(new(
                            "ITEMS_AUX",
                            "DELETE",
                            [new LegacyLogServerKey("ID", previousItemId.Value)],
                            false));
                    }

                    // Each change pairs an operation with an aux-code value derived from the
                    // previous and saved code lists.
                    foreach (var (operation, value) in FirebirdItemRelationsService.AuxCodeChanges(
                                 result.PreviousAuxCodes,
                                 result.AuxCodes))
                    {
                        // An insert of a reclaimed barcode is matched against the orphan's trimmed
                        // barcode. Such an insert carries its BARCODE, ID and UNITPRICE explicitly
                        // instead of reading the row.
                        if (operation == "INSERT"
                            && result.ReclaimedAuxCodes.Any(orphan =>
                                orphan.Barcode.Trim() == value.Barcode))
                        {
                            // OblaRo 2026.7.5 LogOperations.java replaces
                            // INSERT with a pre-delete and update-if-present;
                            // this primary-key insert preserves UNITPRICE.
                            mutations.Add(new(
                                "ITEMS_AUX",
                                "INSERT",
                                [new LegacyLogServerKey("BARCODE", value.Barcode)],
                                false,
                                false,
                                [
                                    new KeyValuePair<string, object?>("BARCODE", value.Barcode),
                                    new KeyValuePair<string, object?>("ID", itemId),
                                    new KeyValuePair<string, object?>("UNITPRICE", value.UnitPrice)
                                ]));
                            continue;
                        }

                        // Other aux changes are keyed by barcode and read the current row unless
                        // they are deletes.
                        mutations.Add(new(
                            "ITEMS_AUX",
                            operation,
                            [new LegacyLogServerKey("BARCODE", value.Barcode)],
                            operation != "DELETE"));
                    }
                }
                break;
            case "modifiers":
                AddReplacement(
                    mutations,
                    result.ModifiersAvailable,
                    result.Modifiers.Count,
                    "ITEMS_MODI",
                    "IDITEM",
                    itemId);
                break;
            default:
                throw new InvalidOperationException("The requested item relation kind is invalid for LOGSERVER.");
        }
        }
        return mutations;
    }

    /// <summary>
    /// Adds nothing when the relation was unavailable. Otherwise it adds a DELETE of all rows under
    /// the key, then, when rowCount is positive, an INSERT that reads every current row under that
    /// key. For example, three modifiers give one DELETE entry plus three INSERT entries. The entry
    /// count follows the rows actually read, and zero rows read makes BuildLogEntries throw.
    /// </summary>
    private static void AddReplacement(
        ICollection<LegacyLogServerMutation> mutations,
        bool available,
        int rowCount,
        string source,
        string keyColumn,
        int itemId)
    {
        if (!available) return;
        var keys = new[] { new LegacyLogServerKey(keyColumn, itemId) };
        mutations.Add(new(source, "DELETE", keys, false));
        if (rowCount > 0)
        {
            mutations.Add(new(source, "INSERT", keys, true, true));
        }
    }

    public Task<bool> TryRecordModifierDetailsAsync(
        string organizationId, string storeId, int classId, int count)
        => TryRecordRowsAsync(organizationId, storeId, BuildModifierDetailMutations(classId, count));

    internal static IReadOnlyList<LegacyLogServerMutation> BuildModifierDetailMutations(int classId, int count)
    {
        // The class id must be positive and the count non-negative; a count of zero leaves only
        // the DELETE of TOMODIFIER rows by CODMENU.
        if (classId <= 0 || count < 0)
        {
            throw new InvalidOperationException("Invalid modifier synchronization scope.");
        }
        var mutations = new List<LegacyLogServerMutation>();
        AddReplacement(mutations, true, count, "TOMODIFIER", "CODMENU", classId);
        return mutations;
    }

    public Task<bool> TryRecordModifierClassAsync(
        string organizationId, string storeId, int id, bool inserted, string description)
        => TryRecordRowsAsync(organizationId, storeId,
            BuildModifierClassMutations(id, inserted, description));

    /// <summary>
    /// An insert reads and sends the new MODIFIER row. An update also reads the MODIFIER row, then
    /// pushes the new description by explicit field updates to TOMODIFIER.NAMEMENU by CODMENU and
    /// ITEMS_MODI.DESCRIP by IDMODIFIER, without reading those rows.
    /// </summary>
    internal static IReadOnlyList<LegacyLogServerMutation> BuildModifierClassMutations(int id, bool inserted, string description)
        => inserted
            ? [new("MODIFIER", "INSERT", [new LegacyLogServerKey("ID", id)], true)]
            : [
                new LegacyLogServerMutation(
                    "MODIFIER",
                    "UPDATE",
                    [new LegacyLogServerKey("ID", id)],
                    true),
                new LegacyLogServerMutation(
                    "TOMODIFIER",
                    "UPDATE",
                    [new LegacyLogServerKey("CODMENU", id)],
                    false,
                    false,
                    [new KeyValuePair<string, object?>("NAMEMENU", description)]),
                new LegacyLogServerMutation(
                    "ITEMS_MODI",
                    "UPDATE",
                    [new LegacyLogServerKey("IDMODIFIER", id)],
                    false,
                    false,
                    [new KeyValuePair<string, object?>("DESCRIP", description)])
            ];

    private async Task<bool> TryRecordRowsAsync(
        string organizationId,
        string storeId,
        IReadOnlyList<LegacyLogServerMutation> mutations,
        string? diagnosticContext = null,
        string? operationId = null)
    {
        // An empty batch returns false without logging or connecting.
        if (mutations.Count == 0) return false;
        try
        {
            // The whole batch is bounded by the configured command timeout plus five seconds,
            // clamped to 10–45 seconds: 30 gives 35, 60 gives 45, 2 gives 10.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(
                _options.LegacyFirebirdCommandTimeoutSeconds + 5, 10, 45)));
            var recorded = await RecordRowsAsync(
                organizationId,
                storeId,
                mutations,
                timeout.Token);
            // With a context, a line is logged at Information or Error level depending on whether
            // the batch was confirmed.
            if (diagnosticContext is not null)
            {
                await _database.WriteLogAsync(
                    recorded ? "Information" : "Error",
                    "LOGSERVER",
                    diagnosticContext + ". " +
                    $"Local save confirmed; LOGSERVER batch {(recorded ? "confirmed" : "NOT confirmed (LOGSERVER is not enabled or online)")}. " +
                    "Delivery to individual POS stations is not acknowledged by this result.",
                    operationId);
            }
            return recorded;
        }
        catch (Exception exception)
        {
            // Any failure, including the timeout, is logged and turned into false, so callers
            // never see exceptions from the read and write phases.
            await _database.WriteLogAsync(
                "Error",
                "LOGSERVER",
                $"The Firebird maintenance was saved, but LOGSERVER could not confirm the POS synchronization event: {exception.Message}. {diagnosticContext}",
                operationId);
            return false;
        }
    }

    private async Task<bool> RecordRowsAsync(
        string organizationId,
        string storeId,
        IReadOnlyList<LegacyLogServerMutation> mutations,
        CancellationToken cancellationToken)
    {
        // The log profile comes from the cached route in import mode; otherwise it is rebuilt from
        // the configuration, and a disabled configuration returns false before any connection is
        // opened.
        ProtectedFirebirdConnectionProfile logProfile;
        if (SpreadsheetImportConnections.IsActive)
        {
            logProfile = (await GetImportLogRouteAsync(organizationId, storeId, cancellationToken)).Profile;
        }
        else
        {
            var pelravelDatPath = await _profiles.ReadPelravelDatPathAsync(cancellationToken)
                ?? @"C:\OblaRo\PELRAVEL.DAT";
            var configuration = await _pelravelDatParser.ParseAsync(pelravelDatPath, cancellationToken);
            if (!IsEnabled(configuration)) return false;

            var savedProfile = await _profiles.RequireSavedAsync(
                organizationId,
                storeId,
                cancellationToken);
            var logServer = ResolveLogServer(configuration, savedProfile);
            logProfile = savedProfile with
            {
                Mode = "server",
                Database = logServer.Database,
                Host = logServer.Host,
                Port = logServer.Port
            };
        }
        // Rows are read from the store's own database through this profile, not from the log
        // server.
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var entries = new List<LegacyLogServerEntry>();
        // The read phase completes and its lease is released before the log connection is opened,
        // so at most one of the two connections is held at a time.
        await using (var sourceLease = await SpreadsheetImportConnections.OpenAsync(
                         BuildConnection(profile, enableTriggers: false),
                         cancellationToken))
        {
            var sourceConnection = sourceLease.Connection;
            // OblaRo 2026.7.2 Broadcaster.getData uses
            // READ COMMITTED READ_ONLY on the source database; its REPEATABLE
            // snapshot query times out under Firebird open-transaction GC.
            await using var sourceTransaction = await sourceConnection.BeginTransactionAsync(
                new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.ReadCommitted
                        | FbTransactionBehavior.RecVersion
                        | FbTransactionBehavior.Read
                }, cancellationToken);
            foreach (var mutation in mutations)
            {
                // Each mutation is validated before its rows are read, so one invalid mutation
                // fails the batch before anything reaches LOGSQL.
                ValidateMutation(mutation);
                if (!mutation.ReadRows)
                {
                    // Mutations that do not read rows get their single entry from their explicit
                    // fields.
                    entries.AddRange(BuildLogEntries(
                        mutation,
                        []));
                    continue;
                }
                var rows = await ReadRowsAsync(
                    sourceConnection,
                    sourceTransaction,
                    mutation.Source,
                    mutation.Keys,
                    mutation.ReadAll,
                    cancellationToken);
                entries.AddRange(BuildLogEntries(mutation, rows));
            }
            // Committing ends the read-only transaction once all rows have been read.
            await sourceTransaction.CommitAsync(cancellationToken);
        }
        // The log connection has database triggers enabled, while both source reads and the
        // availability probe run with them disabled.
        await using var logLease = await SpreadsheetImportConnections.OpenAsync(
            BuildConnection(logProfile, enableTriggers: true),
            cancellationToken);
        var logConnection = logLease.Connection;
        // The no-wait concurrency transaction makes a lock conflict fail at once instead of
        // blocking until the timeout.
        await using var logTransaction = await logConnection.BeginTransactionAsync(
            new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write }, cancellationToken);
        try
        {
            // All entries go into one transaction in mutation order. Each INSERT must report
            // exactly one row, and the DATETIME column is taken from the server clock.
            foreach (var entry in entries)
            {
                await using var command = new FbCommand(
                    "INSERT INTO LOGSQL(DATETIME,SOURCE,SQL,XML) VALUES(CURRENT_TIMESTAMP,@source,@operation,@xml)",
                    logConnection,
                    logTransaction)
                {
                    CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600)
                };
                // The 20-character size matches ValidateMutation's source limit; every allowed
                // operation name is six characters.
                command.Parameters.Add("@source", FbDbType.VarChar, 20).Value = entry.Source;
                command.Parameters.Add("@operation", FbDbType.VarChar, 6).Value = entry.Operation;
                command.Parameters.Add("@xml", FbDbType.VarChar, MaximumXmlLength).Value = entry.Xml;
                var rows = await command.ExecuteNonQueryAsync(cancellationToken);
                if (rows != 1)
                {
                    throw new InvalidOperationException("LOGSERVER did not accept exactly one LOGSQL row.");
                }
            }
            await logTransaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs after a timeout. Its own
            // errors are discarded so the original exception is rethrown.
            try { await logTransaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
        // Every non-reading mutation yields one entry, and a reading one with no rows throws, so a
        // successful batch always returns true here.
        return entries.Count > 0;
    }

    /// <summary>
    /// Enabled means LOGSERVER is non-blank and STATUS is blank or equals ONLINE after trimming,
    /// ignoring case. For example, " online " counts as enabled and "OFFLINE" does not.
    /// </summary>
    internal static bool IsEnabled(LegacyPelravelConfiguration configuration) =>
        !string.IsNullOrWhiteSpace(configuration.LOGSERVER) &&
        (string.IsNullOrWhiteSpace(configuration.STATUS) ||
         string.Equals(configuration.STATUS.Trim(), "ONLINE", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A value that LegacyFirebirdServerPath parses as a server address is used as is. Otherwise it
    /// is a file path, resolved against the configuration file's directory when relative, and
    /// served on the loopback host. The port is the saved one when it is within 1–65535, else
    /// Firebird's default 3050.
    /// </summary>
    internal static LegacyFirebirdServerAddress ResolveLogServer(
        LegacyPelravelConfiguration configuration,
        ProtectedFirebirdConnectionProfile savedProfile)
    {
        if (configuration.LOGSERVER is null)
        {
            throw new InvalidOperationException("PELRAVEL.DAT does not contain LOGSERVER.");
        }
        var logServer = configuration.LOGSERVER.Trim();
        var parsedAddress = LegacyFirebirdServerPath.TryParse(logServer);
        if (parsedAddress is not null)
        {
            return parsedAddress;
        }
        var localPath = Path.IsPathRooted(logServer)
            ? Path.GetFullPath(logServer)
            : Path.GetFullPath(logServer, Path.GetDirectoryName(configuration.Path)!);
        var host = "127.0.0.1";
        var port = savedProfile.Port is > 0 and <= 65535 ? savedProfile.Port : 3050;
        return new LegacyFirebirdServerAddress(host, port, localPath);
    }

    private async Task<IReadOnlyList<IReadOnlyList<KeyValuePair<string, object?>>>> ReadRowsAsync(
        FbConnection connection,
        FbTransaction transaction,
        string source,
        IReadOnlyList<LegacyLogServerKey> keys,
        bool readAll,
        CancellationToken cancellationToken)
    {
        // OblaRo 2026.7.5 LogOperations: ITEMS SETUP updates log with a
        // constant WHERE ("1=1" replaces a missing key). Only the dedicated
        // SETUP mutation (no keys) qualifies — a SETUP InvoiceSettings
        // delete must keep ID=1.
        var whereSql = keys.Count == 0 && source == "SETUP"
            ? "1=1"
            : string.Join(" AND ", keys.Select((key, index) => $"{Quote(key.Column)}=@key{index}"));
        // The dialect-3 (v3.1.5) LOGSERVER ITEM_IMAGE table has only NAMEFILE
        // (no DPTO/IMAGE columns), so the XML <NAMEFILE> value is a path.
        var selectedColumns = source.Equals("ITEM_IMAGE", StringComparison.OrdinalIgnoreCase)
            ? "NAMEFILE"
            : "*";
        var sql = $"SELECT {(readAll ? "" : "FIRST 1 ")}{selectedColumns} FROM {Quote(source)} WHERE {whereSql}";
        // Each read uses the configured command timeout, clamped to 5–600 seconds.
        await using var command = new FbCommand(sql, connection, transaction)
        {
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600)
        };
        for (var index = 0; index < keys.Count; index++)
        {
            command.Parameters.AddWithValue($"@key{index}", keys[index].Value);
        }
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<IReadOnlyList<KeyValuePair<string, object?>>>();
        // Each row becomes an ordered list of column names and values, with DBNull turned into
        // null.
        while (await reader.ReadAsync(cancellationToken))
        {
            var row = new List<KeyValuePair<string, object?>>(reader.FieldCount);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                row.Add(new KeyValuePair<string, object?>(
                    reader.GetName(index),
                    reader.IsDBNull(index) ? null : reader.GetValue(index)));
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// A non-reading mutation yields one entry from its fields, with no WHERE for INSERT. A reading
    /// one yields one entry per row and throws on zero rows. Columns are filtered by source:
    /// ITEM_IMAGE keeps NAMEFILE, and keyless SETUP keeps INVOICE_CLOUD_KEY. ITEMS drops four web
    /// columns, and keyed SETUP and STATION drop dedicated columns. Only UPDATE entries get a
    /// WHERE; keyless SETUP builds it from the row's single ID column, which must be non-null.
    /// </summary>
    internal static IReadOnlyList<LegacyLogServerEntry> BuildLogEntries(
        LegacyLogServerMutation mutation,
        IReadOnlyList<IReadOnlyList<KeyValuePair<string, object?>>> rows)
    {
        ValidateMutation(mutation);
        var where = BuildWhere(mutation.Keys);
        if (!mutation.ReadRows)
        {
            return [new(mutation.Source, mutation.Operation,
                FormatXml(mutation.Fields ?? [], mutation.Operation == "INSERT" ? null : where))];
        }
        if (rows.Count == 0)
        {
            throw new InvalidOperationException($"{mutation.Source} did not return the confirmed row for LOGSERVER.");
        }
        return rows.Select(row => new LegacyLogServerEntry(
                mutation.Source,
                mutation.Operation,
                FormatXml(
                    mutation.Source.Equals("ITEM_IMAGE", StringComparison.OrdinalIgnoreCase)
                        ? row.Where(field => field.Key.Equals("NAMEFILE", StringComparison.OrdinalIgnoreCase)).ToArray()
                        : (mutation.Source == "SETUP" && mutation.Keys.Count == 0
                            ? row.Where(field => field.Key.Equals("INVOICE_CLOUD_KEY", StringComparison.OrdinalIgnoreCase)).ToArray()
                            : (mutation.Source.Equals("ITEMS", StringComparison.OrdinalIgnoreCase)
                                ? row.Where(field =>
                                    !field.Key.Equals("IMAGE_URL", StringComparison.OrdinalIgnoreCase) &&
                                    !field.Key.Equals("ITEMS_URL", StringComparison.OrdinalIgnoreCase) &&
                                    !field.Key.Equals("PUBLISH_ONLINE", StringComparison.OrdinalIgnoreCase) &&
                                    !field.Key.Equals("PUBLISH_KITCHENHUB", StringComparison.OrdinalIgnoreCase)).ToArray()
                                : (mutation.Source == "SETUP"
                                    ? row.Where(field =>
                                          !FirebirdNmiSettings.IsNmiColumn(field.Key) &&
                                          !RestaurantConfigurationFields.Dedicated("SETUP", field.Key)).ToArray()
                                    : (mutation.Source == "STATION"
                                        ? row.Where(field => !RestaurantConfigurationFields.Dedicated("STATION", field.Key)).ToArray()
                                        : row)))),
                    mutation.Operation == "UPDATE"
                        ? (mutation.Source == "SETUP" && mutation.Keys.Count == 0
                            ? BuildWhere(
                                [new LegacyLogServerKey(
                                    "ID",
                                    row.Single(field => field.Key.Equals("ID", StringComparison.OrdinalIgnoreCase)).Value
                                    ?? throw new InvalidOperationException("SETUP identity is missing."),
                                    false)])
                            : where)
                        : null)))
            .ToArray();
    }

    /// <summary>
    /// Each tag is trimmed, uppercased and checked against the identifier pattern. Each value is
    /// formatted, uppercased and XML-escaped. For example, ("price1", 2.5m) with "WHERE ID=7" gives
    /// "&lt;PRICE1&gt;2.5&lt;/PRICE1&gt;&lt;WHERE&gt;WHERE ID=7&lt;/WHERE&gt;". The length limit is
    /// checked after escaping, so "&amp;" counts as the five characters of "&amp;amp;".
    /// </summary>
    internal static string FormatXml(
        IReadOnlyList<KeyValuePair<string, object?>> fields,
        string? where)
    {
        var builder = new StringBuilder();
        foreach (var field in fields)
        {
            var tag = field.Key.Trim().ToUpperInvariant();
            if (!IdentifierPattern().IsMatch(tag))
            {
                throw new InvalidOperationException("Firebird returned an unsupported LOGSERVER field name.");
            }
            // OblaRo 2026.7.5 LogOperations.textToXml uppercases each value
            // (input_field.getText().toUpperCase()); binary fields send "".
            builder.Append('<').Append(tag).Append('>')
                   .Append(SecurityElement.Escape(FormatValue(field.Value).ToUpperInvariant()))
                   .Append("</").Append(tag).Append('>');
        }
        if (!string.IsNullOrWhiteSpace(where))
        {
            // Uppercasing the whole WHERE also uppercases quoted literals, so BARCODE='ab1' is
            // sent as BARCODE='AB1'.
            builder.Append("<WHERE>").Append(SecurityElement.Escape(where.ToUpperInvariant())).Append("</WHERE>");
        }
        if (builder.Length > MaximumXmlLength)
        {
            throw new InvalidOperationException($"The legacy XML is {builder.Length} characters; LOGSQL.XML accepts {MaximumXmlLength}.");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Null and DBNull become empty text and booleans become 1 or 0. A DateTime at midnight prints
    /// as MM/dd/yyyy, otherwise with 24-hour time. Floating and decimal numbers use up to 28
    /// decimals without trailing zeros or grouping, so 1.50m gives "1.5" and 3m gives "3". Byte
    /// arrays become empty, and other values use invariant formatting and are trimmed. The decimal,
    /// double and float cases must stay ahead of the general IFormattable case.
    /// </summary>
    private static string FormatValue(object? value)
    {
        return value switch
        {
            null or DBNull => "",
            bool boolean => boolean ? "1" : "0",
            DateTime dateTime when dateTime.TimeOfDay == TimeSpan.Zero =>
                dateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            DateTime dateTime => dateTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            DateOnly date => date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            TimeOnly time => time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            TimeSpan duration => duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
            decimal number => number.ToString("0.############################", CultureInfo.InvariantCulture),
            double number => number.ToString("0.############################", CultureInfo.InvariantCulture),
            float number => number.ToString("0.############################", CultureInfo.InvariantCulture),
            byte[] => "",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture)?.Trim() ?? "",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? ""
        };
    }

    /// <summary>
    /// Keys whose value is DBNull become "COLUMN IS NULL"; the rest become "COLUMN=literal", joined
    /// with AND. For example, DPTO 4 and NDAY "x " give "WHERE DPTO=4 AND NDAY='x'".
    /// </summary>
    private static string BuildWhere(IReadOnlyList<LegacyLogServerKey> keys)
        => "WHERE " + string.Join(
            " AND ",
            keys.Select(key => key.Value is DBNull
                ? key.Column.ToUpperInvariant() + " IS NULL"
                : key.Column.ToUpperInvariant() + "=" + FormatSqlLiteral(key.Value, key.PreserveWhitespace)));

    /// <summary>
    /// Numeric values are written unquoted in invariant form, and booleans as 1 or 0. Anything else
    /// is quoted after trimming, unless PreserveWhitespace is set, with single quotes doubled: a'b
    /// becomes 'a''b' and null becomes ''.
    /// </summary>
    private static string FormatSqlLiteral(object? value, bool preserveWhitespace = false) => value switch
    {
        byte or sbyte or short or ushort or int or uint or long or ulong or decimal or double or float =>
            Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0",
        bool boolean => boolean ? "1" : "0",
        _ => "'" + (preserveWhitespace
                ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
                : (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim())
            .Replace("'", "''", StringComparison.Ordinal) + "'"
    };

    /// <summary>
    /// The source must be an identifier of at most 20 characters, and the operation exactly INSERT,
    /// UPDATE or DELETE. Keys are required except for a reading SETUP UPDATE, and every key column
    /// must be an identifier. Field names are checked later by FormatXml.
    /// </summary>
    private static void ValidateMutation(LegacyLogServerMutation mutation)
    {
        if (!IdentifierPattern().IsMatch(mutation.Source) ||
            mutation.Source.Length > 20 ||
            mutation.Operation is not ("INSERT" or "UPDATE" or "DELETE") ||
            (mutation.Keys.Count == 0 && !(mutation.Source == "SETUP" && mutation.Operation == "UPDATE" && mutation.ReadRows)) ||
            mutation.Keys.Any(key => !IdentifierPattern().IsMatch(key.Column)))
        {
            throw new InvalidOperationException("The requested LOGSERVER mutation is invalid.");
        }
    }

    internal static bool TryResolveReplicaMutation(
        string entity,
        string action,
        bool inserted,
        string payloadJson,
        out LegacyLogServerMutation mutation)
    {
        // Callers use the out value only when the method returns true.
        mutation = null!;
        System.Text.Json.JsonElement value;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(payloadJson);
            // Cloning lets the element outlive the JsonDocument disposed at the end of the using
            // block.
            value = document.RootElement.Clone();
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
        // Only the exact lowercase action "delete" maps to DELETE; every other action becomes
        // INSERT or UPDATE depending on the inserted flag.
        var operation = action == "delete"
            ? "DELETE"
            : inserted ? "INSERT" : "UPDATE";
        (string Source, (string Column, string Json)[] Keys)? meta = entity switch
        {
            "departments" => ("DPTO", [("ID", "code")]),
            "sections" => ("SECTION", [("ID", "code")]),
            "categories" => ("CATEGORY", [("ID", "code")]),
            "divisions" => ("SELECTION", [("ID", "code")]),
            "groups" => ("FAMILY", [("ID", "code")]),
            "vendors" => ("VENDOR", [("ID", "code")]),
            "items" => ("ITEMS", [("ID", "code")]),
            "tax_rates" => ("TAXTABLE", [("ID", "code")]),
            "tare_weights" => ("TWEIGHT", [("ID", "code")]),
            "container_deposits" => ("CONTDEP", [("ID", "code")]),
            "mix_matches" => ("MIXMATCH", [("CODIGO", "code")]),
            "department_discounts" => ("DISCBYDAY", [("DPTO", "department_key"), ("NDAY", "weekday")]),
            _ => null
        };
        if (meta is null)
        {
            return false;
        }
        var keys = new List<LegacyLogServerKey>(meta.Value.Keys.Length);
        // Each mapped key column takes its value from the named JSON property;
        // department_discounts needs both department_key and weekday, and a missing one rejects
        // the whole replica.
        foreach (var (column, json) in meta.Value.Keys)
        {
            if (!value.TryGetProperty(json, out var element) || !TryReadKeyValue(element, out var key))
            {
                return false;
            }
            keys.Add(new LegacyLogServerKey(column, key));
        }
        // POS SoftDelete is UPDATE DELETED=1 (see FirebirdSoftDelete),
        // never a SQL DELETE.
        mutation = action == "delete" && FirebirdSoftDelete.Entities.ContainsKey(entity)
            ? new LegacyLogServerMutation(meta.Value.Source, "UPDATE", keys, false, false,
                [new KeyValuePair<string, object?>("DELETED", 1)])
            : new LegacyLogServerMutation(
                meta.Value.Source, operation, keys, operation != "DELETE");
        return true;
    }

    /// <summary>
    /// A JSON number becomes a long when integral, otherwise a decimal, and fails if neither fits.
    /// A string is trimmed, must be non-empty, and becomes a long when it parses as an integer,
    /// otherwise the trimmed text. For example, " 0042 " gives 42, "A12" stays "A12", and 1.5 gives
    /// 1.5m; any other JSON kind fails.
    /// </summary>
    private static bool TryReadKeyValue(System.Text.Json.JsonElement value, out object key)
    {
        key = 0L;
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            if (value.TryGetInt64(out var number)) key = number;
            else if (value.TryGetDecimal(out var fraction)) key = fraction;
            else return false;
            return true;
        }
        if (value.ValueKind != System.Text.Json.JsonValueKind.String) return false;
        var text = value.GetString()?.Trim() ?? "";
        if (text.Length == 0) return false;
        key = long.TryParse(
            text,
            System.Globalization.NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var integer) ? integer : text;
        return true;
    }

    /// <summary>
    /// Every connection uses dialect 3, no pooling, a 10-second connect timeout and the clamped
    /// command timeout. Database triggers are disabled unless enableTriggers is true, and
    /// NoGarbageCollect is set on all connections.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(
        ProtectedFirebirdConnectionProfile profile,
        bool enableTriggers)
        => new()
        {
            Database = profile.Database,
            DataSource = profile.Host,
            Port = profile.Port,
            UserID = profile.User,
            Password = profile.Password,
            Charset = profile.Charset,
            Dialect = 3,
            Pooling = false,
            NoGarbageCollect = true,
            NoDatabaseTriggers = !enableTriggers,
            ConnectionTimeout = 10,
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
            ServerType = FbServerType.Default
        };

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Matches a letter followed by letters, digits or underscores, ignoring case: ITEMS_AUX
    /// passes, while 1ABC and A-B fail.
    /// </summary>
    [GeneratedRegex("^[A-Z][A-Z0-9_]*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex IdentifierPattern();

    /// <summary>
    /// Holds the resolved log-server profile together with the checksum of the configuration it was
    /// built from.
    /// </summary>
    private sealed record ImportLogRoute(ProtectedFirebirdConnectionProfile Profile, string PelravelDatChecksum);
}
