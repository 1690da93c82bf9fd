/*
 * Builds the Firebird SQL fragments and parameters for a catalog item search in one of five modes.
 * A caller splits the term with Words and may compute zero-padded barcode variants with
 * BarcodeAlternatives. It then takes the filter from Where and the sort from Order, and binds
 * values through AddParameters. The placeholders written into the SQL must match the parameters
 * AddParameters adds, so each call needs the same mode, word count and variant count.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

internal static class FirebirdCatalogSearch
{
    /// <summary>
    /// Trims and lowercases the mode; null, blank or any unknown value falls back to barcode, so
    /// every method treats an unrecognized mode as a barcode search.
    /// </summary>
    internal static string NormalizeMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "starting" => "starting",
        "reference" => "reference",
        "containing" => "containing",
        "section" => "section",
        _ => "barcode",
    };

    /// <summary>
    /// Splits on spaces, drops empty pieces and keeps at most eight words, the same cap Where
    /// applies to containing searches.
    /// </summary>
    internal static string[] Words(string term) => term
        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Take(8)
        .ToArray();

    /// <summary>
    /// Returns the term's digits zero-padded to every other length up to 16, for barcode mode only.
    /// Example: "00012345" with includeShort false strips to "12345", minimumLength is 8, and
    /// lengths 9 to 16 give eight values from "000012345" to "0000000000012345". The term's own
    /// length always falls in the range and is skipped, so at most 15 values come back.
    /// </summary>
    internal static string[] BarcodeAlternatives(
        string term,
        string searchBy,
        bool includeShort = false)
    {
        if (NormalizeMode(searchBy) != "barcode"
            || term.Length < (includeShort ? 1 : 8)
            || term.Length > 16
            || term.Any(c => !char.IsAsciiDigit(c)))
            return Array.Empty<string>();
        var digits = term.TrimStart('0');
        if (digits.Length == 0) return Array.Empty<string>();
        var minimumLength = Math.Max(includeShort ? 1 : 8, digits.Length);
        return Enumerable.Range(minimumLength, 17 - minimumLength)
            .Where(length => length != term.Length)
            .Select(length => digits.PadLeft(length, '0'))
            .ToArray();
    }

    internal static string AlternativeParameters(int count)
    {
        if (count is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(count));
        return string.Join(',', Enumerable.Range(0, count)
            .Select(index => $"@barcode_pad{index}"));
    }

    internal static void AddBarcodeParameters(FbCommand command, string[] alternatives)
    {
        for (var index = 0; index < alternatives.Length; index++)
        {
            command.Parameters.Add($"@barcode_pad{index}", FbDbType.VarChar, 16).Value = alternatives[index];
        }
    }

    internal static string Where(
        string searchBy,
        int wordCount,
        bool auxiliaryCodesAvailable = true,
        bool typedParameters = false,
        int alternativeCount = 0)
    {
        var query = typedParameters ? "CAST(@query AS VARCHAR(100))" : "@query";
        var alternativeParameters = AlternativeParameters(alternativeCount);
        var barcodeAlternative = alternativeCount == 0
            ? ""
            : " OR i.BARCODE IN (" + alternativeParameters + ")";
        var auxiliaryAlternative = alternativeCount == 0
            ? ""
            : " OR aux.BARCODE IN (" + alternativeParameters + ")";
        // The ITEMS_AUX subquery matches auxiliary barcodes by prefix and, when variants exist, by
        // exact padded value; it is left out when auxiliaryCodesAvailable is false.
        var auxiliary = auxiliaryCodesAvailable
            ? $" OR i.ID IN (SELECT aux.ID FROM ITEMS_AUX aux WHERE aux.BARCODE STARTING WITH {query}{auxiliaryAlternative})"
            : "";
        // Containing mode ANDs one CONTAINING test per word, clamped to 1 to 8 tests. Barcode mode
        // ORs the barcode prefix, the exact item ID and any padded or auxiliary matches.
        return NormalizeMode(searchBy) switch
        {
            "starting" => $"i.DESCRIP STARTING WITH {query}",
            "reference" => $"(i.REFERENCE STARTING WITH {query} OR i.NUMSTOCK1 STARTING WITH {query} OR i.NUMSTOCK2 STARTING WITH {query} OR i.NUMSTOCK3 STARTING WITH {query})",
            "containing" => string.Join(" AND ", Enumerable.Range(0, Math.Clamp(wordCount, 1, 8))
                .Select(index => "i.DESCRIP CONTAINING " +
                    (typedParameters ? $"CAST(@word{index} AS VARCHAR(100))" : $"@word{index}"))),
            "section" => "i.SECTION=@section",
            _ => $"(i.BARCODE STARTING WITH {query} OR i.ID=@item_id{barcodeAlternative}{auxiliary})"
        };
    }

    /// <summary>
    /// Returns an ORDER BY list in which barcode searches rank rows with a CASE, so the closest
    /// match comes first, then break ties on barcode and ID.
    /// </summary>
    internal static string Order(
        string searchBy,
        bool auxiliaryCodesAvailable = true,
        bool typedParameters = false,
        int alternativeCount = 0)
    {
        var query = typedParameters ? "CAST(@query AS VARCHAR(100))" : "@query";
        var auxiliaryBoost = auxiliaryCodesAvailable
            ? $" WHEN EXISTS (SELECT 1 FROM ITEMS_AUX exact_aux WHERE exact_aux.ID=i.ID AND TRIM(exact_aux.BARCODE)=TRIM({query})) THEN 3"
            : "";
        // With padded variants the ranks are 0 exact trimmed barcode, 1 exact auxiliary code, 2
        // item ID, 3 padded barcode, 4 padded auxiliary code, 5 barcode prefix and 6 anything
        // else.
        if (NormalizeMode(searchBy) == "barcode" && alternativeCount > 0)
        {
            var parameters = AlternativeParameters(alternativeCount);
            var alternativeAuxiliaryBoost = auxiliaryCodesAvailable
                ? $" WHEN EXISTS (SELECT 1 FROM ITEMS_AUX aux WHERE aux.ID=i.ID AND aux.BARCODE IN ({parameters})) THEN 4"
                : "";
            var exactAuxiliaryBoost = auxiliaryCodesAvailable
                ? $" WHEN EXISTS (SELECT 1 FROM ITEMS_AUX aux WHERE aux.ID=i.ID AND aux.BARCODE={query}) THEN 1"
                : "";
            return $"CASE WHEN TRIM(i.BARCODE)=TRIM({query}) THEN 0{exactAuxiliaryBoost} WHEN i.ID=@item_id THEN 2 WHEN i.BARCODE IN ({parameters}) THEN 3{alternativeAuxiliaryBoost} WHEN i.BARCODE STARTING WITH {query} THEN 5 ELSE 6 END,i.BARCODE,i.ID";
        }
        // Without variants an exact auxiliary match ranks after prefix matches; starting,
        // containing and section modes all sort by description.
        return NormalizeMode(searchBy) switch
        {
            "barcode" => $"CASE WHEN TRIM(i.BARCODE)=TRIM({query}) THEN 0 WHEN i.ID=@item_id THEN 1 WHEN i.BARCODE STARTING WITH {query} THEN 2{auxiliaryBoost} ELSE 4 END,i.BARCODE,i.ID",
            "reference" => "i.REFERENCE,i.ID",
            _ => "i.DESCRIP,i.ID"
        };
    }

    internal static void AddParameters(
        FbCommand command,
        string term,
        string searchBy,
        string[] words,
        string[]? alternatives = null)
    {
        // The term doubles as the item ID or section number when it parses as an invariant
        // integer; otherwise -1 is bound.
        var numeric = int.TryParse(
            term,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var itemId);
        switch (NormalizeMode(searchBy))
        {
            case "containing":
                for (var index = 0; index < words.Length; index++)
                    command.Parameters.Add($"@word{index}", FbDbType.VarChar, 100).Value =
                        words[index].ToUpperInvariant();
                break;
            case "section":
                command.Parameters.Add("@section", FbDbType.Integer).Value = numeric
                    ? itemId
                    : -1;
                break;
            default:
                command.Parameters.Add("@query", FbDbType.VarChar, 100).Value = term.ToUpperInvariant();
                // Only barcode mode binds @item_id; padded variants are bound whenever an array is
                // supplied.
                if (NormalizeMode(searchBy) == "barcode")
                    command.Parameters.Add("@item_id", FbDbType.Integer).Value = numeric
                        ? itemId
                        : -1;
                if (alternatives is not null) AddBarcodeParameters(command, alternatives);
                break;
        }
    }
}
