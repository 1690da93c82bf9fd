/*
 * Compiles a catalog snapshot into a menu payload of categories, items, modifier groups and
 * options. Each one gets a path-like string id built from its parent's id, such as
 * "item:7:modifier:3:option:9". Prepare reads categories before products, so it knows which
 * products are categorized when it reaches them. Group then walks each product's modifier tree
 * recursively, and all calls share the output lists, the issue list and one seen-id set. Problems
 * are collected as MenuIssue values rather than thrown, except a blank catalog id.
 */
namespace OblaRo.KitchenHub;

/// <summary>Builds the Partner contract from a trusted, fixed catalog snapshot.</summary>
public static class MenuCompiler
{
    public static PreparedMenu Prepare(
        AlaCarteSnapshot source,
        IReadOnlyDictionary<int, string>? publicPhotos = null)
    {
        // This is the only condition that throws; every other problem becomes an issue, so the
        // caller receives a menu even when it is invalid.
        if (string.IsNullOrWhiteSpace(source.CatalogId))
            throw new ArgumentException("Catalog identity required.");
        var issues = new List<MenuIssue>();
        var identities = new List<MenuIdentity>();
        var modifiers = new List<MenuModifier>();
        var options = new List<MenuOption>();
        // Ordinal set shared by every Identity call, so a duplicate id is caught across
        // categories, items, modifiers and options alike.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var itemRows = new List<MenuItem>();
        var categoryRows = new List<MenuCategory>();
        var itemIds = source.Products.Select(x => x.Id).ToHashSet();
        var categorized = new HashSet<int>();
        foreach (var c in source.Categories)
        {
            var id = "category:" + c.Id;
            Identity(id, "category", 0, null, null, identities, seen, issues);
            Name(c.Name, id, issues);
            // For example, product ids [4, 4, 9] give 2 distinct against 3 listed, which is
            // flagged, while the row still keeps both references.
            if (c.ProductIds.Distinct().Count() != c.ProductIds.Count)
                Add("duplicate_category_membership", id, true, issues);
            foreach (var item in c.ProductIds)
            {
                categorized.Add(item);
                // Unknown product ids are still copied into the category's item list on the next
                // step, so a blocking issue is the only signal.
                if (!itemIds.Contains(item)) Add("missing_category_product", "item:" + item, true, issues);
            }
            categoryRows.Add(new MenuCategory(id, c.Name,
                c.ProductIds.Select(x => "item:" + x).ToArray()));
        }

        foreach (var p in source.Products)
        {
            var id = "item:" + p.Id;
            // The product id serves both as the original id and as the root that every nested
            // modifier and option records.
            Identity(id, "item", p.Id, p.Id, null, identities, seen, issues);
            Name(p.Name, id, issues); Price(p.Price, id, issues);
            if (p.Id <= 0) Add("invalid_source_id", id, true, issues);
            // This works only because the category loop above has already filled the categorized
            // set.
            if (!categorized.Contains(p.Id)) Add("product_outside_a_la_carte", id, true, issues);
            // Each free-text review reason is copied verbatim as its own blocking issue code.
            foreach (var reason in p.ReviewReasons) Add(reason, id, true, issues);
            string? photo = null;
            // A supplied public URL takes precedence over PhotoPath; if it fails IsPublicPhoto,
            // the item keeps no photo.
            if (publicPhotos is not null && publicPhotos.TryGetValue(p.Id, out var supplied))
            {
                if (IsPublicPhoto(supplied)) photo = supplied;
                else Add("invalid_public_photo_url", id, true, issues);
            }
            else if (!string.IsNullOrWhiteSpace(p.PhotoPath))
            {
                // This is the only issue raised with blocks false; the item is still emitted
                // without a photo.
                Add("photo_needs_public_url", id, false, issues);
            }
            itemRows.Add(new MenuItem(id, p.Name, p.Price, photo, false,
                Group(p.Modifiers, id, p.Id, 1, new HashSet<int>(), modifiers, options,
                identities, seen, issues)));
        }
        // A catalog with no categories, or with no products, yields an empty menu that is flagged
        // rather than rejected.
        if (categoryRows.Count == 0 || itemRows.Count == 0)
            Add("empty_menu", "menu:a-la-carte", true, issues);
        var menu = new MenuPayload(new MenuInfo("menu:a-la-carte", "A la carte",
                categoryRows.Select(x => x.PartnerId).ToArray()),
            categoryRows, itemRows, modifiers, options, Array.Empty<object>());
        ValidId(menu.Menu.PartnerId, issues);
        // Revalidates every id used as a cross-reference, including default option ids and an
        // option's nested modifier ids.
        foreach (var id in menu.Menu.PartnerCategories.Concat(
            categoryRows.SelectMany(x => x.PartnerItems))
            .Concat(itemRows.SelectMany(x => x.PartnerModifiers))
            .Concat(modifiers.SelectMany(x => x.PartnerOptions.Concat(x.DefaultOptions)))
            .Concat(options.SelectMany(x => x.PartnerModifiers)))
            ValidId(id, issues);
        return new PreparedMenu(source.CatalogId, source.CapturedAt, menu, identities, issues);
    }
    /// <summary>
    /// Colons and hyphens pass, but dots, commas, slashes, quotes and whitespace fail, so a
    /// category string id such as "a.b" is rejected.
    /// </summary>
    public static bool IsValidPartnerId(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) ||
            "?/#%+=|\\><\"';,.".Contains(c));
    /// <summary>
    /// Accepts only HTTPS URLs with a dotted DNS host and no user info or fragment, excluding
    /// loopback, ".local" and ".localhost" hosts.
    /// </summary>
    private static bool IsPublicPhoto(string? text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 &&
        uri.Fragment.Length == 0 && uri.HostNameType == UriHostNameType.Dns &&
        uri.Host.Contains('.') && !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) &&
        !uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) && !uri.IsLoopback;
    private static void Add(string code, string? id, bool blocks, List<MenuIssue> issues) =>
        issues.Add(new MenuIssue(code, id, blocks));
    private static void ValidId(string id, List<MenuIssue> issues)
    {
        if (!IsValidPartnerId(id)) Add("invalid_partner_id", id, true, issues);
    }
    private static void Identity(string id, string kind, int original, int? root,
        string? parent, List<MenuIdentity> identities, HashSet<string> seen,
        List<MenuIssue> issues)
    {
        ValidId(id, issues); if (parent is not null) ValidId(parent, issues);
        // A duplicate is reported but still appended to identities, so that list may hold repeated
        // ids.
        if (!seen.Add(id)) Add("duplicate_identity", id, true, issues);
        identities.Add(new MenuIdentity(id, kind, original, root, parent));
    }
    private static void Name(string? name, string id, List<MenuIssue> issues)
    { if (string.IsNullOrWhiteSpace(name)) Add("missing_name", id, true, issues); }
    private static void Price(decimal price, string id, List<MenuIssue> issues)
    {
        // A price must have at most two decimal places: 12.5 passes, while 12.505 fails because
        // rounding changes it.
        if (price < 0 || price > 999999.99m || decimal.Round(price, 2) != price)
            Add("invalid_price", id, true, issues);
    }
    private static IReadOnlyList<string> Group(
        IReadOnlyList<SourceModifier> groups, string parent, int root, int depth,
        HashSet<int> ancestors, List<MenuModifier> modifiers, List<MenuOption> options,
        List<MenuIdentity> identities, HashSet<string> seen, List<MenuIssue> issues)
    {
        // Depth starts at 1 for a product's groups and rises by one per nested option, so a fourth
        // level is reported on the parent option and dropped.
        if (depth > 3) { Add("modifier_depth_over_three", parent, true, issues); return Array.Empty<string>(); }
        var returned = new List<string>();
        foreach (var m in groups)
        {
            var id = parent + ":modifier:" + m.Id; returned.Add(id);
            Identity(id, "modifier", m.Id, root, parent, identities, seen, issues);
            Name(m.Name, id, issues);
            // The ancestors set holds the modifier ids on the current path, so a group repeated
            // beneath itself is reported and its options are skipped.
            if (m.Id <= 0 || ancestors.Contains(m.Id))
            {
                Add("modifier_cycle_or_invalid_id", id, true, issues);
                continue;
            }
            // For example, Single gives 1, Maximum 0 with 4 options gives 4, and Maximum 2 gives
            // 2; with Minimum 3 and max 2, the limits check fails.
            var max = m.Single ? 1 : m.Maximum == 0 ? m.Options.Count : m.Maximum;
            if (m.Minimum < 0 || m.Maximum < 0 || max < m.Minimum || m.Minimum > m.Options.Count ||
                m.Options.Count == 0)
                Add("invalid_modifier_limits", id, true, issues);
            var defaults = m.Options.Where(x => x.Default).ToArray();
            // Defaults are compared with the derived max, so two defaults in a Single group are
            // flagged.
            if (defaults.Length > max) Add("too_many_default_options", id, true, issues);
            var optionIds = m.Options.Select(x => id + ":option:" + x.Id).ToArray();
            modifiers.Add(new MenuModifier(id, m.Name, "variation", m.Minimum > 0,
                m.Minimum, max, optionIds, defaults.Select(x => id + ":option:" + x.Id).ToArray()));
            // This is a copy per branch, so sibling groups do not see each other's ids as
            // ancestors.
            var next = new HashSet<int>(ancestors) { m.Id };
            for (var i = 0; i < m.Options.Count; i++)
            {
                var o = m.Options[i]; var oid = optionIds[i];
                Identity(oid, "option", o.Id, root, id, identities, seen, issues);
                Name(o.Name, oid, issues); Price(o.Price, oid, issues);
                if (o.Id <= 0) Add("invalid_source_id", oid, true, issues);
                if (o.Locked) Add("locked_option_requires_mapping", oid, true, issues);
                // Nested groups are recursed into only when the option has modifiers; their ids
                // become the option's modifier references.
                options.Add(new MenuOption(oid, o.Name, o.Price,
                    o.Modifiers.Count == 0 ? Array.Empty<string>() :
                    Group(o.Modifiers, oid, root, depth + 1, next, modifiers, options,
                          identities, seen, issues)));
            }
        }
        return returned;
    }
}
