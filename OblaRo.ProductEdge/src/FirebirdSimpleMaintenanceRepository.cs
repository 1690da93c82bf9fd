using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the simple Firebird maintenances (tare weights, container deposits): cached
/// previews, mapping, synchronized checksums and the write-back queue, each kept per entity and
/// stored like FirebirdGroupRepository's.
/// </summary>
public sealed class FirebirdSimpleMaintenanceRepository(IOptions<EdgeOptions> options)
{
    private readonly FirebirdSyncStateStore _state = new(options);

    public async Task<IReadOnlyList<FirebirdSimpleMaintenancePreview>> ReplaceAsync(
        string entity,
        string storeId,
        IReadOnlyList<FirebirdSimpleMaintenancePreview> records,
        CancellationToken cancellationToken = default)
    {
        await _state.ReplaceAsync(PreviewEntity(entity), storeId, records, record => record.Id, cancellationToken);
        return await ReadAsync(entity, storeId, cancellationToken);
    }

    /// <summary>Numeric codes sort numerically and come before other codes; ties go by name, ignoring case.</summary>
    public async Task<IReadOnlyList<FirebirdSimpleMaintenancePreview>> ReadAsync(
        string entity,
        string storeId,
        CancellationToken cancellationToken = default) =>
        (await _state.ReadAsync<FirebirdSimpleMaintenancePreview>(PreviewEntity(entity), storeId, cancellationToken))
            .OrderBy(item => FirebirdSyncStateStore.CodeOrder(item.Code))
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public Task SaveMappingAsync(string entity, string storeId, FirebirdSimpleMaintenanceMapping mapping, CancellationToken cancellationToken = default) =>
        _state.WriteJsonAsync(MappingKey(entity, storeId), mapping, cancellationToken);

    public Task<FirebirdSimpleMaintenanceMapping?> ReadMappingAsync(string entity, string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadJsonAsync<FirebirdSimpleMaintenanceMapping>(MappingKey(entity, storeId), cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(string entity, string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadPrefixAsync(ChecksumKey(entity, storeId, ""), cancellationToken);

    public Task MarkSynchronizedAsync(string entity, string storeId, string recordId, string checksum, CancellationToken cancellationToken = default) =>
        _state.WriteAsync(ChecksumKey(entity, storeId, recordId), checksum, cancellationToken);

    public Task ForgetSynchronizedAsync(string entity, string storeId, string recordId, CancellationToken cancellationToken = default) =>
        _state.DeleteAsync(ChecksumKey(entity, storeId, recordId), cancellationToken);

    /// <summary>
    /// Searches the rows stored under the entity for the same normalized code; otherwise fallback
    /// is returned.
    /// </summary>
    public Task<string> ResolveRecordIdAsync(string entity, string storeId, string code, string fallback, CancellationToken cancellationToken = default) =>
        _state.ResolveRecordIdAsync(entity, storeId, payload => FirebirdSyncStateStore.SameCode(payload, "code", code), fallback, cancellationToken);

    public Task<IReadOnlyList<(FirebirdSimpleMaintenanceWriteBackItem Item, string Value)>> ReadQueueAsync(string entity, string storeId, CancellationToken cancellationToken = default) =>
        _state.ReadQueueAsync<FirebirdSimpleMaintenanceWriteBackItem>(
            QueueKey(entity, storeId, ""),
            item => item.StoreId == storeId && item.Entity == entity,
            cancellationToken);

    public Task<bool> AcknowledgeAsync(FirebirdSimpleMaintenanceWriteBackItem item, string storedValue, CancellationToken cancellationToken = default) =>
        _state.DeleteIfAsync(item.QueueKey, storedValue, cancellationToken);

    public static string PreviewEntity(string entity) => "firebird_" + entity + "_preview_v1";

    public static string MappingKey(string entity, string storeId) => "firebird:" + entity + ":mapping:v1:" + storeId;

    public static string ChecksumKey(string entity, string storeId, string recordId) =>
        "firebird:" + entity + ":synchronized:v1:" + storeId + ":" + recordId;

    public static string QueueKey(string entity, string storeId, string recordId) =>
        "firebird:" + entity + ":writeback:v1:" + storeId + ":" + recordId;
}
