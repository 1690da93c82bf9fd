using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

// ── Serial number contracts ────────────────────────────────────────────────

public sealed record SerialRegistration(
    [property: JsonPropertyName("product_barcode")] string ProductBarcode,
    [property: JsonPropertyName("product_name")]    string ProductName,
    [property: JsonPropertyName("branch_id")]       int BranchId,
    [property: JsonPropertyName("source_invoice")]  string? SourceInvoice,
    [property: JsonPropertyName("serial_numbers")]  IReadOnlyList<string> SerialNumbers);

/// <summary>
/// Every customer field is nullable; only the sale invoice and the serial list must be present for
/// a sale to be marked.
/// </summary>
public sealed record SerialMarkSold(
    [property: JsonPropertyName("sale_invoice")]           string SaleInvoice,
    [property: JsonPropertyName("marked_by")]             string? MarkedBy,
    [property: JsonPropertyName("customer_name")]         string? CustomerName,
    [property: JsonPropertyName("customer_cr")]           string? CustomerCr,
    [property: JsonPropertyName("customer_phone")]        string? CustomerPhone,
    [property: JsonPropertyName("customer_vat")]          string? CustomerVat,
    [property: JsonPropertyName("serial_numbers")]        IReadOnlyList<string> SerialNumbers);

/// <summary>
/// A sold serial whose customer information has not yet been captured
/// (no marked sale invoice). Drives the "missing customer data" queue
/// on the PC.
/// </summary>
public sealed record PendingSoldSerial
{
    /// <summary>
    /// Non-nullable strings start as empty strings so consumers of the pending queue never see null
    /// for the barcode or serial, even when a source omits them.
    /// </summary>
    public long HistoryId { get; init; }
    public string ProductBarcode { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public int BranchId { get; init; }
    public string? SourceInvoice { get; init; }
    public string? ProductName { get; init; }
}

/// <summary>
/// Details of an ambiguous (duplicate) serial and its sale history, returned so the
/// PC cashier UI can present the 409-Conflict disambiguation modal.
/// </summary>
public sealed record SerialDisambiguationInfo(
    string Barcode,
    string? ProductName,
    int? BranchId,
    string? BranchName,
    int DuplicateCount,
    IReadOnlyList<object>? History);

/// <summary>
/// FetchedAt is optional with a null default, so a batch can be built from just the replies list.
/// </summary>
public sealed record PlatformReplyBatch<TReply>(
    [property: JsonPropertyName("replies")] IReadOnlyList<TReply> Replies,
    [property: JsonPropertyName("fetched_at")] string? FetchedAt = null);

public sealed record PlatformOrderStatusReply
{
    /// <summary>
    /// Unlike the serial contracts, these reply records carry no JsonPropertyName attributes, so
    /// their JSON names come from the serializer options in use rather than from fixed snake_case
    /// names.
    /// </summary>
    public Guid OrderId { get; init; }
    public string? ExternalOrderCode { get; init; }
    public string? Status { get; init; }
    public string? OperationalStatus { get; init; }
    public string? PreparationStatus { get; init; }
    public DateTimeOffset? ReadyAt { get; init; }
    public string? PreparedBy { get; init; }
    public string? HandoverLabelNumber { get; init; }
    public string? Notes { get; init; }
    public string? SettlementStatus { get; init; }
    public decimal? ExpectedSettlementAmount { get; init; }
    public decimal? ReceivedSettlementAmount { get; init; }
    /// <summary>
    /// SourceUpdatedAt is kept as a string and defaults to empty instead of null, so a reply that
    /// omits it still deserializes and the value is never parsed into a date here.
    /// </summary>
    public string SourceUpdatedAt { get; init; } = "";
}

public sealed record PlatformSettlementReply
{
    public Guid SettlementId { get; init; }
    public Guid? OrderId { get; init; }
    public string? ExpectedStatus { get; init; }
    public string? ReceivedStatus { get; init; }
    public decimal? ExpectedAmount { get; init; }
    public decimal? ReceivedAmount { get; init; }
    public string? Currency { get; init; }
    public string? CollectedBy { get; init; }
    public DateTimeOffset? SettledAt { get; init; }
    public string? Reference { get; init; }
    public string? Notes { get; init; }
    public string SourceUpdatedAt { get; init; } = "";
}

public sealed record PlatformClosingReply
{
    public Guid ClosingId { get; init; }
    public string? BusinessDate { get; init; }
    public string? Platform { get; init; }
    public int? BranchId { get; init; }
    public string Status { get; init; } = "";
    /// <summary>
    /// ExpectedAmount and ReceivedAmount are non-nullable here, unlike the order and settlement
    /// replies, so an omitted amount reads as zero rather than as unknown.
    /// </summary>
    public decimal ExpectedAmount { get; init; }
    public decimal ReceivedAmount { get; init; }
    public string? ReceivedBy { get; init; }
    public DateTimeOffset? ReceivedAt { get; init; }
    public string? Notes { get; init; }
    public string SourceUpdatedAt { get; init; } = "";
}

/// <summary>
/// POST /api/sync/store/{branchId}/replies — PC sends business-state replies to cloud.
/// </summary>
public sealed record StoreSyncPcReplies(
    IReadOnlyList<ReconciliationReply> Resolutions);

public sealed record ReconciliationReply
{
    /// <summary>
    /// Identifiers are strings defaulting to empty, so BranchId stays a string here even though
    /// other contracts use an int branch id.
    /// </summary>
    public string CaseId { get; init; } = "";
    public string StoreId { get; init; } = "";
    public string BranchId { get; init; } = "";
    public string Id { get; init; } = "";
    public string LocalOrderId { get; init; } = "";
    public string ResolutionType { get; init; } = "";
    public string? Result { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// IdempotencyKey is required by shape but defaults to empty, so an omitted key is not
    /// distinguishable from an explicitly empty one.
    /// </summary>
    public string IdempotencyKey { get; init; } = "";
    public string ResolvedAt { get; init; } = "";
}

// ── Store-scoped sync contracts ────────────────────────────────────────────

#if DUPLICATE_STORE_SYNC_NODE // Out of the build: ReplicaContracts.cs holds the fuller StoreSyncNode.
/// <summary>Represents a known node (PC or APP) authorized for a store's sync.</summary>
public sealed record StoreSyncNode(
    [property: JsonPropertyName("node_id")] string NodeId,
    [property: JsonPropertyName("store_id")] string StoreId,
    [property: JsonPropertyName("node_kind")] string NodeKind,
    [property: JsonPropertyName("node_key")] string NodeKey,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("pos_number")] int? PosNumber,
    [property: JsonPropertyName("is_active")] bool IsActive,
    [property: JsonPropertyName("metadata_json")] string MetadataJson);
#endif

/// <summary>
/// Write shape for a node with no JSON names; the defaults make a new node active, without a POS
/// number, and with an empty JSON object as metadata.
/// </summary>
public sealed record StoreSyncNodeWrite(
    string NodeId,
    string StoreId,
    string NodeKind,
    string NodeKey,
    string DisplayName,
    int? PosNumber = null,
    bool IsActive = true,
    string MetadataJson = "{}");

/// <summary>Represents a relay message routed between a store's PC and APP nodes.</summary>
public sealed record RelayMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("store_id")] string StoreId,
    [property: JsonPropertyName("source_node_id")] string SourceNodeId,
    [property: JsonPropertyName("target_node_id")] string? TargetNodeId,
    [property: JsonPropertyName("message_type")] string MessageType,
    [property: JsonPropertyName("entity")] string Entity,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("correlation_id")] string? CorrelationId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("payload_json")] string PayloadJson,
    [property: JsonPropertyName("checksum")] string Checksum,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("attempts")] int Attempts);

/// <summary>
/// Write shape for a relay message; id, sequence, checksum, status and attempts are absent, so they
/// are filled in on the stored RelayMessage rather than by the sender.
/// </summary>
public sealed record RelayMessageWrite(
    string StoreId,
    string SourceNodeId,
    string? TargetNodeId,
    string MessageType,
    string Entity,
    string Action,
    string? CorrelationId,
    string PayloadJson);

/// <summary>
/// An acknowledgement echoes the message id, sequence and checksum, so the receiver can match it to
/// the exact message it received; Error defaults to null when none is given.
/// </summary>
public sealed record RelayAcknowledgement(
    [property: JsonPropertyName("message_id")] string MessageId,
    [property: JsonPropertyName("store_id")] string StoreId,
    [property: JsonPropertyName("node_id")] string NodeId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("checksum")] string Checksum,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("error")] string? Error = null);
