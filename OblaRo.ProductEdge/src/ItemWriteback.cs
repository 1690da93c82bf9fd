/*
 * Defines records for item publication: a catalog snapshot of item count, per-channel presence and
 * enabled values, and a metadata hash; a backup proof comparing restored and rehearsed snapshots;
 * and a channel apply request.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

internal sealed record ItemPublicationCatalogSnapshot(
    long ItemCount,
    bool OnlinePresent,
    bool KitchenHubPresent,
    long? OnlineEnabled,
    long? KitchenHubEnabled,
    string AdjustMetadataHash)
{
    /// <summary>
    /// Ready depends only on both channel entries existing, so null enabled values still count as
    /// ready.
    /// </summary>
    public bool Ready => OnlinePresent && KitchenHubPresent;
}

internal sealed record ItemPublicationBackupProof(
    string OperationId,
    string TargetFingerprint,
    string BackupPath,
    long BackupBytes,
    string BackupSha256,
    string RestoredPath,
    string Verification,
    string Warning,
    ItemPublicationCatalogSnapshot RestoredBefore,
    ItemPublicationCatalogSnapshot Rehearsed,
    DateTimeOffset VerifiedUtc);

/// <summary>
/// Deserialization fails when Enabled is missing, rather than silently defaulting to false.
/// </summary>
public sealed record ItemPublicationApply(
    string OperationId,
    string Channel,
    [property: JsonRequired] bool Enabled);
