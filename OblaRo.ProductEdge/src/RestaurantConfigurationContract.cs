using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.ProductEdge;

/// <summary>
/// The code doubles as the exception message; Status carries the HTTP status the routes answer
/// with.
/// </summary>
public sealed class RestaurantConfigurationException(string code, int status) : Exception(code)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}

/// <summary>
/// Edge-side checks of restaurant configuration writes over the shared OblaRo.Core contract: a
/// write is accepted only when its bytes, hash and document identity all match the store.
/// </summary>
public static class RestaurantConfigurationContract
{
    public static readonly JsonSerializerOptions Json = RestaurantCentralConfiguration.JsonOptions();
    public static bool Uuid(string? value) => RestaurantCentralConfiguration.GuidId(value);
    public static T ReadExact<T>(byte[] bytes, int maximumBytes) => RestaurantCentralConfiguration.ReadExact<T>(bytes, maximumBytes);
    /// <summary>
    /// An empty ExpectedRevision marks a first floor; any other must be a UUID.
    /// </summary>
    public static RestaurantDecodedConfiguration Decode(RestaurantConfigurationWrite write, string org, string store)
    {
        if (write is null || !Uuid(write.OperationId) || write.ExpectedRevision is null || (write.ExpectedRevision.Length > 0 && !Uuid(write.ExpectedRevision)))
            throw new RestaurantConfigurationException("invalid_restaurant_configuration", 400);
        RestaurantCentralDocument document;
        try { document = ReadExact<RestaurantCentralDocument>(RestaurantCentralConfiguration.Decode(write.PayloadHex, write.PayloadHash), RestaurantCentralConfiguration.MaximumBytes); }
        catch (Exception error) when (error is InvalidDataException or JsonException) { throw new RestaurantConfigurationException("invalid_restaurant_configuration", 400); }
        Validate(document, org, store);
        return new(write, document);
    }
    public static void Validate(RestaurantCentralDocument document, string org, string store)
    {
        try { RestaurantCentralConfiguration.Validate(document); }
        catch (InvalidDataException) { throw new RestaurantConfigurationException("invalid_restaurant_configuration", 400); }
        if (document.OrganizationId != org || document.StoreId != store) throw new RestaurantConfigurationException("restaurant_scope_mismatch", 409);
    }
    /// <summary>
    /// Areas and tables are removed only by their Deleted flag, so every identity of the prior
    /// document must still be present in the next one.
    /// </summary>
    public static void ValidateTransition(RestaurantCentralDocument priorDocument, RestaurantCentralDocument document)
    {
        if (!priorDocument.Areas.All(a => document.Areas.Any(n => n.Id == a.Id)) || !priorDocument.Tables.All(t => document.Tables.Any(n => n.Id == t.Id)))
            throw new RestaurantConfigurationException("restaurant_identity_removed", 409);
    }
    /// <summary>
    /// Compares content only: the revision is left out of the functional hash.
    /// </summary>
    public static bool SemanticallyEqual(RestaurantCentralDocument priorDocument, RestaurantCentralDocument document) =>
        RestaurantCentralConfiguration.FunctionalHash(priorDocument) == RestaurantCentralConfiguration.FunctionalHash(document);
}
