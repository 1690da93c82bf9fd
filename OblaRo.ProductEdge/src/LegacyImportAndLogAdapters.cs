/*
 * Two immutable records carry legacy log-server data: a raw XML entry labelled with source and
 * operation, and a keyed mutation request with optional row-reading flags and fields.
 */
namespace OblaRo.ProductEdge;

internal sealed record LegacyLogServerEntry(string Source, string Operation, string Xml);

internal sealed record LegacyLogServerMutation(
    string Source,
    string Operation,
    IReadOnlyList<LegacyLogServerKey> Keys,
    bool ReadRows,
    bool ReadAll = false,
    IReadOnlyList<KeyValuePair<string, object?>>? Fields = null);
