/*
 * Maps employee rows read from the POS Firebird database to permission keys, checks employee
 * access codes, and runs the local store-server setup, repair, refresh and unlink flows. Sign-in
 * calls require setup to be complete and this node to be the primary with organization and store
 * IDs, then hand the saved Firebird profile and the access code to the gateway. Setup and repair
 * first check the DAT file's connection, then the POS, sales and optional log-server databases,
 * and only then install archive support and save the profile and node settings. A failing check
 * throws before anything is written.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Converts PELRAVEL DT's numeric EMPLOYEE flags into the Edge's permission keys.
/// </summary>
public static class FirebirdEmployeePermissionMap
{
    /// <summary>
    /// Master list for the dashboard group; DAS00 is the only way to grant these keys, because From
    /// passes no individual flags for this group.
    /// </summary>
    private static readonly string[] Dashboard =
    [
        "dashboard.sales_trend",
        "dashboard.hourly_sales",
        "dashboard.payment_methods",
        "dashboard.cashier_sales",
        "dashboard.department_sales"
    ];

    /// <summary>
    /// Master list granted whole when MAN00 is set. It also holds keys such as
    /// management.import_csv that no individual MAN flag grants, so only the master flag gives
    /// them.
    /// </summary>
    private static readonly string[] Management =
    [
        "management.business_information",
        "management.stations",
        "management.store_setup",
        "management.import_csv",
        "management.server_payment",
        "management.ewic_apl_setup",
        "management.rapid_connect",
        "management.tax_table",
        "management.employees",
        "management.paid_out_bills",
        "management.pos_option_password",
        "management.tracking_items",
        "management.custom_reports",
        "management.dvr_pos",
        "management.schedule_daily_reports",
        "management.database_maintenance",
        "management.system_log"
    ];

    private static readonly string[] Customers =
    [
        "customers.customers",
        "customers.loyalty_member"
    ];

    private static readonly string[] Inventory =
    [
        "inventory.departments",
        "inventory.sections",
        "inventory.categories",
        "inventory.groups",
        "inventory.divisions",
        "inventory.items",
        "inventory.change_upc",
        "inventory.mix_match",
        "inventory.department_day_discounts",
        "inventory.adjustments",
        "inventory.tare_weight",
        "inventory.print_labels",
        "inventory.print_signs",
        "inventory.slideshow",
        "inventory.container_deposits",
        "inventory.modifier_classes",
        "inventory.modifier_details"
    ];

    private static readonly string[] Purchasing =
    [
        "purchasing.vendors",
        "purchasing.new_purchase_order",
        "purchasing.purchase_orders",
        "purchasing.manual_receiving",
        "purchasing.return_to_vendor"
    ];

    private static readonly string[] TimeClock =
    [
        "timeclock.employee",
        "timeclock.edit_clock_time",
        "timeclock.report_clock_in_out"
    ];

    private static readonly string[] PointOfSale =
    [
        "pos.menu_pos",
        "pos.list_department",
        "pos.touch_list_item",
        "pos.custom_button_pos"
    ];

    private static readonly string[] Reports =
    [
        "reports.manager",
        "reports.customer",
        "reports.inventory",
        "reports.custom"
    ];

    /// <summary>
    /// Column-to-key pairs checked one by one only when the group's master column is not set; a
    /// column missing from this table can never grant its key on its own.
    /// </summary>
    private static readonly (string Column, string Permission)[] ManagementFlags =
    [
        ("MAN01", "management.business_information"),
        ("MAN02", "management.stations"),
        ("MAN03", "management.store_setup"),
        ("MAN04", "management.server_payment"),
        ("MAN05", "management.rapid_connect"),
        ("MAN06", "management.tax_table"),
        ("MAN07", "management.employees"),
        ("MAN08", "management.paid_out_bills"),
        ("MAN09", "management.pos_option_password"),
        ("MAN10", "management.tracking_items"),
        ("MAN11", "management.custom_reports"),
        ("MAN12", "management.dvr_pos"),
        ("MAN13", "management.schedule_daily_reports"),
        ("MAN14", "management.database_maintenance"),
        ("MAN15", "management.system_log")
    ];

    private static readonly (string Column, string Permission)[] CustomerFlags =
    [
        ("CUS01", "customers.customers")
    ];

    private static readonly (string Column, string Permission)[] InventoryFlags =
    [
        ("INV01", "inventory.departments"),
        ("INV02", "inventory.sections"),
        ("INV03", "inventory.categories"),
        ("INV04", "inventory.groups"),
        ("INV05", "inventory.divisions"),
        ("INV06", "inventory.items"),
        ("INV07", "inventory.change_upc"),
        ("INV08", "inventory.mix_match"),
        ("INV09", "inventory.department_day_discounts"),
        ("INV10", "inventory.adjustments"),
        ("INV11", "inventory.tare_weight"),
        ("INV12", "inventory.print_labels"),
        ("INV13", "inventory.print_signs"),
        ("INV14", "inventory.slideshow"),
        ("INV15", "inventory.container_deposits")
    ];

    private static readonly (string Column, string Permission)[] PurchasingFlags =
    [
        ("PUR01", "purchasing.vendors"),
        ("PUR02", "purchasing.new_purchase_order"),
        ("PUR03", "purchasing.purchase_orders"),
        ("PUR04", "purchasing.return_to_vendor")
    ];

    private static readonly (string Column, string Permission)[] TimeClockFlags =
    [
        ("CLO01", "timeclock.employee"),
        ("CLO02", "timeclock.edit_clock_time"),
        ("CLO03", "timeclock.report_clock_in_out")
    ];

    private static readonly (string Column, string Permission)[] PointOfSaleFlags =
    [
        ("POS01", "pos.menu_pos"),
        ("POS02", "pos.list_department"),
        ("POS03", "pos.touch_list_item")
    ];

    private static readonly (string Column, string Permission)[] ReportFlags =
    [
        ("REP01", "reports.manager"),
        ("REP02", "reports.customer"),
        ("REP03", "reports.inventory"),
        ("REP05", "reports.custom")
    ];

    /// <summary>
    /// Builds the employee's permission set one group at a time and returns it sorted. The HashSet
    /// drops duplicates, and the ordinal sort makes the output stable for the same flags. For
    /// example, with only MAN00 off and MAN02 and INV01 set, the result is
    /// ["inventory.departments", "management.stations"].
    /// </summary>
    public static IReadOnlyList<string> From(IReadOnlyDictionary<string, object?> employee)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        AddGroup(result, employee, "DAS00", Dashboard, []);
        AddGroup(result, employee, "MAN00", Management, ManagementFlags);
        AddGroup(result, employee, "CUS00", Customers, CustomerFlags);
        AddGroup(result, employee, "INV00", Inventory, InventoryFlags);
        AddGroup(result, employee, "PUR00", Purchasing, PurchasingFlags);
        AddGroup(result, employee, "CLO00", TimeClock, TimeClockFlags);
        AddGroup(result, employee, "POS00", PointOfSale, PointOfSaleFlags);
        AddGroup(result, employee, "REP00", Reports, ReportFlags);
        return result.OrderBy(value => value, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Gives a group either all its keys or the individually flagged ones, never a mix decided by
    /// both. When the master column is set, the individual columns are not read at all.
    /// </summary>
    private static void AddGroup(
        HashSet<string> result,
        IReadOnlyDictionary<string, object?> employee,
        string masterColumn,
        IReadOnlyList<string> masterPermissions,
        IReadOnlyList<(string Column, string Permission)> individualPermissions)
    {
        // A set master column wins outright; the early return skips the per-column loop, since the
        // master list already covers those keys.
        if (FirebirdEmployeeGateway.Flag(employee, masterColumn))
        {
            result.UnionWith(masterPermissions);
            return;
        }

        foreach (var permission in individualPermissions)
        {
            if (FirebirdEmployeeGateway.Flag(employee, permission.Column))
            {
                result.Add(permission.Permission);
            }
        }
    }
}

/// <summary>
/// Shared check for the employee access code typed at sign-in.
/// </summary>
public static class FirebirdEmployeeAccessCode
{
    /// <summary>
    /// Returns the trimmed code or throws. Null becomes an empty string and then fails the length
    /// test. Leading zeros are kept, so " 0042 " yields "0042", not "42". Codes of 21 or more
    /// digits, signs, spaces inside or non-ASCII digits are rejected.
    /// </summary>
    public static string Normalize(string? value)
    {
        value = value?.Trim() ?? "";
        if (value.Length is < 1 or > 20 || !Regex.IsMatch(value, "^[0-9]+$", RegexOptions.CultureInvariant))
        {
            throw new InvalidOperationException("Enter a valid numeric employee access code.");
        }
        return value;
    }
}

/// <summary>
/// Signs an employee in against the POS database through the Firebird profile saved for this store.
/// </summary>
internal sealed class FirebirdEmployeeAuthenticationService(
    EdgeDatabase database,
    FirebirdConnectionProfileStore profiles,
    IFirebirdEmployeeGateway gateway)
{
    /// <summary>
    /// Returns null when the gateway finds no employee for the code; otherwise a local session
    /// created from that employee.
    /// </summary>
    public async Task<LocalAuthResult?> AuthenticateAsync(
        FirebirdEmployeeLoginRequest input,
        CancellationToken cancellationToken = default)
    {
        // The code is checked first, so a malformed code throws before any database or network
        // call is made.
        var accessCode = FirebirdEmployeeAccessCode.Normalize(input.AccessCode);
        if (!await database.IsInitialSystemSetupCompletedAsync())
        {
            throw new InvalidOperationException("Complete the local OblaRo server setup before signing in.");
        }

        var node = await database.GetSystemNodeConfigurationAsync();
        // Only a primary node with both IDs can look up its saved Firebird profile, because the
        // profile is keyed by organization and store.
        if (node.Role != "primary"
            || string.IsNullOrWhiteSpace(node.OrganizationId)
            || string.IsNullOrWhiteSpace(node.StoreId))
        {
            throw new InvalidOperationException("This Product Edge instance is not configured as the OblaRo store server.");
        }

        var credentials = await profiles.RequireAsync(node.OrganizationId, node.StoreId, cancellationToken);
        var employee = await gateway.AuthenticateAsync(credentials, accessCode, cancellationToken);
        return employee is null
            ? null
            : await database.CreateFirebirdEmployeeSessionAsync(employee, cancellationToken);
    }
}

/// <summary>
/// Runs the first-time setup and later upkeep that link this node to the POS Firebird databases
/// described by the DAT file.
/// </summary>
internal sealed class LocalFirebirdServerSetupService(
    EdgeDatabase database,
    LegacyFirebirdPathResolver pathResolver,
    FirebirdConnectionProfileStore profiles,
    IFirebirdEmployeeGateway gateway)
{
    /// <summary>
    /// First-time setup. It derives stable organization and store IDs from the DAT file, stores the
    /// Firebird profile and marks setup complete. It is refused once setup has been completed.
    /// </summary>
    public async Task<LocalServerSetupResult> CompleteAsync(
        LocalServerSetupCompleteRequest input,
        CancellationToken cancellationToken = default)
    {
        if (await database.IsInitialSystemSetupCompletedAsync())
        {
            throw new InvalidOperationException("The local OblaRo server setup is already complete.");
        }

        var workstationName = input.WorkstationName?.Trim() ?? "";
        // The pattern requires an ASCII letter or digit first, then letters, digits, space, dot,
        // underscore or hyphen, up to 64 characters in all; "Till 1" passes, while " Till" (after
        // trimming, fine) or "-Till" does not.
        if (workstationName.Length is < 1 or > 64
            || !Regex.IsMatch(workstationName, "^[a-zA-Z0-9][a-zA-Z0-9 ._-]{0,63}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidOperationException("Enter a valid server name.");
        }

        var detection = await pathResolver.DetectOblaRoConfigurationAsync(input.PelravelDatPath, cancellationToken: cancellationToken);
        if (!detection.Detected
            || detection.Firebird is null
            || string.IsNullOrWhiteSpace(detection.PelravelDatPath)
            || string.IsNullOrWhiteSpace(detection.PelravelDatChecksum))
        {
            throw new InvalidOperationException("A valid OblaRo PELRAVEL.DAT with a usable Firebird DB or RDB configuration is required.");
        }
        // The client-supplied connection must match what PELRAVEL.DAT declares, so the mode, database,
        // host and port cannot be redirected by the request. Only the password comes solely from
        // the input.
        EnsureSameConnection(detection.Firebird, input.Firebird);
        // The password is the only connection field not cross-checked against the file, so an
        // empty one is refused here rather than at the first connection.
        if (string.IsNullOrEmpty(input.Firebird.Password))
        {
            throw new InvalidOperationException("Enter the Firebird password. PELRAVEL.DAT does not contain it.");
        }

        // All three validations run before any write below, so a failure at any of them leaves no
        // profile, node setting or schema change behind.
        var validation = await gateway.ValidateAsync(input.Firebird, cancellationToken);
        // The sales database is resolved from PELRAVEL.DAT tags and validated as its own target, using
        // the same credentials with only Database swapped.
        var salesDatabase = FirebirdPurchaseService.ResolveSalesDatabaseValue(
            input.Firebird.Mode, detection.PelravelDatPath, detection.Tags);
        // Same credentials as the POS database, with only the database swapped for the sales
        // target resolved from the file's tags.
        var salesValidation = await gateway.ValidateSalesAsync(
            input.Firebird with { Database = salesDatabase }, cancellationToken);
        var logServerValidation = await ValidateLogServerAsync(detection, input.Firebird, gateway, cancellationToken);
        // The identity combines the PELRAVEL.DAT checksum, mode, database and two tags, so completing
        // setup again against the same unchanged PELRAVEL.DAT derives the same organization and store
        // IDs. Changing any part, even one byte of the file, yields new IDs.
        var identity = string.Join(
            '|',
            detection.PelravelDatChecksum,
            detection.Firebird.Mode,
            detection.Firebird.Database,
            detection.Tags.GetValueOrDefault("IDPARTNET") ?? "",
            detection.Tags.GetValueOrDefault("STATION") ?? "");
        // Separate prefixes keep the organization and store IDs distinct even though both hash the
        // same identity string.
        var organizationId = DeterministicGuid("OblaRo:local-organization:" + identity).ToString();
        var storeId = DeterministicGuid("OblaRo:local-store:" + identity).ToString();
        // The code and name are cut to 32 and 160 characters before they are stored in the node
        // configuration.
        var storeCode = SelectStoreCode(validation, detection.Tags);
        if (storeCode.Length > 32) storeCode = storeCode[..32];
        var storeName = validation.StoreName.Length > 160 ? validation.StoreName[..160] : validation.StoreName;

        // Archive support is installed before the profile and node settings are saved, so if the
        // schema change fails, setup is still marked incomplete and can be run again.
        await InstallArchiveSupportAsync(input.Firebird, cancellationToken);
        await profiles.SaveAsync(organizationId, storeId, input.Firebird, cancellationToken);
        await profiles.SavePelravelDatPathAsync(detection.PelravelDatPath, cancellationToken);
        // Only file mode records the database path on the node; in server mode this stays null.
        var networkDatabase = detection.Firebird.Mode == "file" ? detection.Firebird.Database : null;
        var node = await database.SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite(
            workstationName,
            "primary",
            true,
            storeName,
            storeCode,
            networkDatabase), organizationId, storeId);
        // Marked complete last, after the profile, file path and node configuration have been
        // saved.
        await database.MarkLocalPelravelSetupCompletedAsync();
        await database.WriteLogAsync("Information", "Firebird",
            $"Local-only OblaRo server setup completed. EMPLOYEE is available with {validation.EmployeeCount} record(s).");
        return new LocalServerSetupResult(
            true, node, detection.PelravelDatPath, detection.PelravelDatChecksum, detection.Tags, validation,
            salesValidation, logServerValidation);
    }

    /// <summary>
    /// Replaces the active DB/RDB target only after the candidate has passed
    /// its target, data and access validations. Other setup answers remain.
    /// </summary>
    public async Task<LocalServerSetupResult> RepairAsync(
        LocalServerSetupCompleteRequest input,
        CancellationToken cancellationToken = default)
    {
        if (!await database.IsInitialSystemSetupCompletedAsync())
        {
            throw new InvalidOperationException("Complete the local OblaRo setup before repairing its connection.");
        }

        // Repair keeps the existing organization and store IDs, so sessions and data keyed by them
        // stay linked even if the file's checksum has changed.
        var currentNode = await database.GetSystemNodeConfigurationAsync();
        if (currentNode.Role != "primary"
            || string.IsNullOrWhiteSpace(currentNode.OrganizationId)
            || string.IsNullOrWhiteSpace(currentNode.StoreId))
        {
            throw new InvalidOperationException("This Product Edge instance is not configured as the OblaRo store server.");
        }

        var workstationName = input.WorkstationName?.Trim() ?? "";
        if (workstationName.Length is < 1 or > 64
            || !Regex.IsMatch(workstationName, "^[a-zA-Z0-9][a-zA-Z0-9 ._-]{0,63}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidOperationException("Enter a valid server name.");
        }

        var detection = await pathResolver.DetectOblaRoConfigurationAsync(input.PelravelDatPath, cancellationToken: cancellationToken);
        if (!detection.Detected
            || detection.Firebird is null
            || string.IsNullOrWhiteSpace(detection.PelravelDatPath)
            || string.IsNullOrWhiteSpace(detection.PelravelDatChecksum))
        {
            throw new InvalidOperationException("A valid OblaRo PELRAVEL.DAT with a usable local or network Firebird connection is required.");
        }
        EnsureSameConnection(detection.Firebird, input.Firebird);

        var current = await profiles.RequireSavedAsync(
            currentNode.OrganizationId, currentNode.StoreId, cancellationToken);
        // A blank password in the request keeps the saved one, so a repair that changes only the
        // target does not require re-entering it.
        var candidate = input.Firebird with
        {
            Password = string.IsNullOrEmpty(input.Firebird.Password)
                ? current.Password
                : input.Firebird.Password
        };
        var validation = await gateway.ValidateAsync(candidate, cancellationToken);
        var salesDatabase = FirebirdPurchaseService.ResolveSalesDatabaseValue(
            candidate.Mode, detection.PelravelDatPath, detection.Tags);
        var salesValidation = await gateway.ValidateSalesAsync(candidate with { Database = salesDatabase }, cancellationToken);
        var logServerValidation = await ValidateLogServerAsync(detection, candidate, gateway, cancellationToken);

        var storeCode = SelectStoreCode(validation, detection.Tags);
        if (storeCode.Length > 32) storeCode = storeCode[..32];
        var storeName = validation.StoreName.Length > 160 ? validation.StoreName[..160] : validation.StoreName;

        // The same order as setup: validations first, then the schema change, then the saved
        // profile and node settings.
        await InstallArchiveSupportAsync(candidate, cancellationToken);
        await profiles.SaveAsync(currentNode.OrganizationId, currentNode.StoreId, candidate, cancellationToken);
        await profiles.SavePelravelDatPathAsync(detection.PelravelDatPath, cancellationToken);
        var networkDatabase = detection.Firebird.Mode == "file" ? detection.Firebird.Database : null;
        // Unlike setup, this updates the existing node record instead of creating one, leaving the
        // other setup answers as they were.
        var node = await database.UpdateSystemFirebirdConnectionAsync(
            workstationName, storeName, storeCode, networkDatabase);
        await database.MarkLocalPelravelSetupCompletedAsync();
        // The log line names host and port only for server mode.
        await database.WriteLogAsync("Information", "Firebird", candidate.Mode == "server"
            ? $"PELRAVEL.DAT connection repaired for a network client using Firebird {candidate.Host}:{candidate.Port}."
            : "PELRAVEL.DAT connection repaired for the local Firebird server.");
        return new LocalServerSetupResult(
            true, node, detection.PelravelDatPath, detection.PelravelDatChecksum, detection.Tags, validation,
            salesValidation, logServerValidation);
    }

    /// <summary>
    /// Re-reads the store name and code through the saved Firebird connection
    /// and stores them in the node configuration.
    /// </summary>
    public async Task<SystemNodeConfiguration> RefreshStoreIdentityAsync(
        CancellationToken cancellationToken = default)
    {
        if (!await database.IsInitialSystemSetupCompletedAsync())
        {
            throw new InvalidOperationException("Complete the local OblaRo server setup first.");
        }

        var currentNode = await database.GetSystemNodeConfigurationAsync();
        if (currentNode.Role != "primary"
            || string.IsNullOrWhiteSpace(currentNode.OrganizationId)
            || string.IsNullOrWhiteSpace(currentNode.StoreId))
        {
            throw new InvalidOperationException("This Product Edge instance is not configured as the OblaRo store server.");
        }

        // Uses the saved profile as-is; no new connection details are accepted here.
        var credentials = await profiles.RequireAsync(
            currentNode.OrganizationId, currentNode.StoreId, cancellationToken);
        var validation = await gateway.ValidateAsync(credentials, cancellationToken);
        return await database.UpdateSystemStoreIdentityAsync(
            validation.StoreName, validation.StoreCode);
    }

    /// <summary>Stops the Edge's access without changing PELRAVEL.DAT or Firebird.</summary>
    public async Task<SystemNodeConfiguration> UnlinkPelravelDatAsync(
        CancellationToken cancellationToken = default)
    {
        if (!await database.IsInitialSystemSetupCompletedAsync())
        {
            throw new InvalidOperationException("The local OblaRo server setup is not complete.");
        }
        var currentNode = await database.GetSystemNodeConfigurationAsync();
        if (currentNode.Role != "primary"
            || string.IsNullOrWhiteSpace(currentNode.OrganizationId)
            || string.IsNullOrWhiteSpace(currentNode.StoreId))
        {
            throw new InvalidOperationException("This Product Edge instance is not configured as the OblaRo store server.");
        }
        // The saved profile is deleted before the setup flag is reset, so sign-in fails at the
        // setup check from this point on.
        await profiles.DeleteAsync(currentNode.OrganizationId, currentNode.StoreId, cancellationToken);
        await database.ResetLocalPelravelSetupAsync();
        await database.WriteLogAsync("Information", "Firebird", "The local PELRAVEL.DAT connection was removed from Product Edge. PELRAVEL.DAT and Firebird were not modified.");
        return await database.GetSystemNodeConfigurationAsync();
    }

    /// <summary>
    /// Uses the store code from Firebird, then IDPARTNET, then STATION,
    /// and falls back to LOCAL.
    /// </summary>
    internal static string SelectStoreCode(
        LocalFirebirdServerValidation validation,
        IReadOnlyDictionary<string, string> tags)
    {
        // FirstNonEmpty skips null and whitespace values and trims the winner, so a store code of
        // "  " falls through to IDPARTNET. The literal "LOCAL" keeps the search from ever running
        // out of values.
        return FirstNonEmpty(
            validation.StoreCode,
            tags.GetValueOrDefault("IDPARTNET"),
            tags.GetValueOrDefault("STATION"),
            "LOCAL");
    }

    /// <summary>
    /// Validates the LOGSERVER target when it is enabled. A local path is
    /// checked through the Firebird server on 127.0.0.1.
    /// </summary>
    private static async Task<LocalFirebirdLogServerValidation?> ValidateLogServerAsync(
        LegacyOblaRoConfigurationDetection detection,
        FirebirdConnectionProfileWrite credentials,
        IFirebirdEmployeeGateway gateway,
        CancellationToken cancellationToken)
    {
        // The file path, checksum and tags are wrapped again so the log-server writer can read its
        // enabled state and LOGSERVER value.
        var email = new LegacyPelravelConfiguration(
            detection.PelravelDatPath, detection.PelravelDatChecksum, detection.Tags);
        if (!LegacyLogServerWriter.IsEnabled(email))
        {
            return null;
        }
        // A value that does not parse as a server address is treated as a file path. A relative
        // path resolves against the PELRAVEL.DAT folder, so "logs\x.fdb" beside C:\Pos\PELRAVEL.DAT becomes
        // C:\Pos\logs\x.fdb.
        var configured = email.LOGSERVER.Trim();
        // A value that parses as a server address is used as it stands, with its own host, port
        // and database.
        var address = LegacyFirebirdServerPath.TryParse(configured);
        if (address is null)
        {
            var filePath = Path.IsPathRooted(configured)
                ? Path.GetFullPath(configured)
                : Path.GetFullPath(configured, Path.GetDirectoryName(email.Path)!);
            // A port in 1 to 65535 from the credentials is reused; zero or out-of-range values
            // fall back to 3050.
            address = new LegacyFirebirdServerAddress(
                "127.0.0.1",
                credentials.Port is > 0 and <= 65535 ? credentials.Port : 3050,
                filePath);
        }
        // The log server is always checked in server mode with the POS credentials, even when it
        // is a local file.
        return await gateway.ValidateLogServerAsync(credentials with
        {
            Mode = "server",
            Database = address.Database,
            Host = address.Host,
            Port = address.Port
        }, cancellationToken);
    }

    /// <summary>
    /// Adds the archive support (the DELETED columns and GP_SOFT_DELETE) to the POS database in one
    /// write transaction, so a failed check leaves the database unchanged and setup retryable.
    /// </summary>
    internal static async Task InstallArchiveSupportAsync(
        FirebirdConnectionProfileWrite profile,
        CancellationToken cancellationToken)
    {
        // Triggers are turned off for this connection so the database's connect triggers do not
        // run during the migration. Pooling is off so the connection is not kept after use, and
        // the 15-second timeout bounds how long setup waits for the server.
        await using var db = new FbConnection(new FbConnectionStringBuilder { Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, NoDatabaseTriggers = true, Pooling = false, ConnectionTimeout = 15 }.ToString());
        await db.OpenAsync(cancellationToken);
        // NoWait makes a lock conflict fail at once instead of blocking setup, and Concurrency
        // gives the migration a snapshot view of the database.
        await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait });
        await FirebirdSoftDeleteMigration.ApplyAsync(db, tx, cancellationToken);
        // Only this commit makes the changes lasting; if ApplyAsync throws, the transaction is
        // disposed without committing.
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Throws unless the requested connection matches the one the DAT file declares. In file mode
    /// both paths are made absolute, so "C:\Pos\..\Data\POS.FDB" matches "c:\data\pos.fdb". In
    /// server mode the database text, the host (case-insensitively) and the exact port must match.
    /// </summary>
    private static void EnsureSameConnection(
        LegacyOblaRoConnectionSuggestion expected,
        FirebirdConnectionProfileWrite actual)
    {
        if (!string.Equals(expected.Mode, actual.Mode, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The Firebird mode must come from the selected PELRAVEL.DAT.");
        }
        var expectedPath = expected.Mode == "file"
            ? Path.GetFullPath(expected.Database)
            : expected.Database.Trim();
        var actualPath = expected.Mode == "file"
            ? Path.GetFullPath(actual.Database)
            : actual.Database.Trim();
        if (!string.Equals(expectedPath, actualPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The Firebird database must match DB/RDB from the selected PELRAVEL.DAT.");
        }
        if (expected.Mode == "server" && !string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The Firebird server must match IPSERVER/RDB from the selected PELRAVEL.DAT.");
        }
        if (expected.Mode == "server" && expected.Port != actual.Port)
        {
            throw new InvalidOperationException("The Firebird port must match the selected PELRAVEL.DAT.");
        }
    }

    /// <summary>
    /// Turns a string into a GUID that is the same on every run: it hashes the UTF-8 bytes with
    /// SHA-256 and keeps the first 16 bytes. It then forces the high nibble of byte 6 to 5 and the
    /// top two bits of byte 8 to binary 10, keeping the lower bits from the hash.
    /// </summary>
    private static Guid DeterministicGuid(string value)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash[..16]);
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed; First throws if
    /// there is none, so callers end the list with a non-blank value.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.First(value => !string.IsNullOrWhiteSpace(value))!.Trim();
    }
}
