/*
 * Decides whether a candidate record comes after a stored baseline, so that only newer records are
 * captured. A sales row is compared column by column against a ready baseline cursor. When every
 * cursor column is equal, a timestamp comparison breaks the tie. A log record is compared by its
 * integer record number against a persisted watermark.
 */
using System.Globalization;

namespace OblaRo.ProductEdge;

public static class LegacySalesBoundary
{
    public static bool ShouldCaptureConfirmedSale(LegacySalesTableBaseline baseline, IReadOnlyDictionary<string, string> candidateCursor, string candidateTimestamp, bool isConfirmed)
        => isConfirmed && IsAfterActivation(baseline, candidateCursor, candidateTimestamp);

    public static bool IsAfterActivation(LegacySalesTableBaseline baseline, IReadOnlyDictionary<string, string> candidateCursor, string candidateTimestamp)
    {
        // A baseline that is not "ready" or has no cursor columns yields false, so nothing is
        // captured.
        if (!string.Equals(baseline.Status, "ready", StringComparison.Ordinal) || baseline.Cursor.Count == 0)
        {
            return false;
        }

        // Columns are compared in baseline order, like a composite key, and the first unequal
        // column decides. For example, a candidate of (5, "B") against a baseline of (5, "A") is
        // after.
        for (var index = 0; index < baseline.Cursor.Count; index++)
        {
            LegacySalesBaselineColumn column = baseline.Cursor[index];
            // A candidate that lacks any cursor column is treated as not after.
            if (!candidateCursor.TryGetValue(column.Name, out var candidateValue))
            {
                return false;
            }

            var comparison = Compare(candidateValue, column.Value, column.DataType);
            if (comparison > 0)
            {
                return true;
            }
            if (comparison < 0)
            {
                return false;
            }
        }

        // This is reached only when all cursor columns are equal. A missing or unparseable
        // timestamp gives false, and so does an equal time.
        return baseline.TimestampColumn != null
            && baseline.TimestampValue != null
            && candidateTimestamp != null
            && DateTimeOffset.TryParse(baseline.TimestampValue, out var baselineTime)
            && DateTimeOffset.TryParse(candidateTimestamp, out var candidateTime)
            && candidateTime > baselineTime;
    }

    private static int Compare(string left, string right, string dataType)
    {
        // Null sorts before any non-null value.
        if (left == null)
        {
            return right != null ? -1 : 0;
        }
        if (right == null)
        {
            return 1;
        }

        // Numeric types compare by value, so "10" is after "9". If either side fails to parse, the
        // ordinal string fallback puts "10" before "9".
        if (dataType.Contains("INT", StringComparison.OrdinalIgnoreCase)
            || dataType.Contains("NUMERIC", StringComparison.OrdinalIgnoreCase)
            || dataType.Contains("DECIMAL", StringComparison.OrdinalIgnoreCase))
        {
            if (decimal.TryParse(left, NumberStyles.Number, CultureInfo.InvariantCulture, out var leftNumber)
                && decimal.TryParse(right, NumberStyles.Number, CultureInfo.InvariantCulture, out var rightNumber))
            {
                return leftNumber.CompareTo(rightNumber);
            }
        }

        return string.CompareOrdinal(left, right);
    }
}

public static class LegacyLogSqlBoundary
{
    public static bool IsAfterPersistedWatermark(string persistedWatermark, string candidateRecno)
    {
        // Non-integer input on either side returns false instead of throwing.
        if (!long.TryParse(persistedWatermark, NumberStyles.Integer, CultureInfo.InvariantCulture, out var watermark)
            || !long.TryParse(candidateRecno, NumberStyles.Integer, CultureInfo.InvariantCulture, out var recno))
        {
            return false;
        }

        return recno > watermark;
    }
}
