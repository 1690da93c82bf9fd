/*
 * Immutable record holding a revision number, entity, action, record and store identifiers, JSON
 * payload and checksum, compared by value.
 */
using System;
using System.Text.Json;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

public sealed record RemoteChange(
    long Revision,
    string Entity,
    string Action,
    string RecordId,
    string StoreId,
    string PayloadJson,
    string Checksum);
