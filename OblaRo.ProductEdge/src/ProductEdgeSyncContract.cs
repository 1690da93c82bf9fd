/*
 * Declares the fixed replication contract: two version constants, a table of replicated entities
 * keyed by name, and two sets of field names for employee and store payloads. Each ReplicaEntity
 * carries a schema version, read and write permission strings and a byte cap, and derives both its
 * route and its table name from Key alone. The entity table is built once, on first use of the
 * class, by turning an array into a dictionary with ordinal comparison, so lookups are
 * case-sensitive.
 */
namespace OblaRo.ProductEdge;

public static class ProductEdgeSyncContract
{
    /// <summary>
    /// Both versions are const, so code in other assemblies that reads them keeps the value it was
    /// compiled against until it is rebuilt.
    /// </summary>
    public const int ContractVersion = 4;
    public const int LocalSchemaVersion = 8;

    /// <summary>
    /// Key is the only input to RouteName and TableName, and the dictionary below forbids repeated
    /// keys, so two entities may share a permission but never a key. MaximumPayloadBytes defaults
    /// to 262,144 bytes (256 × 1024) when an entry omits it.
    /// </summary>
    public sealed record ReplicaEntity(
        string Key,
        int SchemaVersion,
        string ReadPermission,
        string WritePermission,
        int MaximumPayloadBytes = 256 * 1024)
    {
        /// <summary>
        /// The store host's read route for the entity; its rows lie in local_records under Key.
        /// </summary>
        public string RouteName => "/api/replicas/" + Key.Replace('_', '-');

        /// <summary>
        /// Returns Key with its underscores kept, while RouteName swaps them for hyphens:
        /// "tax_rates" gives table tax_rates and route /api/replicas/tax-rates.
        /// </summary>
        public string TableName => Key;
    }

    /// <summary>
    /// ToDictionary throws on a repeated Key, and because this runs in the static initializer that
    /// failure surfaces as a TypeInitializationException on first use of the class. Only items,
    /// sales and sale_lines raise the byte cap, to 1,048,576 (1024 × 1024); every other entry keeps
    /// the default.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ReplicaEntity> ReplicaEntities =
        new[]
        {
            new ReplicaEntity("store_settings", 1, "management.store_setup", "management.store_setup"),
            new ReplicaEntity("stations", 1, "management.stations", "management.stations"),
            new ReplicaEntity("tax_rates", 2, "management.tax_table", "management.tax_table"),
            new ReplicaEntity("paid_outs", 1, "management.paid_out_bills", null),
            new ReplicaEntity("system_events", 1, "management.system_log", null),
            new ReplicaEntity("customers", 1, "customers.customers", "customers.customers"),
            new ReplicaEntity("loyalty_accounts", 1, "customers.loyalty_member", "customers.loyalty_member"),
            new ReplicaEntity("departments", 1, "inventory.departments", "inventory.departments"),
            new ReplicaEntity("sections", 2, "inventory.sections", "inventory.sections"),
            new ReplicaEntity("categories", 2, "inventory.categories", "inventory.categories"),
            new ReplicaEntity("groups", 2, "inventory.groups", "inventory.groups"),
            new ReplicaEntity("divisions", 2, "inventory.divisions", "inventory.divisions"),
            new ReplicaEntity("items", 3, "inventory.items", "inventory.items", 1024 * 1024),
            new ReplicaEntity("item_prices", 1, "inventory.items", "inventory.items"),
            new ReplicaEntity("inventory_balances", 1, "reports.inventory", null),
            new ReplicaEntity("inventory_adjustments", 2, "inventory.adjustments", "inventory.adjustments"),
            new ReplicaEntity("mix_matches", 2, "inventory.mix_match", "inventory.mix_match"),
            new ReplicaEntity("department_discounts", 2, "inventory.department_day_discounts", "inventory.department_day_discounts"),
            new ReplicaEntity("tare_weights", 1, "inventory.tare_weight", "inventory.tare_weight"),
            new ReplicaEntity("container_deposits", 2, "inventory.container_deposits", "inventory.container_deposits"),
            new ReplicaEntity("modifier_classes", 1, "inventory.modifier_classes", "inventory.modifier_classes"),
            new ReplicaEntity("modifiers", 1, "inventory.modifier_details", "inventory.modifier_details"),
            new ReplicaEntity("vendors", 2, "purchasing.vendors", "purchasing.vendors"),
            new ReplicaEntity("purchase_orders", 1, "purchasing.purchase_orders", "purchasing.purchase_orders"),
            new ReplicaEntity("purchase_order_lines", 1, "purchasing.purchase_orders", "purchasing.purchase_orders"),
            new ReplicaEntity("receiving_documents", 1, "purchasing.manual_receiving", "purchasing.manual_receiving"),
            new ReplicaEntity("vendor_returns", 1, "purchasing.return_to_vendor", "purchasing.return_to_vendor"),
            new ReplicaEntity("time_clock_entries", 1, "timeclock.report_clock_in_out", "timeclock.edit_clock_time"),
            new ReplicaEntity("sales", 1, "reports.manager", null, 1024 * 1024),
            new ReplicaEntity("sale_lines", 1, "reports.manager", null, 1024 * 1024),
            new ReplicaEntity("payments", 1, "reports.manager", null),
            new ReplicaEntity("shifts", 1, "reports.manager", null),
            new ReplicaEntity("eod_closures", 1, "reports.manager", null),
            new ReplicaEntity("pos_health", 1, "reports.manager", null),
        }.ToDictionary(entity => entity.Key, StringComparer.Ordinal);

    /// <summary>
    /// Membership is tested ordinally, so a name matches only with exactly this casing;
    /// "First_Name", for example, is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> EmployeePayloadFields =
        new HashSet<string>(StringComparer.Ordinal)
        {
            // Secret material, tender authorization counters, and local
            // credential retry state stay outside this surface.
            "id",
            "organization_id",
            "store_id",
            "employee_number",
            "first_name",
            "last_name",
            "occupation",
            "hire_date",
            "address_line_1",
            "city",
            "state",
            "postal_code",
            "country_code",
            "phone",
            "mobile_phone",
            "email",
            "hourly_rate",
            "overtime_rate",
            "salary",
            "commission_percent",
            "clock_time_enabled",
            "point_of_sale_enabled",
            "biometric_enrollment_status",
            "is_active",
            "permissions",
            "created_at",
            "updated_at",
        };

    /// <summary>
    /// Uses the same ordinal comparison as the employee set; names such as email and is_active
    /// appear in both, but the two sets are separate objects.
    /// </summary>
    public static readonly IReadOnlySet<string> StorePayloadFields =
        new HashSet<string>(StringComparer.Ordinal)
        {
            // Site credentials and receipt/device overlays stay out.
            "id",
            "organization_id",
            "name",
            "code",
            "phone",
            "email",
            "address_line_1",
            "city",
            "state",
            "postal_code",
            "country_code",
            "default_timezone",
            "contact_name",
            "contact_phone",
            "contact_email",
            "is_active",
            "created_at",
            "updated_at",
        };

}
