/*
 * Three immutable records carry category data and hold no logic of their own. A preview stores one
 * category with its source table, key, checksum, timestamps and state. A refresh result bundles a
 * list of previews with counts of queued and written-back changes. A write-back item holds one
 * queued change with a JSON payload and an expected source checksum. Beyond storing values, each
 * record offers positional deconstruction in constructor order and equality by value, so any rules
 * about these values are enforced by their callers.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdCategoryPreview
{
    /// <summary>
    /// If SyncState is left out, it is the literal "synchronized"; any other state must be passed
    /// explicitly. Every string is stored exactly as given, with no checks.
    /// </summary>
    public FirebirdCategoryPreview(string Id, string OrganizationId, string StoreId, string SourceTable, string SourceKey, string Code, string Name, string SourceChecksum, DateTimeOffset CreatedUtc, DateTimeOffset UpdatedUtc, string SyncState = "synchronized")
    {
        this.Id = Id;
        this.OrganizationId = OrganizationId;
        this.StoreId = StoreId;
        this.SourceTable = SourceTable;
        this.SourceKey = SourceKey;
        this.Code = Code;
        this.Name = Name;
        this.SourceChecksum = SourceChecksum;
        this.CreatedUtc = CreatedUtc;
        this.UpdatedUtc = UpdatedUtc;
        this.SyncState = SyncState;
    }

    public string Id { get; init; }

    public string OrganizationId { get; init; }

    public string StoreId { get; init; }

    public string SourceTable { get; init; }

    public string SourceKey { get; init; }

    public string Code { get; init; }

    public string Name { get; init; }

    public string SourceChecksum { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    public string SyncState { get; init; }

    /// <summary>
    /// The outputs follow constructor order, so a positional pattern must list all eleven values,
    /// with SyncState last.
    /// </summary>
    public void Deconstruct(out string Id, out string OrganizationId, out string StoreId, out string SourceTable, out string SourceKey, out string Code, out string Name, out string SourceChecksum, out DateTimeOffset CreatedUtc, out DateTimeOffset UpdatedUtc, out string SyncState)
    {
        Id = this.Id;
        OrganizationId = this.OrganizationId;
        StoreId = this.StoreId;
        SourceTable = this.SourceTable;
        SourceKey = this.SourceKey;
        Code = this.Code;
        Name = this.Name;
        SourceChecksum = this.SourceChecksum;
        CreatedUtc = this.CreatedUtc;
        UpdatedUtc = this.UpdatedUtc;
        SyncState = this.SyncState;
    }
}

public sealed record FirebirdCategoryRefreshResult
{
    /// <summary>
    /// WrittenBack defaults to 0, so a result built with two arguments reports nothing written back
    /// even when QueuedChanges is positive.
    /// </summary>
    public FirebirdCategoryRefreshResult(IReadOnlyList<FirebirdCategoryPreview> Categories, int QueuedChanges, int WrittenBack = 0)
    {
        this.Categories = Categories;
        this.QueuedChanges = QueuedChanges;
        this.WrittenBack = WrittenBack;
    }

    /// <summary>
    /// The constructor stores the list reference it is given, so later changes made through another
    /// reference to that list show up here; IReadOnlyList only limits this view.
    /// </summary>
    public IReadOnlyList<FirebirdCategoryPreview> Categories { get; init; }

    public int QueuedChanges { get; init; }

    public int WrittenBack { get; init; }

    public void Deconstruct(out IReadOnlyList<FirebirdCategoryPreview> Categories, out int QueuedChanges, out int WrittenBack)
    {
        Categories = this.Categories;
        QueuedChanges = this.QueuedChanges;
        WrittenBack = this.WrittenBack;
    }
}

public sealed record FirebirdCategoryWriteBackItem
{
    /// <summary>
    /// Every argument is required, and each value is stored unchanged, with no validation of
    /// Action, PayloadJson or the checksum.
    /// </summary>
    public FirebirdCategoryWriteBackItem(string QueueKey, string OrganizationId, string StoreId, string Action, string RecordId, string PayloadJson, string ExpectedSourceChecksum, DateTimeOffset QueuedUtc)
    {
        this.QueueKey = QueueKey;
        this.OrganizationId = OrganizationId;
        this.StoreId = StoreId;
        this.Action = Action;
        this.RecordId = RecordId;
        this.PayloadJson = PayloadJson;
        this.ExpectedSourceChecksum = ExpectedSourceChecksum;
        this.QueuedUtc = QueuedUtc;
    }

    public string QueueKey { get; init; }

    public string OrganizationId { get; init; }

    public string StoreId { get; init; }

    public string Action { get; init; }

    public string RecordId { get; init; }

    public string PayloadJson { get; init; }

    public string ExpectedSourceChecksum { get; init; }

    public DateTimeOffset QueuedUtc { get; init; }

    public void Deconstruct(out string QueueKey, out string OrganizationId, out string StoreId, out string Action, out string RecordId, out string PayloadJson, out string ExpectedSourceChecksum, out DateTimeOffset QueuedUtc)
    {
        QueueKey = this.QueueKey;
        OrganizationId = this.OrganizationId;
        StoreId = this.StoreId;
        Action = this.Action;
        RecordId = this.RecordId;
        PayloadJson = this.PayloadJson;
        ExpectedSourceChecksum = this.ExpectedSourceChecksum;
        QueuedUtc = this.QueuedUtc;
    }
}
