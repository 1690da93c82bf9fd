/*
 * Keeps this node's local SQLite store, which holds its configuration, a sync outbox and local
 * projections of records. Every method opens its own short-lived connection from ConnectionString
 * and disposes it, so methods share no connection, only the database file and the cached schema
 * report. InitializeAsync must run first: it migrates and audits the schema, and EnqueueAsync
 * refuses to queue anything while the cached report is incompatible. Node identity, role, store
 * assignment and setup flags are key/value entries read and written through GetStateAsync and
 * SetStateAsync. Record saves check import and auto-key rules, then pass to
 * SaveReplicaRecordCoreAsync.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Options for the whole instance: DataDirectory places the database file, LocalOnlyMode
    /// changes startup purging and the setup check, and DefaultRole and DiscoveryPort feed the node
    /// configuration.
    /// </summary>
    private readonly EdgeOptions _options;
    /// <summary>
    /// The allocators are all optional. SaveReplicaRecordAsync throws when a record asks for an
    /// automatic key and the allocator for its entity is null; tare weights and container deposits
    /// share the simple maintenance allocator.
    /// </summary>
    private readonly IFirebirdDepartmentSequenceAllocator? _departmentSequenceAllocator;
    private readonly FirebirdDepartmentWriteBackSignal? _departmentWriteBackSignal;
    private readonly IFirebirdSectionSequenceAllocator? _sectionSequenceAllocator;
    private readonly FirebirdSectionWriteBackSignal? _sectionWriteBackSignal;
    private readonly IFirebirdCategorySequenceAllocator? _categorySequenceAllocator;
    private readonly FirebirdCategoryWriteBackSignal? _categoryWriteBackSignal;
    private readonly IFirebirdDivisionSequenceAllocator? _divisionSequenceAllocator;
    private readonly FirebirdDivisionWriteBackSignal? _divisionWriteBackSignal;
    private readonly IFirebirdGroupSequenceAllocator? _groupSequenceAllocator;
    private readonly FirebirdGroupWriteBackSignal? _groupWriteBackSignal;
    private readonly IFirebirdVendorSequenceAllocator? _vendorSequenceAllocator;
    private readonly FirebirdVendorWriteBackSignal? _vendorWriteBackSignal;
    private readonly IFirebirdItemSequenceAllocator? _itemSequenceAllocator;
    private readonly FirebirdItemWriteBackSignal? _itemWriteBackSignal;
    private readonly IFirebirdSimpleMaintenanceSequenceAllocator? _simpleMaintenanceSequenceAllocator;
    private readonly FirebirdSimpleMaintenanceWriteBackSignal? _simpleMaintenanceWriteBackSignal;
    private readonly FirebirdMixMatchWriteBackSignal? _mixMatchWriteBackSignal;
    private readonly FirebirdDepartmentDiscountWriteBackSignal? _departmentDiscountWriteBackSignal;
    private readonly FirebirdInventoryAdjustmentWriteBackSignal? _inventoryAdjustmentWriteBackSignal;
    private readonly FirebirdTaxTableWriteBackSignal? _taxTableWriteBackSignal;
    /// <summary>
    /// Pulsed by EnqueueAsync after each committed enqueue; when it is null, nothing is pulsed.
    /// </summary>
    private readonly CloudSyncSignal? _cloudSyncSignal;
    /// <summary>
    /// Runs the migrations and the schema audits for InitializeAsync and
    /// RefreshSchemaCompatibilityAsync.
    /// </summary>
    private readonly SchemaCompatibilityCore _schemaCore = new();
    /// <summary>
    /// Placeholder report that carries a "not checked" issue until InitializeAsync or
    /// RefreshSchemaCompatibilityAsync replaces it with an audited one; EnsureSchemaCompatible
    /// always reads whatever report is current here.
    /// </summary>
    private SchemaCompatibilityReport _schemaCompatibility = new(
        4,
        0,
        false,
        new[] { "The local schema has not been checked." });

    /// <summary>The store in the given data folder, the other settings at their defaults.</summary>
    public EdgeDatabase(string dataDirectory) : this(Options.Create(new EdgeOptions { DataDirectory = dataDirectory })) { }

    /// <summary>
    /// Every dependency except the options defaults to null, so the single-argument constructor
    /// builds a store with no allocators and no signals.
    /// </summary>
    public EdgeDatabase(
        IOptions<EdgeOptions> options,
        IFirebirdDepartmentSequenceAllocator? departmentSequenceAllocator = null,
        FirebirdDepartmentWriteBackSignal? departmentWriteBackSignal = null,
        IFirebirdSectionSequenceAllocator? sectionSequenceAllocator = null,
        FirebirdSectionWriteBackSignal? sectionWriteBackSignal = null,
        IFirebirdCategorySequenceAllocator? categorySequenceAllocator = null,
        FirebirdCategoryWriteBackSignal? categoryWriteBackSignal = null,
        IFirebirdDivisionSequenceAllocator? divisionSequenceAllocator = null,
        FirebirdDivisionWriteBackSignal? divisionWriteBackSignal = null,
        IFirebirdGroupSequenceAllocator? groupSequenceAllocator = null,
        FirebirdGroupWriteBackSignal? groupWriteBackSignal = null,
        IFirebirdVendorSequenceAllocator? vendorSequenceAllocator = null,
        FirebirdVendorWriteBackSignal? vendorWriteBackSignal = null,
        IFirebirdItemSequenceAllocator? itemSequenceAllocator = null,
        FirebirdItemWriteBackSignal? itemWriteBackSignal = null,
        IFirebirdSimpleMaintenanceSequenceAllocator? simpleMaintenanceSequenceAllocator = null,
        FirebirdSimpleMaintenanceWriteBackSignal? simpleMaintenanceWriteBackSignal = null,
        FirebirdMixMatchWriteBackSignal? mixMatchWriteBackSignal = null,
        FirebirdDepartmentDiscountWriteBackSignal? departmentDiscountWriteBackSignal = null,
        FirebirdInventoryAdjustmentWriteBackSignal? inventoryAdjustmentWriteBackSignal = null,
        FirebirdTaxTableWriteBackSignal? taxTableWriteBackSignal = null,
        CloudSyncSignal? cloudSyncSignal = null)
    {
        // Sets up the bundled SQLite provider before any connection is opened; it runs on each
        // construction.
        SQLitePCL.Batteries_V2.Init();
        _options = options.Value;
        _departmentSequenceAllocator = departmentSequenceAllocator;
        _departmentWriteBackSignal = departmentWriteBackSignal;
        _sectionSequenceAllocator = sectionSequenceAllocator;
        _sectionWriteBackSignal = sectionWriteBackSignal;
        _categorySequenceAllocator = categorySequenceAllocator;
        _categoryWriteBackSignal = categoryWriteBackSignal;
        _divisionSequenceAllocator = divisionSequenceAllocator;
        _divisionWriteBackSignal = divisionWriteBackSignal;
        _groupSequenceAllocator = groupSequenceAllocator;
        _groupWriteBackSignal = groupWriteBackSignal;
        _vendorSequenceAllocator = vendorSequenceAllocator;
        _vendorWriteBackSignal = vendorWriteBackSignal;
        _itemSequenceAllocator = itemSequenceAllocator;
        _itemWriteBackSignal = itemWriteBackSignal;
        _simpleMaintenanceSequenceAllocator = simpleMaintenanceSequenceAllocator;
        _simpleMaintenanceWriteBackSignal = simpleMaintenanceWriteBackSignal;
        _mixMatchWriteBackSignal = mixMatchWriteBackSignal;
        _departmentDiscountWriteBackSignal = departmentDiscountWriteBackSignal;
        _inventoryAdjustmentWriteBackSignal = inventoryAdjustmentWriteBackSignal;
        _taxTableWriteBackSignal = taxTableWriteBackSignal;
        _cloudSyncSignal = cloudSyncSignal;
    }

    /// <summary>
    /// Rebuilt on each access. ReadWriteCreate creates product-edge.db when it is missing, but not
    /// the folder that holds it.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
        Mode = SqliteOpenMode.ReadWriteCreate,
        // Keep checkpointing deterministic. A long-lived silent connection can
        // otherwise delay WAL changes and make the health/status database file
        // look stale while product editing is idle.
        Pooling = false,
    }.ToString();

    /// <summary>
    /// Order matters: the folder must exist, migrations must run before the audit so the report
    /// reflects the migrated schema, and the purges run against the migrated tables.
    /// </summary>
    public async Task InitializeAsync()
    {
        // ReadWriteCreate does not create directories, so the data folder has to exist before the
        // first connection opens.
        Directory.CreateDirectory(_options.DataDirectory);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await _schemaCore.ApplyMigrationsAsync(connection);
        _schemaCompatibility = await _schemaCore.AuditAsync(connection);

        await using (var command = connection.CreateCommand())
        {
            // Compares round-trip "O" timestamps as text, which gives chronological order only
            // while every expires_utc is written in the same UTC round-trip format.
            command.CommandText = "DELETE FROM local_sessions WHERE expires_utc <= $now;";
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync();
        }

        await RecoverInterruptedAsync(connection);
        // In local-only mode every start clears the replica operations, the outbox and every state
        // key that matches the LIKE pattern, for example a key such as
        // firebird:items:writeback:cursor.
        if (_options.LocalOnlyMode)
        {
            await using var command = connection.CreateCommand();
            // Remove artifacts from earlier decoupled builds. The current
            // topology keeps a local journal, but it never has a remote SQL write
            // destination.
            command.CommandText = "DELETE FROM replica_operations;\nDELETE FROM outbox;\nDELETE FROM edge_state WHERE key LIKE 'firebird:%:writeback:%';";
            await command.ExecuteNonQueryAsync();
        }
        // Logged at Error level when the audit fails, with every issue joined by spaces, so the
        // startup log shows why later enqueues are refused.
        await WriteLogAsync(
            _schemaCompatibility.IsCompatible ? "Information" : "Error",
            "Schema",
            _schemaCompatibility.IsCompatible
                ? "Local schema verified for sync contract v4."
                : "Local schema is incompatible: " + string.Join(" ", _schemaCompatibility.Issues));
    }

    /// <summary>
    /// Re-audits without migrating and returns the new report. The log is written only when the
    /// compatibility flag or the ordered issue list changes, so repeated calls that find the same
    /// drift log it once.
    /// </summary>
    public async Task<SchemaCompatibilityReport> RefreshSchemaCompatibilityAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        var previous = _schemaCompatibility;
        var current = await _schemaCore.AuditAsync(connection, cancellationToken);
        // The cached report is replaced before logging, so EnsureSchemaCompatible sees the new
        // result even if writing the log fails.
        _schemaCompatibility = current;
        // Issues are compared in order and ordinally, so the same issues in a different order or
        // letter case still count as a change and are logged.
        if (previous.IsCompatible != current.IsCompatible
            || !previous.Issues.SequenceEqual(current.Issues, StringComparer.Ordinal))
        {
            await WriteLogAsync(
                current.IsCompatible ? "Information" : "Error",
                "Schema",
                current.IsCompatible
                    ? $"Local schema compatibility restored for contract v{current.ContractVersion}."
                    : "Local schema drift detected: " + string.Join(" ", current.Issues));
        }
        return current;
    }


    // Last observed remote contract state. "compatible" is the normal live
    // state; "unavailable" means Supabase could not be reached but the business
    // can continue to function in local contingency mode against the last
    // verified schema; "error" remains a hard incompatibility that blocks sync.
    public async Task RecordRemoteCompatibilityAsync(int remoteContractVersion)
    {
        // Read before any write, because the restore message depends on the state before this
        // call: only a change from "unavailable" to "compatible" is logged, while a change from
        // "error" logs nothing.
        var previousState = await GetStateAsync("remote_contract_state");
        await SetStateAsync(
            "remote_contract_version",
            remoteContractVersion.ToString());
        await SetStateAsync("remote_contract_state", "compatible");
        await SetStateAsync("last_compatibility_utc", DateTimeOffset.UtcNow.ToString("O"));
        // Stored as an empty string rather than removed.
        await SetStateAsync("last_error", "");
        if (string.Equals(previousState, "unavailable", StringComparison.Ordinal))
            await WriteLogAsync(
                "Information",
                "Supabase",
                "Supabase connection restored; Main Server Gateway left contingency mode.");
    }

    /// <summary>
    /// Transient failures set "unavailable" and log a Warning; all others set "error" and log an
    /// Error. Each call logs, even when the state is unchanged.
    /// </summary>
    public async Task RecordCompatibilityFailureAsync(Exception error)
    {
        var transient = IsTransientCloudFailure(error);
        await SetStateAsync("remote_contract_state", transient ? "unavailable" : "error");
        await SetStateAsync("last_error", error.Message);
        await WriteLogAsync(
            transient ? "Warning" : "Error",
            transient ? "Supabase" : "Schema",
            transient
                ? "Main Server Gateway entered contingency mode; local operations remain available: "
                    + error.Message
                : "Remote contract verification failed: " + error.Message);
    }

    /// <summary>
    /// Builds the configuration from state keys, and its reads can write: a missing or non-GUID
    /// node id is replaced and saved, and a role that differs after normalization is saved back, so
    /// later calls see the same values.
    /// </summary>
    public async Task<SystemNodeConfiguration> GetSystemNodeConfigurationAsync()
    {
        var nodeId = await GetStateAsync("system_node_id");
        if (!Guid.TryParse(nodeId, out _))
        {
            // Saved right away so the node id stays the same from call to call;
            // SaveSystemNodeConfigurationAsync relies on it being a GUID string when it slices the
            // first eight characters.
            nodeId = Guid.NewGuid().ToString();
            await SetStateAsync("system_node_id", nodeId);
        }

        var workstationName = await GetStateAsync("system_workstation_name");
        // The machine name fallback is not saved, so it follows the machine name until a
        // workstation name is stored.
        if (string.IsNullOrWhiteSpace(workstationName))
            workstationName = Environment.MachineName;

        var persistedRole = await GetStateAsync("system_role");
        var role = ProductEdgeRoles.NormalizePersisted(
            string.IsNullOrWhiteSpace(persistedRole) ? _options.DefaultRole : persistedRole);
        // When no role is stored, the normalized default role is written here, so the first read
        // fixes the role in state.
        if (!string.Equals(persistedRole, role, StringComparison.Ordinal))
            await SetStateAsync("system_role", role);
        var discoveryValue = await GetStateAsync("system_discovery_enabled");
        // Discovery stays enabled unless the stored value parses as false: a missing or unparsable
        // value gives true, and "false" in any letter case disables it.
        var discoveryEnabled = !bool.TryParse(discoveryValue, out var parsedDiscovery)
            || parsedDiscovery;
        var organizationId = await GetStateAsync("system_organization_id");
        var storeId = await GetStateAsync("system_store_id");
        var storeName = await GetStateAsync("system_store_name");
        var storeCode = await GetStateAsync("system_store_code");
        var legacyDatabasePath = await GetStateAsync("system_legacy_firebird_database_path");
        // A blank stored path becomes null, which is how a cleared path shows in the
        // configuration.
        if (string.IsNullOrWhiteSpace(legacyDatabasePath))
            legacyDatabasePath = null;
        var updatedValue = await GetStateAsync("system_updated_utc");
        // An unparsable timestamp yields the current time without saving it, so that value changes
        // on every call until a real one is stored.
        var updatedUtc = DateTimeOffset.TryParse(updatedValue, out var parsedUpdatedUtc)
            ? parsedUpdatedUtc
            : DateTimeOffset.UtcNow;

        return new SystemNodeConfiguration(
            nodeId,
            workstationName,
            role,
            discoveryEnabled,
            _options.DiscoveryPort,
            organizationId,
            storeId,
            storeName,
            storeCode,
            updatedUtc,
            legacyDatabasePath);
    }

    /// <summary>
    /// Setup counts as complete only when the stored flag parses as true. In local-only mode the
    /// local setup flag must parse as true as well; for example, system_setup_completed "True" with
    /// no local flag gives false.
    /// </summary>
    public async Task<bool> IsInitialSystemSetupCompletedAsync()
    {
        var value = await GetStateAsync("system_setup_completed");
        var setupCompleted = bool.TryParse(value, out var parsedSetupCompleted)
            && parsedSetupCompleted;
        if (!setupCompleted || !_options.LocalOnlyMode)
            return setupCompleted;

        var pelravelSetupValue = await GetStateAsync("local_pelravel_setup_completed");
        return bool.TryParse(pelravelSetupValue, out var parsedPelravelSetup) && parsedPelravelSetup;
    }

    /// <summary>
    /// Trims both values, then requires a name of 1 to 160 characters and a code of 1 to 32, and
    /// requires an organization and store already assigned. Role, path and assignment stay as they
    /// are.
    /// </summary>
    public async Task<SystemNodeConfiguration> UpdateSystemStoreIdentityAsync(
        string storeName,
        string storeCode)
    {
        storeName = storeName.Trim();
        storeCode = storeCode.Trim();
        if (storeName.Length is < 1 or > 160 || storeCode.Length is < 1 or > 32)
            throw new InvalidOperationException("The Firebird store identity is invalid.");

        // Reading the configuration can also write the node id and role, as
        // GetSystemNodeConfigurationAsync does.
        var current = await GetSystemNodeConfigurationAsync();
        if (string.IsNullOrWhiteSpace(current.OrganizationId)
            || string.IsNullOrWhiteSpace(current.StoreId))
            throw new InvalidOperationException("The local store assignment is incomplete.");

        var updatedUtc = DateTimeOffset.UtcNow;
        await SetStateAsync("system_store_name", storeName);
        await SetStateAsync("system_store_code", storeCode);
        await SetStateAsync("system_updated_utc", updatedUtc.ToString("O"));
        // The result is built from the configuration read above plus the new values, not read back
        // from state.
        return current with
        {
            StoreName = storeName,
            StoreCode = storeCode,
            UpdatedUtc = updatedUtc,
        };
    }

    /// <summary>
    /// Only a primary node with an assigned organization and store may change these settings; any
    /// other node gets an exception before anything is written.
    /// </summary>
    public async Task<SystemNodeConfiguration> UpdateSystemFirebirdConnectionAsync(
        string workstationName,
        string storeName,
        string storeCode,
        string? legacyDatabasePath)
    {
        var current = await GetSystemNodeConfigurationAsync();
        if (current.Role != "primary"
            || string.IsNullOrWhiteSpace(current.OrganizationId)
            || string.IsNullOrWhiteSpace(current.StoreId))
        {
            throw new InvalidOperationException(
                "This Product Edge instance is not configured as the OblaRo store server.");
        }

        string? validatedPath = null;
        // The path is validated before any write, so a bad path leaves state unchanged; a blank
        // path clears the stored one.
        if (!string.IsNullOrWhiteSpace(legacyDatabasePath))
            validatedPath = ValidateLegacyDatabasePath(legacyDatabasePath);
        // The path is written here, and the save below gets a null path so it leaves this key
        // alone. Because the save reads the configuration again after this write, its returned
        // LegacyDatabasePath is the new value.
        await SetStateAsync("system_legacy_firebird_database_path", validatedPath ?? "");
        // Passing the current organization and store makes the save write the store name and code
        // and register the sync node again; the save trims them and checks only upper lengths of
        // 160 and 32.
        return await SaveSystemNodeConfigurationAsync(
            new SystemNodeConfigurationWrite(
                workstationName,
                "primary",
                current.DiscoveryEnabled,
                storeName,
                storeCode,
                null),
            current.OrganizationId,
            current.StoreId);
    }

    // On retained PELRAVEL upgrades, the Product Edge process starts (and, by
    // default, opens its browser UI) before Setup drives the wizard to the
    // operator's next forward screen. Record that the installer/uninstaller
    // owns setup completion so the UI can avoid leaking a false "needs setup"
    // endpoint during that deliberate local-first handoff.
    public Task MarkLocalPelravelSetupCompletedAsync() =>
        SetStateAsync("local_pelravel_setup_completed", bool.TrueString);

    /// <summary>
    /// Clears both setup flags, the store assignment and the legacy path. Node id, workstation
    /// name, role and discovery setting are kept.
    /// </summary>
    public async Task ResetLocalPelravelSetupAsync()
    {
        await SetStateAsync("local_pelravel_setup_completed", bool.FalseString);
        await SetStateAsync("system_setup_completed", bool.FalseString);
        await SetStateAsync("system_organization_id", "");
        await SetStateAsync("system_store_id", "");
        await SetStateAsync("system_store_name", "");
        await SetStateAsync("system_store_code", "");
        await SetStateAsync("system_legacy_firebird_database_path", "");
        await SetStateAsync("system_updated_utc", DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Refuses once IsInitialSystemSetupCompletedAsync reports completion. No organization or store
    /// is passed, so no assignment is written and no sync node is registered.
    /// </summary>
    public async Task<SystemNodeConfiguration> ConfigureInitialSystemNodeAsync(
        SystemNodeConfigurationWrite input)
    {
        // In local-only mode completion also needs the local setup flag, which this path does not
        // set, so the check can still pass after an earlier save.
        var alreadyCompleted = await IsInitialSystemSetupCompletedAsync();
        if (alreadyCompleted)
            throw new InvalidOperationException("The initial Product Edge setup has already been completed.");

        var configured = await SaveSystemNodeConfigurationAsync(input);
        return configured;
    }

    /// <summary>
    /// All validation runs before the first state write, so invalid input changes nothing. Then
    /// identity, role, discovery, path and assignment are written, setup is marked complete, the
    /// node is registered when an assignment is given, and a record built from earlier values plus
    /// the inputs is returned.
    /// </summary>
    public async Task<SystemNodeConfiguration> SaveSystemNodeConfigurationAsync(
        SystemNodeConfigurationWrite input,
        string? organizationId = null,
        string? storeId = null)
    {
        var workstationName = input.WorkstationName.Trim();
        // The pattern needs a leading letter or digit followed by at most 63 letters, digits,
        // spaces, dots, underscores or hyphens: "POS 1" passes, "-POS" fails, and leading or
        // trailing spaces are trimmed first.
        if (workstationName.Length is < 1 or > 64
            || !System.Text.RegularExpressions.Regex.IsMatch(
                workstationName,
                @"^[a-zA-Z0-9][a-zA-Z0-9 ._-]{0,63}$"))
        {
            throw new InvalidOperationException(
                "The workstation name contains unsupported characters.");
        }

        if (!ProductEdgeRoles.IsSupported(input.Role))
            throw new InvalidOperationException("The workstation role is not supported.");

        var requestedLegacyPath = input.LegacyDatabasePath?.Trim();
        // LocalConfiguration exposes plain POST methods outside the wizard, so
        // a client cannot rewrite a backoffice/gateway assignment or steal the
        // Main Server Gateway's exclusive database path.
        if (input.Role == "workstation" && !string.IsNullOrWhiteSpace(requestedLegacyPath))
            throw new InvalidOperationException("Only the Main Server Gateway can own DATABLANK.FDB.");
        // A primary path is checked on disk and replaced by its full path; a blank path skips the
        // check and later clears the stored value.
        if (input.Role == "primary" && !string.IsNullOrWhiteSpace(requestedLegacyPath))
            requestedLegacyPath = ValidateLegacyDatabasePath(requestedLegacyPath);

        // Organization and store must be given together or not at all, and each must parse as a
        // GUID; passing only one of them is rejected.
        if ((organizationId is null) != (storeId is null)
            || (organizationId is not null && !Guid.TryParse(organizationId, out _))
            || (storeId is not null && !Guid.TryParse(storeId, out _)))
        {
            throw new InvalidOperationException("The store assignment is invalid.");
        }

        var storeName = input.StoreName?.Trim();
        var storeCode = input.StoreCode?.Trim();
        // Only upper limits apply here, and null passes because a null length compares as false;
        // empty names are accepted, unlike in UpdateSystemStoreIdentityAsync.
        if (storeName?.Length > 160 || storeCode?.Length > 32)
            throw new InvalidOperationException("The store identity is invalid.");

        // Read before the writes, so its node id is used for registration and its earlier values
        // fill every field the input does not set.
        var current = await GetSystemNodeConfigurationAsync();
        var updatedUtc = DateTimeOffset.UtcNow;
        await SetStateAsync("system_workstation_name", workstationName);
        await SetStateAsync("system_role", input.Role);
        await SetStateAsync(
            "system_discovery_enabled",
            input.DiscoveryEnabled.ToString());
        // A workstation always has its path cleared. For any other role the key is written only
        // when a path was given: null keeps the stored path, while a blank one trims to empty and
        // clears it.
        if (input.Role == "workstation")
        {
            // Backoffice workstations read the single Main Server Gateway
            // identity over LAN. They never become another local Firebird
            // owner during setup or identity refresh.
            await SetStateAsync("system_legacy_firebird_database_path", "");
        }
        else if (input.LegacyDatabasePath is not null)
        {
            await SetStateAsync(
                "system_legacy_firebird_database_path",
                requestedLegacyPath ?? "");
        }

        // Store fields are written only with a full assignment; a null name or code is stored as
        // an empty string.
        if (organizationId is not null && storeId is not null)
        {
            await SetStateAsync("system_organization_id", organizationId);
            await SetStateAsync("system_store_id", storeId);
            await SetStateAsync("system_store_name", storeName ?? "");
            await SetStateAsync("system_store_code", storeCode ?? "");
        }

        await SetStateAsync("system_updated_utc", updatedUtc.ToString("O"));
        // Every successful save marks setup complete, including saves made after the initial
        // setup.
        await SetStateAsync("system_setup_completed", bool.TrueString);
        if (organizationId is not null && storeId is not null)
        {
            // The node key joins the device type with the first eight characters of the node id;
            // for example, node id 3f2a9c1e-... on a primary gives SERVER-3f2a9c1e. The node is
            // registered as active with no POS number and empty JSON metadata.
            var topology = input.Role == "primary" ? "main_server" : "backoffice";
            var deviceType = input.Role == "primary" ? "SERVER" : "BACKOFFICE";
            await RegisterStoreSyncNodeAsync(new StoreSyncNodeWrite(
                current.NodeId,
                storeId,
                topology,
                $"{deviceType}-{current.NodeId[..8]}",
                workstationName,
                null,
                true,
                "{}"));
        }

        var roleMessage = input.Role switch
        {
            "primary" => $"Workstation {workstationName} is the administrative gateway and may synchronize directly with Supabase.",
            "workstation" => $"Workstation {workstationName} is local-only and must relay changes through an authorized administrative gateway.",
            _ => $"Workstation {workstationName} has an invalid Product Edge role.",
        };
        await WriteLogAsync("Information", "Core", roleMessage);

        // The returned record follows the writes above: store name and code change only with an
        // assignment, and the path is null for a workstation, kept when no path was given, or the
        // normalized requested path.
        return current with
        {
            WorkstationName = workstationName,
            Role = input.Role,
            DiscoveryEnabled = input.DiscoveryEnabled,
            OrganizationId = organizationId ?? current.OrganizationId,
            StoreId = storeId ?? current.StoreId,
            StoreName = organizationId is null ? current.StoreName : storeName,
            StoreCode = organizationId is null ? current.StoreCode : storeCode,
            LegacyDatabasePath = input.Role == "workstation"
                ? null
                : input.LegacyDatabasePath is null
                    ? current.LegacyDatabasePath
                    : requestedLegacyPath,
            UpdatedUtc = updatedUtc,
        };
    }

    /// <summary>
    /// Validates the selected file first, then saves this node as primary with its current name and
    /// discovery setting. No store assignment is passed, so the store fields stay and no sync node
    /// is registered.
    /// </summary>
    public async Task<SystemNodeConfiguration> SaveLegacyDatabaseSelectionAsync(string databasePath)
    {
        var current = await GetSystemNodeConfigurationAsync();
        var fullPath = ValidateLegacyDatabasePath(databasePath);

        return await SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite(
            current.WorkstationName,
            "primary",
            current.DiscoveryEnabled,
            null,
            null,
            fullPath));
    }

    /// <summary>
    /// Registers or refreshes this node in sync_nodes, keyed by node id, so relay checks find it
    /// active in its store.
    /// </summary>
    private async Task RegisterStoreSyncNodeAsync(StoreSyncNodeWrite node)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // The upsert keyed on node_id overwrites every column, including store_id, so registering
        // again moves the node to the given store and refreshes last_seen_utc.
        command.CommandText = """
            INSERT INTO sync_nodes(node_id,store_id,node_kind,node_key,display_name,pos_number,is_active,last_seen_utc,metadata_json)
            VALUES($node,$store,$kind,$key,$name,$pos,$active,$seen,$metadata)
            ON CONFLICT(node_id) DO UPDATE SET store_id=$store,node_kind=$kind,node_key=$key,display_name=$name,
              pos_number=$pos,is_active=$active,last_seen_utc=$seen,metadata_json=$metadata;
            """;
        command.Parameters.AddWithValue("$node", node.NodeId);
        command.Parameters.AddWithValue("$store", node.StoreId);
        command.Parameters.AddWithValue("$kind", node.NodeKind);
        command.Parameters.AddWithValue("$key", node.NodeKey);
        command.Parameters.AddWithValue("$name", node.DisplayName);
        // A null POS number is sent as DBNull.Value so the column gets SQL NULL.
        command.Parameters.AddWithValue("$pos", (object?)node.PosNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("$active", node.IsActive);
        command.Parameters.AddWithValue("$seen", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$metadata", node.MetadataJson);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Trims whitespace and then surrounding double quotes, such as those on a pasted quoted path,
    /// and resolves the result against the current directory. The file must exist with an .fdb
    /// extension in any letter case and must open for reading; failures when opening come from the
    /// file system, not from these InvalidOperationException messages.
    /// </summary>
    private static string ValidateLegacyDatabasePath(string value)
    {
        var fullPath = Path.GetFullPath(value.Trim().Trim('"'));

        var file = new FileInfo(fullPath);
        if (!file.Exists || !string.Equals(
            file.Extension,
            ".FDB",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Select a valid Firebird .FDB database file.");
        }
        // Sharing ReadWrite and Delete lets the check open a database that another process holds
        // open; the stream closes when this method returns.
        using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (!stream.CanRead || stream.CanWrite)
            throw new InvalidOperationException(
                "The Firebird database could not be validated in read-only mode.");
        return fullPath;
    }

    /// <summary>
    /// Throws with the cached audit issues; EnqueueAsync calls it before any database work.
    /// </summary>
    private void EnsureSchemaCompatible()
    {
        if (!_schemaCompatibility.IsCompatible)
        {
            throw new InvalidOperationException(
                "Product Edge local schema is incompatible with contract v4: "
                + string.Join(" ", _schemaCompatibility.Issues));
        }
    }

    public async Task<OutboxItem> EnqueueAsync(EdgeMutation mutation)
    {
        EnsureSchemaCompatible();
        // A blank payload becomes "{}" before hashing, so the stored payload and its checksum
        // always agree.
        var payload = string.IsNullOrWhiteSpace(mutation.PayloadJson) ? "{}" : mutation.PayloadJson;
        // The checksum is the lowercase hex SHA-256 of the payload's UTF-8 bytes, 64 characters
        // long.
        var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // The sequence bump, the outbox insert and the projection commit together; if any step
        // fails, the transaction is rolled back and the sequence number is not used up.
        await using var transaction = connection.BeginTransaction();
        await using var sequenceCommand = connection.CreateCommand();
        sequenceCommand.Transaction = transaction;
        // The first call inserts '1' and returns 1; each later call adds one to the stored value
        // and returns it, so a stored 41 gives 42.
        sequenceCommand.CommandText = "INSERT INTO edge_state(key,value) VALUES('sequence','1') ON CONFLICT(key) DO UPDATE SET value=CAST(value AS INTEGER)+1 RETURNING value;";
        var sequence = Convert.ToInt64(await sequenceCommand.ExecuteScalarAsync());
        var item = new OutboxItem(Guid.NewGuid().ToString(), mutation.Entity, mutation.Action, mutation.RecordId, payload, checksum, sequence, 0, null, null, null, null);
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO outbox(id,entity,action,record_id,payload_json,checksum,sequence,status,created_utc) VALUES($id,$entity,$action,$record,$payload,$checksum,$sequence,'pending',$created);";
        insert.Parameters.AddWithValue("$id", item.Id);
        insert.Parameters.AddWithValue("$entity", item.Entity);
        insert.Parameters.AddWithValue("$action", item.Action);
        insert.Parameters.AddWithValue("$record", item.RecordId);
        insert.Parameters.AddWithValue("$payload", item.PayloadJson);
        insert.Parameters.AddWithValue("$checksum", item.Checksum);
        insert.Parameters.AddWithValue("$sequence", item.Sequence);
        insert.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
        await insert.ExecuteNonQueryAsync();
        await using var project = connection.CreateCommand();
        project.Transaction = transaction;
        // The action "delete" removes the local projection; every other action upserts it with the
        // new payload and store.
        project.CommandText = mutation.Action == "delete"
            ? "DELETE FROM local_records WHERE entity=$entity AND record_id=$record;"
            : "INSERT INTO local_records(entity,record_id,store_id,payload_json,updated_utc) VALUES($entity,$record,$store,$payload,$updated) ON CONFLICT(entity,record_id) DO UPDATE SET store_id=$store,payload_json=$payload,updated_utc=$updated;";
        project.Parameters.AddWithValue("$entity", mutation.Entity);
        project.Parameters.AddWithValue("$record", mutation.RecordId);
        project.Parameters.AddWithValue("$store", mutation.StoreId);
        project.Parameters.AddWithValue("$payload", payload);
        project.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        await project.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
        // The signal and the log come after the commit, so anything woken by the pulse finds the
        // committed row; a logging failure still leaves the item queued.
        _cloudSyncSignal?.Pulse();
        await WriteLogAsync("Information", "User", $"Queued {item.Entity}:{item.RecordId} sequence {item.Sequence}.", item.Id);
        return item;
    }

    /// <summary>
    /// Sets the local projection of an item whose Firebird row is verified unchanged to that
    /// payload. Nothing is queued: the record did not change for the cloud.
    /// </summary>
    public async Task RefreshVerifiedItemProjectionAsync(string storeId, string recordId, string payload, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var project = connection.CreateCommand();
        // The WHERE on the update skips rows whose payload already matches, so an identical
        // payload leaves updated_utc unchanged. The entity is always 'items', and the schema check
        // that EnqueueAsync makes is not applied here.
        project.CommandText = "INSERT INTO local_records(entity,record_id,store_id,payload_json,updated_utc) VALUES('items',$record,$store,$payload,$updated) ON CONFLICT(entity,record_id) DO UPDATE SET store_id=$store,payload_json=$payload,updated_utc=$updated WHERE local_records.payload_json<>$payload;";
        project.Parameters.AddWithValue("$record", recordId);
        project.Parameters.AddWithValue("$store", storeId);
        project.Parameters.AddWithValue("$payload", payload);
        project.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        await project.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<ReplicaRecordSaveResult> SaveReplicaRecordAsync(
        ReplicaRecordWrite input,
        bool directFirebirdRequest = false,
        bool reservedImportOne = false)
    {
        // An import of a reserved key must be a direct new upsert of a department, section or
        // vendor, with no automatic key and the import marker as its expected checksum;
        // departments and sections then have their payloads completed, while vendors pass through
        // unchanged.
        if (reservedImportOne)
        {
            var importRequestIsWellFormed = directFirebirdRequest && input.IsNew
                && !input.AutoAssignSourceKey && input.Action == "upsert"
                && input.ExpectedSourceChecksum == "import:require-reserved-one"
                && input.Entity is "departments" or "sections" or "vendors";
            if (!importRequestIsWellFormed)
                throw new InvalidOperationException("Invalid reserved import catalog write.");
            if (input.Entity == "departments")
                input = input with { PayloadJson = CompleteNewDepartmentPayload(input.PayloadJson) };
            if (input.Entity == "sections")
                input = input with { PayloadJson = CompleteNewSectionPayload(input.PayloadJson) };
        }
        else if (input.ExpectedSourceChecksum == "import:require-reserved-one")
        {
            throw new InvalidOperationException("Reserved catalog writes are only available to Import Data.");
        }

        // Automatic keys are chosen by entity. Each allocator returns the updated input, which
        // replaces the original; departments and sections also have their payloads completed
        // afterwards. Any other entity is rejected.
        if (input.AutoAssignSourceKey)
        {
            if (input.Entity == "departments")
            {
                if (_departmentSequenceAllocator is null)
                {
                    throw new InvalidOperationException(
                        "The Firebird department sequence allocator is unavailable.");
                }
                input = await _departmentSequenceAllocator.AssignAsync(input);
                input = input with { PayloadJson = CompleteNewDepartmentPayload(input.PayloadJson) };
            }
            else if (input.Entity == "sections")
            {
                if (_sectionSequenceAllocator is null)
                {
                    throw new InvalidOperationException(
                        "The Firebird section sequence allocator is unavailable.");
                }
                input = await _sectionSequenceAllocator.AssignAsync(input);
                input = input with { PayloadJson = CompleteNewSectionPayload(input.PayloadJson) };
            }
            else if (input.Entity == "categories")
            {
                if (_categorySequenceAllocator is null)
                {
                    throw new InvalidOperationException(
                        "The Firebird category sequence allocator is unavailable.");
                }
                input = await _categorySequenceAllocator.AssignAsync(input);
            }
            else if (input.Entity == "divisions")
            {
                if (_divisionSequenceAllocator is null)
                {
                    throw new InvalidOperationException(
                        "The Firebird division sequence allocator is unavailable.");
                }
                input = await _divisionSequenceAllocator.AssignAsync(input);
            }
            else if (input.Entity == "groups")
            {
                if (_groupSequenceAllocator is null)
                {
                    throw new InvalidOperationException(
                        "The Firebird group sequence allocator is unavailable.");
                }
                input = await _groupSequenceAllocator.AssignAsync(input);
            }
            else if (input.Entity == "vendors")
            {
                if (_vendorSequenceAllocator is null)
                {
                    throw new InvalidOperationException(
                        "The Firebird vendor sequence allocator is unavailable.");
                }
                input = await _vendorSequenceAllocator.AssignAsync(input);
            }
            else if (input.Entity == "items")
            {
                if (_itemSequenceAllocator is null)
                {
                    throw new InvalidOperationException(
                        "The Firebird item sequence allocator is unavailable.");
                }
                input = await _itemSequenceAllocator.AssignAsync(input);
            }
            else if (input.Entity is "tare_weights" or "container_deposits")
            {
                if (_simpleMaintenanceSequenceAllocator is null)
                    throw new InvalidOperationException(
                        "The Firebird maintenance sequence allocator is unavailable.");
                input = await _simpleMaintenanceSequenceAllocator.AssignAsync(input);
            }
            else
            {
                throw new InvalidOperationException(
                    "Automatic Firebird keys are not supported for this maintenance.");
            }
        }

        // directFirebirdRequest is passed through and its negation is passed last; a null result
        // from the core save becomes an exception, so callers always get a result.
        var result = await SaveReplicaRecordCoreAsync(
            input,
            null,
            null,
            null,
            false,
            true,
            false,
            directFirebirdRequest,
            !directFirebirdRequest);
        return result ?? throw new InvalidOperationException(
            "The record could not be queued for synchronization.");
    }

    /// <summary>
    /// A null result becomes an exception. In local-only mode the operation recorded by the save is
    /// then passed by id to RemoveLocalOnlyOutboxOperationAsync.
    /// </summary>
    public async Task<ReplicaRecordSaveResult> SaveReplicaRecordFromFirebirdAsync(
        ReplicaRecordWrite input)
    {
        var result = await SaveReplicaRecordCoreAsync(
            input,
            null,
            null,
            null,
            false,
            false,
            true,
            false,
            true)
            ?? throw new InvalidOperationException(
                "The Firebird record could not be projected locally.");
        if (_options.LocalOnlyMode)
            await RemoveLocalOnlyOutboxOperationAsync(result.Operation.Id);
        return result;
    }
}
