/*
 * Turns a JSON order ticket into a byte stream for a receipt printer. Text lines are cleaned to
 * printable ASCII and wrapped to the paper's column count, then an optional QR code block and a
 * closing sequence follow. Build drives the flow: its local Add helper calls Safe, OrderQrLink
 * decides whether a QR block is emitted, QrCommands encodes that block, and ModifierPrintLine
 * formats each item modifier.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

internal static class MarketOrderTicket
{
    /// <summary>
    /// Null becomes empty and any character outside printable ASCII becomes '?', so each character
    /// later encodes to one ASCII byte and column wrapping stays accurate.
    /// </summary>
    internal static string Safe(string text)
        => new string((text ?? "").Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray());

    /// <summary>
    /// Returns null when storeId is not a GUID, or when an orderId is given but is not a GUID. A
    /// null orderId yields a store-only link. Build passes an empty string for a missing orderId,
    /// so such orders get no QR code.
    /// </summary>
    internal static string? OrderQrLink(string storeId, string? orderId = null)
    {
        if (!Guid.TryParse(storeId, out var store)) return null;
        string link = "https://market.pos.example/rider?store=" + store.ToString("D");
        if (orderId is null) return link;
        return Guid.TryParse(orderId, out var order) ? link + "&order=" + order.ToString("D") : null;
    }

    internal static byte[] QrCommands(string link, int width)
    {
        var data = Encoding.ASCII.GetBytes(link);
        // The size field counts the link bytes plus three: a 60-byte link gives 63, written low
        // byte then high byte as 63, 0.
        int length = data.Length + 3;
        var commands = new List<byte>
        {
            27, (byte)'a', 1,
            29, (byte)'(', (byte)'k', 4, 0, (byte)'1', (byte)'A', 50, 0,
            29, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'C', (byte)(width == 58 ? 4 : 6),
            29, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'E', 49,
            29, (byte)'(', (byte)'k', (byte)(length & 0xFF), (byte)(length >> 8), (byte)'1', (byte)'P', (byte)'0'
        };
        commands.AddRange(data);
        commands.AddRange(new byte[] { 29, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'Q', (byte)'0', 10, 27, (byte)'a', 0 });
        return commands.ToArray();
    }

    internal static byte[] Build(JsonElement ticket, int width, string? storeId = null)
    {
        // A width of 58 gives 32 columns; any other width gives 48.
        int columns = width == 58 ? 32 : 48;
        var output = new StringBuilder();

        void Add(string text = "")
        {
            text = Safe(text);
            // Splits text into column-width chunks, so a 70-character line at 32 columns prints as
            // 32, 32 and 6 characters. Empty text still prints one blank line through the check
            // below.
            for (int offset = 0; offset < text.Length; offset += columns)
                output.AppendLine(text.Substring(offset, Math.Min(columns, text.Length - offset)));
            if (text.Length == 0) output.AppendLine();
        }

        string Text(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // Reads integer cents, so 1250 prints as $12.50, while a missing or non-integer value
        // prints as $0.00.
        string Money(JsonElement element, string name)
            => "$" + (element.TryGetProperty(name, out var value) && value.TryGetInt64(out var cents) ? cents / 100m : 0).ToString("0.00", CultureInfo.InvariantCulture);

        Add(Text(ticket, "storeName"));
        if (Text(ticket, "kind") == "test")
        {
            Add("PRINTER TEST - NOT AN ORDER");
            Add("OblaRo Market network printing");
        }
        else
        {
            Add("ONLINE ORDER " + Text(ticket, "orderId"));
            Add(Text(ticket, "createdAt"));
            if (Text(ticket, "environment") == "sandbox") Add("TEST ORDER - SANDBOX");
            // GetProperty throws if customer or items is absent, so non-test tickets must carry
            // both.
            var customer = ticket.GetProperty("customer");
            Add(Text(customer, "mode").ToUpperInvariant());
            Add(Text(customer, "name"));
            Add(Text(customer, "phone"));
            Add(Text(customer, "address"));
            Add(Text(customer, "residenceType") + " " + Text(customer, "unit"));
            Add(new string('-', columns));
            foreach (var item in ticket.GetProperty("items").EnumerateArray())
            {
                Add(item.GetProperty("quantity").GetRawText() + " x " + Text(item, "name"));
                Add("UPC " + Text(item, "sku"));
                if (item.TryGetProperty("modifiers", out var modifiers))
                    foreach (var modifier in modifiers.EnumerateArray()) Add(ModifierPrintLine(item, modifier));
                Add(Money(item, "lineTotalCents"));
            }
            Add(new string('-', columns));
            foreach (var (label, name) in new[] { ("Subtotal", "subtotalCents"), ("Tax", "taxCents"), ("Tip", "tipCents"), ("Fees", "feesCents"), ("TOTAL", "totalCents") })
                Add(label + "  " + Money(ticket, name));
        }

        string? qrLink = OrderQrLink(
            storeId ?? Text(ticket, "storeId"),
            Text(ticket, "kind") == "test" ? null : Text(ticket, "orderId"));
        Add();
        if (qrLink is not null)
            Add(Text(ticket, "kind") == "test" ? "SCAN TO OPEN ORDER MANAGER" : "SCAN TO OPEN THIS ORDER");

        // Line endings become LF whatever AppendLine emits on the platform.
        var txt = Encoding.ASCII.GetBytes(output.ToString().Replace("\r\n", "\n"));
        var bytes = new List<byte> { 27, (byte)'@' };
        bytes.AddRange(txt);
        if (qrLink is not null) bytes.AddRange(QrCommands(qrLink, width));
        bytes.AddRange([10, 10, 10, 29, (byte)'V', 1]);
        return bytes.ToArray();
    }

    internal static string ModifierPrintLine(JsonElement item, JsonElement modifier)
    {
        string name = modifier.TryGetProperty("name", out var property) && property.ValueKind == JsonValueKind.String ? property.GetString()! : "";
        // If either quantity is missing or is not a 32-bit integer, the line shows only the name.
        if (!modifier.TryGetProperty("quantity", out var quantityProperty) || !quantityProperty.TryGetInt32(out var quantity) ||
            !item.TryGetProperty("quantity", out var itemQuantityProperty) || !itemQuantityProperty.TryGetInt32(out var itemQuantity))
            return "  + " + name;
        int totalQuantity = checked(quantity * itemQuantity);
        string line = "  + " + totalQuantity.ToString(CultureInfo.InvariantCulture) + " x " + name;
        // For example, modifier quantity 2, item quantity 3 and priceCents 50 give "  + 6 x name
        // $1.50". Zero or negative prices are left off, and the checked multiplications throw
        // OverflowException on overflow.
        if (modifier.TryGetProperty("priceCents", out var priceProperty) && priceProperty.TryGetInt64(out var cents) && cents > 0)
            line += " $" + ((checked(cents * itemQuantity)) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        return line;
    }
}
