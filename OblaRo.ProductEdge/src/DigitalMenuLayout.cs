/*
 * Describes a digital menu layout as a record tree: a root layout, optional single-level pages,
 * positioned blocks and page colors. Validate checks the whole tree and throws
 * InvalidOperationException with a user-facing message at the first failure. It runs in a fixed
 * order: appearance, department colors, exclusions, item list and pages, then layout fields and
 * each block.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

public sealed record DigitalMenuLayout
{
    public int Version { get; init; } = 1;
    public string BackgroundEffect { get; init; } = "none";
    public bool BackgroundRepeat { get; init; }
    public DigitalMenuBlock[] Blocks { get; init; } = [];
    public DigitalMenuLayout[]? Pages { get; init; }
    public int[]? ItemIds { get; init; }
    /// <summary>
    /// Strict handling rejects quoted numbers such as "5" during deserialization, and a null list
    /// is left out when writing.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.Strict)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int[]? ExcludedItemIds { get; init; }
    public bool? InheritChanges { get; init; }
    public DigitalMenuAppearance? Appearance { get; init; }
    public bool ShowDepartments { get; init; }
    public Dictionary<string, string>? DepartmentColors { get; init; }

    /// <summary>
    /// A null map is accepted. Otherwise there can be at most 500 entries, each key must parse as a
    /// positive int and each value must be #RRGGBB. For example, {"12":"#FF0000"} passes but
    /// {"0":"#FF0000"} fails.
    /// </summary>
    internal static void ValidateDepartmentColors(
        Dictionary<string, string>? colors)
    {
        if (colors == null) return;
        if (colors.Count > 500 || colors.Any(p =>
            !int.TryParse(p.Key, out var id) || id <= 0 ||
            !Regex.IsMatch(p.Value ?? "", @"^#[a-fA-F0-9]{6}$")))
            throw new InvalidOperationException(
                "Invalid department colors.");
    }

    internal void Validate(bool root = true)
    {
        Appearance?.Validate();
        ValidateDepartmentColors(DepartmentColors);
        // Exclusions are allowed only on the root, so any page that sets them fails, because pages
        // are validated with root false.
        if (ExcludedItemIds is not null &&
            (!root ||
            ExcludedItemIds.Length > 500 ||
            ExcludedItemIds.Any(id => id <= 0) ||
            ExcludedItemIds.Distinct().Count() != ExcludedItemIds.Length))
            throw new InvalidOperationException(
                "Invalid root layout page exclusions (maximum 500 unique positive item IDs).");
        // Only the length and duplicates are checked here, for example [3,3] fails.
        if (ItemIds is not null &&
            (ItemIds.Length > 500 || ItemIds.Distinct().Count() != ItemIds.Length))
            throw new InvalidOperationException("Invalid page product list.");
        if (Pages is not null)
        {
            var pages = Pages.Length;
            // An empty Pages array is rejected, as is a page with its own Pages, so the recursive
            // Validate(false) goes only one level deep.
            if (pages is < 1 or > 20 || Pages.Any(p => p is null || p.Pages is not null))
                throw new InvalidOperationException(
                    "Use up to 20 independent pages without nested pages.");
            foreach (var page in Pages)
                page.Validate(false);
        }
        // Block Ids must be distinct under default case-sensitive string equality.
        if (BackgroundEffect is not ("none" or "lines") ||
            Version != 1 ||
            Blocks == null || Blocks.Length > 80 ||
            Blocks.Any(b => b is null) ||
            Blocks.Select(b => b.Id).Distinct().Count() != Blocks.Length)
            throw new InvalidOperationException(
                "Invalid layout or too many blocks (maximum 80).");
        foreach (var b in Blocks)
        {
            ValidateDepartmentColors(b.DepartmentColors);

            // Width/Height >= 2 (not > 0) guarantees a block is at least 2%
            // of the screen instead of subpixel slivers that round to 0px.
            var invalid =
                !Guid.TryParse(b.Id, out _) ||
                b.Kind is not ("text" or "photo" or "price" or "list" or "image" or "shape") ||
                b.X < 0 || b.Y < 0 ||
                b.Width < 2 || b.Height < 2 ||
                b.X + b.Width > 100.01m || b.Y + b.Height > 100.01m ||
                b.FontSize < 0.5m || b.FontSize > 100m ||
                b.Duration < 0.2m || b.Duration > 60m ||
                b.Delay < 0 || b.Delay > 60 ||
                b.Animation is not ("none" or "slide" or "swipe" or "fade" or "zoom" or "pulse") ||
                b.PriceBadge is not ("none" or "circle" or "tag" or "pill" or "card" or "meat") ||
                b.Direction is not ("left" or "right" or "up" or "down") ||
                b.Align is not ("left" or "center" or "right") ||
                b.Text == null || b.Text.Length > 1000 ||
                b.ImagePath == null ||
                (b.ImagePath != "" && !Regex.IsMatch(b.ImagePath, @"^[a-fA-F0-9]{32}\.(png|jpg|webp)$")) ||
                !Regex.IsMatch(b.Color ?? "", @"^#[a-fA-F0-9]{6}$") ||
                (b.Background != "transparent" &&
                 !Regex.IsMatch(b.Background ?? "", @"^#[a-fA-F0-9]{6}$"));
            // The 100.01 bound allows a small overshoot: X 60 with Width 40.01 passes, while 40.02
            // fails. An empty ImagePath is allowed; otherwise it must be 32 hex characters with a
            // png, jpg or webp extension.
            if (invalid)
                throw new InvalidOperationException("Invalid layout block settings.");
        }
    }
}
public sealed record DigitalMenuAppearance
{
    public string BackgroundColor { get; init; } = "#FFFFFF";
    public string TextColor { get; init; } = "#111111";
    public string PriceColor { get; init; } = "#111111";

    internal void Validate()
    {
        // Page colors accept #RRGGBB or #RRGGBBAA, and a null color fails because it is matched as
        // an empty string.
        foreach (var color in new[] { BackgroundColor, TextColor, PriceColor })
            if (!Regex.IsMatch(
                color ?? "",
                @"^#[a-fA-F0-9]{6}([a-fA-F0-9]{2})?$"))
                throw new InvalidOperationException(
                    "Invalid page color.");
    }
}
