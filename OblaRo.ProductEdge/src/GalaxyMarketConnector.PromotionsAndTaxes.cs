/*
 * Turns promotion rows and tax setup read from a Firebird store database into promotion and tax
 * records for the market connector. ReadMarketPromotions first reads which columns the ITEMS,
 * MIXMATCH and ITEMS_SPECIAL tables actually have, then loads items, mix-match rows and today's
 * specials in chunks, and passes each item through ResolveMarketPromotion. That method chooses
 * between ProjectMarketSpecial and ProjectMarketMix, or returns a warning code. The tax methods
 * check a five-slot rate table with ProjectMarketTaxComponents and build per-item profiles by
 * walking modifier groups depth-first. LocalPrintTarget and IntOrZero are standalone helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace OblaRo.ProductEdge;

public sealed partial class GalaxyMarketConnector : BackgroundService
{
    /// <summary>
    /// Uses the web defaults of System.Text.Json, which are camel-case property names and
    /// case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only IPv4 literals can match. Host names, IPv6 and unparsable text return false without
    /// touching the network interfaces.
    /// </summary>
    internal static bool LocalPrintTarget(string address)
    {
        if (IPAddress.TryParse(address, out var ip) &&
            ip.AddressFamily == AddressFamily.InterNetwork)
        {
            // Returns true as soon as PrinterConnectionProbe.IsLocalTarget accepts the target
            // against any IPv4 unicast address and mask on an interface that is up. Interfaces
            // that are down are ignored.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a =>
                    a.Address.AddressFamily == AddressFamily.InterNetwork &&
                    PrinterConnectionProbe.IsLocalTarget(ip, a.Address, a.IPv4Mask));
        }
        return false;
    }

    internal static MarketPromotionResolution ResolveMarketPromotion(
            MarketPromotionItem item,
            IReadOnlyList<MarketMixPromotion> mixes,
            IReadOnlyList<MarketSpecialPromotion> specials,
            DateTime today)
    {
        // A special counts as active only when it has both dates and today falls between them,
        // inclusive by calendar date. For example, a special that starts and ends today is active
        // all day.
        var activeSpecials = specials.Where(row =>
            row.ItemId == item.ItemId &&
            row.Starts is not null && row.Ends is not null &&
            today.Date >= row.Starts.Value.Date && today.Date <= row.Ends.Value.Date).ToArray();
        // A mix counts as active only when its code matches the item's positive mix code and its
        // price equals the item's current price. Missing dates are treated as open-ended here, but
        // ProjectMarketMix later rejects a mix with only one date.
        var activeMixes = mixes.Where(row =>
            item.MixCode > 0 && row.Code == item.MixCode && row.Price == item.Price &&
            (row.Starts is null ||
             today.Date >= row.Starts.Value.Date) &&
            (row.Ends is null ||
             today.Date <= row.Ends.Value.Date)).ToArray();
        // The checks run in a fixed order: several specials, then special plus mix, then special
        // alone, then several mixes. A conflict among specials is reported before any mix is
        // looked at.
        if (activeSpecials.Length > 1)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_special_ambiguous");
        var legacy = new MarketPromotionResolution(null, null, null);
        if (activeSpecials.Length == 1)
            legacy = ProjectMarketSpecial(item, activeSpecials[0]);
        // When a special and a mix are both active, no promotion is emitted. The projected legacy
        // special is still returned beside the overlap code, so the simple special survives.
        if (activeSpecials.Length != 0 && activeMixes.Length != 0)
            return new MarketPromotionResolution(
                null,
                legacy.LegacySpecial,
                "galaxy_market_promotion_overlap_not_representable");
        if (activeSpecials.Length != 0)
            return legacy;
        if (activeMixes.Length > 1)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_mix_ambiguous");
        return activeMixes.Length == 0
            ? new MarketPromotionResolution(null, null, null)
            : ProjectMarketMix(item, activeMixes[0]);
    }

    /// <summary>
    /// Repeats the code and price match itself, so callers outside ResolveMarketPromotion get an
    /// empty result for a mismatch rather than a wrong projection.
    /// </summary>
    internal static MarketPromotionResolution ProjectMarketMix(
        MarketPromotionItem item,
        MarketMixPromotion mix)
    {
        if (item.MixCode <= 0 || mix.Code != item.MixCode || mix.Price != item.Price)
            return new MarketPromotionResolution(null, null, null);
        if (mix.Starts.HasValue != mix.Ends.HasValue)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_partial_dates");
        // Reaching this line means both dates are set or both are null, so the null-forgiving
        // access to Ends is sound.
        if (mix.Starts.HasValue && mix.Ends!.Value.Date < mix.Starts.Value.Date)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_dates_invalid");
        if (mix.Minimum != 0)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_mix_minimum_unsupported");
        // The quantity must be a whole number from 1 to 99, and the cycles a whole number from 1
        // to 32767. The item price must be above 0 and at most 1000000. The total must be a real
        // discount. Example: quantity 3 at price 2.00 allows any total above 0 and below 6.00, so
        // 5.00 passes and 6.00 is rejected.
        if (mix.Quantity < 1 || mix.Quantity > 99 ||
            decimal.Truncate(mix.Quantity) != mix.Quantity ||
            mix.Cycles <= 0 || mix.Cycles > 32767 ||
            decimal.Truncate(mix.Cycles) != mix.Cycles ||
            item.Price <= 0 || item.Price > 1000000 ||
            mix.Total <= 0 || mix.Total >= mix.Quantity * item.Price)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_mix_invalid");
        int total;
        try
        {
            // A positive total that ToCents turns into zero or less is rejected as invalid.
            total = ToCents(mix.Total);
            if (total <= 0)
                return new MarketPromotionResolution(
                    null,
                    null,
                    "galaxy_market_promotion_mix_invalid");
            // The end is passed as the start of the day after the last date, so the final date is
            // fully covered. A cycle count of 99 is passed as 0, and every other count is passed
            // through unchanged.
            return new MarketPromotionResolution(
                new MarketPromotion(
                    "mix:" + mix.Code.ToString(CultureInfo.InvariantCulture),
                    "mix-match",
                    (int)mix.Quantity,
                    total,
                    mix.Starts is null ? null : ToUtc(mix.Starts.Value.Date),
                    mix.Ends is null
                        ? null
                        : ToUtc(mix.Ends.Value.Date.AddDays(1)),
                    mix.Cycles == 99 ? 0 : (int)mix.Cycles,
                    0,
                    mix.Loyalty),
                null,
                null);
        }
        catch (Exception exception) when (IsRowError(exception))
        {
            // Any row error raised by the conversions above is reported as an invalid mix instead
            // of being thrown.
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_mix_invalid");
        }
    }

    internal static MarketPromotionResolution ProjectMarketSpecial(
            MarketPromotionItem item,
            MarketSpecialPromotion special)
    {
        if (special.ItemId != item.ItemId)
            return new MarketPromotionResolution(null, null, null);
        // Unlike mixes, specials must carry both dates.
        if (special.Starts is null || special.Ends is null ||
            special.Ends.Value.Date < special.Starts.Value.Date)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_dates_invalid");
        var split = special.SplitPrice.Trim();
        // The split price is trimmed before this check, so a value that is only whitespace counts
        // as no split.
        if (special.Minimum != 0 || special.Limit != 0 || special.Loyalty)
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_special_conditions_unsupported");
        // A split price is accepted only when it parses with the invariant culture, allowing just
        // a sign and a decimal point, and equals the plain price. Any real multi-unit split is
        // reported as unsupported.
        if (split.Length != 0 &&
            (!decimal.TryParse(
                 split,
                 NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                 CultureInfo.InvariantCulture,
                 out var splitPrice) ||
             splitPrice != special.Price))
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_split_unsupported");
        // A special that is negative, or not below the item's price, is dropped silently with no
        // warning code.
        if (special.Price < 0 || special.Price >= item.Price)
            return new MarketPromotionResolution(null, null, null);

        MarketSimpleSpecial legacy;
        string hashInput, hash;
        try
        {
            legacy = MapSpecial(
                special.Price,
                special.Starts.Value,
                special.Ends.Value,
                split,
                0,
                0,
                false);
            // When the mapped legacy price is zero, only the legacy special is returned, with no
            // promotion record.
            if (legacy.Price == 0)
                return new MarketPromotionResolution(null, legacy, null);
            // The id hash covers the item, the price and the mapped start and end. The same
            // special gives the same id on every read, and a change to its price or dates gives a
            // new one. The decimal keeps its scale when converted to text, so 1.5 and 1.50 hash
            // differently.
            string[] fields =
            {
                item.ItemId.ToString(CultureInfo.InvariantCulture),
                special.Price.ToString(CultureInfo.InvariantCulture),
                legacy.Start,
                legacy.End
            };
            hashInput = string.Join('|', fields);
            // The value is the first 20 lowercase hex characters of the SHA-256 digest of the
            // joined fields.
            hash = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(hashInput)))
                .ToLowerInvariant()[..20];
            return new MarketPromotionResolution(
                new MarketPromotion(
                    "special:" +
                        item.ItemId.ToString(CultureInfo.InvariantCulture) +
                        ":" + hash,
                    "promo-price",
                    1,
                    legacy.Price,
                    legacy.Start,
                    legacy.End,
                    0,
                    0,
                    false),
                legacy,
                null);
        }
        catch (Exception exception) when (IsRowError(exception))
        {
            return new MarketPromotionResolution(
                null,
                null,
                "galaxy_market_promotion_special_invalid");
        }
    }

    /// <summary>
    /// Returns one entry for every distinct requested id, including ids missing from ITEMS. Each
    /// warning code is also reported through RowWarning before the method returns.
    /// </summary>
    private async Task<Dictionary<int, MarketPromotionResolution>> ReadMarketPromotions(
        FbConnection db,
        FbTransaction tx,
        IEnumerable<int> productIds,
            int priceLevel,
            string org,
            string store,
            CancellationToken ct)
    {
        // The level is put directly into the column name PRICE1 through PRICE5, so only 1 to 5 are
        // accepted.
        if (priceLevel is < 1 or > 5)
            throw new InvalidOperationException("galaxy_market_invalid_price_level");
        var ids = productIds.Distinct().ToArray();
        // Each id starts with an empty resolution, so an id with no ITEMS row ends up with no
        // promotion and no code.
        var result = ids.ToDictionary(
            id => id,
            _ => new MarketPromotionResolution(null, null, null));
        if (ids.Length == 0)
            return result;
        var fields = new HashSet<string>(StringComparer.Ordinal);
        // Collects the existing columns as TABLE.FIELD pairs. The later queries only name optional
        // columns that appear in this set.
        await using (var command = new FbCommand(
                         "SELECT TRIM(RDB$RELATION_NAME)||'.'||TRIM(RDB$FIELD_NAME) " +
                         "FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME IN " +
                         "('ITEMS','MIXMATCH','ITEMS_SPECIAL')",
                         db,
                         tx))
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                fields.Add(reader.GetString(0));
        }

        DateTime today;
        // Today's date comes from the database server, so promotion dates are judged by the store
        // database's date rather than the local clock.
        await using (var command = new FbCommand("SELECT CURRENT_DATE FROM RDB$DATABASE", db, tx))
            today = Convert.ToDateTime(
                await command.ExecuteScalarAsync(ct),
                CultureInfo.InvariantCulture).Date;

        var items = new Dictionary<int, MarketPromotionItem>();
        var mixes = new List<MarketMixPromotion>();
        var specials = new List<MarketSpecialPromotion>();
        var invalidSpecials = new HashSet<int>();
        var invalidMixes = new HashSet<int>();
        // Mix-match data is read only when every listed MIXMATCH column exists. Otherwise
        // mixSchema is false and no MIXMATCH query runs.
        var mixSchema = new[]
        {
            "CODIGO", "PRECIO", "CANTD", "OFFER", "IDATE", "EDATE", "CICLO",
            "MINTOTAL", "LOYALTY"
        }.All(field => fields.Contains("MIXMATCH." + field));
        var specialSchema = new[]
        {
            "ID", "PRICE", "SPLITPRICE", "DSTARTING", "DENDING",
            "LIMITPUR", "MINPUR"
        }.All(field => fields.Contains("ITEMS_SPECIAL." + field));

        // The ids are integers, so they are written straight into the IN list. Chunks of 400 keep
        // each statement bounded.
        foreach (var chunk in ids.Chunk(400))
        {
            await using var command = new FbCommand(
                "SELECT ID,PRICE" + priceLevel +
                "," +
                (fields.Contains("ITEMS.MIX") ? "MIX" : "0") +
                " FROM ITEMS WHERE ID IN (" +
                string.Join(',', chunk) + ")",
                db,
                tx);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The id is converted outside the try block, so a bad id ends the whole read
                // instead of marking one row.
                var id = Convert.ToInt32(
                    reader.GetValue(0),
                    CultureInfo.InvariantCulture);
                try
                {
                    items[id] = new MarketPromotionItem(
                        id,
                        RequiredNumber(reader, 1),
                        reader.IsDBNull(2)
                            ? 0
                            : Convert.ToInt32(
                                reader.GetValue(2),
                                CultureInfo.InvariantCulture));
                }
                catch (Exception exception) when (IsRowError(exception))
                {
                    // A failed item stays out of items, so the resolve loop below never overwrites
                    // this item_invalid code.
                    result[id] = new MarketPromotionResolution(
                        null,
                        null,
                        "galaxy_market_promotion_item_invalid");
                }
            }
        }

        if (mixSchema)
        {
            // Only mix codes used by loaded items are queried, each once.
            var codes = items.Values
                .Where(item => item.MixCode > 0)
                .Select(item => item.MixCode)
                .Distinct()
                .ToArray();
            foreach (var chunk in codes.Chunk(400))
            {
                await using var command = new FbCommand(
                    "SELECT CODIGO,PRECIO,CANTD,OFFER,IDATE,EDATE,CICLO," +
                    "MINTOTAL,LOYALTY FROM MIXMATCH WHERE CODIGO IN (" +
                    string.Join(',', chunk) + ")",
                    db,
                    tx);
                await using var reader = await command.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var code = Convert.ToInt32(
                        reader.GetValue(0),
                        CultureInfo.InvariantCulture);
                    try
                    {
                        mixes.Add(new MarketMixPromotion(
                            code,
                            RequiredNumber(reader, 1),
                            RequiredNumber(reader, 2),
                            RequiredNumber(reader, 3),
                            NullableDate(reader, 4),
                            NullableDate(reader, 5),
                            RequiredNumber(reader, 6),
                            ZeroWhenNull(reader, 7),
                            ZeroWhenNull(reader, 8) != 0));
                    }
                    catch (Exception exception) when (IsRowError(exception))
                    {
                        // A bad mix row marks its whole code as invalid. Every item using that
                        // code is then flagged in the loop below.
                        invalidMixes.Add(code);
                    }
                }
            }
        }

        if (specialSchema)
            foreach (var chunk in ids.Chunk(400))
            {
                // LOYALTY is optional in ITEMS_SPECIAL. When it is absent the query selects 0,
                // which means no loyalty condition.
                var loyaltyExpression = fields.Contains("ITEMS_SPECIAL.LOYALTY")
                    ? "LOYALTY"
                    : "0";
                // The SQL filter already keeps only specials covering today, and
                // ResolveMarketPromotion checks the dates again in memory.
                await using var command = new FbCommand(
                    "SELECT ID,PRICE,SPLITPRICE,DSTARTING,DENDING,LIMITPUR,MINPUR," +
                    loyaltyExpression +
                    " FROM ITEMS_SPECIAL WHERE ID IN (" + string.Join(',', chunk) +
                    ") AND @today BETWEEN DSTARTING AND DENDING",
                    db,
                    tx);
                command.Parameters.AddWithValue("@today", today);
                await using var reader = await command.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var id = Convert.ToInt32(
                        reader.GetValue(0),
                        CultureInfo.InvariantCulture);
                    try
                    {
                        specials.Add(new MarketSpecialPromotion(
                            id,
                            RequiredNumber(reader, 1),
                            reader.IsDBNull(2) ? "" : reader.GetString(2),
                            NullableDate(reader, 3),
                            NullableDate(reader, 4),
                            ZeroWhenNull(reader, 5),
                            ZeroWhenNull(reader, 6),
                            ZeroWhenNull(reader, 7) != 0));
                    }
                    catch (Exception exception) when (IsRowError(exception))
                    {
                        invalidSpecials.Add(id);
                    }
                }
            }
        foreach (var item in items.Values)
        {
            // Because && binds tighter than ||, this is true when the item has a mix code but
            // MIXMATCH lacks columns, or when ITEMS_SPECIAL exists but lacks some required column.
            var mixColumnsMissing =
                (item.MixCode > 0 && !mixSchema) ||
                fields.Any(field => field.StartsWith(
                    "ITEMS_SPECIAL.",
                    StringComparison.Ordinal)) && !specialSchema;
            // If the current schema cannot prove the complete promotion
            // row, keep only the existing supported ITEMS_SPECIAL subset and
            // never fall back to stale/partial mix-match values.
            var resolution = ResolveMarketPromotion(item, mixes, specials, today);
            // Precedence order: an incomplete schema keeps only the legacy special, and an invalid
            // special row drops everything. An invalid mix row keeps the legacy special. Otherwise
            // the resolved result is used.
            result[item.ItemId] = mixColumnsMissing
                ? new MarketPromotionResolution(
                      null,
                      resolution.LegacySpecial,
                      "galaxy_market_promotion_schema_incomplete")
                : invalidSpecials.Contains(item.ItemId)
                    ? new MarketPromotionResolution(
                          null,
                          null,
                          "galaxy_market_promotion_row_invalid")
                    : invalidMixes.Contains(item.MixCode)
                        ? new MarketPromotionResolution(
                              null,
                              resolution.LegacySpecial,
                              "galaxy_market_promotion_row_invalid")
                        : resolution;
        }

        // Warnings are awaited one at a time. They include codes set while reading items, not only
        // those from resolution.
        foreach (var row in result.Where(row => row.Value.Code is not null))
            await RowWarning(
                row.Value.Code!,
                row.Key,
                org,
                store);
        return result;
    }

    internal static MarketTaxComponent[] ProjectMarketTaxComponents(
        IReadOnlyList<MarketTaxRateSource> rates,
        IReadOnlyList<decimal?> flags)
    {
        // Requires exactly five rates and five flags, with slots 1 to 5 each used once. Duplicate
        // or missing slots fail the sorted comparison.
        if (rates.Count != 5 || flags.Count != 5 ||
            !rates.Select(rate => rate.Slot).Order()
                .SequenceEqual(new[] { 1, 2, 3, 4, 5 }))
            throw new InvalidOperationException(
                "galaxy_market_tax_profile_slots_invalid");
        var components = new List<MarketTaxComponent>(5);
        foreach (var rate in rates.OrderBy(rate => rate.Slot))
        {
            var name = rate.Name?.Trim();
            // A name must be 1 to 40 characters after trimming and contain no control characters.
            // The percent must be present and within 0 to 100.
            if (string.IsNullOrEmpty(name) || name.Length > 40 ||
                name.Any(char.IsControl) || rate.Percent is null ||
                rate.Percent < 0 || rate.Percent > 100)
                throw new InvalidOperationException(
                    "galaxy_market_tax_profile_rate_invalid");
            // Scaling by 10000 and requiring a whole result allows at most four decimal places.
            // For example, 8.875 becomes 88750 and passes, while 8.87501 fails.
            var basisPoints = rate.Percent.Value * 10000m;
            if (basisPoints != decimal.Truncate(basisPoints))
                throw new InvalidOperationException(
                    "galaxy_market_tax_profile_precision_invalid");
            // Flags are indexed by slot, not by the position in rates. A null flag fails the
            // pattern and is rejected.
            var flag = flags[rate.Slot - 1];
            if (flag is not (0m or 1m))
                throw new InvalidOperationException(
                    "galaxy_market_tax_profile_flag_invalid");
            components.Add(new MarketTaxComponent(
                rate.Slot,
                name,
                (int)basisPoints,
                flag == 1m));
        }
        return components.ToArray();
    }

    internal static async Task<MarketTaxProfile> ProjectMarketTaxProfileAsync(
        int itemId,
        IReadOnlyList<MarketTaxRateSource> rates,
        IReadOnlyList<decimal?> flags,
        Func<int, CancellationToken, Task<MarketTaxGroupSource[]>> groupsForItem,
        CancellationToken ct = default)
    {
        // The item id is also the id of the root group passed to groupsForItem.
        if (itemId <= 0)
            throw new InvalidOperationException(
                "galaxy_market_tax_profile_item_invalid");
        var components = ProjectMarketTaxComponents(rates, flags);
        const string schema = "2026-07-20-item-modifier-tax-1";
        const string profileId = "item:1:line-5-total-2";
        var profiles = new List<MarketModifierTaxProfile>();
        // ancestors holds only the groups on the current path, so a cycle is rejected. The same
        // group can still be reached from different parents.
        var ancestors = new HashSet<int>();
        var paths = new HashSet<string>(StringComparer.Ordinal);
        var optionCount = 0;
        var groupCount = 0;

        // Walks the groups depth-first. An option with a positive subgroup is walked recursively,
        // and every other option adds one leaf profile.
        async Task Walk(int groupId, string path, int depth)
        {
            ct.ThrowIfCancellationRequested();
            // The root is at depth 0, so at most five group levels are allowed.
            if (depth >= 5 || groupId <= 0 || !ancestors.Add(groupId))
                throw new InvalidOperationException(
                    "galaxy_market_tax_profile_graph_invalid");
            // groupCount is shared across the whole walk, capping the total number of groups at
            // 512. The second test caps the number of path segments.
            if (++groupCount > 512 ||
                (path.Length == 0 ? 0 : path.Count(ch => ch == '>') + 1) >= 32)
                throw new InvalidOperationException(
                    "galaxy_market_tax_profile_count_exceeded");
            // Paths are built from option ids. Two options with the same id in one group would
            // produce the same path and be rejected here.
            if (!paths.Add(path))
                throw new InvalidOperationException(
                    "galaxy_market_tax_profile_path_collision");
            foreach (var option in await groupsForItem(groupId, ct))
            {
                if (++optionCount > 4096)
                    throw new InvalidOperationException(
                        "galaxy_market_tax_profile_count_exceeded");
                // Only 0 or 1 is accepted for Employee, and the value is not used further.
                if (option.Employee != 0 && option.Employee != 1)
                    throw new InvalidOperationException(
                        "galaxy_market_tax_profile_option_invalid");
                var optionPath = path.Length == 0
                    ? option.Id.ToString(CultureInfo.InvariantCulture)
                    : path + ">" + option.Id.ToString(CultureInfo.InvariantCulture);
                if (option.SubgroupId.HasValue && option.SubgroupId.Value > 0)
                {
                    await Walk(
                        option.SubgroupId.Value,
                        optionPath,
                        depth + 1);
                    continue;
                }
                // The hash input is the fixed schema string and the components in slot order only.
                // The leaf id therefore depends on the item and the tax setup, not on the option
                // or its path.
                var material = schema + "|" + string.Join('|', components
                    .OrderBy(component => component.Slot)
                    .SelectMany(component => new[]
                    {
                        "material",
                        component.Slot.ToString(CultureInfo.InvariantCulture),
                        component.Named ? "1" : "0",
                        component.Percent.ToString(CultureInfo.InvariantCulture)
                    }));
                var hash = Convert.ToHexString(
                        SHA256.HashData(Encoding.UTF8.GetBytes(material)))
                    .ToLowerInvariant()[..20];
                profiles.Add(new MarketModifierTaxProfile(
                    itemId + ":" + profileId + ":" + hash,
                    components));
            }
            // Removing the group after its options are done lets sibling branches visit it again
            // without being treated as a cycle.
            ancestors.Remove(groupId);
        }
        // The walk starts at the item with an empty path.
        await Walk(itemId, "", 0);
        return new MarketTaxProfile(
            1,
            "exclusive",
            "line-5-total-2",
            components,
            profiles.OrderBy(profile => profile.Id, StringComparer.Ordinal).ToArray());
    }

    internal static MarketTaxRateSource[] RequireMarketTaxSetup(
        IReadOnlyList<(int Id, MarketTaxRateSource[] Rates)> rows)
    {
        // Requires exactly one setup row, and that row's id must be 1.
        if (rows.Count != 1 || rows[0].Id != 1)
            throw new InvalidOperationException(
                "galaxy_market_tax_profile_setup_invalid");
        var rates = rows[0].Rates;
        // Passing all-zero flags means only the slot, name, percent and precision checks can fail.
        // The projected components are discarded.
        ProjectMarketTaxComponents(
            rates,
            new decimal?[] { 0m, 0m, 0m, 0m, 0m });
        return rates;
    }

    /// <summary>
    /// Returns 0 for a database null. Otherwise it converts the value with the invariant culture,
    /// and non-numeric values throw.
    /// </summary>
    internal static int IntOrZero(FbDataReader r, int n) =>
        r.IsDBNull(n)
            ? 0
            : Convert.ToInt32(r.GetValue(n), CultureInfo.InvariantCulture);
}
