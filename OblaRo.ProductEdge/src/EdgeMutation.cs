/*
 * Positional record of six strings (entity, action, record id, store id, payload text and
 * checksum) with value-based equality.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record EdgeMutation(string Entity, string Action, string RecordId, string StoreId, string PayloadJson, string Checksum);
