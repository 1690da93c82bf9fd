/*
 * Immutable positional record grouping string identifiers, a JSON payload with its checksum, a
 * sequence number and an attempt count; the four trailing members default to null when omitted.
 */
using System;
using System.Text.Json;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

public sealed record OutboxItem(
    string Id,
    string Entity,
    string Action,
    string RecordId,
    string PayloadJson,
    string Checksum,
    long Sequence,
    int Attempts,
    int? SchemaVersion = null,
    long? RecordVersion = null,
    DateTimeOffset? SourceUpdatedUtc = null,
    string? CloudMessageId = null);
