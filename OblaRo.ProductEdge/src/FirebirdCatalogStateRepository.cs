using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of one Firebird catalog sync (categories, divisions, mix-matches, sections,
/// vendors): cached previews, mapping, synchronized checksums and the write-back queue, stored like
/// FirebirdGroupRepository's under keys "firebird:{entity}:{part}:{version}:{store}".
/// </summary>
public abstract class FirebirdCatalogStateRepository<TPreview, TMapping, TItem>(
    IOptions<EdgeOptions> options,
    string entity,
    string version,
    Func<TPreview, string> idOf,
    Func<TPreview, string> codeOf,
    Func<TPreview, string> nameOf,
    Func<TItem, string> storeOf,
    Func<TItem, string> queueKeyOf)
    where TMapping : class
{
    private readonly string _previewEntity = "firebird_" + entity + "_preview_" + version;
    private readonly FirebirdSyncStateStore _state = new(options);

    public async Task<IReadOnlyList<TPreview>> ReplaceAsync(
        string storeId,
        IReadOnlyList<TPreview> records,
        CancellationToken cancellationToken = default)
    {
        await _state.ReplaceAsync(_previewEntity, storeId, records, idOf, cancellationToken);
        return await ReadAsync(storeId, cancellationToken);
    }

    /// <summary>Numeric codes sort numerically and come before other codes; ties go by name, ignoring case.</summary>
    public async Task<IReadOnlyList<TPreview>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        (await _state.ReadAsync<TPreview>(_previewEntity, storeId, cancellationToken))
            .OrderBy(item => FirebirdSyncStateStore.CodeOrder(codeOf(item)))
            .ThenBy(nameOf, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public Task SaveMappingAsync(string storeId, TMapping mapping, CancellationToken cancellationToken = default) =>
        _state.WriteJsonAsync(Key(entity, "mapping", version, storeId), mapping, cancellationToken);

    public Task<TMapping?> ReadMappingAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadJsonAsync<TMapping>(Key(entity, "mapping", version, storeId), cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadPrefixAsync(Key(entity, "synchronized", version, storeId + ":"), cancellationToken);

    public Task MarkSynchronizedAsync(string storeId, string recordId, string checksum, CancellationToken cancellationToken = default) =>
        _state.WriteAsync(Key(entity, "synchronized", version, storeId + ":" + recordId), checksum, cancellationToken);

    public Task ForgetSynchronizedAsync(string storeId, string recordId, CancellationToken cancellationToken = default) =>
        _state.DeleteAsync(Key(entity, "synchronized", version, storeId + ":" + recordId), cancellationToken);

    /// <summary>
    /// Searches the rows stored under the sync's entity for the same normalized code; otherwise
    /// fallback is returned.
    /// </summary>
    public Task<string> ResolveRecordIdAsync(string storeId, string code, string fallback, CancellationToken cancellationToken = default) =>
        _state.ResolveRecordIdAsync(entity, storeId, payload => FirebirdSyncStateStore.SameCode(payload, "code", code), fallback, cancellationToken);

    public Task<IReadOnlyList<(TItem Item, string Value)>> ReadQueueAsync(string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadQueueAsync<TItem>(Key(entity, "writeback", version, storeId + ":"), item => storeOf(item) == storeId, cancellationToken);

    public Task<bool> AcknowledgeAsync(TItem item, string storedValue, CancellationToken cancellationToken = default) =>
        _state.DeleteIfAsync(queueKeyOf(item), storedValue, cancellationToken);

    protected static string Key(string entity, string part, string version, string rest) =>
        "firebird:" + entity + ":" + part + ":" + version + ":" + rest;
}
