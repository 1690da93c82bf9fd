/*
 * Binds the generic catalog-state store to Mix & Match previews, mappings and write-back items by
 * giving it this entity name, version and selectors for record id, code, description, store and
 * queue key, and adds the key builders the sync uses.
 */
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird MIXMATCH sync, kept by FirebirdCatalogStateRepository.
/// </summary>
public sealed class FirebirdMixMatchRepository(IOptions<EdgeOptions> options)
    : FirebirdCatalogStateRepository<FirebirdMixMatchPreview, FirebirdMixMatchMapping, FirebirdMixMatchWriteBackItem>(options, Entity, Version,
        record => record.Id, record => record.Code, record => record.Description, item => item.StoreId, item => item.QueueKey)
{
    /// <summary>
    /// All three key builders pass this entity and version to Key, together with a kind and a store
    /// or store:record suffix.
    /// </summary>
    private const string Entity = "mix_matches", Version = "v1";

    public static string MappingKey(string storeId) => Key(Entity, "mapping", Version, storeId);

    public static string ChecksumKey(string storeId, string recordId) => Key(Entity, "synchronized", Version, storeId + ":" + recordId);

    public static string QueueKey(string storeId, string recordId) => Key(Entity, "writeback", Version, storeId + ":" + recordId);
}
