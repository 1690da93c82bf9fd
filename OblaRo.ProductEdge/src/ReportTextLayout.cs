namespace OblaRo.ProductEdge;

/// <summary>
/// Text widths of the PDF standard fonts Helvetica and Helvetica-Bold (AFM widths per 1000 units of
/// font size, characters 32 to 126); any other character is measured as a digit.
/// </summary>
internal static class ReportTextLayout
{
    private static readonly short[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
    ];

    private static readonly short[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584
    ];

    internal static float Measure(string value, float size, bool bold)
    {
        var widths = bold ? Bold : Regular;
        var units = 0;
        foreach (var character in value ?? "")
            units += character is >= ' ' and <= '~' ? widths[character - ' '] : 556;
        return units * size / 1000f;
    }

    /// <summary>
    /// Breaks at spaces so that each line fits the width; a word wider than the width is split by
    /// characters. Always returns at least one line (empty text gives one empty line).
    /// </summary>
    internal static IReadOnlyList<string> Wrap(string value, float width, float size, bool bold)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (Measure(candidate, size, bold) <= width)
            {
                line = candidate;
                continue;
            }
            if (line.Length > 0) lines.Add(line);
            line = "";
            foreach (var character in word)
            {
                if (line.Length > 0 && Measure(line + character, size, bold) > width)
                {
                    lines.Add(line);
                    line = "";
                }
                line += character;
            }
        }
        lines.Add(line);
        return lines;
    }
}
