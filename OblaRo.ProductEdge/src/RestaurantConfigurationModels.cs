using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;

namespace OblaRo.ProductEdge;

/// <summary>
/// Accepted operation record. Original keeps the write as received, apart from the Revision
/// assigned to it, and LogServerId and LoggedRevision tie the operation to its log entry.
/// </summary>
public sealed record RestaurantConfigurationOperation(int SetupId,string OriginHash,RestaurantConfigurationWrite Original,string Revision,string PublishState,string ErrorCode,long LogServerId,string LoggedRevision,RestaurantBaselineReference Baseline);
/// <summary>
/// Current configuration per SetupId. The payload is held as hex text beside its hash, and
/// OperationId names the operation that produced it.
/// </summary>
/// <summary>
/// One configuration write as the client sent it: the payload travels as hex with its hash, and
/// ExpectedRevision names the revision the client last read.
/// </summary>
public sealed record RestaurantConfigurationWrite(string OperationId,string ExpectedRevision,string PayloadHex,string PayloadHash);
/// <summary>
/// A write whose payload has been decoded and checked, ready to be prepared for storage.
/// </summary>
public sealed record RestaurantDecodedConfiguration(RestaurantConfigurationWrite Original,OblaRo.Core.RestaurantCentralDocument Document);
public sealed record RestaurantConfigurationStored(int SetupId,string Revision,string PayloadHex,string PayloadHash,string OperationId,string LoggedRevision);
/// <summary>
/// An original response not yet published. PayloadHash and OriginHash let a retry be matched
/// against what was first accepted.
/// </summary>
public sealed record RestaurantPendingOriginal(string OperationId,string Revision,string PayloadHash,string State,string ErrorCode,string OriginHash);
/// <summary>
/// PendingOriginal defaults to null, so callers that omit it mean nothing is waiting to be
/// published.
/// </summary>
public sealed record RestaurantConfigurationStorageView(bool SchemaReady,RestaurantConfigurationStored Current,RestaurantBaselineSummary[] Baselines,RestaurantStationConfigurationStatus[] Stations,RestaurantPendingOriginal? PendingOriginal = null);
