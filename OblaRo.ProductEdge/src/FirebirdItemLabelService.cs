/*
 * Prints item labels to the Windows queue named "zebra". PrintAsync first checks the item id,
 * quantity, store setup flag and installed queue, and only then reads the item. It reads the item
 * and its vendor name from the store's Firebird database, then picks a company name for the
 * header. BuildEpl turns these into an EPL command stream, which is sent as ASCII bytes. LabelText
 * cleans every text field so product data stays inside EPL quoted strings.
 */
using System.Globalization;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Sends the verified legacy EPL stream to the installed Windows queue named "zebra".
/// POS never selects arbitrary printers or provides a label command.
/// </summary>
public sealed class FirebirdItemLabelService(
    FirebirdConnectionProfileStore profiles,
    FirebirdStoreSetupService storeSetup,
    FirebirdCompanyService companies,
    WindowsPrinterService printers,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Matched case-insensitively, so a queue installed as "Zebra" is accepted, and its installed
    /// spelling is what gets printed to and reported.
    /// </summary>
    internal const string LabelPrinterName = "zebra"; // One portable, unambiguous queue name.

    private readonly EdgeOptions _options = options.Value;

    public async Task<FirebirdItemLabelPrintResult> PrintAsync(
        string organizationId,
        string storeId,
        int itemId,
        int quantity,
        CancellationToken cancellationToken = default)
    {
        // Validate before hardware or persistence.
        if (itemId < 1)
            throw new InvalidOperationException("Select a valid item.");
        if (quantity is < 1 or > 1000)
            throw new InvalidOperationException("Label quantity must be between 1 and 1000.");

        var setup = await storeSetup.ReadAsync(organizationId, storeId, cancellationToken);
        // SetupNumber yields 0 for a missing, null or non-integer value, so all of those count as
        // disabled, while any other integer, even negative, enables printing.
        if (SetupNumber(setup, "ZEBRA") == 0)
            throw new InvalidOperationException("Enable Label printer in Management > Store Setup before printing.");

        var installedPrinter = printers.Read().FirstOrDefault(value =>
            string.Equals(value.Name, LabelPrinterName, StringComparison.OrdinalIgnoreCase));
        if (installedPrinter is null)
            throw new InvalidOperationException("Install or rename the Windows label printer to 'zebra'.");

        var item = await ReadItemAsync(organizationId, storeId, itemId, cancellationToken);
        // Enabled companies sort first (true after descending), then lowest Id wins; if none is
        // enabled the lowest-id disabled one is used, and "OBLARO" applies only when the list is
        // empty or the chosen description is null.
        var activeCompany = (await companies.ReadAsync(organizationId, storeId, cancellationToken))
            .OrderByDescending(value => value.Enabled).ThenBy(value => value.Id).FirstOrDefault();
        var company = activeCompany?.Description ?? "OBLARO";
        // Only exactly 3 selects the compact layout; 0, 1, 2 or any other value falls back to type
        // 2.
        var labelType = SetupNumber(setup, "TYPELABEL") == 3 ? 3 : 2; // Unknown means legacy default.
        var layout = labelType == 3 ? "label03-compact" : "label02-large";
        var payload = BuildEpl(item, company, labelType, quantity);
        printers.PrintRaw(installedPrinter.Name, Encoding.ASCII.GetBytes(payload), $"OblaRo item {item.ItemId} label");
        return new FirebirdItemLabelPrintResult(item.ItemId, installedPrinter.Name, layout, labelType, quantity, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Type 2 also prefixes a setvar command that switches the device language to EPL. The company
    /// header is cut to 19 characters for type 3 and to 32 for type 2.
    /// </summary>
    internal static string BuildEpl(FirebirdItemLabelSource item, string company, int labelType, int quantity)
    {
        var barcode = LabelText(item.Barcode, 48);
        var description = LabelText(item.Description, 56).ToUpperInvariant();
        var activeCompany = LabelText(company, labelType == 3 ? 19 : 32).ToUpperInvariant();
        List<string> lines = labelType == 3
            ? ["N"]
            : ["! U1 setvar \"device.languages\" \"EPL\"", "N"];
        if (labelType == 3)
        {
            lines.AddRange(["q288", "Q140,20", "D15", "ZT",
                $"B35,45,0,1,2,2,45,N,\"{barcode}\"",
                $"A35,95,0,2,1,1,N,\"UPC: {barcode}\"",
                $"A30,125,0,2,1,1,N,\"{Left(description, 18)}\""]);
            // Description is at most 56 characters; a 25-character one prints 18 characters, then
            // "-" plus the remaining 7 on a second line. The large layout prints only the first
            // 28.
            if (description.Length > 18)
                lines.Add($"A30,145,0,2,1,1,N,\"-{description[18..]}\"");
            lines.Add($"A30,15,0,2,1,1,N,\"{Center(activeCompany, 19)}\"");
        }
        else
        {
            // Vendor appears only on the large layout; with no vendor row the query returns an
            // empty string, so the line prints a lone "-".
            var vendor = LabelText(item.VendorDescription, 28).ToUpperInvariant();
            // The price uses invariant "0.00", so 3.5 prints as "$3.50" whatever the machine
            // culture.
            lines.AddRange([
                "q457",
                "Q280,13,16",
                "D15",
                "ZT",
                $"B25,22,0,1,2,2,35,N,\"{barcode}\"",
                $"A25,85,0,3,1,1,N,\"UPC: {barcode}\"",
                $"A25,65,0,3,1,1,N,\"{Left(description, 28)}\"",
                $"A25,165,0,2,1,1,N,\"-{vendor}\"",
                $"A25,05,0,3,1,1,N,\"{activeCompany}\"",
                $"A150,112,0,4,2,2,N,\"${item.Price.ToString("0.00", CultureInfo.InvariantCulture)}\"",
            ]);
        }
        // The quantity is applied once to the whole label format, so it must stay the last record.
        lines.Add($"P{quantity}");
        // This legacy stream uses CRLF between command records.
        return string.Join("\r\n", lines) + "\r\n";
    }

    private async Task<FirebirdItemLabelSource> ReadItemAsync(
        string organizationId,
        string storeId,
        int itemId,
        CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Read-only snapshot transaction that fails at once on a lock conflict instead of waiting.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
        }, cancellationToken);
        await using var command = new FbCommand(
            """
            SELECT FIRST 1 i.ID,i.BARCODE,i.DESCRIP,i.PRICE1,COALESCE(v.DESCRIP,'')
            FROM ITEMS i
            LEFT JOIN VENDOR v ON v.ID=i.VENDOR
            WHERE i.ID=@id
            """, connection, transaction);
        command.Parameters.AddWithValue("@id", itemId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // FIRST 1 with a primary id yields at most one row, and no row means an unknown item.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The selected item was not found in Firebird.");
        // A null price becomes 0, and null text becomes an empty string.
        var item = new FirebirdItemLabelSource(
            Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
            Text(reader, 1),
            Text(reader, 2),
            reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
            Text(reader, 4));
        await transaction.CommitAsync(cancellationToken);
        return item;
    }

    /// <summary>
    /// With pooling off, each read opens and disposes its own connection. The command timeout is
    /// clamped, so a setting of 0 gives 5 seconds and 1000 gives 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile)
        => new()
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
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
            ServerType = FbServerType.Default,
        };

    /// <summary>
    /// Values are compared as invariant strings: "3" or an integer 3 gives 3, a double 3.0 formats
    /// as "3" and also gives 3, but 3.5 or "abc" gives 0.
    /// </summary>
    private static int SetupNumber(FirebirdStoreSetupDocument setup, string key)
        => setup.Values.TryGetValue(key, out var value) && value is not null
           && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
               NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

    private static string Text(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal)
            ? string.Empty
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    private static string Left(string value, int length) => value.Length <= length ? value : value[..length];
    /// <summary>
    /// Odd padding puts the extra space on the right: "AB" in width 19 gets 8 spaces before it and
    /// 9 after.
    /// </summary>
    private static string Center(string value, int width)
    {
        if (value.Length >= width)
            return Left(value, width);
        var pad = width - value.Length;
        return new string(' ', pad / 2) + value + new string(' ', pad - (pad / 2));
    }

    /// <summary>
    /// Example: "Ab\"c\n  d" becomes "Ab c d". A tab or "é" becomes '?' rather than a space, and
    /// truncation happens only after collapsing.
    /// </summary>
    internal static string LabelText(string? value, int maximumLength)
    {
        // One source line, ASCII-only, no EPL quote delimiters. This preserves legacy
        // layout compatibility and prevents product text from becoming printer commands.
        var compact = new string((value ?? string.Empty)
            .Replace('"', ' ').Replace('\r', ' ').Replace('\n', ' ')
            .Select(character => character is >= ' ' and <= '~' ? character : '?')
            .ToArray());
        // Splitting on spaces and dropping empty entries also removes leading and trailing spaces.
        var collapsed = string.Join(' ', compact.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return Left(collapsed, maximumLength);
    }
}

public sealed record FirebirdItemLabelPrintRequest(int Quantity);

/// <summary>
/// Layout holds the layout name chosen in PrintAsync, and PrintedAtUtc is taken right after the
/// bytes are handed to the printer service.
/// </summary>
public sealed record FirebirdItemLabelPrintResult(
    int ItemId, string PrinterName, string Layout, int LabelType, int Quantity, DateTimeOffset PrintedAtUtc);

internal sealed record FirebirdItemLabelSource(
    int ItemId, string Barcode, string Description, decimal Price, string VendorDescription);
