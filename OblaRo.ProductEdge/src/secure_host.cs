/*
 * Declares immutable positional records that carry KitchenHub menu and provider data between parts
 * of the program; they hold values only and define no behavior.
 */
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using SQLitePCL;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.DataProtection;
using ExcelDataReader;
using SkiaSharp;
namespace OblaRo.ProductEdge;

/// <summary>
/// Every member is nullable, so a record can be built with any field missing.
/// </summary>
public sealed record KitchenHubMenuProviderEvidence(
    string? ProviderId,
    string? RestaurantId,
    string? Status,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// Photos defaults to null when omitted, so a preview can be constructed without photo states.
/// </summary>
public sealed record KitchenHubMenuPreview(
    Guid PreviewId,
    string SnapshotSha256,
    DateTimeOffset CapturedAt,
    bool CanSubmit,
    KitchenHubMenuCounts Counts,
    IReadOnlyList<KitchenHubMenuCategory> Categories,
    IReadOnlyList<KitchenHubMenuItem> Items,
    IReadOnlyList<MenuIssue> Issues,
    MenuPayload Payload,
    IReadOnlyList<MenuPhotoState>? Photos = null);

/// <summary>
/// ActualOnline and DesiredOnline are nullable booleans, so an unknown state (null) stays distinct
/// from false; the last four members default to null.
/// </summary>
public sealed record KitchenHubProviderView(
    string ProviderId,
    string IntegrationId,
    string ConnectionState,
    bool? ActualOnline,
    bool? DesiredOnline,
    bool Pending,
    bool CanChange,
    DateTimeOffset? ObservedAt,
    string? LastCode,
    string? OfflineReason = null,
    string? StatusSource = null,
    string? OfflineReasonCode = null,
    long? PauseDurationSeconds = null);

public sealed record KitchenHubStoreView(
    string Id,
    string Name,
    string LocationId);
