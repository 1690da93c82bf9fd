/*
 * Immutable record pairing a message identifier and schema version with an expected record
 * version, JSON payload, checksum and request time; every member is required.
 */
using System;
using System.Text.Json;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

public sealed record RemoteReplicaCommand(
    string MessageId,
    string Entity,
    string Action,
    string RecordId,
    string StoreId,
    int SchemaVersion,
    long ExpectedRecordVersion,
    string PayloadJson,
    string Checksum,
    DateTimeOffset RequestedUtc);
