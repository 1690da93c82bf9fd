using Microsoft.AspNetCore.Http.Features;

namespace OblaRo.ProductEdge;

/// <summary>
/// The one .xls or .xlsx form file of an import request, read whole.
/// </summary>
public sealed record XlsImportFile(byte[] Bytes, String FileName, String MediaType)
{
    public const Int64 MaximumBytes = 25_000_000;

    /// <summary>Refuses, with BadHttpRequestException, a request without exactly one form file, an empty or too large file, or another type.</summary>
    public static async Task<XlsImportFile> ReadVisitedAsync(HttpRequest request, CancellationToken ct)
    {
        if (!request.HasFormContentType) throw new BadHttpRequestException("Select a file.");
        IFormCollection form = await request.ReadFormAsync(ct);
        if (form.Files.Count != 1) throw new BadHttpRequestException("Select one file.");
        IFormFile file = form.Files[0];
        String extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (extension is not ".xls" and not ".xlsx") throw new BadHttpRequestException($"Unsupported file {Path.GetFileName(file.FileName)}: choose an .xls or .xlsx file.");
        if (file.Length is 0 or > MaximumBytes) throw new BadHttpRequestException("The file is empty or larger than 25 MB.");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        return new(buffer.ToArray(), Path.GetFileName(file.FileName), String.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
    }
}

public static class HttpRequestBodySizeExtensions
{
    /// <summary>The request's body size limit; null when there is none.</summary>
    public static Int64? GetRequestBodyMaximumSize(this HttpRequest request) =>
        request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize;

    /// <summary>Raises or lowers the limit while the body is still unread; once read the limit stays.</summary>
    public static void SetRequestBodyMaximumSize(this HttpRequest request, Int64? bytes)
    {
        if (request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit) limit.MaxRequestBodySize = bytes;
    }
}
