/*
 * Turns an uploaded picture into a small upright presentation image and stores both the result and
 * the upload under content-hash names. PrepareAsync allows at most two decodes at once and runs
 * Prepare on the thread pool. Prepare decodes the picture, shrinks it to fit 256 by 170, applies
 * the encoded orientation, can flatten it onto white, and encodes it as PNG or JPEG. StoreAsync
 * names files from hashes and writes each one through PublishAsync, which refuses to replace a
 * path that holds different content.
 */
namespace OblaRo.ProductEdge;

internal sealed record PreparedItemImage(byte[] Bytes, string Extension);

internal static class ItemPresentationImage
{
    /// <summary>
    /// This is shared process-wide, and the finally block releases it even when Prepare throws.
    /// </summary>
    private static readonly SemaphoreSlim Decoders = new(2, 2);

    internal static async Task<PreparedItemImage> PrepareAsync(byte[] bytes, CancellationToken ct, bool whiteBackground = false) { await Decoders.WaitAsync(ct); try { return await Task.Run(() => Prepare(bytes, whiteBackground), ct); } finally { Decoders.Release(); } }

    internal static PreparedItemImage Prepare(byte[] bytes, bool whiteBackground = false)
    {
        using var data = SkiaSharp.SKData.CreateCopy(bytes);
        using var codec = SkiaSharp.SKCodec.Create(data) ?? throw new InvalidOperationException("The picture cannot be decoded.");
        // The header is checked before any pixels are allocated, and the long cast avoids int
        // overflow. For example, 8000 by 5000 passes, while 8000 by 5001 is rejected.
        var source = codec.Info; if (source.Width <= 0 || source.Height <= 0 || (long)source.Width * source.Height > 40_000_000) throw new InvalidOperationException("Choose a picture with at most 40 million pixels.");
        using var space = SkiaSharp.SKColorSpace.CreateSrgb();
        using var original = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(source.Width, source.Height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul, space));
        if (codec.GetPixels(original.Info, original.GetPixels()) != SkiaSharp.SKCodecResult.Success) throw new InvalidOperationException("The picture is incomplete or invalid.");
        var origin = (int)codec.EncodedOrigin; var dimensionsSwap = origin is >= 5 and <= 8;
        // Origins 5 to 8 turn the picture a quarter turn, so the limits apply to swapped sides. A
        // 512 by 1024 source with origin 6 gets min(1, 256/1024, 170/512) = 0.25, is resized to
        // 128 by 256, and is written upright as 256 by 128. Small pictures are never enlarged.
        var scale = Math.Min(1d, Math.Min(256d / (dimensionsSwap ? source.Height : source.Width), 170d / (dimensionsSwap ? source.Width : source.Height)));
        var width = Math.Max(1, (int)Math.Floor(source.Width * scale)); var height = Math.Max(1, (int)Math.Floor(source.Height * scale));
        using var resized = original.Resize(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul, space), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear)) ?? throw new InvalidOperationException("The picture could not be resized.");
        using var upright = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(dimensionsSwap ? height : width, dimensionsSwap ? width : height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul, space));
        var hasAlpha = false;
        // Each resized pixel moves to its mirrored or rotated spot in upright, and any alpha below
        // 255 marks the picture as transparent.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var pixel = resized.GetPixel(x, y); hasAlpha |= pixel.Alpha < 255;
                var (targetX, targetY) = origin switch { 2 => (width - 1 - x, y), 3 => (width - 1 - x, height - 1 - y), 4 => (x, height - 1 - y), 5 => (y, x), 6 => (height - 1 - y, x), 7 => (height - 1 - y, width - 1 - x), 8 => (y, width - 1 - x), _ => (x, y) };
                upright.SetPixel(targetX, targetY, pixel);
            }
        if (whiteBackground)
        {
            // The copy is drawn over a white fill, so transparent areas become white.
            if (!hasAlpha) throw new InvalidOperationException("The generated photo did not include a transparent background. No photo was applied.");
            using var copy = upright.Copy();
            using var canvas = new SkiaSharp.SKCanvas(upright); canvas.Clear(SkiaSharp.SKColors.White); canvas.DrawBitmap(copy, 0, 0); canvas.Flush();
        }
        using var image = SkiaSharp.SKImage.FromBitmap(upright);
        // whiteBackground reaches here only when hasAlpha is true, so transparent equals hasAlpha.
        // Transparent or flattened pictures become PNG, and opaque ones become JPEG at quality 82.
        var transparent = hasAlpha || whiteBackground; using var encoded = image.Encode(transparent ? SkiaSharp.SKEncodedImageFormat.Png : SkiaSharp.SKEncodedImageFormat.Jpeg, 82);
        var result = encoded.ToArray(); if (result.Length > 262_144) throw new InvalidOperationException("The presentation picture exceeds 256 KB.");
        return new PreparedItemImage(result, transparent ? ".png" : ".jpg");
    }

    internal static async Task<(string File, byte[] Bytes)> StoreAsync(string directory, string originalName, byte[] original, CancellationToken ct, bool whiteBackground = false)
    {
        var prepared = await PrepareAsync(original, ct, whiteBackground);
        // The first 16 hex digits of the output's SHA-256 form the name, so identical output maps
        // to the same file.
        var name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(prepared.Bytes)).ToLowerInvariant()[..16] + prepared.Extension;
        var archive = Path.Combine(directory, ".originals"); Directory.CreateDirectory(archive);
        if ((File.GetAttributes(archive) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("The originals folder must not be a link.");
        var originalPath = Path.Combine(archive, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(original)).ToLowerInvariant() + Path.GetExtension(originalName).ToLowerInvariant());
        await PublishAsync(originalPath, original, ct);
        await PublishAsync(FirebirdPosMenuService.ResolveImageFile(directory, name), prepared.Bytes, ct);
        return (name, prepared.Bytes);
    }

    private static async Task PublishAsync(string path, byte[] bytes, CancellationToken ct)
    {
        if (File.Exists(path))
        {
            // The flag is true when the path is a link or holds different bytes. The same bytes
            // count as already published.
            var identical = (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || !(await File.ReadAllBytesAsync(path, ct)).AsSpan().SequenceEqual(bytes);
            if (identical) throw new InvalidOperationException("A different file already uses the picture name.");
            return;
        }
        // Moving a uniquely named temporary file without overwrite means the final name appears
        // only with full content. A racing writer of identical bytes is accepted, and any other
        // collision rethrows.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, ct);
            try { File.Move(temporary, path, false); }
            catch (IOException) when (File.Exists(path))
            {
                var identical = (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || !(await File.ReadAllBytesAsync(path, ct)).AsSpan().SequenceEqual(bytes);
                if (identical) throw;
            }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
