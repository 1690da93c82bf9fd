/*
 * Searches one store's Firebird item catalog for shelf-sign data and works out each hit's sign
 * price from a mix-and-match deal, an item special or the regular price. SearchAsync loads the
 * store's connection profile, opens a read-only snapshot transaction, checks which optional tables
 * exist and builds paged SQL with BuildItemSearchSql. It then runs one or two offer queries per
 * returned row inside that same transaction. The formatting helpers turn raw columns into sign
 * strings, unit labels and MM/dd/yyyy dates, and they map null columns to zero or to an empty
 * string.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;
using System.Globalization;

namespace OblaRo.ProductEdge;

public sealed class FirebirdPriceSignService
{
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;

    public FirebirdPriceSignService(
        FirebirdConnectionProfileStore profiles,
        Microsoft.Extensions.Options.IOptions<EdgeOptions> options)
    { _profiles = profiles; _options = options.Value; }

    /// <summary>
    /// Picks one page of matching IDs in an inner query, then joins back to ITEMS for the display
    /// columns. The select list order must match the ordinals in ReadSourceItem. With an offset the
    /// page is 26 rows, without one it is 100, and a negative offset is clamped to 0. For example,
    /// offset 52 gives FIRST 26 SKIP 52, and a null offset gives FIRST 100 SKIP 0.
    /// </summary>
    internal static string BuildItemSearchSql(
        bool auxiliaryCodesAvailable,
        string searchBy = "barcode",
        int wordCount = 1,
        int? offset = null,
        string active = "1=1",
        int alternativeCount = 0)
    {
        // The clause and the order are built from the same mode, auxiliary-code flag and
        // alternative count, so both parts describe one search.
        string clause = FirebirdCatalogSearch.Where(
            searchBy,
            wordCount,
            auxiliaryCodesAvailable,
            true,
            alternativeCount);
        string order = FirebirdCatalogSearch.Order(
            searchBy,
            auxiliaryCodesAvailable,
            true,
            alternativeCount);
        int pageSize = offset.HasValue ? 26 : 100;
        // The outer ORDER BY repeats the inner one because the join does not keep the order of the
        // matched subquery.
        return $"""
            SELECT FIRST {pageSize} i.ID,i.BARCODE,i.DESCRIP,i.PRICE1,i.MIX,i.MEASURE,
                   i.DELI,i.CASEQTY,i.VOLUMEN,i.UNIT,i.IMAGE_PATH
            FROM (SELECT FIRST {pageSize} SKIP {Math.Max(0, offset ?? 0)} i.ID FROM ITEMS i
                  WHERE ({clause}) AND {active} ORDER BY {order}) matched
            JOIN ITEMS i ON i.ID=matched.ID
            ORDER BY {order}
            """;
    }

    public async Task<IReadOnlyList<FirebirdPriceSignItem>> SearchAsync(
        string organizationId,
        string storeId,
        string query,
        CancellationToken cancellationToken = default,
        string searchBy = "barcode",
        int? offset = null)
    {
        // A null, empty or whitespace-only query returns an empty list before any profile lookup
        // or connection is made.
        string normalized = query?.Trim().ToUpperInvariant() ?? "";
        if (normalized.Length == 0)
            return Array.Empty<FirebirdPriceSignItem>();
        string mode = FirebirdCatalogSearch.NormalizeMode(searchBy);
        string[] words = FirebirdCatalogSearch.Words(normalized);

        ProtectedFirebirdConnectionProfile profile =
            await _profiles.RequireAsync(
                organizationId,
                storeId,
                cancellationToken);
        await using FbConnection connection =
            new(BuildConnection(profile).ConnectionString);
        // Concurrency gives a snapshot, so the item search and every later offer query see the
        // same data. NoWait makes a lock conflict fail at once instead of blocking, and Read makes
        // the transaction read-only.
        await connection.OpenAsync(cancellationToken);
        await using FbTransaction transaction =
            await connection.BeginTransactionAsync(
                new FbTransactionOptions
                {
                    TransactionBehavior =
                        FbTransactionBehavior.Concurrency
                        |
                        FbTransactionBehavior.NoWait
                        |
                        FbTransactionBehavior.Read
                }, cancellationToken);

        decimal feeRate =
            await DisplayPriceFee.ReadAsync(connection, transaction, cancellationToken);
        // These probes shape the rest of the search. Without ITEMS_AUX the generated SQL changes,
        // and without MIXMATCH or ITEMS_SPECIAL that offer lookup is skipped for every row.
        bool auxiliaryCodesAvailable =
            await TableExistsAsync(
                connection,
                transaction,
                "ITEMS_AUX",
                cancellationToken);
        bool mixMatchAvailable =
            await TableExistsAsync(
                connection,
                transaction,
                "MIXMATCH",
                cancellationToken);
        bool itemSpecialAvailable =
            await TableExistsAsync(
                connection,
                transaction,
                "ITEMS_SPECIAL",
                cancellationToken);
        string active =
            await FirebirdSoftDelete.PredicateAsync(
                connection,
                transaction,
                "ITEMS",
                "i",
                cancellationToken);
        // Barcode alternatives are looked up only in barcode mode. Other modes pass an empty
        // array, so the SQL is built with an alternative count of 0.
        string[] alternatives = mode == "barcode"
            ? await FirebirdBarcodePolicy.SearchAlternativesAsync(
                normalized,
                connection,
                transaction,
                cancellationToken)
            : Array.Empty<string>();
        await using FbCommand command = new(
            BuildItemSearchSql(
                auxiliaryCodesAvailable,
                mode,
                words.Length,
                offset,
                active,
                alternatives.Length),
            connection,
            transaction);
        FirebirdCatalogSearch.AddParameters(
            command,
            normalized,
            mode,
            words,
            alternatives);

        // The reader is fully drained and disposed before the offer queries start, so the per-item
        // commands never run while the search reader is still open.
        List<SourcePriceSignItem> sourceItems = [];
        await using (FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                sourceItems.Add(ReadSourceItem(reader));

        List<FirebirdPriceSignItem> result = new(sourceItems.Count);
        foreach (SourcePriceSignItem source in sourceItems)
        {
            // Each row costs at least one extra round trip, and two when a mix-match lookup finds
            // nothing and item specials exist. A full page can therefore add up to 200 queries.
            ResolvedPriceSignOffer offer = await ReadOfferAsync(
                connection,
                transaction,
                source,
                mixMatchAvailable,
                itemSpecialAvailable,
                cancellationToken);
            // The regular price is rounded half away from zero, so 1.005 becomes 1.01. The offer
            // lookup above used the unrounded value.
            result.Add(new FirebirdPriceSignItem(
                source.ItemId,
                source.Barcode,
                source.Description,
                decimal.Round(source.RegularPrice, 2, MidpointRounding.AwayFromZero),
                offer.SignPrice,
                offer.Source,
                offer.StartDate,
                offer.EndDate,
                offer.MinimumPurchase,
                offer.PurchaseLimit,
                MeasureLabel(source.Measure, source.Deli),
                UnitSizeLabel(source.CaseQuantity, source.Volume, source.Unit),
                source.ImagePath,
                feeRate));
        }

        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Chooses the sign price in a fixed order: an active mix-and-match deal, then an active item
    /// special, then the regular price. Every query reads inside the caller's snapshot transaction.
    /// </summary>
    private static async Task<ResolvedPriceSignOffer> ReadOfferAsync(
        FbConnection connection,
        FbTransaction transaction,
        SourcePriceSignItem source,
        bool mixMatchAvailable,
        bool itemSpecialAvailable,
        CancellationToken cancellationToken)
    {
        // A mix-match row counts only when its PRECIO equals the item's unrounded regular price.
        // Both its dates must be null, or both set with today between them, and the newest start
        // date wins.
        if (mixMatchAvailable && source.MixCode > 0)
        {
            await using FbCommand command = new(
                """
                SELECT FIRST 1 CANTD,OFFER,IDATE,EDATE,MINTOTAL,CICLO
                FROM MIXMATCH
                WHERE CODIGO=@code AND PRECIO=@price
                  AND ((IDATE IS NULL AND EDATE IS NULL)
                    OR (IDATE IS NOT NULL AND EDATE IS NOT NULL
                      AND CURRENT_DATE BETWEEN IDATE AND EDATE))
                ORDER BY IDATE DESC,EDATE DESC
                """, connection, transaction);
            command.Parameters.AddWithValue("@code", source.MixCode);
            command.Parameters.AddWithValue("@price", source.RegularPrice);
            await using FbDataReader reader =
                await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                // For example, CANTD 3 and OFFER 5 give "3/5.00". A CICLO of 99 becomes a purchase
                // limit of 0, and negative limits also become 0.
                int quantity = Integer(reader, 0);
                decimal offer = Money(reader, 1);
                return new ResolvedPriceSignOffer(
                    FormatSignPrice(quantity, offer),
                    "mix_match",
                    DateText(reader, 2),
                    DateText(reader, 3),
                    Money(reader, 4),
                    Integer(reader, 5) == 99 ? 0 : Math.Max(0, Integer(reader, 5)));
            }
        }

        // Unlike mix-match rows, an item special needs both dates set, so a dateless special never
        // applies.
        if (itemSpecialAvailable)
        {
            await using FbCommand command = new(
                """
                SELECT FIRST 1 SPLITPRICE,DSTARTING,DENDING,MINPUR,LIMITPUR,PRICE
                FROM ITEMS_SPECIAL
                WHERE ID=@id
                  AND DSTARTING IS NOT NULL AND DENDING IS NOT NULL
                  AND CURRENT_DATE BETWEEN DSTARTING AND DENDING
                ORDER BY DSTARTING DESC,DENDING DESC
                """, connection, transaction);
            command.Parameters.AddWithValue("@id", source.ItemId);
            await using FbDataReader reader =
                await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                // SPLITPRICE text wins when it parses. Otherwise NormalizeSignPrice falls back to
                // the numeric PRICE column.
                string splitPrice = Text(reader, 0);
                decimal price = Money(reader, 5);
                return new ResolvedPriceSignOffer(
                    NormalizeSignPrice(splitPrice, price),
                    "item_special",
                    DateText(reader, 1),
                    DateText(reader, 2),
                    Money(reader, 3),
                    Math.Max(0, Integer(reader, 4)));
            }
        }

        // The regular fallback has no dates, no minimum and no limit.
        return new ResolvedPriceSignOffer(
            source.RegularPrice.ToString("0.00", CultureInfo.InvariantCulture),
            "regular",
            "",
            "",
            0,
            0);
    }

    /// <summary>
    /// A quantity of 0 or 1 shows only the amount, for example "4.99". A quantity of 2 or more uses
    /// the multi-buy form, for example 2 and 5 give "2/5.00".
    /// </summary>
    internal static string FormatSignPrice(int quantity, decimal offer) =>
        quantity <= 1
            ? offer.ToString("0.00", CultureInfo.InvariantCulture)
            : $"{quantity.ToString(CultureInfo.InvariantCulture)}/{offer.ToString("0.00", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Spaces are removed before parsing, so "2 / 5" becomes "2/5.00" and "3.5" becomes "3.50". A
    /// zero quantity, a zero amount, a negative single amount or unreadable text all fall back to
    /// numericPrice. Empty entries are dropped, so "/5" is read as the single amount "5.00".
    /// "1/2.50" shows as "2.50" because FormatSignPrice hides a quantity of 1.
    /// </summary>
    internal static string NormalizeSignPrice(string splitPrice, decimal numericPrice)
    {
        string normalized = splitPrice.Replace(" ", "", StringComparison.Ordinal).Trim();
        if (normalized.Length > 0)
        {
            string[] parts = normalized.Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 2
                && int.TryParse(
                    parts[0],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int quantity)
                && quantity > 0
                && decimal.TryParse(
                    parts[1],
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal amount)
                && amount > 0m)
                return FormatSignPrice(quantity, amount);
            if (parts.Length == 1
                && decimal.TryParse(
                    parts[0],
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal singleAmount)
                && singleAmount >= 0m)
                return singleAmount.ToString("0.00", CultureInfo.InvariantCulture);
        }
        return numericPrice.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The deli flag forces "LB" whatever the measure code is, and unknown codes show as "EA".
    /// </summary>
    internal static string MeasureLabel(int measure, bool deli) => deli ? "LB" : measure switch
    {
        1 => "EA",
        2 => "CP",
        3 => "KIT",
        4 => "LB",
        5 => "OZ",
        6 => "BTL",
        7 => "CT",
        8 => "BOX",
        _ => "EA"
    };

    /// <summary>
    /// Builds a label in the form count x volume plus unit. For example, case 12, volume 16.9 and
    /// unit 3 give "12x16.90FL.OZ". A volume of 0 gives "12xNONE", and an unknown unit code leaves
    /// no suffix, as in "6x2.00". The count drops trailing zeros, so 1.50 shows as "1.5".
    /// </summary>
    internal static string UnitSizeLabel(
        decimal caseQuantity,
        decimal volume,
        int unit)
    {
        string count = caseQuantity.ToString("0.##", CultureInfo.InvariantCulture);
        if (volume == 0m)
            return $"{count}xNONE";
        string unitLabel = unit switch
        {
            1 => "OZ",
            2 => "LB",
            3 => "FL.OZ",
            4 => "PINT",
            5 => "QUART",
            6 => "GALLON",
            7 => "ML",
            8 => "LT",
            9 => "CT",
            _ => ""
        };
        string amount = volume.ToString("0.00", CultureInfo.InvariantCulture);
        return $"{count}x{amount}{unitLabel}";
    }

    /// <summary>
    /// The ordinals follow the SELECT list in BuildItemSearchSql. Only a DELI value of exactly 1
    /// marks the item as deli, and a null column counts as 0.
    /// </summary>
    private static SourcePriceSignItem ReadSourceItem(System.Data.Common.DbDataReader reader) => new(
        Integer(reader, 0),
        Text(reader, 1),
        Text(reader, 2),
        Money(reader, 3),
        Integer(reader, 4),
        Integer(reader, 5),
        Integer(reader, 6) == 1,
        Money(reader, 7),
        Money(reader, 8),
        Integer(reader, 9),
        Text(reader, 10));

    private static async Task<bool> TableExistsAsync(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        CancellationToken cancellationToken)
    {
        // RDB$RELATION_NAME is a fixed-width CHAR padded with spaces, so it is trimmed before the
        // exact, case-sensitive comparison. Callers pass upper-case table names for this reason.
        await using FbCommand command = new(
            "SELECT COUNT(*) FROM RDB$RELATIONS WHERE TRIM(RDB$RELATION_NAME)=@table",
            connection,
            transaction);
        command.Parameters.AddWithValue("@table", table);
        object? value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Pooling is off, so every search opens and closes its own physical connection. The configured
    /// command timeout is clamped to the range 5 to 600 seconds, so 0 becomes 5 and 1000 becomes
    /// 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(
        ProtectedFirebirdConnectionProfile profile) => new()
    {
        Database = profile.Database,
        DataSource = profile.Host,
        Port = profile.Port,
        UserID = profile.User,
        Password = profile.Password,
        Charset = profile.Charset,
        Dialect = 3,
        Pooling = false,
        NoDatabaseTriggers = true,
        NoGarbageCollect = true,
        ConnectionTimeout = 15,
        CommandTimeout = Math.Clamp(
            _options.LegacyFirebirdCommandTimeoutSeconds,
            5,
            600),
        ServerType = FbServerType.Default
    };

    /// <summary>
    /// A null date becomes an empty string. Any other value is converted and shown as MM/dd/yyyy,
    /// for example 03/07/2024.
    /// </summary>
    private static string DateText(
        System.Data.Common.DbDataReader reader,
        int ordinal) => reader.IsDBNull(ordinal)
        ? ""
        : Convert.ToDateTime(
            reader.GetValue(ordinal),
            CultureInfo.InvariantCulture).ToString(
            "MM/dd/yyyy",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// A null column is read as 0, so a missing price or minimum purchase shows as zero instead of
    /// throwing.
    /// </summary>
    private static decimal Money(
        System.Data.Common.DbDataReader reader,
        int ordinal) => reader.IsDBNull(ordinal)
        ? 0
        : Convert.ToDecimal(
            reader.GetValue(ordinal),
            CultureInfo.InvariantCulture);

    private static int Integer(
        System.Data.Common.DbDataReader reader,
        int ordinal) => reader.IsDBNull(ordinal)
        ? 0
        : Convert.ToInt32(
            reader.GetValue(ordinal),
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Surrounding spaces are trimmed, which strips the padding from fixed-width CHAR columns. A
    /// null column becomes an empty string.
    /// </summary>
    private static string Text(
        System.Data.Common.DbDataReader reader,
        int ordinal) => reader.IsDBNull(ordinal)
        ? ""
        : Convert.ToString(
            reader.GetValue(ordinal),
            CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>
    /// Holds one search row exactly as read, before any offer is resolved or any rounding is
    /// applied.
    /// </summary>
    private sealed record SourcePriceSignItem(
        int ItemId,
        string Barcode,
        string Description,
        decimal RegularPrice,
        int MixCode,
        int Measure,
        bool Deli,
        decimal CaseQuantity,
        decimal Volume,
        int Unit,
        string ImagePath);

    /// <summary>
    /// Holds the chosen sign price already formatted as text, along with where it came from. The
    /// dates are empty and the amounts are 0 when the regular price is used.
    /// </summary>
    private sealed record ResolvedPriceSignOffer(
        string SignPrice,
        string Source,
        string StartDate,
        string EndDate,
        decimal MinimumPurchase,
        int PurchaseLimit);
}
