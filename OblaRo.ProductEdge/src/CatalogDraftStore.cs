using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

/// <summary>The catalog table a draft changes; each is written back to Firebird by its own service.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<CatalogCategory>))]
public enum CatalogCategory { Items, Departments, Vendors }

[JsonConverter(typeof(JsonStringEnumConverter<CatalogDraftStatus>))]
public enum CatalogDraftStatus { Draft, ChangesRequested, Approved, Published }

/// <summary>A new draft when DraftId is null; otherwise the rows and source that replace that draft's.</summary>
public sealed record CatalogDraftCreateRequest(String? DraftId, String SourceKind, String? SourceReference, String? OperationId, CatalogCategory TargetCategory, JsonObject[] Rows);
public sealed record CatalogDraftApprovalRequest(String? Note);
/// <summary>A proposed catalog change: rows of one category (replica payload fields, e.g. code, upc, description for items).</summary>
public sealed record CatalogDraftDocument(String DraftId, String SourceKind, String? SourceReference, String? OperationId, CatalogCategory TargetCategory,
    CatalogDraftStatus Status, JsonObject[] Rows, DateTimeOffset CreatedUtc, DateTimeOffset ModifiedUtc, DateTimeOffset? ApprovedUtc = null, DateTimeOffset? PublishedUtc = null, String? ReviewNote = null);
/// <summary>A row is 1-based in the draft's rows.</summary>
public sealed record CatalogDraftRowError(Int32 Row, String Message);
public sealed record CatalogDraftValidation(String DraftId, Boolean Valid, CatalogDraftRowError[] Errors);
public sealed record CatalogDraftApproval(String DraftId, CatalogDraftStatus Status, DateTimeOffset? ApprovedUtc, String? ReviewNote);
public sealed record CatalogDraftPublishResult(String DraftId, CatalogDraftStatus Status, String[] RecordIds);

/// <summary>
/// Catalog drafts, kept in product-edge.db. A draft is saved, validated against the store
/// maintenance rules its category's write-back applies, approved (or sent back for changes), and
/// published: each row is written to the POS database through its category's Firebird write-back,
/// as a new record whose code must not exist yet. A published draft no longer changes.
/// Answers are null when the draft is missing or the step is refused.
/// </summary>
public sealed class CatalogDraftStore(EdgeDatabase database, FirebirdDirectReplicaWriteService directWrites)
{
    public async Task<CatalogDraftDocument[]> ListAsync(String? sourceKind, String? sourceReference, String? operationId, CatalogCategory? targetCategory, CatalogDraftStatus? status, DateTimeOffset? modifiedSince, CancellationToken ct) =>
        await database.ListCatalogDraftsAsync(sourceKind, sourceReference, operationId, targetCategory, status, modifiedSince, ct);

    public async Task<CatalogDraftDocument?> SaveAsync(CatalogDraftCreateRequest request, CancellationToken ct)
    {
        if (String.IsNullOrWhiteSpace(request.SourceKind) || request.Rows is null) return null;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        CatalogDraftDocument? current = request.DraftId is null ? null : await database.ReadCatalogDraftAsync(request.DraftId, ct);
        if (request.DraftId is not null && current is null || current?.Status == CatalogDraftStatus.Published) return null;
        // A replaced draft goes back to Draft, so an approval never covers rows it did not see.
        var draft = new CatalogDraftDocument(current?.DraftId ?? Guid.NewGuid().ToString("N"), request.SourceKind.Trim(), request.SourceReference, request.OperationId,
            request.TargetCategory, CatalogDraftStatus.Draft, request.Rows, current?.CreatedUtc ?? now, now);
        await database.SaveCatalogDraftAsync(draft, ct);
        return draft;
    }

    public Task<CatalogDraftDocument?> ReadAsync(String draftId, CancellationToken ct) => database.ReadCatalogDraftAsync(draftId, ct);

    public async Task<CatalogDraftValidation?> ValidateAsync(String draftId, CancellationToken ct) =>
        await database.ReadCatalogDraftAsync(draftId, ct) is { } draft ? Validate(draft) : null;

    public async Task<CatalogDraftApproval?> ApprovalAsync(String draftId, CancellationToken ct) =>
        await database.ReadCatalogDraftAsync(draftId, ct) is { } draft ? new(draft.DraftId, draft.Status, draft.ApprovedUtc, draft.ReviewNote) : null;

    /// <summary>Refused for a published draft and for one whose rows do not validate.</summary>
    public async Task<CatalogDraftApproval?> ApproveAsync(String draftId, String? note, CancellationToken ct)
    {
        if (await database.ReadCatalogDraftAsync(draftId, ct) is not { Status: not CatalogDraftStatus.Published } draft || !Validate(draft).Valid) return null;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        draft = draft with { Status = CatalogDraftStatus.Approved, ApprovedUtc = now, ModifiedUtc = now, ReviewNote = note };
        await database.SaveCatalogDraftAsync(draft, ct);
        return new(draft.DraftId, draft.Status, draft.ApprovedUtc, draft.ReviewNote);
    }

    public async Task<CatalogDraftApproval?> RequestChangesAsync(String draftId, String? note, CancellationToken ct)
    {
        if (await database.ReadCatalogDraftAsync(draftId, ct) is not { Status: not CatalogDraftStatus.Published } draft) return null;
        draft = draft with { Status = CatalogDraftStatus.ChangesRequested, ApprovedUtc = null, ModifiedUtc = DateTimeOffset.UtcNow, ReviewNote = note };
        await database.SaveCatalogDraftAsync(draft, ct);
        return new(draft.DraftId, draft.Status, draft.ApprovedUtc, draft.ReviewNote);
    }

    /// <summary>Refused unless the draft is approved; a row Firebird does not take stops the publish with its reason, the rows before it staying written.</summary>
    public async Task<CatalogDraftPublishResult?> PublishAsync(String draftId, CancellationToken ct)
    {
        if (await database.ReadCatalogDraftAsync(draftId, ct) is not { Status: CatalogDraftStatus.Approved } draft || !Validate(draft).Valid) return null;
        var node = await database.GetSystemNodeConfigurationAsync();
        if (!Guid.TryParse(node.OrganizationId, out _) || !Guid.TryParse(node.StoreId, out _))
            throw new InvalidOperationException("Complete the store setup before publishing a catalog draft.");
        String organizationId = node.OrganizationId!, storeId = node.StoreId!, entity = Entity(draft.TargetCategory);
        var recordIds = new List<String>();
        foreach (JsonObject row in draft.Rows)
        {
            // Saved as a direct Firebird change of a new record, then written back by the category's
            // service, completed or cancelled (FirebirdDirectReplicaWriteService).
            ReplicaRecordSaveResult saved = await database.SaveReplicaRecordAsync(new ReplicaRecordWrite(organizationId, storeId, entity, "upsert", Guid.NewGuid().ToString(),
                Complete(draft.TargetCategory, row).ToJsonString(), false, true, SpreadsheetImportSourceCondition.RequireAbsent), true);
            String recordId = saved.Operation.RecordId;
            await directWrites.ConfirmAsync(organizationId, storeId, entity, recordId, ct);
            recordIds.Add(recordId);
        }
        draft = draft with { Status = CatalogDraftStatus.Published, PublishedUtc = DateTimeOffset.UtcNow, ModifiedUtc = DateTimeOffset.UtcNow };
        await database.SaveCatalogDraftAsync(draft, ct);
        return new(draft.DraftId, draft.Status, [.. recordIds]);
    }

    private static CatalogDraftValidation Validate(CatalogDraftDocument draft)
    {
        var errors = new List<CatalogDraftRowError>();
        if (draft.Rows.Length == 0) errors.Add(new(0, "The draft has no rows."));
        for (Int32 index = 0; index < draft.Rows.Length; index++)
        {
            try
            {
                String entity = Entity(draft.TargetCategory);
                ReplicaPayloadContract.Validate(entity, "upsert", ReplicaPayloadContract.Normalize(entity, JsonSerializer.SerializeToElement(Complete(draft.TargetCategory, draft.Rows[index]))));
            }
            catch (InvalidOperationException exception) { errors.Add(new(index + 1, exception.Message)); }
        }
        return new(draft.DraftId, errors.Count == 0, [.. errors]);
    }

    /// <summary>The row over the defaults a new record of its category gets in the spreadsheet import.</summary>
    private static JsonObject Complete(CatalogCategory category, JsonObject row)
    {
        JsonObject payload = category switch
        {
            CatalogCategory.Items => SpreadsheetImportStore.NewItem(),
            CatalogCategory.Vendors => SpreadsheetImportStore.NewVendor(""),
            CatalogCategory.Departments => JsonNode.Parse(EdgeDatabase.CompleteNewDepartmentPayload("{}"))!.AsObject(),
            _ => new JsonObject(),
        };
        foreach (var (name, value) in row) payload[name] = value?.DeepClone();
        return payload;
    }

    private static String Entity(CatalogCategory category) => category.ToString().ToLowerInvariant();
}
