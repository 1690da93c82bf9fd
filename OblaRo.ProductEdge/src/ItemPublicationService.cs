/*
 * Defines the records for reading and writing an item's per-channel publication flags and photo
 * links, plus an exception that carries an error code, an HTTP status and optionally the item's
 * current state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

public sealed record ItemPublicationState(
    int ItemId,
    bool OnlineStore,
    bool KitchenHub,
    bool SchemaAvailable,
    string Revision);

public sealed record ItemPublicationWrite(
    string OperationId,
    string Channel,
    [property: JsonRequired] bool Enabled,
    string? ExpectedRevision);

public sealed record ItemPublicationResult(
    string OperationId,
    ItemPublicationState State,
    bool Replayed);

public sealed record ItemPhotoLinks(
    int ItemId,
    string? ImageUrl,
    string? ItemsUrl,
    bool ImageUrlAvailable,
    bool ItemsUrlAvailable);

/// <summary>
/// The code doubles as the exception message, and the status falls back to 503 when none is given.
/// </summary>
public sealed class ItemPublicationException(
    string code,
    int status = StatusCodes.Status503ServiceUnavailable,
    ItemPublicationState? current = null,
    Exception? inner = null) : Exception(code, inner)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public ItemPublicationState? Current { get; } = current;
}
