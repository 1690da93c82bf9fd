using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird MIXMATCH sync: cached previews, mapping, synchronized checksums and
/// the write-back queue, stored like FirebirdGroupRepository's.
/// </summary>
public sealed class FirebirdMixMatchRepository(IOptions<EdgeOptions> options)
{
    private const string PreviewEntity = "firebird_mix_matches_preview_v1";
    private readonly FirebirdSyncStateStore _state = new(options);

    public async Task<IReadOnlyList<FirebirdMixMatchPreview>> ReplaceAsync(
        string storeId,
        IReadOnlyList<FirebirdMixMatchPreview> records,
        CancellationToken cancellationToken = default)
    {
        await _state.ReplaceAsync(PreviewEntity, storeId, records, record => record.Id, cancellationToken);
        return await ReadAsync(storeId, cancellationToken);
    }

    /// <summary>Numeric codes sort numerically and come before other codes; ties go by description, ignoring case.</summary>
    public async Task<IReadOnlyList<FirebirdMixMatchPreview>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        (await _state.ReadAsync<FirebirdMixMatchPreview>(PreviewEntity, storeId, cancellationToken))
            .OrderBy(item => FirebirdSyncStateStore.CodeOrder(item.Code))
            .ThenBy(item => item.Description, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public Task SaveMappingAsync(string storeId, FirebirdMixMatchMapping mapping, CancellationToken cancellationToken = default) =>
        _state.WriteJsonAsync(MappingKey(storeId), mapping, cancellationToken);

    public Task<FirebirdMixMatchMapping?> ReadMappingAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadJsonAsync<FirebirdMixMatchMapping>(MappingKey(storeId), cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadPrefixAsync(ChecksumKey(storeId, ""), cancellationToken);

    public Task MarkSynchronizedAsync(string storeId, string recordId, string checksum, CancellationToken cancellationToken = default) =>
        _state.WriteAsync(ChecksumKey(storeId, recordId), checksum, cancellationToken);

    public Task ForgetSynchronizedAsync(string storeId, string recordId, CancellationToken cancellationToken = default) =>
        _state.DeleteAsync(ChecksumKey(storeId, recordId), cancellationToken);

    /// <summary>
    /// Searches the rows stored under entity 'mix_matches' for the same normalized code; otherwise
    /// fallback is returned.
    /// </summary>
    public Task<string> ResolveRecordIdAsync(string storeId, string code, string fallback, CancellationToken cancellationToken = default) =>
        _state.ResolveRecordIdAsync("mix_matches", storeId, payload => FirebirdSyncStateStore.SameCode(payload, "code", code), fallback, cancellationToken);

    public Task<IReadOnlyList<(FirebirdMixMatchWriteBackItem Item, string Value)>> ReadQueueAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadQueueAsync<FirebirdMixMatchWriteBackItem>(QueueKey(storeId, ""), item => item.StoreId == storeId, cancellationToken);

    public Task<bool> AcknowledgeAsync(FirebirdMixMatchWriteBackItem item, string storedValue, CancellationToken cancellationToken = default) =>
        _state.DeleteIfAsync(item.QueueKey, storedValue, cancellationToken);

    public static string MappingKey(string storeId) => "firebird:mix_matches:mapping:v1:" + storeId;

    public static string ChecksumKey(string storeId, string recordId) =>
        "firebird:mix_matches:synchronized:v1:" + storeId + ":" + recordId;

    public static string QueueKey(string storeId, string recordId) =>
        "firebird:mix_matches:writeback:v1:" + storeId + ":" + recordId;
}
