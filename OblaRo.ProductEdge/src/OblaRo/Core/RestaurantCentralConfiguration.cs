/*
 * Turns a restaurant floor configuration carried as an uppercase hex string plus a SHA-256 hash
 * into a checked document, and encodes documents back into that pair. Decode verifies the hash
 * over the raw bytes. ReadExact rejects a property name repeated inside one object and then
 * deserializes strictly. Read and ReadBaseline apply their own identity checks and then the shared
 * ValidateContent bounds and geometry rules. FunctionalHash validates again and hashes a canonical
 * form with sorted keys and no root revision, so documents differing only in revision or property
 * order hash alike.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public static class RestaurantCentralConfiguration
{
    /// <summary>
    /// Default size cap shared by ReadExact and Encode.
    /// </summary>
    public const int MaximumBytes = 2_000_000;
    /// <summary>
    /// A fresh options instance is built on each call. Web defaults give camelCase names, but
    /// case-insensitive matching is switched off, so names must match exactly. Unknown members,
    /// missing required constructor parameters and nulls in non-nullable members make
    /// deserialization fail.
    /// </summary>
    public static JsonSerializerOptions JsonOptions() => new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = 32
    };
    public static T ReadExact<T>(ReadOnlySpan<byte> bytes, int maximumBytes = MaximumBytes)
    {
        // A caller may lower or raise the cap, but never past 4,500,000 bytes. Empty input is
        // rejected here rather than left to the parser.
        if (maximumBytes is < 1 or > 4_500_000 || bytes.IsEmpty || bytes.Length > maximumBytes) throw new InvalidDataException("Configuration JSON exceeds its limit.");
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 32 });
        // Holds one name set per currently open object, so the same name may appear in sibling or
        // nested objects. {"a":1,"a":2} fails, while {"a":{"a":1}} passes. Arrays push nothing.
        var identities = new Stack<HashSet<string>>();
        // The reader throws on malformed JSON or nesting deeper than 32 before any deserialization
        // is attempted.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject) identities.Push(new HashSet<string>(StringComparer.Ordinal));
            else if (reader.TokenType == JsonTokenType.EndObject) identities.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName && !identities.Peek().Add(reader.GetString()!))
                throw new InvalidDataException("Configuration JSON repeats a property identity.");
        }
        // Rejects input that deserializes to null, such as the literal null.
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions()) is { } document ? document : throw new InvalidDataException("Configuration JSON is missing.");
    }
    public static byte[] Decode(string? hex, string? hash)
    {
        // The hex must be non-empty, of even length and at most 4,000,000 characters, which is the
        // 2,000,000-byte cap. Only uppercase digits are accepted. The hash must be exactly 64 hex
        // digits, in either case.
        if (hex is null || hex.Length == 0 || hex.Length > 4_000_000 || hex.Length % 2 != 0 || !hex.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') ||
            hash is null || hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid restaurant configuration envelope.");
        var bytes = Convert.FromHexString(hex);
        // The hash covers the decoded bytes, not the hex text. The fixed-time comparison takes the
        // same time wherever the first differing byte lies.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), Convert.FromHexString(hash))) throw new InvalidDataException("Restaurant configuration hash does not match its original bytes.");
        return bytes;
    }
    public static RestaurantCentralDocument Read(string? hex, string? hash)
    {
        // Order matters: the hash is checked first, then parsing, then content validation.
        var document = ReadExact<RestaurantCentralDocument>(Decode(hex, hash));
        Validate(document);
        return document;
    }
    public static RestaurantCentralBaseline ReadBaseline(string? hex, string? hash)
    {
        var document = ReadExact<RestaurantCentralBaseline>(Decode(hex, hash));
        // A baseline is identified by a station from 1 to 99 and a local revision of up to 36
        // non-control characters, instead of GUIDs.
        if (document.Format != 1 || document.Station is < 1 or > 99 || !Id(document.LocalRevision, 36)) throw new InvalidDataException("Invalid original restaurant baseline.");
        ValidateContent(document.TaxMask, document.Areas, document.Tables, document.Layout);
        return document;
    }
    public static (string Hex, string Hash) Encode<T>(T document)
    {
        // Uses the same strict options as ReadExact so the output reads back. The uppercase hex
        // matches what Decode demands, and the lowercase hash is still accepted there.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions());
        if (bytes.Length > MaximumBytes || bytes.Length == 0) throw new InvalidDataException("Restaurant configuration exceeds its limit.");
        return (Convert.ToHexString(bytes), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }
    public static void Validate(RestaurantCentralDocument doc)
    {
        // Each identity must be a hyphenated "D"-form GUID that is not all zeros.
        if (doc is null || doc.Format != 1 || !GuidId(doc.OrganizationId) || !GuidId(doc.StoreId) || !GuidId(doc.Revision))
            throw new InvalidDataException("Invalid restaurant configuration identity.");
        ValidateContent(doc.TaxMask, doc.Areas, doc.Tables, doc.Layout);
    }
    public static string FunctionalHash(RestaurantCentralDocument doc)
    {
        Validate(doc);
        // Serializing to an element first lets WriteCanonical reorder keys before hashing.
        var element = JsonSerializer.SerializeToElement(doc, JsonOptions());
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        // The hash proves unchanged restaurant content.
        WriteCanonical(writer, element, root: true);
        writer.Flush();
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value, bool root = false)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            // Only the top-level "revision" is dropped; nested properties with that name are kept.
            // Ordinal sorting makes the hash independent of property order.
            foreach (var property in value.EnumerateObject().Where(p => !root || p.Name != "revision").OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                WriteCanonical(writer, property.Value);
            }
            writer.WriteEndObject();
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            // Array order is kept, so reordering tables or chairs changes the hash.
            foreach (var element in value.EnumerateArray()) WriteCanonical(writer, element);
            writer.WriteEndArray();
        }
        else value.WriteTo(writer);
    }
    public static bool GuidId(string? value) => Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty;
    /// <summary>
    /// Non-blank, at most the given length, and free of control characters.
    /// </summary>
    private static bool Id(string? value, int length = 64) => !string.IsNullOrWhiteSpace(value) && value.Length <= length && !value.Any(char.IsControl);
    /// <summary>
    /// Also limits names to 40 characters with no leading or trailing whitespace.
    /// </summary>
    private static bool Name(string? value) => Id(value, 40) && value == value.Trim();
    private static bool Finite(params double[] values) => values.All(double.IsFinite);
    private static void ValidateContent(int taxMask, RestaurantCentralArea[]? areas, RestaurantCentralTable[]? tables, RestaurantCentralLayout? layout)
    {
        // The tax mask allows only the values 0 to 31, so five bits. A missing layout or layout
        // area map is a bounds failure.
        if (taxMask is < 0 or > 31 || areas is null || areas.Length > 200 || tables is null || tables.Length > 10_000 || layout?.Areas is null || layout.Areas.Count > 200)
            throw new InvalidDataException("Restaurant configuration exceeds its bounds.");
        var areaIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var area in areas)
            if (area is null || !Id(area.Id) || !Name(area.Name) || !areaIds.Add(area.Id)) throw new InvalidDataException("Area identity or name is invalid.");
        var tableIds = new HashSet<string>(StringComparer.Ordinal);
        // The area lookup with Single cannot find two matches, because area ids were made unique
        // above. An active table may not sit in a deleted area, but a deleted table may.
        foreach (var table in tables)
            if (table is null || !Id(table.Id) || !tableIds.Add(table.Id) || !Name(table.Name) || !areaIds.Contains(table.AreaId) || table.Seats is < 1 or > 99 || (!table.Deleted && areas.Single(a => a.Id == table.AreaId).Deleted))
                throw new InvalidDataException("Table identity, capacity or area is invalid.");
        var activeAreas = areas.Where(a => !a.Deleted).Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        // The layout must contain exactly the active areas; an extra or a missing area fails.
        if (!activeAreas.SetEquals(layout.Areas.Keys)) throw new InvalidDataException("The layout must identify exactly the active areas.");
        foreach (var (areaId, geometry) in layout.Areas)
        {
            // The floor width is fixed at 1000 units, and the height is given per area, from 400
            // to 20,000.
            if (geometry is null || !double.IsFinite(geometry.Height) || geometry.Height is < 400 or > 20_000 || geometry.Tables is null || geometry.Tables.Length > 500 || geometry.Objects is null || geometry.Objects.Length > 200) throw new InvalidDataException("Floor dimensions are invalid.");
            var tablesInArea = tables.Where(t => !t.Deleted && t.AreaId == areaId).ToDictionary(t => t.Id, StringComparer.Ordinal);
            var layoutIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var table in geometry.Tables)
            {
                // Each placed table must be an active table of this area, placed once, with one
                // chair per catalog seat. It cannot be both round and rectangular.
                if (table is null || !layoutIds.Add(table.Id) || !tablesInArea.TryGetValue(table.Id, out var original) || !Finite(table.X, table.Y, table.Scale) || table.Scale is < .2 or > 2 || table.Round && table.Rectangle || table.Chairs is null || table.Chairs.Length != original.Seats)
                    throw new InvalidDataException("Floor table differs from its original catalog identity.");
                // Scales below 1 count as 1, so small tables keep the full margin. Example: a
                // rectangular table at scale 1.5 has a half width of 165, so X must lie between
                // 165 and 835.
                var halfWidth = (table.Rectangle ? 110 : 70) * Math.Max(1, table.Scale); var halfHeight = 70 * Math.Max(1, table.Scale);
                if (table.X < halfWidth || table.X > 1000 - halfWidth || table.Y < halfHeight || table.Y > geometry.Height - halfHeight) throw new InvalidDataException("Table lies outside the floor.");
                foreach (var chair in table.Chairs)
                {
                    if (chair is null || !Finite(chair.X, chair.Y, chair.Scale) || Math.Abs(chair.X) > 220 || Math.Abs(chair.Y) > 220 || chair.Scale is < .2 or > 2 || chair.Angle is not 0 and not 90)
                        throw new InvalidDataException("Chair geometry is invalid.");
                    // Chair offsets are relative to the table centre. The radius is 10 unless the
                    // scale exceeds 1; at scale 1.5 it is 30.
                    var radius = chair.Scale > 1 ? 20 * chair.Scale : 10; var cx = table.X + chair.X; var cy = table.Y + chair.Y;
                    if (cx < radius || cx > 1000 - radius || cy < radius || cy > geometry.Height - radius) throw new InvalidDataException("Chair lies outside the floor.");
                }
            }
            // Together with the lookup above, this means every active table of the area is placed,
            // not just valid ones.
            if (!layoutIds.SetEquals(tablesInArea.Keys)) throw new InvalidDataException("The floor must retain all active table identities.");
            foreach (var decorativeObject in geometry.Objects)
            {
                // Objects add their ids to the same set as tables, so an object cannot reuse a
                // table id or another object's id. Squares and circles need equal width and
                // height.
                if (decorativeObject is null || !Id(decorativeObject.Id) || !layoutIds.Add(decorativeObject.Id) || decorativeObject.Label is null || decorativeObject.Label.Length > 40 || decorativeObject.Label.Any(char.IsControl) || decorativeObject.Shape is not ("rectangle" or "square" or "circle" or "capsule" or "wall")
                    || !Finite(decorativeObject.X, decorativeObject.Y, decorativeObject.Width, decorativeObject.Height, decorativeObject.Scale) || decorativeObject.Width is < 10 or > 600 || decorativeObject.Height is < 10 or > 600
                    || decorativeObject.Scale is < .2 or > 2 || decorativeObject.Angle is not 0 and not 90 and not 180 and not 270 || decorativeObject.Shape is "square" or "circle" && decorativeObject.Width != decorativeObject.Height)
                    throw new InvalidDataException("Decorative floor object is invalid.");
                var vertical = decorativeObject.Angle is 90 or 270;
                // At 90 or 270 degrees the width and height swap. Example: width 200, height 50,
                // scale 1, angle 90 gives a half width of 29 and a half height of 104, each
                // including a 4-unit margin.
                var halfWidth = (vertical ? decorativeObject.Height : decorativeObject.Width) * decorativeObject.Scale / 2 + 4;
                var halfHeight = (vertical ? decorativeObject.Width : decorativeObject.Height) * decorativeObject.Scale / 2 + 4;
                if (decorativeObject.X < halfWidth || decorativeObject.X > 1000 - halfWidth || decorativeObject.Y < halfHeight || decorativeObject.Y > geometry.Height - halfHeight) throw new InvalidDataException("Decorative object lies outside the floor.");
            }
        }
    }
}
public sealed record RestaurantQrReceiverRequest(int Format, string RequestId, string ClientId, string TargetId, string ServerTargetId, int Station, string PublicKey, string KeyFingerprint);
public sealed record RestaurantQrReceiverDraft(RestaurantQrReceiverRequest Request, string PrivateKey)
{
    /// <summary>
    /// Replaces the record's generated text, which would list every member including PrivateKey,
    /// with a fixed phrase.
    /// </summary>
    public override string ToString() => "Protected restaurant QR receiver";
}
