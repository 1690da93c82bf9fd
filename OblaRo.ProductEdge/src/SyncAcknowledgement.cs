/*
 * Immutable record holding an operation identifier, record identifier, sequence and checksum;
 * equality compares all four by value.
 */
using System.Text.Json;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

public sealed record SyncAcknowledgement(
    string OperationId,
    string RecordId,
    long Sequence,
    string Checksum);
