/*
 * Turns a short IIF or IFF expression into a reusable transform that maps one imported cell value
 * to a replacement string. Compile caps the length, matches the single allowed grammar and keeps
 * the raw operator and operand texts. On each call, Apply re-reads those texts to choose a
 * quoted-text, boolean or numeric comparison, then returns the chosen branch with quotes removed
 * or booleans turned into 1 or 0.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

/// <summary>Compiles a bounded, pure import transform such as IIF(VALUE=TRUE,0,VALUE) or IIF(VALUE='N/A',0,VALUE). Only one comparison and literal results or VALUE are supported; no scripts or SQL.</summary>
internal sealed class ImportIifFunction
{
	/// <summary>
	/// Whole-string match with named groups op, right, yes and no; the 100 ms timeout makes a
	/// runaway match throw RegexMatchTimeoutException instead of hanging.
	/// </summary>
	private static readonly Regex Syntax = new(
		@"^\s*I(?:IF|FF)\s*\(\s*VALUE\s*(?<op><>|!=|==|<=|>=|=|<|>)\s*(?<right>VALUE|(?:'(?:[^']|'')*'|""(?:[^""]|"""")*""|TRUE|FALSE|\.T\.|\.F\.|[+-]?\d+(?:\.\d+)?))\s*,\s*(?<yes>VALUE|(?:'(?:[^']|'')*'|""(?:[^""]|"""")*""|TRUE|FALSE|\.T\.|\.F\.|[+-]?\d+(?:\.\d+)?))\s*,\s*(?<no>VALUE|(?:'(?:[^']|'')*'|""(?:[^""]|"""")*""|TRUE|FALSE|\.T\.|\.F\.|[+-]?\d+(?:\.\d+)?))\s*\)\s*$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
	private const string Literal = @"(?:'(?:[^']|'')*'|""(?:[^""]|"""")*""|TRUE|FALSE|\.T\.|\.F\.|[+-]?\d+(?:\.\d+)?)";
	private readonly string operation;
	private readonly string right, yes, no;

	private ImportIifFunction(Match match)
	{
		operation = match.Groups["op"].Value;
		right = match.Groups["right"].Value;
		yes = match.Groups["yes"].Value;
		no = match.Groups["no"].Value;
	}

	public static ImportIifFunction Compile(string expression)
	{
		// The length cap runs before the regex, so oversized input never reaches the matcher.
		if (expression.Length > 256) throw new InvalidOperationException("Import function exceeds 256 characters.");
		var match = Syntax.Match(expression);
		if (!match.Success) throw new InvalidOperationException("Use IIF(VALUE=TRUE,0,VALUE) or IIF(VALUE='N/A',0,VALUE). Only one comparison and literal results or VALUE are supported; no scripts or SQL.");
		return new(match);
	}

	/// <summary>Single-quoted and double-quoted literals may contain the delimiter doubled; unquoting collapses each doubled delimiter to one.</summary>
	private static bool Quoted(string text) => text.StartsWith('\'') || text.StartsWith('"');
	/// <summary>
	/// Strips the outer delimiters, then collapses doubled delimiters, so 'O''Brien' becomes
	/// O'Brien.
	/// </summary>
	private static string Unquote(string text) => text[1..^1].Replace(text[..1] + text[..1], text[..1]);

	/// <summary>
	/// Also applied to the cell value, so YES and SI read as true there; anything unrecognised
	/// gives null.
	/// </summary>
	private static bool? Boolean(string text) => text.Trim().ToUpperInvariant() switch
	{
		"TRUE" or ".T." or "YES" or "SI" or "1" => true,
		"FALSE" or ".F." or "NO" or "0" => false,
		_ => null
	};

	public string Apply(string value, string decimalSeparator)
	{
		int? comparison;
		// A null comparison fails every operator except <> and !=, because null != 0 is true;
		// IIF(VALUE<>TRUE,1,0) on the value "maybe" yields 1.
		if (right.Equals("VALUE", StringComparison.OrdinalIgnoreCase)) comparison = 0;
		else if (Quoted(right)) comparison = StringComparer.OrdinalIgnoreCase.Compare(value, Unquote(right));
		else if (right.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || right.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
			|| right.Equals(".T.", StringComparison.OrdinalIgnoreCase) || right.Equals(".F.", StringComparison.OrdinalIgnoreCase))
			comparison = Boolean(value) is { } actual && Boolean(right) is { } expected ? actual.CompareTo(expected) : null;
		else
		{
			// A comma separator selects de-DE, so "1.234,50 €" parses as 1234.50; any other
			// separator uses en-US, and parentheses mean negative, so (5) is -5.
			var culture = CultureInfo.GetCultureInfo(decimalSeparator == "," ? "de-DE" : "en-US");
			var cleaned = value.Replace("$", "").Replace("€", "").Replace("£", "").Replace(" ", "");
			decimal? actual = decimal.TryParse(cleaned, NumberStyles.Number | NumberStyles.AllowParentheses, culture, out var number) ? number
				: value.Trim().ToUpperInvariant() is "TRUE" or ".T." ? 1m : value.Trim().ToUpperInvariant() is "FALSE" or ".F." ? 0m : null;
			// The right operand matched the digits-with-dot pattern, so invariant parsing of it
			// succeeds.
			comparison = actual.HasValue ? actual.Value.CompareTo(decimal.Parse(right, CultureInfo.InvariantCulture)) : null;
		}
		var matched = operation switch
		{
			"==" or "=" => comparison == 0, "<>" or "!=" => comparison != 0,
			"<" => comparison < 0, "<=" => comparison <= 0, ">" => comparison > 0, ">=" => comparison >= 0, _ => false
		};
		// Numeric result literals are returned verbatim; IIF(VALUE='N/A',0,VALUE) on "n/a" returns
		// "0" because the quoted comparison ignores case.
		var result = matched ? yes : no;
		if (result.Equals("VALUE", StringComparison.OrdinalIgnoreCase)) return value;
		if (Quoted(result)) return Unquote(result);
		if (result.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || result.Equals(".T.", StringComparison.OrdinalIgnoreCase)) return "1";
		if (result.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || result.Equals(".F.", StringComparison.OrdinalIgnoreCase)) return "0";
		return result;
	}
}
