/*
 * Private record and class shapes the connector uses for modifier class and option rows, online
 * photo attempts and requests, resolved photo bytes, and local print entries.
 */
using OblaRo.KitchenHub;
using Microsoft.Extensions.Hosting;
namespace OblaRo.ProductEdge;

public sealed partial class GalaxyMarketConnector : BackgroundService
{
    private sealed partial record ModifierClassRow
    {
        /// <summary>
        /// Both properties take their starting value from the like-named primary constructor
        /// parameter, and an object initializer can still override them.
        /// </summary>
        public bool Single { get; init; } = Single;
        public bool ExtraAddons { get; init; } = ExtraAddons;
    }
    private sealed record ModifierOptionRow(int Id, string Name, decimal Price, bool Default, bool Locked, bool Nested,
        string? Image, decimal? RegularPrice, string? SourceImage);

    private sealed class OnlinePhotoAttempt
    {
        /// <summary>
        /// Each new attempt gets a fresh GUID in hyphenated "D" form, so two attempts never share
        /// an operation id unless it is reassigned.
        /// </summary>
        public string OperationId { get; set; } = Guid.NewGuid().ToString("D");
        public string RequestId { get; set; } = "";
        public string SourceHash { get; set; } = "";
        public OnlineItemPhotoSource? Source { get; set; }
        public string? Sha256 { get; set; }
        public string? ContentType { get; set; }
        public string? Url { get; set; }
        public string Outcome { get; set; } = "Prepared";
        public string? SourceKind { get; set; }
        public string? Destination { get; set; }
        public string? Code { get; set; }
        /// <summary>
        /// Stamped once at creation; nothing here refreshes it when Outcome or other fields change.
        /// </summary>
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    }
    private sealed record ItemOnlinePhotoRequest(int ItemId, string SourceHash, string? ResultUrl = null);
    private sealed record ResolvedOnlinePhoto(MenuPhotoBytes Photo, string SourceKind, string Destination);
    private sealed record LocalPrint(string Id, string Body, string State, string Reason, DateTimeOffset RetryAt);
}
