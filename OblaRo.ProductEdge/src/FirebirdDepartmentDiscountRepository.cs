/*
 * Keeps a store's local Firebird department-discount sync state in the shared sync state store:
 * the cached preview rows, the saved mapping as JSON, one checksum per synchronized record and the
 * queued write-back items. Keys are plain strings built from a fixed prefix, the store id and the
 * record id, so prefix reads return the entries of one store. Record ids are resolved by comparing
 * the weekday as text, so a stored number 3 and a stored string "3" both match weekday 3.
 */
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird DISCBYDAY sync: cached previews, mapping, synchronized checksums and
/// the write-back queue, stored like FirebirdGroupRepository's.
/// </summary>
public sealed class FirebirdDepartmentDiscountRepository(IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Preview rows are kept under this entity name, apart from the 'department_discounts' records
    /// that ResolveRecordIdAsync searches.
    /// </summary>
    private const string PreviewEntity = "firebird_department_discounts_preview_v1";
    private readonly FirebirdSyncStateStore _state = new(options);

    public async Task<IReadOnlyList<FirebirdDepartmentDiscountPreview>> ReplaceAsync(
        string storeId,
        IReadOnlyList<FirebirdDepartmentDiscountPreview> records,
        CancellationToken cancellationToken = default)
    {
        await _state.ReplaceAsync(PreviewEntity, storeId, records, record => record.Id, cancellationToken);
        // Returns the set as re-read and sorted by ReadAsync, not the list that was passed in.
        return await ReadAsync(storeId, cancellationToken);
    }

    /// <summary>Ordered by numeric department key, then weekday.</summary>
    public async Task<IReadOnlyList<FirebirdDepartmentDiscountPreview>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        (await _state.ReadAsync<FirebirdDepartmentDiscountPreview>(PreviewEntity, storeId, cancellationToken))
            .OrderBy(item => FirebirdSyncStateStore.CodeOrder(item.DepartmentKey))
            .ThenBy(item => item.Weekday)
            .ToArray();

    public Task SaveMappingAsync(string storeId, FirebirdDepartmentDiscountMapping mapping, CancellationToken cancellationToken = default) =>
        _state.WriteJsonAsync(MappingKey(storeId), mapping, cancellationToken);

    public Task<FirebirdDepartmentDiscountMapping?> ReadMappingAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadJsonAsync<FirebirdDepartmentDiscountMapping>(MappingKey(storeId), cancellationToken);

    /// <summary>
    /// An empty record id leaves a prefix that ends in a colon, so store s1 does not pick up the
    /// keys of store s10.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadPrefixAsync(ChecksumKey(storeId, ""), cancellationToken);

    public Task MarkSynchronizedAsync(string storeId, string recordId, string checksum, CancellationToken cancellationToken = default) =>
        _state.WriteAsync(ChecksumKey(storeId, recordId), checksum, cancellationToken);

    public Task ForgetSynchronizedAsync(string storeId, string recordId, CancellationToken cancellationToken = default) =>
        _state.DeleteAsync(ChecksumKey(storeId, recordId), cancellationToken);

    /// <summary>
    /// Searches the rows stored under entity 'department_discounts' for the same department key and weekday; otherwise
    /// fallback is returned.
    /// </summary>
    public Task<string> ResolveRecordIdAsync(string storeId, string departmentKey, int weekday, string fallback, CancellationToken cancellationToken = default) =>
        _state.ResolveRecordIdAsync("department_discounts", storeId, payload => FirebirdSyncStateStore.SameCode(payload, "department_key", departmentKey)
            && payload.TryGetProperty("weekday", out var day) && day.ToString() == weekday.ToString(System.Globalization.CultureInfo.InvariantCulture), fallback, cancellationToken);

    /// <summary>
    /// Only items whose own StoreId equals the store are returned, each with the stored text that
    /// AcknowledgeAsync needs.
    /// </summary>
    public Task<IReadOnlyList<(FirebirdDepartmentDiscountWriteBackItem Item, string Token)>> ReadQueueAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadQueueAsync<FirebirdDepartmentDiscountWriteBackItem>(QueueKey(storeId, ""), item => item.StoreId == storeId, cancellationToken);

    /// <summary>
    /// Deletes the entry at the item's queue key only while it still holds storedValue, and returns
    /// whether it did.
    /// </summary>
    public Task<bool> AcknowledgeAsync(FirebirdDepartmentDiscountWriteBackItem item, string storedValue, CancellationToken cancellationToken = default) =>
        _state.DeleteIfAsync(item.QueueKey, storedValue, cancellationToken);

    /// <summary>
    /// Changing the v1 in any of these keys leaves the entries already stored under the old keys
    /// unread.
    /// </summary>
    public static string MappingKey(string storeId) => "firebird:department_discounts:mapping:v1:" + storeId;

    public static string ChecksumKey(string storeId, string recordId) =>
        "firebird:department_discounts:synchronized:v1:" + storeId + ":" + recordId;

    public static string QueueKey(string storeId, string recordId) =>
        "firebird:department_discounts:writeback:v1:" + storeId + ":" + recordId;
}
