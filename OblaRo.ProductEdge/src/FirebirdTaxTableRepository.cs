using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird TAXTABLE sync: cached previews, mapping, synchronized checksums and
/// the write-back queue, stored like FirebirdGroupRepository's.
/// </summary>
public sealed class FirebirdTaxTableRepository(IOptions<EdgeOptions> options)
{
    private const string PreviewEntity = "firebird_tax_rates_preview_v2";
    private readonly FirebirdSyncStateStore _state = new(options);

    public async Task<IReadOnlyList<FirebirdTaxTablePreview>> ReplaceAsync(
        string storeId,
        IReadOnlyList<FirebirdTaxTablePreview> records,
        CancellationToken cancellationToken = default)
    {
        await _state.ReplaceAsync(PreviewEntity, storeId, records, record => record.Id, cancellationToken);
        return await ReadAsync(storeId, cancellationToken);
    }

    /// <summary>Numeric codes sort numerically and come before other codes.</summary>
    private async Task<IReadOnlyList<FirebirdTaxTablePreview>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        (await _state.ReadAsync<FirebirdTaxTablePreview>(PreviewEntity, storeId, cancellationToken))
            .OrderBy(item => FirebirdSyncStateStore.CodeOrder(item.Code))
            .ToArray();

    public Task SaveMappingAsync(string storeId, FirebirdTaxTableMapping mapping, CancellationToken cancellationToken = default) =>
        _state.WriteJsonAsync(MappingKey(storeId), mapping, cancellationToken);

    public Task<FirebirdTaxTableMapping?> ReadMappingAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadJsonAsync<FirebirdTaxTableMapping>(MappingKey(storeId), cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadPrefixAsync(ChecksumKey(storeId, ""), cancellationToken);

    public Task MarkSynchronizedAsync(string storeId, string recordId, string checksum, CancellationToken cancellationToken = default) =>
        _state.WriteAsync(ChecksumKey(storeId, recordId), checksum, cancellationToken);

    /// <summary>
    /// Searches the rows stored under entity 'tax_rates' for the same normalized code; otherwise
    /// fallback is returned.
    /// </summary>
    public Task<string> ResolveRecordIdAsync(string storeId, string code, string fallback, CancellationToken cancellationToken = default) =>
        _state.ResolveRecordIdAsync("tax_rates", storeId, payload => FirebirdSyncStateStore.SameCode(payload, "code", code), fallback, cancellationToken);

    public Task<IReadOnlyList<(FirebirdTaxTableWriteBackItem Item, string PayloadJson)>> ReadQueueAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadQueueAsync<FirebirdTaxTableWriteBackItem>(QueueKey(storeId, ""), item => item.StoreId == storeId, cancellationToken);

    public Task<bool> AcknowledgeAsync(FirebirdTaxTableWriteBackItem item, string storedValue, CancellationToken cancellationToken = default) =>
        _state.DeleteIfAsync(item.QueueKey, storedValue, cancellationToken);

    public static string MappingKey(string storeId) => "firebird:tax_rates:mapping:v2:" + storeId;

    public static string ChecksumKey(string storeId, string recordId) =>
        "firebird:tax_rates:synchronized:v2:" + storeId + ":" + recordId;

    public static string QueueKey(string storeId, string recordId) =>
        "firebird:tax_rates:writeback:v2:" + storeId + ":" + recordId;
}
