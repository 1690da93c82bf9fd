/*
 * Defines the connector's private data shapes and a few Firebird reader helpers. A custom
 * exception carries a remote status, code and optional sequence. Records hold configuration,
 * remote stores and accepted or rejected batches. A mutable State object gathers the bound
 * company, known products, pending and ignored batches, photo and visibility requests, and the
 * last outcome. The static helpers read columns from an FbDataReader and turn database nulls into
 * empty text, zero, null, or an error.
 */
using System.Data.Common;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;

namespace OblaRo.ProductEdge;

public sealed partial class GalaxyMarketConnector : BackgroundService
{
    /// <summary>
    /// The primary-constructor Code is also passed as the exception message, so Message and Code
    /// hold the same text; CurrentSequence stays null unless the thrower supplies one.
    /// </summary>
    private sealed class RemoteError(int Status, string Code, long? CurrentSequence) : Exception(Code)
    {
        public int Status { get; } = Status;
        public string Code { get; } = Code;
        public long? CurrentSequence { get; } = CurrentSequence;
    }

    private sealed record Configuration(
        string Token,
        bool Enabled,
        int PriceLevel,
        string CompanyId,
        string CompanyName);

    private sealed record ConfigurationRead(
        Configuration Value,
        string CredentialState,
        string Code);

    private sealed record RemoteStore(
        string Id,
        string Name,
        string Address,
        long Sequence);

    private sealed record AcceptedBatch(
        string CompanyId,
        MarketBatch Batch,
        string RequestBody,
        JsonElement Receipt,
        DateTimeOffset At);

    /// <summary>
    /// SupersededBy defaults to null, so a rejection can be recorded without naming a replacement.
    /// </summary>
    private sealed record RejectedBatch(
        int Status,
        string Code,
        string RequestBody,
        DateTimeOffset At,
        string? SupersededBy = null);

    /// <summary>
    /// Every collection property starts empty rather than null, so a fresh State can be read or
    /// appended to at once; the setters still allow whole collections to be replaced.
    /// </summary>
    private sealed class State
    {
        public string? BoundCompanyId { get; set; }
        public string? BoundCompanyName { get; set; }
        public string? BoundCompanyAddress { get; set; }
        public Dictionary<string, MarketProduct> Known { get; set; } = new();
        public MarketDepartment[] Departments { get; set; } = Array.Empty<MarketDepartment>();
        public List<MarketBatch> Pending { get; set; } = new();
        public List<MarketBatch> Ignored { get; set; } = new();
        public Dictionary<string, RejectedBatch> Rejections { get; set; } = new();
        public Dictionary<string, string> PendingBodies { get; set; } = new();
        public List<AcceptedBatch> Accepted { get; set; } = new();
        public List<OnlinePhotoAttempt> OnlinePhotos { get; set; } = new();
        public Dictionary<string, string> ModifierPhotoReceipts { get; set; } = new();
        public Dictionary<string, ItemOnlinePhotoRequest> ItemPhotoRequests { get; set; } = new();
        public List<ItemVisibilityRequest> ItemVisibilityRequests { get; set; } = new();
        public string? LastCode { get; set; }
        public DateTimeOffset? LastSuccess { get; set; }
        public DateTimeOffset? LastVerifiedAt { get; set; }
        public long ItemVisibilitySequence { get; set; }
    }
    /// <summary>
    /// A new request starts in the "queued" state, with RequestedUtc stamped at creation and
    /// LastAttemptUtc null until an attempt records one.
    /// </summary>
    private sealed class ItemVisibilityRequest
    {
        public string OperationId { get; set; } = "";
        public int ItemId { get; set; }
        public bool Enabled { get; set; }
        public long Sequence { get; set; }
        public string? Code { get; set; }
        public MarketProduct? Target { get; set; }
        public string State { get; set; } = "queued";
        public DateTimeOffset RequestedUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? LastAttemptUtc { get; set; }
    }

    private sealed partial record ModifierClassRow(
        int Id,
        string Name,
        int Minimum,
        int Maximum,
        bool Single,
        bool ExtraAddons);

    /// <summary>
    /// A database null becomes an empty string, and other values are trimmed, so a padded CHAR
    /// value like "ab  " comes back as "ab".
    /// </summary>
    internal static string Text(FbDataReader r, int n) => r.IsDBNull(n) ? "" : r.GetString(n).Trim();
    /// <summary>
    /// A null column throws with a fixed code instead of yielding a default; other values go
    /// through Convert.ToDecimal with invariant culture, so an integer 12 becomes 12m.
    /// </summary>
    internal static decimal RequiredNumber(FbDataReader reader, int column) =>
        reader.IsDBNull(column)
            ? throw new InvalidOperationException("galaxy_market_promotion_null_value")
            : Convert.ToDecimal(
                reader.GetValue(column),
                CultureInfo.InvariantCulture);
    /// <summary>
    /// Null is checked here first, so the throwing branch of RequiredNumber is never reached from
    /// this helper.
    /// </summary>
    internal static decimal ZeroWhenNull(FbDataReader reader, int column) =>
        reader.IsDBNull(column) ? 0m : RequiredNumber(reader, column);
    internal static DateTime? NullableDate(FbDataReader reader, int column) =>
        reader.IsDBNull(column) ? null : reader.GetDateTime(column);
    /// <summary>
    /// Converts like RequiredNumber but returns null for a database null instead of throwing.
    /// </summary>
    internal static decimal? NullableNumber(FbDataReader reader, int position) =>
        reader.IsDBNull(position) ? null : Convert.ToDecimal(reader.GetValue(position), CultureInfo.InvariantCulture);

}
