using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Local state of the Firebird VENDOR sync, kept by FirebirdCatalogStateRepository.
/// </summary>
public sealed class FirebirdVendorRepository(IOptions<EdgeOptions> options)
    : FirebirdCatalogStateRepository<FirebirdVendorPreview, FirebirdVendorMapping, FirebirdVendorWriteBackItem>(options, Entity, Version,
        record => record.Id, record => record.Code, record => record.Name, item => item.StoreId, item => item.QueueKey)
{
    private const string Entity = "vendors", Version = "v2";

    public static string MappingKey(string storeId) => Key(Entity, "mapping", Version, storeId);

    public static string ChecksumKey(string storeId, string recordId) => Key(Entity, "synchronized", Version, storeId + ":" + recordId);

    public static string QueueKey(string storeId, string recordId) => Key(Entity, "writeback", Version, storeId + ":" + recordId);
}
