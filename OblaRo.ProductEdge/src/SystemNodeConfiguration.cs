/*
 * Immutable per-node settings: identity, role, discovery switch and port, owning organization and
 * store, and last-update time.
 */
using System;

namespace OblaRo.ProductEdge;

public sealed record SystemNodeConfiguration(
    string NodeId,
    string WorkstationName,
    string Role,
    bool DiscoveryEnabled,
    int DiscoveryPort,
    string OrganizationId,
    string StoreId,
    string StoreName,
    string StoreCode,
    DateTimeOffset UpdatedUtc,
    string? LegacyDatabasePath = null);
