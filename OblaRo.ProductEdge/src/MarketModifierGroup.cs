using System.Text.Json.Serialization;
using OblaRo.KitchenHub;

namespace OblaRo.ProductEdge;

/// <summary>
/// A modifier group as sent to the market. Id is the group path (for example "/12/340"); a maximum
/// of 0 means no upper bound. ExtraAddons is null unless the group takes extra add-ons.
/// </summary>
public sealed record MarketModifierGroup(string Id, string Name, int Minimum, int Maximum, bool Single,
    MarketModifierOption[] Options, bool? ExtraAddons);

/// <summary>
/// Prices are whole cents. ItemId and RegularPriceCents are set only for extra add-on groups.
/// PhotoSource is the local picture still to be published; it is never sent.
/// </summary>
public sealed record MarketModifierOption(string Id, string Name, int PriceCents, bool Default, bool Locked,
    string? ImageUrl, MarketModifierGroup[] Groups, string? ItemId, int? RegularPriceCents)
{
    [JsonIgnore] public MenuPhotoReference? PhotoSource { get; set; }
}

/// <summary>
/// One modifier group of an item with its options, as read for tax profiles. Employee and
/// SubgroupId are set when the group row itself is walked as an option.
/// </summary>
internal sealed record MarketTaxGroupSource(int Id, MarketTaxOptionSource[] Options)
{
    public int Employee { get; init; }
    public int? SubgroupId { get; init; }
}

/// <summary>
/// Flags holds the five TAX1..TAX5 values of the option, by slot minus one.
/// </summary>
internal sealed record MarketTaxOptionSource(int ItemId, bool Nested, decimal?[] Flags);

/// <summary>
/// Pending is true until the request reaches a final state. ConfirmedEnabled is set only once the
/// market has confirmed the item's visibility.
/// </summary>
public sealed record GalaxyMarketItemSyncResult(string OperationId, int ItemId, bool Enabled, bool Pending,
    string State, string? Code, bool? ConfirmedEnabled);
