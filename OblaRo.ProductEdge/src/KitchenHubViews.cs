/*
 * Declares the data shapes for KitchenHub integration: immutable view records describing the store
 * connection and its jobs, a link policy listing allowed redirect origins and connect hosts, and
 * an exception pairing an integer status with a code string. The types hold no behavior beyond
 * construction.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using OblaRo.ProductEdge;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using SkiaSharp;

namespace OblaRo.ProductEdge;

    /// <summary>
    /// Trailing optional members default to null, so a job without a connect link, snapshot hash or
    /// menu details can omit them.
    /// </summary>
    public sealed record KitchenHubJobView(
      Guid OperationId, string Kind, string ProviderId, string State,
      string Code, DateTimeOffset At, DateTimeOffset UpdatedAt,
      string? ConnectUrl = null, string? SnapshotSha256 = null,
      IReadOnlyList<KitchenHubMenuProviderEvidence>? ProviderEvidence = null,
      string? MenuMode = null, long? ExpectedRevision = null);

    /// <summary>
    /// StationId and PriceLevel default to 1 when a caller leaves them out.
    /// </summary>
    public sealed record KitchenHubView(
      long Revision, bool Configured, string StoreId, string LocationId, string StoreName,
      string CredentialState, DateTimeOffset? ObservedAt,
      IReadOnlyList<KitchenHubProviderView> Providers,
      IReadOnlyList<KitchenHubJobView> Jobs, string LastCode,
      int StationId = 1, int PriceLevel = 1);

    public sealed record KitchenHubLinkPolicy(
      IReadOnlyList<string> RedirectOrigins, IReadOnlyList<string> ConnectHosts)
    {
        /// <summary>
        /// The default allows no redirect origins and exactly two connect hosts.
        /// </summary>
        public static KitchenHubLinkPolicy Default { get; } = new(Array.Empty<string>(),
        [
            "manager.kitchenhub.app",
            "api.kitchenhub.app",
        ]);
    }

    /// <summary>
    /// The code doubles as the exception message, and deriving from InvalidOperationException means
    /// handlers for that base type also catch it.
    /// </summary>
    public sealed class KitchenHubException(int status, string code)
      : InvalidOperationException(code)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }
