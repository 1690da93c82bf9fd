/*
 * Declares records for a column's name, type and size, a loaded value set with checksum, and a
 * save request.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record FirebirdStoreSetupColumn(string Name, Type? DataType, int Size);

public sealed record FirebirdStoreSetupDocument(
    IReadOnlyDictionary<string, object?> Values,
    string Checksum,
    bool Exists);

/// <summary>
/// Values stay raw JSON; ExpectedChecksum defaults to null.
/// </summary>
public sealed record FirebirdStoreSetupSaveRequest(
    IReadOnlyDictionary<string, JsonElement> Values,
    string? ExpectedChecksum = null);
