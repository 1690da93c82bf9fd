using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird CATEGORY sync: cached previews, mapping, synchronized checksums and
/// the write-back queue, stored like FirebirdGroupRepository's.
/// </summary>
public sealed class FirebirdCategoryRepository(IOptions<EdgeOptions> options)
{
    private const string PreviewEntity = "firebird_categories_preview_v2";
    private readonly FirebirdSyncStateStore _state = new(options);

    public async Task<IReadOnlyList<FirebirdCategoryPreview>> ReplaceAsync(
        string storeId,
        IReadOnlyList<FirebirdCategoryPreview> records,
        CancellationToken cancellationToken = default)
    {
        await _state.ReplaceAsync(PreviewEntity, storeId, records, record => record.Id, cancellationToken);
        return await ReadAsync(storeId, cancellationToken);
    }

    /// <summary>Numeric codes sort numerically and come before other codes; ties go by name, ignoring case.</summary>
    public async Task<IReadOnlyList<FirebirdCategoryPreview>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        (await _state.ReadAsync<FirebirdCategoryPreview>(PreviewEntity, storeId, cancellationToken))
            .OrderBy(item => FirebirdSyncStateStore.CodeOrder(item.Code))
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public Task SaveMappingAsync(string storeId, FirebirdCategoryMapping mapping, CancellationToken cancellationToken = default) =>
        _state.WriteJsonAsync(MappingKey(storeId), mapping, cancellationToken);

    public Task<FirebirdCategoryMapping?> ReadMappingAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadJsonAsync<FirebirdCategoryMapping>(MappingKey(storeId), cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadPrefixAsync(ChecksumKey(storeId, ""), cancellationToken);

    public Task MarkSynchronizedAsync(string storeId, string recordId, string checksum, CancellationToken cancellationToken = default) =>
        _state.WriteAsync(ChecksumKey(storeId, recordId), checksum, cancellationToken);

    public Task ForgetSynchronizedAsync(string storeId, string recordId, CancellationToken cancellationToken = default) =>
        _state.DeleteAsync(ChecksumKey(storeId, recordId), cancellationToken);

    /// <summary>
    /// Searches the rows stored under entity 'categories' for the same normalized code; otherwise
    /// fallback is returned.
    /// </summary>
    public Task<string> ResolveRecordIdAsync(string storeId, string code, string fallback, CancellationToken cancellationToken = default) =>
        _state.ResolveRecordIdAsync("categories", storeId, payload => FirebirdSyncStateStore.SameCode(payload, "code", code), fallback, cancellationToken);

    public Task<IReadOnlyList<(FirebirdCategoryWriteBackItem Item, string Value)>> ReadQueueAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadQueueAsync<FirebirdCategoryWriteBackItem>(QueueKey(storeId, ""), item => item.StoreId == storeId, cancellationToken);

    public Task<bool> AcknowledgeAsync(FirebirdCategoryWriteBackItem item, string storedValue, CancellationToken cancellationToken = default) =>
        _state.DeleteIfAsync(item.QueueKey, storedValue, cancellationToken);

    public static string MappingKey(string storeId) => "firebird:categories:mapping:v2:" + storeId;

    public static string ChecksumKey(string storeId, string recordId) =>
        "firebird:categories:synchronized:v2:" + storeId + ":" + recordId;

    public static string QueueKey(string storeId, string recordId) =>
        "firebird:categories:writeback:v2:" + storeId + ":" + recordId;
}
