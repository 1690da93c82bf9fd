using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using SkiaSharp;

namespace OblaRo.ProductEdge;

/// <summary>Stable identity requested by the spreadsheet workflow.</summary>
public sealed record ImportTarget(string Code, string Name, string Department = "", JsonObject? Defaults = null);

/// <summary>Exact local state for a code selected by the source spreadsheet.</summary>
public sealed record ImportExisting(string RecordId, JsonObject Payload, string Checksum, bool Archived = false,
    bool IdentityConflict = false, bool PendingWrite = false);
