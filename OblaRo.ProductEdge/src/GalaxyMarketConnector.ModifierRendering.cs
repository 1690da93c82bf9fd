/*
 * Builds nested modifier trees for market products and prepares their photos. ModifierClassSource
 * reads each group's options from Firebird and caches them per group. ModifierRenderer walks
 * classes and options recursively, giving each group and option a slash-separated path and
 * enforcing cycle, depth, count and price limits. Its counters and ancestor set persist across the
 * recursion, so one renderer should serve one product. ProductsAsync then publishes modifier
 * photos product by product, keeping the unchanged product and logging a hashed trace whenever
 * publishing fails.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OblaRo.KitchenHub;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;

namespace OblaRo.ProductEdge;

public sealed partial class GalaxyMarketConnector : BackgroundService
{
    private sealed partial class ModifierClassSource
    {
        internal async Task<ModifierOptionRow[]> OptionsAsync(int group)
        {
            // A cached group returns the same array, so the limit checks below run only on its
            // first load.
            if (optionCache.TryGetValue(group, out var cached)) return cached;
            // Absent columns are selected as NULL, so the query keeps one shape and the reader
            // ordinals used below stay fixed.
            var itemsUrl = fields.Contains("ITEMS.ITEMS_URL") ? "i.ITEMS_URL" : "NULL";
            var itemsImage = fields.Contains("ITEMS.IMAGE_URL") ? "i.IMAGE_URL" : "NULL";
            var optionRows = new List<ModifierOptionRow>();
            using var optionCommand = new FbCommand(MarketModifierOptionsSql(
                itemsUrl, itemsImage, fields.Contains("ITEMS.PRICE1"), fields.Contains("TOMODIFIER.IMG")), db, tx);
            optionCommand.Parameters.AddWithValue("@id", group);
            using var optionReader = await optionCommand.ExecuteReaderAsync(ct);
            while (await optionReader.ReadAsync(ct))
            {
                string? image = null;
                // Column 6 is tried before column 7, and the first usable photo URL wins; an
                // InvalidOperationException from PhotoUrl just moves on to the next column.
                foreach (var imageField in new[] { 6, 7 })
                {
                    try { image = PhotoUrl(optionReader.IsDBNull(imageField) ? null : optionReader.GetString(imageField), org, store); }
                    catch (InvalidOperationException) { }
                    if (image is not null) break;
                }
                // Columns 3 and 5 count as true only when exactly 1, while column 4 counts as true
                // for any nonzero value; a null price becomes zero, but a null column 8 stays
                // null.
                optionRows.Add(new(IntOrZero(optionReader, 0), Text(optionReader, 1), (optionReader.IsDBNull(2) ? decimal.Zero : Convert.ToDecimal(optionReader.GetValue(2), CultureInfo.InvariantCulture)), IntOrZero(optionReader, 3) == 1, IntOrZero(optionReader, 4) != 0, IntOrZero(optionReader, 5) == 1, image, optionReader.IsDBNull(8) ? null : Convert.ToDecimal(optionReader.GetValue(8), CultureInfo.InvariantCulture), Text(optionReader, 9)));
            }
            // Any group with more than 256 rows or a repeated option id is rejected, for example
            // two rows both carrying id 12.
            if (optionRows.Count > 256 || optionRows.Select(static row => row.Id).Distinct().Count() != optionRows.Count)
                throw new InvalidOperationException("galaxy_market_modifier_limit");
            return optionCache[group] = optionRows.ToArray();
        }
    }

    private sealed class ModifierRenderer
    {
        /// <summary>
        /// Holds only the items on the current recursion path, so the same item may appear in
        /// sibling branches and only a true loop fails.
        /// </summary>
        public HashSet<int> ancestors = null!;
        /// <summary>
        /// Both counters accumulate over the whole tree, capping it at 64 groups and 256 options in
        /// total.
        /// </summary>
        public int groupCount;
        public int count;
        public ModifierClassSource query = null!;

        internal async Task<MarketModifierGroup[]> RenderAsync(int item, string path, int depth)
        {
            if (!ancestors.Add(item)) throw new InvalidOperationException("galaxy_market_modifier_cycle");
            try
            {
                var rows = await query.LoadClassesAsync(item);
                // Depth is checked only when classes exist, so an item at depth 8 without classes
                // still passes; with 60 groups already counted, 5 more gives 65 and throws.
                if ((rows.Length != 0 && depth >= 8) || (groupCount += rows.Length) > 64)
                    throw new InvalidOperationException("galaxy_market_modifier_limit");
                var groups = new List<MarketModifierGroup>();
                foreach (var row in rows)
                {
                    // A maximum of zero skips the minimum-versus-maximum comparison, and a
                    // single-choice group may not require more than one option.
                    if (row.Minimum < 0 || row.Maximum < 0 || (row.Maximum > 0 && row.Minimum > row.Maximum) || (row.Single && row.Minimum > 1))
                        throw new InvalidOperationException("galaxy_market_modifier_rules_invalid");
                    // For path "p", group 5 and option 9, the option path becomes "p/5/9".
                    var groupPath = path + "/" + row.Id.ToString(CultureInfo.InvariantCulture);
                    var options = new List<MarketModifierOption>();
                    foreach (var rawOption in await query.OptionsAsync(row.Id))
                    {
                        // The count rises before the check, so the 257th option overall throws, as
                        // does any id of zero or less.
                        if (++count > 256 || rawOption.Id <= 0) throw new InvalidOperationException("galaxy_market_modifier_limit");
                        var optionPath = groupPath + "/" + rawOption.Id.ToString(CultureInfo.InvariantCulture);
                        var price = ToCents(rawOption.Price);
                        if (price > 99_999_999) throw new InvalidOperationException("galaxy_market_modifier_price_invalid");
                        // A nested option is rendered again as an item, using its own id, one
                        // level deeper.
                        MarketModifierGroup[] children = rawOption.Nested
                            ? await RenderAsync(rawOption.Id, optionPath, depth + 1)
                            : Array.Empty<MarketModifierGroup>();
                        var option = new MarketModifierOption(optionPath, Text(rawOption.Name, 200), price,
                            rawOption.Default, rawOption.Locked, rawOption.Image, children,
                            row.ExtraAddons ? rawOption.Id.ToString(CultureInfo.InvariantCulture) : null,
                            row.ExtraAddons ? MarketModifierRegularPrice(rawOption.RegularPrice) : null);
                        option.PhotoSource = string.IsNullOrWhiteSpace(rawOption.SourceImage) ? null
                            : new MenuPhotoReference(rawOption.Id, query.imageRoot, rawOption.SourceImage);
                        options.Add(option);
                    }
                    groups.Add(new(groupPath, Text(row.Name, 200), row.Minimum, row.Maximum, row.Single,
                        options.ToArray(), row.ExtraAddons ? true : null));
                }
                return groups.ToArray();
            }
            finally { ancestors.Remove(item); }
        }
    }

    private async Task<(MarketProduct[] Products, HashSet<string> Incomplete)> ProductsAsync(
        MarketProduct[] products, State state, string org, string store, CancellationToken ct)
    {
        var result = new List<MarketProduct>();
        var incomplete = new HashSet<string>();
        foreach (var product in products)
        {
            // The callback below stores the last option reached, so the failure log can name it;
            // it stays empty if none was reached.
            var optionId = "";
            try
            {
                var current = product with
                {
                    ModifierGroups = product.ModifierGroups is null
                        ? null
                        : await RenderModifierPhotosAsync(product, product.ModifierGroups, state, org, store, id => optionId = id, ct)
                };
                result.Add(current);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                incomplete.Add(product.Id);
                // The product is kept as it was, and its id goes into the incomplete set returned
                // to the caller.
                result.Add(product);
                // Lowercase hex SHA-256 of "org:store:product:option".
                var evidence = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{org}:{store}:{product.Id}:{optionId}")))
                    .ToLowerInvariant();
                // Only this connector's own "galaxy_market_" codes are logged verbatim, and every
                // other failure is logged by its exception type name.
                var reason = ex is InvalidOperationException && ex.Message.StartsWith("galaxy_market_", StringComparison.Ordinal)
                    ? ex.Message : ex.GetType().Name;
                await database.WriteLogAsync("Warning", "GalaxyMarketModifierPhoto",
                    $"item={product.Id}; option={optionId}; outcome=retained_for_retry; reason={reason}", evidence);
            }
        }
        return (result.ToArray(), incomplete);
    }

    private async Task<MarketModifierGroup[]?> RenderModifierPhotosAsync(MarketProduct product, MarketModifierGroup[] modifierGroups,
        State state, string org, string store, Action<string> reached, CancellationToken ct)
    {
        var publisher = new ModifierPhotoPublisher { connector = this, org = org, store = store, ct = ct, state = state, product = product };
        // The publisher keeps the option it reached, which is handed back even when publishing fails.
        try { return await publisher.PublishAsync(modifierGroups); }
        finally { reached(publisher.optionId ?? ""); }
    }
}
