/*
 * Cleans raw POS barcode scans and splits them into item lookup codes. Prepare applies the
 * BarcodeRules toggles to a scan and decides whether it is accepted. Candidates then reads the
 * flag, item code and price fields from the prepared code. ExpandUpce rewrites short UPC-E scans
 * as UPC-A with a check digit, and every field position goes through the 1-based Slice.
 */
using System;
using System.Globalization;
using System.Linq;

namespace OblaRo.KitchenHub.Extraction;

/// <summary>
/// Start positions are 1-based, as Slice reads them.
/// </summary>
public sealed record BarcodeRules(
    bool RemoveHead = false,
    bool ScanScale = false,
    bool UpceToUpca = false,
    bool RemoveUpcaCheck = false,
    bool RemoveZero = false,
    bool Ean13 = false,
    int FlagStart = 1,
    int FlagLength = 2,
    string Flag = "",
    int CodeStart = 3,
    int CodeLength = 5,
    int PriceStart = 8,
    int PriceLength = 4,
    bool KeepDeliZeros = false);

public sealed record BarcodeInput(string Original, string Code, bool Recall, bool Accepted);

public sealed record ItemCodeCandidates(string Exact, string? Deli, decimal EmbeddedPrice);

public static class PosBarcode
{
    public static BarcodeInput Prepare(string input, BarcodeRules rules, bool scannerOff = false)
    {
        var code = input;
        // Keeps up to 16 characters, starting at the second one.
        if (rules.RemoveHead) code = Slice(code.Trim(), 2, 16).Trim();
        if (rules.ScanScale) code = new string(code.Where(c => c is >= '0' and <= '9').ToArray());

        var originalLength = code.Length;
        var recall = code.StartsWith("4444", StringComparison.Ordinal);
        // Original keeps the code as it was before UPC conversion and padding.
        var cashCard = code;

        if (rules.UpceToUpca) code = ExpandUpce(code);
        if (rules.RemoveUpcaCheck)
        {
            if (code.Length == 12) code = code[..11];
            if (rules.RemoveZero) code = code.TrimStart('0');
        }
        if (rules.Ean13)
        {
            if (code.Length == 13) code = code[..12];
            // A 12-digit UPC-A that lost its check digit above is now 11 digits, so it gets two
            // leading zeros here.
            code = code.PadLeft(13, '0');
            if (code.Length > 13) code = code[^13..];
        }

        // Recall scans, blank codes and raw scans longer than 16 characters are rejected.
        return new BarcodeInput(cashCard, code, recall, !recall && !scannerOff && code.Trim().Length > 0 && originalLength <= 16);
    }

    public static ItemCodeCandidates Candidates(string code, BarcodeRules rules)
    {
        var flag = Slice(code.Trim(), rules.FlagStart, rules.FlagLength);
        var item = Slice(code, rules.CodeStart, rules.CodeLength).Trim();
        // Parsing drops leading zeros, so 01234 becomes 1234; a non-numeric field becomes 0.
        if (!rules.KeepDeliZeros) item = Number(item).ToString("0", CultureInfo.InvariantCulture);
        var price = Number(Slice(code.Trim(), rules.PriceStart, rules.PriceLength)) / 100;
        var expected = rules.Ean13 ? rules.Flag.Trim().PadLeft(3, '0') : rules.Flag.Trim();
        // With Flag 20 and Ean13 off, 200123401995 gives flag 20, item 1234 and price 1.99, so
        // Deli is 1234; a blank Flag never yields a Deli code.
        return new(code, expected.Length > 0 && flag == expected ? rules.Ean13 ? flag + item + "00000" : item : null, price);
    }

    public static string ExpandUpce(string upce)
    {
        if (upce.Length == 0 || upce[0] < '0' || upce[0] > '9') return upce;
        // Eight characters lose the leading number-system digit and the trailing check digit; any
        // other length is returned unchanged.
        var digits = upce.Length switch
        {
            6 => upce,
            7 => upce[..6],
            8 => upce[1..7],
            _ => string.Empty
        };
        if (digits.Length == 0) return upce;

        var candidate = digits[5] switch
        {
            '0' or '1' or '2' => $"0{digits[..2]}{digits[5]}0000{digits[2..5]}",
            '3' => $"0{digits[..3]}00000{digits[3..5]}",
            '4' => $"0{digits[..4]}00000{digits[4]}",
            _ => $"0{digits[..5]}0000{digits[5]}"
        };

        // Weights 7 and 9 equal -3 and -1 modulo 10, so sum % 10 is the usual UPC-A check digit:
        // 123450 expands to 01200000345 with check digit 5.
        var sum = candidate
            .Select((c, i) => (c is >= '0' and <= '9' ? c - '0' : 0) * (i % 2 == 0 ? 7 : 9))
            .Sum();
        return candidate + (sum % 10).ToString(CultureInfo.InvariantCulture);
    }

    private static string Slice(string value, int start, int count)
    {
        // The count is clipped at the end of the string.
        if (count <= 0 || start < 1 || start > value.Length) return string.Empty;
        return value.Substring(start - 1, int.Min(count, value.Length - start + 1));
    }

    private static decimal Number(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
