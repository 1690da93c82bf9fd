/*
 * Tests menu publication checks, photo file loading and scanned barcode normalization.
 * MenuCompiler.Prepare must report a fixed set of issue codes and decide whether the menu can
 * still be submitted. MenuPhotoFiles.ReadAsync must fail with an InvalidDataException whose
 * message names the broken limit. PosBarcode.Prepare and PosBarcode.Candidates turn raw scans into
 * lookup codes under BarcodeRules flags.
 */
using OblaRo.KitchenHub.Extraction;
using SkiaSharp;

namespace OblaRo.KitchenHub.Tests;

public class MenuCompilerTests
{
    /// <summary>
    /// Helpers build modifier groups and options whose nesting can reach any depth through the
    /// params arrays.
    /// </summary>
    static SourceModifier Group(int id, int min, int max, params SourceOption[] options) => new(id, "Sauce", min, max, false, options);
    static SourceOption Option(int id, bool isDefault = false, bool locked = false, params SourceModifier[] groups) => new(id, "Ketchup", 0.25m, isDefault, locked, groups);

    [Theory]
    [InlineData("", "", true)]
    [InlineData("local-photo", "photo_needs_public_url", true)]
    [InlineData("uncategorized", "product_outside_a_la_carte,empty_menu", false)]
    [InlineData("missing-product", "missing_category_product", false)]
    [InlineData("price", "invalid_price", false)]
    [InlineData("review", "restricted_product_requires_mapping", false)]
    [InlineData("http-photo", "invalid_public_photo_url", false)]
    [InlineData("limits", "invalid_modifier_limits", false)]
    [InlineData("defaults", "too_many_default_options", false)]
    [InlineData("locked", "locked_option_requires_mapping", false)]
    [InlineData("depth", "modifier_depth_over_three", false)]
    public void PrepareReportsWhatBlocksPublication(string change, string codes, bool canSubmit)
    {
        // The baseline burger is valid: price 5, no photo, and one group allowing 0 to 1 choices
        // with one default option.
        var burger = new SourceProduct(1, "Burger", 5m, null, [Group(1, 0, 1, Option(11, isDefault: true))], []);
        int[] members = [1];
        Dictionary<int, string>? photos = null;
        switch (change)
        {
            // A local photo path alone is reported but still lets the menu be submitted, as the
            // canSubmit column shows.
            case "local-photo": burger = burger with { PhotoPath = "burger.jpg" }; break;
            // With no category the burger is outside every menu and the menu itself is empty.
            case "uncategorized": members = []; break;
            // The category names product 2, which is absent from the product list.
            case "missing-product": members = [1, 2]; break;
            // 4.505 carries a third decimal place.
            case "price": burger = burger with { Price = 4.505m }; break;
            case "review": burger = burger with { ReviewReasons = ["restricted_product_requires_mapping"] }; break;
            // A plain http URL is rejected as a public photo URL.
            case "http-photo": photos = new() { [1] = "http://photos.example.com/burger.jpg" }; break;
            // Minimum 2 above maximum 0.
            case "limits": burger = burger with { Modifiers = [Group(1, 2, 0, Option(11))] }; break;
            // Two defaults in a group whose maximum is 1.
            case "defaults": burger = burger with { Modifiers = [Group(1, 0, 1, Option(11, true), Option(12, true))] }; break;
            case "locked": burger = burger with { Modifiers = [Group(1, 0, 1, Option(11, locked: true))] }; break;
            // Four groups nested through options, one level past the allowed three.
            case "depth": burger = burger with { Modifiers = [Group(1, 0, 1, Option(11, groups: Group(2, 0, 1, Option(21, groups: Group(3, 0, 1, Option(31, groups: Group(4, 0, 1, Option(41))))))))] }; break;
        }
        var prepared = MenuCompiler.Prepare(new("pos", DateTimeOffset.UnixEpoch, members.Length == 0 ? [] : [new("burgers", "Burgers", members)], [burger]), photos);
        Assert.Equal(codes, string.Join(",", prepared.Issues.Select(i => i.Code)));
        Assert.Equal(canSubmit, prepared.CanSubmit);
    }

    [Theory]
    [InlineData("burger.png", "png", null)]
    [InlineData("sub/burger.png", "png", "menu_photo_path_not_allowed")]
    [InlineData("burger.gif", "png", "menu_photo_extension_invalid")]
    [InlineData("absent.jpg", null, "menu_photo_missing")]
    [InlineData("big.png", "big", "menu_photo_size_invalid")]
    [InlineData("burger.jpg", "png", "photo_content_invalid")] // PNG bytes under a JPEG name
    [InlineData("cut.png", "truncated", "photo_content_invalid")]
    [InlineData("huge.png", "8001x5000", "photo_dimensions_not_supported")]
    public async Task PhotoFilesAreReadWithinTheirLimits(string file, string? content, string? error)
    {
        var root = Directory.CreateTempSubdirectory("oblaro-photos").FullName;
        try
        {
            using var bitmap = new SKBitmap(16, 16); bitmap.Erase(SKColors.OrangeRed);
            var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            // In a PNG, bytes 16 to 19 hold the width and bytes 20 to 23 the height, big-endian.
            // This sets 0x1F41 = 8001 by 0x1388 = 5000, then rewrites the IHDR CRC, which covers
            // the chunk type and data (bytes 12 to 28) and sits at byte 29.
            if (content == "8001x5000") { png[18] = 0x1F; png[19] = 0x41; png[22] = 0x13; png[23] = 0x88; Crc(png.AsSpan(12, 17)).CopyTo(png, 29); } // IHDR width and height
            // "big" is one byte past MaximumBytes, "truncated" keeps only the first 45 bytes, and
            // null writes no file, so the file is missing.
            byte[]? bytes = content switch { "png" or "8001x5000" => png, "big" => new byte[MenuPhotoFiles.MaximumBytes + 1], "truncated" => png[..45], _ => null };
            // Only the file name is written, so "sub/burger.png" exists at the root while the read
            // asks for the subfolder path.
            if (bytes is not null) await File.WriteAllBytesAsync(Path.Combine(root, Path.GetFileName(file)), bytes);
            var read = MenuPhotoFiles.ReadAsync(new(1, root, file));
            if (error is not null) { Assert.Equal(error, (await Assert.ThrowsAsync<InvalidDataException>(() => read)).Message); return; }
            var photo = await read;
            // Success returns the type and extension from the content, plus the lowercase hex
            // SHA-256 of the exact file bytes.
            Assert.Equal(("image/png", ".png", Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(png))), (photo.ContentType, photo.Extension, photo.Sha256));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// CRC-32 with the reflected polynomial 0xEDB88320, as PNG chunks use, returned most
    /// significant byte first.
    /// </summary>
    static byte[] Crc(ReadOnlySpan<byte> data)
    {
        uint c = ~0u;
        // 0u - (c & 1) is all ones when the low bit is set and zero otherwise, so the polynomial
        // is XORed in without a branch.
        foreach (var b in data) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1))); }
        return [(byte)(~c >> 24), (byte)(~c >> 16), (byte)(~c >> 8), (byte)~c];
    }

    [Theory]
    [InlineData("425261", "upce", "042100005264", true)]
    [InlineData("04252614", "upce", "042100005264", true)] // 8 digits: number system and check digit dropped
    [InlineData("123453", "upce", "012300000451", true)]
    [InlineData("12345", "upce", "12345", true)] // not a UPC-E length
    [InlineData("425261", "upce-zero", "4210000526", true)]
    [InlineData("4006381333931", "ean13", "0400638133393", true)]
    [InlineData("12-34 5", "scale", "12345", true)]
    [InlineData("X4444123", "head", "4444123", false)] // recall prefix
    [InlineData("12345678901234567", "", "12345678901234567", false)] // over 16 characters
    public void PrepareNormalizesScannedCodes(string input, string rules, string code, bool accepted)
    {
        var result = PosBarcode.Prepare(input, rules switch
        {
            "upce" => new(UpceToUpca: true),
            "upce-zero" => new(UpceToUpca: true, RemoveUpcaCheck: true, RemoveZero: true),
            "ean13" => new(Ean13: true),
            "scale" => new(ScanScale: true),
            "head" => new(RemoveHead: true),
            _ => new(),
        });
        Assert.Equal((code, accepted), (result.Code, result.Accepted));
    }

    /// <summary>
    /// The embedded price 1.25 is read even when the flag is wrong or empty; only the deli code
    /// depends on the flag matching. The EAN-13 row moves the flag, code and price fields to other
    /// offsets.
    /// </summary>
    [Theory]
    [InlineData("2001234012503", false, "20", "1234", 1.25)]
    [InlineData("2101234012503", false, "20", null, 1.25)]
    [InlineData("2001234012503", false, "", null, 1.25)]
    [InlineData("0200123401250", true, "20", "020123400000", 1.25)]
    public void CandidatesReadDeliCodeAndEmbeddedPrice(string code, bool ean13, string flag, string? deli, double price)
    {
        var rules = ean13 ? new BarcodeRules(Ean13: true, FlagLength: 3, Flag: flag, CodeStart: 4, PriceStart: 9) : new BarcodeRules(Flag: flag);
        var candidates = PosBarcode.Candidates(code, rules);
        Assert.Equal((code, deli, (decimal)price), (candidates.Exact, candidates.Deli, candidates.EmbeddedPrice));
    }
}
