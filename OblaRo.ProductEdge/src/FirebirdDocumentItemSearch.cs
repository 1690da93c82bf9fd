/*
 * Builds the WHERE and ORDER BY fragments and binds the matching parameters for an item lookup
 * against the ITEMS and ITEMS_AUX tables, steered by a search-mode string. Every entry point first
 * reduces that string with NormalizeMode, so any unknown or null mode is treated as "barcode". A
 * caller builds the fragments with BuildWhere and BuildOrder, then binds values with
 * AddParameters, passing the same mode and the same count of words or alternatives. Those counts
 * must agree, because the SQL names @wordN and the alternative parameters that AddParameters later
 * creates.
 */
using System;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using System.Globalization;
using System.Linq;

namespace OblaRo.ProductEdge;

internal static class FirebirdDocumentItemSearch
{
    /// <summary>
    /// Row cap for one search.
    /// </summary>
    internal const int ResultLimit = 50;

    internal static string NormalizeMode(string value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "starting" => "starting",
            "reference" => "reference",
            "containing" => "containing",
            "camera-retail" => "camera-retail",
            "invoice" => "invoice",
            "invoice-upc" => "invoice-upc",
            "invoice-aux" => "invoice-aux",
            "invoice-barcode-zeros" => "invoice-barcode-zeros",
            "invoice-reference" => "invoice-reference",
            "section" => "section",
            _ => "barcode"
        };

    /// <summary>
    /// True for the modes whose SQL can also test alternative barcodes; AddParameters binds those
    /// alternatives only in these modes.
    /// </summary>
    internal static bool MatchesBarcodeAlternatives(string searchBy)
    {
        string mode = NormalizeMode(searchBy);
        return mode is "barcode" or "camera-retail" or "invoice" or "invoice-barcode-zeros";
    }

    /// <summary>
    /// Returns the UPC-A or EAN-13 code minus its check digit when the digit is valid, otherwise
    /// null. Unknown scan modes expect length 0, so any non-empty term gives null.
    /// </summary>
    internal static string CameraRetailBody(string term, string scanMode)
    {
        int expected = scanMode switch
        {
            "camera-upc-a" => 12,
            "camera-ean-13" => 13,
            _ => 0
        };
        if (term.Length != expected ||
            !FirebirdBarcodePolicy.PrintableNumeric(term))
            return null;
        int sum = 0;
        // Walks from the digit before the check digit down to the first. A digit gets weight 3
        // when its distance from the end is even. For UPC-A "036000291452" the weighted sum is 58,
        // so the check digit is (10-8)%10 = 2, which matches.
        for (int i = term.Length - 2; i >= 0; i--)
            sum += (term[i] - '0') *
                ((term.Length - i) % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10 == term[^1] - '0' &&
            FirebirdBarcodePolicy.PrintableNumeric(term[..^1])
                ? term[..^1]
                : null;
    }

    internal static string BuildWhere(string searchBy, int wordCount,
        int alternativeCount = 0)
    {
        const string query = "CAST(@query AS VARCHAR(100))";
        string alternatives =
            FirebirdCatalogSearch.AlternativeParameters(alternativeCount);
        // With no alternatives the test is a plain equality; otherwise the term or any alternative
        // can match.
        string barcodeMatch = alternativeCount <= 0
            ? "i.BARCODE=" + query
            : $"(i.BARCODE={query} OR i.BARCODE IN ({alternatives}))";
        string auxMatch = alternativeCount <= 0
            ? "aux.BARCODE=" + query
            : $"(aux.BARCODE={query} OR aux.BARCODE IN ({alternatives}))";
        // "containing" ANDs one CONTAINING test per word, clamped to between 1 and 8 words, so at
        // least @word0 is always referenced. "invoice-barcode-zeros" with no alternatives yields
        // "1=0", which matches no row.
        return NormalizeMode(searchBy) switch
        {
            "section" => "i.SECTION=@section",
            "camera-retail" =>
                $"({barcodeMatch} OR i.ID IN (SELECT aux.ID FROM ITEMS_AUX aux WHERE {auxMatch}))",
            "invoice-upc" => "i.BARCODE=" + query,
            "invoice-aux" => "i.ID IN (SELECT aux.ID FROM ITEMS_AUX " +
                "aux WHERE aux.BARCODE=" + query + ")",
            "invoice-barcode-zeros" =>
                alternativeCount == 0
                    ? "1=0"
                    : $"(i.BARCODE IN ({alternatives}) OR " +
                        $"i.ID IN (SELECT aux.ID FROM ITEMS_AUX aux " +
                        $"WHERE aux.BARCODE IN ({alternatives})))",
            "invoice-reference" => $"(i.REFERENCE={query} OR " +
                $"i.NUMSTOCK1={query} OR i.NUMSTOCK2={query} OR i.NUMSTOCK3={query})",
            "invoice" => $"({barcodeMatch} OR i.REFERENCE={query} OR i.NUMSTOCK1={query} OR " +
                $"i.NUMSTOCK2={query} OR i.NUMSTOCK3={query} OR " +
                $"i.ID IN (SELECT aux.ID FROM ITEMS_AUX aux WHERE {auxMatch}))",
            "starting" => "i.DESCRIP STARTING WITH " + query,
            "reference" => $"(i.REFERENCE STARTING WITH {query} OR " +
                $"i.NUMSTOCK1 STARTING WITH {query} OR " +
                $"i.NUMSTOCK2 STARTING WITH {query} OR " +
                $"i.NUMSTOCK3 STARTING WITH {query})",
            "containing" => string.Join(" AND ",
                Enumerable.Range(0, Math.Clamp(wordCount, 1, 8))
                    .Select(index => $"i.DESCRIP CONTAINING CAST(@word{index} AS VARCHAR(100))")),
            _ => $"({barcodeMatch} OR i.ID=@item_id OR i.ID IN (SELECT aux.ID " +
                $"FROM ITEMS_AUX aux WHERE {auxMatch}) OR " +
                $"i.REFERENCE={query} OR i.NUMSTOCK1={query} OR " +
                $"i.NUMSTOCK2={query} OR i.NUMSTOCK3={query})"
        };
    }

    /// <summary>
    /// Returns the ranking expression without the ORDER BY keyword; "reference" and "containing"
    /// give an empty string.
    /// </summary>
    internal static string BuildOrder(string searchBy, int alternativeCount = 0)
    {
        const string query = "CAST(@query AS VARCHAR(100))";
        // When alternatives exist, ranks are: 0 for an exact primary barcode, 1 for an exact aux
        // barcode, 2 for an exact item id in barcode mode only, 3 for an alternative primary
        // barcode, 4 for an alternative aux barcode and 5 otherwise. Ties sort by description,
        // then id.
        if (alternativeCount > 0 &&
            NormalizeMode(searchBy) is "barcode" or "camera-retail" or "invoice")
        {
            string exactId = NormalizeMode(searchBy) == "barcode"
                ? " WHEN i.ID=@item_id THEN 2"
                : "";
            string alternatives =
                FirebirdCatalogSearch.AlternativeParameters(alternativeCount);
            return $"CASE WHEN i.BARCODE={query} THEN 0 WHEN EXISTS " +
                $"(SELECT 1 FROM ITEMS_AUX aux WHERE aux.ID=i.ID AND " +
                $"aux.BARCODE={query}) THEN 1{exactId} WHEN i.BARCODE IN " +
                $"({alternatives}) THEN 3 WHEN EXISTS (SELECT 1 FROM ITEMS_AUX " +
                $"aux WHERE aux.ID=i.ID AND aux.BARCODE IN ({alternatives})) " +
                "THEN 4 ELSE 5 END,i.DESCRIP,i.ID";
        }
        return NormalizeMode(searchBy) switch
        {
            "section" => "i.DESCRIP,i.ID",
            "camera-retail" => $"CASE WHEN i.BARCODE={query} THEN 0 ELSE 1 END,i.DESCRIP,i.ID",
            "invoice-upc" or "invoice-aux" or "invoice-reference"
                or "invoice-barcode-zeros" => "i.DESCRIP,i.ID",
            "invoice" => $"CASE WHEN i.BARCODE={query} THEN 0 ELSE 1 END,i.DESCRIP,i.ID",
            "starting" => "i.DESCRIP,i.ID",
            "reference" or "containing" => "",
            _ => $"CASE WHEN i.BARCODE={query} THEN 0 WHEN i.ID=@item_id THEN 1 " +
                "ELSE 2 END,i.DESCRIP,i.ID"
        };
    }

    /// <summary>
    /// Keeps at most 8 words, the same cap BuildWhere applies.
    /// </summary>
    internal static string[] Words(string term) =>
        term.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(8).ToArray();

    internal static void AddParameters(FbCommand command, string term, string searchBy, string[] words,
        string[] alternatives = null)
    {
        // Alternatives are bound before any early return, so "invoice-barcode-zeros", which uses
        // only them, still gets its parameters.
        if (alternatives is not null && MatchesBarcodeAlternatives(searchBy))
            FirebirdCatalogSearch.AddBarcodeParameters(command, alternatives);
        if (NormalizeMode(searchBy) == "invoice-barcode-zeros")
            return;
        if (NormalizeMode(searchBy) == "section")
        {
            // A non-numeric section becomes -1.
            command.Parameters.Add("@section", FbDbType.Integer).Value = int.TryParse(term, out int section) ? section : -1;
            return;
        }

        if (NormalizeMode(searchBy) == "containing")
        {
            for (int i = 0; i < words.Length; i++)
                command.Parameters.Add($"@word{i}", FbDbType.VarChar, 100).Value = words[i].ToUpperInvariant();
            return;
        }

        // The term is upper-cased before binding.
        command.Parameters.Add("@query", FbDbType.VarChar, 100).Value = term.ToUpperInvariant();
        // Only barcode mode tests i.ID, so @item_id is bound there; a term that does not parse as
        // an invariant-culture integer becomes -1.
        if (NormalizeMode(searchBy) == "barcode")
            command.Parameters.Add("@item_id", FbDbType.Integer).Value =
                int.TryParse(term, NumberStyles.Integer, CultureInfo.InvariantCulture, out int itemId) ? itemId : -1;
    }
}
