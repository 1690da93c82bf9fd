using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird SELECTION sync, kept by FirebirdCatalogStateRepository.
/// </summary>
public sealed class FirebirdDivisionRepository(IOptions<EdgeOptions> options)
    : FirebirdCatalogStateRepository<FirebirdDivisionPreview, FirebirdDivisionMapping, FirebirdDivisionWriteBackItem>(options, Entity, Version,
        record => record.Id, record => record.Code, record => record.Name, item => item.StoreId, item => item.QueueKey)
{
    private const string Entity = "divisions", Version = "v2";

    public static string MappingKey(string storeId) => Key(Entity, "mapping", Version, storeId);

    public static string ChecksumKey(string storeId, string recordId) => Key(Entity, "synchronized", Version, storeId + ":" + recordId);

    public static string QueueKey(string storeId, string recordId) => Key(Entity, "writeback", Version, storeId + ":" + recordId);
}
