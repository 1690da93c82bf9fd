/*
 * Writes one changed record of a supported entity back to Firebird through the matching per-entity
 * service, then settles the pending direct write in EdgeDatabase as completed or cancelled.
 * ConfirmAsync chooses the service by the entity string and takes the number of records it wrote
 * back. Exactly one counts as success; any other count defers to the database's own confirmation
 * flag. On an exception, cancellation included, the pending write is cancelled before the
 * exception propagates. Supports reads the same name set that gates ConfirmAsync.
 */
namespace OblaRo.ProductEdge;

public sealed class FirebirdDirectReplicaWriteService
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Items" is not supported while "items" is.
    /// Each name here has a matching case in the switch in ConfirmAsync.
    /// </summary>
    private static readonly HashSet<string> DirectEntities = new(StringComparer.Ordinal)
    {
        "departments",
        "sections",
        "categories",
        "divisions",
        "groups",
        "vendors",
        "items",
        "tax_rates",
        "tare_weights",
        "container_deposits",
        "mix_matches",
        "department_discounts",
        "inventory_adjustments"
    };
    private EdgeDatabase _database;
    private FirebirdDepartmentPreviewService _departments;
    private FirebirdSectionService _sections;
    private FirebirdCategoryService _categories;
    private FirebirdDivisionService _divisions;
    private FirebirdGroupService _groups;
    private FirebirdVendorService _vendors;
    private FirebirdItemService _items;
    private FirebirdTaxTableService _taxTables;
    private FirebirdSimpleMaintenanceService _simpleMaintenance;
    private FirebirdMixMatchService _mixMatches;
    private FirebirdDepartmentDiscountService _departmentDiscounts;
    private FirebirdInventoryAdjustmentService _inventoryAdjustments;
    /// <summary>
    /// Only stores the database and the per-entity services; nothing is called until ConfirmAsync
    /// runs.
    /// </summary>
    public FirebirdDirectReplicaWriteService(EdgeDatabase database, FirebirdDepartmentPreviewService departments, FirebirdSectionService sections, FirebirdCategoryService categories, FirebirdDivisionService divisions, FirebirdGroupService groups, FirebirdVendorService vendors, FirebirdItemService items, FirebirdTaxTableService taxTables, FirebirdSimpleMaintenanceService simpleMaintenance, FirebirdMixMatchService mixMatches, FirebirdDepartmentDiscountService departmentDiscounts, FirebirdInventoryAdjustmentService inventoryAdjustments)
    {
        _database = database;
        _departments = departments;
        _sections = sections;
        _categories = categories;
        _divisions = divisions;
        _groups = groups;
        _vendors = vendors;
        _items = items;
        _taxTables = taxTables;
        _simpleMaintenance = simpleMaintenance;
        _mixMatches = mixMatches;
        _departmentDiscounts = departmentDiscounts;
        _inventoryAdjustments = inventoryAdjustments;
    }
    /// <summary>
    /// Callers can check an entity before calling ConfirmAsync. ConfirmAsync also runs this check
    /// itself.
    /// </summary>
    public static bool Supports(string entity)
    {
        return DirectEntities.Contains(entity);
    }
    public async Task ConfirmAsync(string organizationId, string storeId, string entity, string recordId, CancellationToken cancellationToken = default(CancellationToken))
    {
        // An unsupported entity returns without completing or cancelling anything in the database.
        if (!FirebirdDirectReplicaWriteService.Supports(entity))
            return;
        // Every switch branch assigns this, and every catch block throws, so the count is
        // definitely assigned once the try block finishes.
        int recordsWritten;
        try
        {
            switch (entity)
            {
                case "departments":
                {
                    FirebirdDepartmentRefreshResult departmentResult = await _departments.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = departmentResult.WrittenBack;
                    break;
                }
                case "sections":
                {
                    FirebirdSectionRefreshResult sectionResult = await _sections.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = sectionResult.WrittenBack;
                    break;
                }
                case "categories":
                {
                    FirebirdCategoryRefreshResult categoryResult = await _categories.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = categoryResult.WrittenBack;
                    break;
                }
                case "divisions":
                {
                    FirebirdDivisionRefreshResult divisionResult = await _divisions.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = divisionResult.WrittenBack;
                    break;
                }
                case "groups":
                {
                    FirebirdGroupRefreshResult groupResult = await _groups.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = groupResult.WrittenBack;
                    break;
                }
                case "vendors":
                {
                    FirebirdVendorRefreshResult vendorResult = await _vendors.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = vendorResult.WrittenBack;
                    break;
                }
                case "items":
                {
                    FirebirdItemRefreshResult itemResult = await _items.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = itemResult.WrittenBack;
                    break;
                }
                case "tax_rates":
                {
                    FirebirdTaxTableRefreshResult taxResult = await _taxTables.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = taxResult.WrittenBack;
                    break;
                }
                // Tare weights and container deposits share one service. The entity name is passed
                // on so that service knows which of the two it is handling.
                case "tare_weights":
                case "container_deposits":
                {
                    FirebirdSimpleMaintenanceRefreshResult maintenanceResult = await _simpleMaintenance.FlushRecordAsync(entity, organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = maintenanceResult.WrittenBack;
                    break;
                }
                case "mix_matches":
                {
                    FirebirdMixMatchRefreshResult mixResult = await _mixMatches.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = mixResult.WrittenBack;
                    break;
                }
                case "department_discounts":
                {
                    FirebirdDepartmentDiscountRefreshResult discountResult = await _departmentDiscounts.FlushRecordAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = discountResult.WrittenBack;
                    break;
                }
                case "inventory_adjustments":
                {
                    // Inventory adjustments go through FlushQueuedAsync, which returns the written
                    // count directly rather than a result object.
                    int adjustmentsWritten = await _inventoryAdjustments.FlushQueuedAsync(organizationId, storeId, recordId, cancellationToken);
                    recordsWritten = adjustmentsWritten;
                    break;
                }
                // No supported entity reaches this branch. A zero here would fall through to the
                // database confirmation check rather than count as success.
                default:
                    recordsWritten = 0;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None lets the bookkeeping run even though the caller's token has
            // already fired. The bare throw then rethrows the original cancellation with its
            // stack.
            await _database.CancelDirectFirebirdWriteAsync(entity, storeId, recordId, "The Firebird request was cancelled.", CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            // The same text is stored with the cancelled write and used for the thrown exception,
            // which keeps the original as its inner exception.
            string message = "Firebird could not complete this change: " + ex.Message;
            await _database.CancelDirectFirebirdWriteAsync(entity, storeId, recordId, message, CancellationToken.None);
            throw new InvalidOperationException(message, ex);
        }
        bool ok;
        // Exactly one written record is success. For example, a count of 0 (nothing written back)
        // or 2 does not count as success by itself; the database is asked instead.
        if (recordsWritten == 1)
            ok = true;
        else
        {
            // When the count is not one, the outcome depends on the database's flag. If it reports
            // the write as confirmed, the write is completed anyway.
            bool isConfirmed = await _database.IsDirectFirebirdWriteConfirmedAsync(entity, storeId, recordId, CancellationToken.None);
            ok = isConfirmed;
        }
        if (ok)
        {
            // Marks the pending direct write as completed, with no cancellation token, so the
            // caller's cancellation cannot leave it half-settled.
            await _database.CompleteDirectFirebirdWriteAsync(entity, storeId, recordId, CancellationToken.None);
        }
        else
        {
            // The stored reason and the thrown message are the same text, so what the caller sees
            // matches what the database keeps.
            await _database.CancelDirectFirebirdWriteAsync(entity, storeId, recordId, "Firebird did not accept the change. No change remains pending; verify the connection or data and try again.", CancellationToken.None);
            throw new InvalidOperationException("Firebird did not accept the change. No change remains pending; verify the connection or data and try again.");
        }
    }
}
