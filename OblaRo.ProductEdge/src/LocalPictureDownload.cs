using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// Item pictures named in FileNames are fetched from SourceBaseUrl (the photo host) into the
/// local POS picture folder DestinationDirectory; a picture already there is kept.
/// </summary>
public sealed record LocalPictureDownloadRequest(string SourceBaseUrl, string DestinationDirectory, IReadOnlyList<string> FileNames);

public sealed record LocalPictureDownloadResult(IReadOnlyList<string> Downloaded, IReadOnlyList<string> Skipped, IReadOnlyDictionary<string, string> Failed);

/// <summary>
/// --download-local-pictures &lt;source address&gt; &lt;picture folder&gt; &lt;names, comma-separated&gt;
/// </summary>
public static class LocalPictureDownload
{
    public static async Task<int> RunCommandAsync(string sourceBaseUrl, string destinationDirectory, string fileNames)
    {
        try
        {
            var result = await LocalPictureDownloadService.DownloadAsync(new LocalPictureDownloadRequest(sourceBaseUrl, destinationDirectory,
                fileNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
            Console.WriteLine(JsonSerializer.Serialize(result, ProductEdgeJson.Options));
            return result.Failed.Count == 0 ? 0 : 1;
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
    }
}

public static class LocalPictureDownloadService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<LocalPictureDownloadResult> DownloadAsync(LocalPictureDownloadRequest request, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(request.SourceBaseUrl?.TrimEnd('/') + "/", UriKind.Absolute, out var source) || source.Scheme is not ("http" or "https"))
            throw new ArgumentException("The picture source must be an absolute http or https address.");
        if (string.IsNullOrWhiteSpace(request.DestinationDirectory))
            throw new ArgumentException("Choose the local picture folder.");
        Directory.CreateDirectory(request.DestinationDirectory);
        List<string> downloaded = [], skipped = [];
        Dictionary<string, string> failed = new(StringComparer.OrdinalIgnoreCase);
        foreach (var requested in (request.FileNames ?? []).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only a bare file name is taken, so a name cannot point outside the picture folder.
            var name = Path.GetFileName(requested.Trim());
            if (name.Length == 0 || name != requested.Trim())
            {
                failed[requested] = "Not a picture file name.";
                continue;
            }
            var target = Path.Combine(request.DestinationDirectory, name);
            if (File.Exists(target))
            {
                skipped.Add(name);
                continue;
            }
            try
            {
                using var response = await Http.GetAsync(new Uri(source, Uri.EscapeDataString(name)), cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    failed[name] = $"The photo host answered {(int)response.StatusCode}.";
                    continue;
                }
                var temporary = target + ".download";
                await using (var file = File.Create(temporary))
                    await response.Content.CopyToAsync(file, cancellationToken);
                File.Move(temporary, target, true);
                downloaded.Add(name);
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                failed[name] = exception.Message;
            }
        }
        return new(downloaded, skipped, failed);
    }
}
