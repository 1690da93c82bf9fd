/*
 * Records describing the outcome of an NMI schema operation, along with per-column metadata and
 * value hashes.
 */
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record NmiSchemaResult(bool Ready, string OperationId, string[] AddedColumns);

internal sealed record NmiColumnSnapshot(string Name, string MetadataHash, string ValuesHash);
