/*
 * Two immutable records: one holds the outcome of a stock adjustment, with its balance before and
 * after, and the other holds a queued write-back entry carrying a serialized payload.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// SyncState defaults to "confirmed" when a caller omits it, and every other field must be
/// supplied.
/// </summary>
public sealed record FirebirdInventoryAdjustmentResult(
    string CommandId,
    long AdjustmentNumber,
    long GroupAdjustment,
    int ItemId,
    string Barcode,
    string Description,
    decimal Quantity,
    string Operation,
    int Account,
    string Reason,
    decimal PreviousBalance,
    decimal NewBalance,
    decimal Cost,
    decimal Price,
    int FirebirdUserId,
    string Action,
    DateTimeOffset AdjustedAtUtc,
    string SyncState = "confirmed");

/// <summary>
/// PayloadJson is held as a raw string, so this record does not check that it is valid JSON.
/// </summary>
public sealed record FirebirdInventoryAdjustmentWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string RecordId,
    string PayloadJson,
    DateTimeOffset QueuedUtc);
