using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird VENDOR sync: cached previews, mapping, synchronized checksums and
/// the write-back queue, stored like FirebirdGroupRepository's.
/// </summary>
public sealed class FirebirdVendorRepository(IOptions<EdgeOptions> options)
{
    private const string PreviewEntity = "firebird_vendors_preview_v2";
    private readonly FirebirdSyncStateStore _state = new(options);

    public async Task<IReadOnlyList<FirebirdVendorPreview>> ReplaceAsync(
        string storeId,
        IReadOnlyList<FirebirdVendorPreview> records,
        CancellationToken cancellationToken = default)
    {
        await _state.ReplaceAsync(PreviewEntity, storeId, records, record => record.Id, cancellationToken);
        return await ReadAsync(storeId, cancellationToken);
    }

    /// <summary>Numeric codes sort numerically and come before other codes; ties go by name, ignoring case.</summary>
    public async Task<IReadOnlyList<FirebirdVendorPreview>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        (await _state.ReadAsync<FirebirdVendorPreview>(PreviewEntity, storeId, cancellationToken))
            .OrderBy(item => FirebirdSyncStateStore.CodeOrder(item.Code))
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public Task SaveMappingAsync(string storeId, FirebirdVendorMapping mapping, CancellationToken cancellationToken = default) =>
        _state.WriteJsonAsync(MappingKey(storeId), mapping, cancellationToken);

    public Task<FirebirdVendorMapping?> ReadMappingAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadJsonAsync<FirebirdVendorMapping>(MappingKey(storeId), cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadPrefixAsync(ChecksumKey(storeId, ""), cancellationToken);

    public Task MarkSynchronizedAsync(string storeId, string recordId, string checksum, CancellationToken cancellationToken = default) =>
        _state.WriteAsync(ChecksumKey(storeId, recordId), checksum, cancellationToken);

    public Task ForgetSynchronizedAsync(string storeId, string recordId, CancellationToken cancellationToken = default) =>
        _state.DeleteAsync(ChecksumKey(storeId, recordId), cancellationToken);

    /// <summary>
    /// Searches the rows stored under entity 'vendors' for the same normalized code; otherwise
    /// fallback is returned.
    /// </summary>
    public Task<string> ResolveRecordIdAsync(string storeId, string code, string fallback, CancellationToken cancellationToken = default) =>
        _state.ResolveRecordIdAsync("vendors", storeId, payload => FirebirdSyncStateStore.SameCode(payload, "code", code), fallback, cancellationToken);

    public Task<IReadOnlyList<(FirebirdVendorWriteBackItem Item, string Value)>> ReadQueueAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadQueueAsync<FirebirdVendorWriteBackItem>(QueueKey(storeId, ""), item => item.StoreId == storeId, cancellationToken);

    public Task<bool> AcknowledgeAsync(FirebirdVendorWriteBackItem item, string storedValue, CancellationToken cancellationToken = default) =>
        _state.DeleteIfAsync(item.QueueKey, storedValue, cancellationToken);

    public static string MappingKey(string storeId) => "firebird:vendors:mapping:v2:" + storeId;

    public static string ChecksumKey(string storeId, string recordId) =>
        "firebird:vendors:synchronized:v2:" + storeId + ":" + recordId;

    public static string QueueKey(string storeId, string recordId) =>
        "firebird:vendors:writeback:v2:" + storeId + ":" + recordId;
}
