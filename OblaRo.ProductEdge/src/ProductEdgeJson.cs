using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

/// <summary>
/// The JSON shape of the store host's replies and files: camelCase names, enums as strings.
/// </summary>
public static class ProductEdgeJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}
