namespace OblaRo.KitchenHub;

using System.Text.Json.Serialization;

using OblaRo.KitchenHub.Extraction;

/// <summary>One station in the cloud sync: its price level, value fee, section-touch flag,
/// payin/payout/coupon departments and barcode rules.</summary>
public sealed record KioskMenuStation(
    int StationId,
    int? PriceLevel,
    decimal? ValueFeeC,
    bool? SectionTouch,
    int? PayinDepartment,
    int? PayoutDepartment,
    int? CouponDepartment,
    BarcodeRules? Barcodes);

/// <summary>One department in the kiosk menu.</summary>
public sealed record KioskMenuDepartment(
    int Id,
    string Name,
    bool? Visible,
    bool Deleted);

/// <summary>One section in the kiosk menu.</summary>
public sealed record KioskMenuSection(
    int Id,
    string Name,
    bool? Visible,
    bool Deleted);

/// <summary>One node of the category/product tree the kiosk's product picker renders.</summary>
public sealed record KioskMenuNode(
    int Id,
    string Name,
    string Code,
    int Parent,
    int List,
    bool Lottery,
    string Image);

/// <summary>One catalog product's reference code plus an optional presentation.</summary>
public sealed record KioskMenuAlias(string Code, int ProductId, int? Presentation);

/// <summary>One catalog product as the kiosk selection reads it: prices and value prices hold the
/// five price levels; a null flag means the column was empty in the source.</summary>
public sealed record KioskMenuProduct(
    int Id,
    string Name,
    string Barcode,
    string AplNumber,
    int Department,
    int Section,
    bool Deleted,
    bool? DepartmentVisible,
    bool? SectionVisible,
    int? Deli,
    bool? AskPrice,
    bool? AskQuantity,
    bool? Controlled,
    int? MinimumAge,
    string Image,
    IReadOnlyList<decimal?> Prices,
    IReadOnlyList<decimal?> ValuePrices,
    decimal? FPrice1,
    IReadOnlyList<string> AdditionalReviewReasons)
{
    public bool PublishKitchenHub { get; init; } = true;
}

/// <summary>Everything one kiosk selection reads from the catalog.</summary>
public sealed record KioskMenuData(
    KioskMenuStation Station,
    IReadOnlyList<KioskMenuSection> Sections,
    IReadOnlyList<KioskMenuNode> Menu,
    IReadOnlyList<KioskMenuNode> MenuItems,
    IReadOnlyList<KioskMenuProduct> Products,
    IReadOnlyList<KioskMenuAlias> Aliases);
